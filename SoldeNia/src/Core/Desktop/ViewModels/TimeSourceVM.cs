using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;

namespace SoldeNia.Core.Desktop.ViewModels
{
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TimeSourceVM : ObservableObject, ISetting, IId
    {
        public TimeSourceVM(CompositeTimeSource source)
        {
            Source = source;
        }

        [PrimaryKey]
        public int Id { get; set; }

        private CompositeTimeSource source;
        public CompositeTimeSource Source { get => source; private set { Set(ref source, value); } }

        public async Task ApplySettingsAsync(object clone)
        {
            // Assumes the clone is a TimeSourceVM; any other type makes the next line throw.
            var clonedSourceVm = clone as TimeSourceVM;

            if (clonedSourceVm.Source != null)
            {
                // Find out what the loaded source corresponds to and set it
                var s = Source.TimeSourceServices.FirstOrDefault(s => s?.GetType() == clonedSourceVm.Source.SelectedTimeSource?.GetType()); // FirstOrDefault is used bc we want to return null, not throw an error if one isnt found.

                // Falls back to the first service when none matches, and First throws if there are
                // none.
                Source.SelectedTimeSource = s ?? Source.TimeSourceServices.First();
            }
        }
    }
}
