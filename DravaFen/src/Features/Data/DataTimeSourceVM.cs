/*
 * Chooses which data input feeds a DataTimeSource and shows the last timestamp that source
 * matched. The service constructor subscribes to DateTimeMatched to update LatestData. It also
 * resets LatestData to DateTime.MinValue when the input list changes or a new input is picked. A
 * list's SelectionChangedCmd sets the source's DataSource. ApplySettingsAsync restores Selected
 * from a saved clone.
 */
using System.Reflection;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.ViewModels;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.Data;

[Obfuscation(Exclude = true)]
public class DataTimeSourceVM : ObservableObject, ISetting, IId
{
    /// <summary>
    /// Null on JSON-constructed instances, which also have no InputCollection, so the command and
    /// ApplySettingsAsync need the service-built instance.
    /// </summary>
    private readonly DataTimeSource timeSource;
    private DateTime latestData;

    private ISenderReceiver<CommunicationData>? selected;
    private RelayCommand<SelectionChangedEventArgs>? selectionChangedCmd;

    [JsonConstructor]
    public DataTimeSourceVM(int id) {
        Id = id;
    }

    [PreferredConstructor]
    public DataTimeSourceVM(int id, DataIOCollectionVM inputs, DataTimeSource timeSource)
        : this(id) {
        InputCollection = inputs;
        this.timeSource = timeSource;
        timeSource.DateTimeMatched += (s, e) => {
            LatestData = e;
        };

        InputCollection.Communicators.CollectionChanged += (_, __) => {
            // DateTime.MinValue marks "nothing matched yet" after any add or remove.
            LatestData = DateTime.MinValue;
        };
    }

    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore]
    public DataIOCollectionVM InputCollection { get; }

    [JsonIgnore]
    public DateTime LatestData {
        get => latestData;
        private set => Set(ref latestData, value);
    }

    public ISenderReceiver<CommunicationData>? Selected {
        get => selected;
        set => Set(ref selected, value);
    }

    [JsonIgnore]
    public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd =>
        selectionChangedCmd ??= new RelayCommand<SelectionChangedEventArgs>(s => {
            // A selection cleared to nothing is ignored, so the previous DataSource stays in use.
            if (s.AddedItems.Count == 0) return;
            if (s.AddedItems[0] is not ISenderReceiver<CommunicationData> input) return;
            timeSource.DataSource = input;
            LatestData = DateTime.MinValue;
        });

    public async Task ApplySettingsAsync(object clone) {
        DataTimeSourceVM timeSourceVM = (DataTimeSourceVM) clone;
        // Matching is by ToString rather than by reference, so a clone's Selected that is a
        // different object with the same name still selects the live communicator. If no name
        // matches, Selected is left as is. If names repeat, First takes the earliest.
        if (InputCollection.Communicators.Any(c => c.ToString() == timeSourceVM.Selected?.ToString()))
            Selected = InputCollection.Communicators.First(c => c.ToString() == timeSourceVM.Selected.ToString());
    }
}
