/*
 * Coordinates a set of preview inputs around one selection. Starting any input selects it, and
 * selecting an input stops every other input that reports IsStarted true. Each input's
 * IsStartedChanged is forwarded as this service's IsStartedChanged, and a change of selection
 * raises SelectedInputTypeChanged.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Services
{
    public class InputMonitorService : ObservableObject
    {
        public event EventHandler<bool?> IsStartedChanged;
        public event EventHandler<IPreviewInputVM> SelectedInputTypeChanged;

        private IPreviewInputVM selectedInput;

        private RelayCommand<IPreviewInputVM> selectInputCmd;

        public IEnumerable<IPreviewInputVM> Inputs { get; }

        public IPreviewInputVM SelectedInput
        {
            get => selectedInput;
            private set
            {
                // Set returns true only when the value changes, so reselecting the current input
                // raises no SelectedInputTypeChanged.
                if (Set(ref selectedInput, value))
                {
                    SelectedInputTypeChanged?.Invoke(this, value);
                }
            }
        }

        public InputMonitorService(IEnumerable<IPreviewInputVM> inputs, IPreviewInputVM defaultSelected = null)
        {
            foreach (IPreviewInputVM item in inputs)
            {
                item.IsStartedChanged += Item_IsStartedChanged;
            }

            Inputs = inputs;
            // With no default, SelectedInput stays null until an input starts or is selected.
            if (defaultSelected != null)
            {
                SelectedInput = defaultSelected;
            }
        }

        public RelayCommand<IPreviewInputVM> SelectInputCmd => selectInputCmd ??= new RelayCommand<IPreviewInputVM>(async (i) => await SelectInput(i).ConfigureAwait(false));

        public async Task SelectInput(IPreviewInputVM input)
        {
            // The other inputs are stopped one at a time, and the selection changes only after all
            // of them have stopped.
            foreach (IPreviewInputVM item in Inputs.Where(i => i.IsStarted == true && i != input))
            {
                await item.StopAsync().ConfigureAwait(false);
            }
            SelectedInput = input;
            // Raised explicitly so bindings refresh even when the setter saw no change.
            RaisePropertyChanged(nameof(SelectedInput));
            SelectInputCmd.RaiseCanExecuteChanged();
        }

        private async void Item_IsStartedChanged(object sender, bool? e)
        {
            IsStartedChanged?.Invoke(this, e);
            if (e == true)
            {
                // Only a start selects. A false or null state is forwarded but changes nothing.
                await SelectInput(sender as IPreviewInputVM).ConfigureAwait(false);
            }
        }
    }
}
