/*
 * A WPF view model for an input that plays a stream from a channel chosen among edge sources.
 * Choosing SelectedSource selects that source's first channel, and that records the channel's
 * index. StartCmd builds an https URL from the selected channel and hands it to the
 * IDataStreamInput, moving IsStarted from null to true or false. ApplySettingsAsync restores a
 * saved, started selection by connection id and channel index, then starts again. Every other
 * property change rebuilds Summary from the input address and the current selection.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using SoldeNia.WPF.Converters;
using DravaFen.Features.DataSync;
using SymeBex.FenreRia.Interfaces;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace DravaFen.Features.Edge
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class EdgeWebRTCInputVM : ObservableObject, IPreviewInputVM, ISetting, IId
    {
        private readonly IDialogService dialog;
        /// <summary>
        /// Does the real work of locking resolution, starting and stopping the stream, and supplies
        /// the address shown in Summary.
        /// </summary>
        private readonly IDataStreamInput source;
        /// <summary>
        /// Enumerated each time it is read, so restore and CollectionChanged handling see whatever
        /// it holds at that moment.
        /// </summary>
        private readonly IEnumerable<EdgeSource> sourceRepo;
        private string address;
        private RelayCommand copyUrlCmd;
        private bool? isStarted = false;
        private RelayCommand refreshCmd;
        private EdgeChannel selectedChannel;
        /// <summary>
        /// Compared with each channel's Index property, not with its position in the Channels list.
        /// </summary>
        private int selectedChannelIndex;
        private EdgeSource selectedSource;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private string summary;

        /// <summary>
        /// Deserialization path: leaves source, sourceRepo and dialog unset and attaches no Summary
        /// handler, so such an instance only carries saved values for ApplySettingsAsync.
        /// </summary>
        [JsonConstructor]
        public EdgeWebRTCInputVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public EdgeWebRTCInputVM(int id, IDataStreamInput input, IEnumerable<EdgeSource> sourceRepo, IDialogService dialog)
            : this(id)
        {
            // The input is required because every start and stop goes through it.
            if (input == null)
                throw new System.ArgumentNullException("input cannot be null");

            source = input;
            this.sourceRepo = sourceRepo;
            this.dialog = dialog;
            // The as cast gives null when the Edge resource is not found or is not a PathGeometry,
            // so Icon may be null.
            Icon = Application.Current.TryFindResource("Edge") as PathGeometry;

            // Any property change rebuilds Summary; Summary itself is skipped to avoid recursion.
            PropertyChanged += (_, e) => PropertChanged(e);
        }

        /// <summary>
        /// Raised from the IsStarted setter with the new value, including null during a start or
        /// stop.
        /// </summary>
        public event System.EventHandler<bool?> IsStartedChanged;

        /// <summary>
        /// Holds the last URL that started successfully, and is what CopyUrlCmd puts on the
        /// clipboard.
        /// </summary>
        public string Address { get => address; set => Set(ref address, value); }


        [JsonIgnore]
        public RelayCommand CopyUrlCmd => copyUrlCmd ??= new RelayCommand(() =>
                                                                                                       {
                                                                                                           try
                                                                                                           {
                                                                                                               // Clipboard errors are ignored.
                                                                                                               Clipboard.SetDataObject(Address);
                                                                                                           }
                                                                                                           catch (System.Exception)
                                                                                                           { }
                                                                                                       });


        [JsonIgnore]
        public PathGeometry Icon { get; }

        [SymeBex.Attributes.PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// Always "Edge", taken from ToString.
        /// </summary>
        [JsonIgnore]
        public string InputType => ToString();

        /// <summary>
        /// Null while starting or stopping; the event fires only when the value changes.
        /// </summary>
        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                // Set returns true only when the value differs, so assigning the same state twice
                // raises IsStartedChanged once.
                if (Set(ref isStarted, value))
                    IsStartedChanged?.Invoke(this, value);
            }
        }

        [JsonIgnore]
        public RelayCommand RefreshCmd => refreshCmd ??= new RelayCommand(async () =>
                                                                                                            {
                                                                                                                // Waits 500 ms so the channel list can update before
                                                                                                                // StartCmd is re-evaluated.
                                                                                                                await System.Threading.Tasks.Task.Delay(500);
                                                                                                                StartCmd.RaiseCanExecuteChanged();
                                                                                                            });


        [JsonIgnore]
        public EdgeChannel SelectedChannel
        {
            get => selectedChannel;
            set
            {
                if (Set(ref selectedChannel, value))
                {
                    // A null channel is stored but leaves SelectedChannelIndex at its previous
                    // number.
                    if (value == null)
                        return;

                    // The index is what gets saved, since the channel object is not serialized.
                    SelectedChannelIndex = value.Index;
                }
            }
        }
        
        public int SelectedChannelIndex
        {
            get => selectedChannelIndex; set => Set(ref selectedChannelIndex, value);
        }

        public EdgeSource SelectedSource { get => selectedSource; set
            { 
                // A new source selects its first channel, or null when Channels is null or empty;
                // the SelectedChannel setter then updates SelectedChannelIndex.
                if(Set(ref selectedSource, value))
                    SelectedChannel = value?.Channels?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Enabled only when a channel is selected and that channel reports IsStreaming.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ??= new RelayCommand(async () => await StartAsync(), () => (SelectedChannel?.IsStreaming ?? false));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ??= new RelayCommand(async () => await StopAsync());

        public string Summary { get => summary; private set => Set(ref summary, value); }

        /// <summary>
        /// Restores a saved started input by matching source connection id and channel index.
        /// </summary>
        public async Task ApplySettingsAsync(object clone)
        {
            // The clone holds the saved values; this instance's input and repository do the
            // restoring.
            if (clone is not EdgeWebRTCInputVM edge)
                return;

            // Null, meaning in progress, and false both count as not started, so only a saved true
            // is restored.
            if (!edge.IsStarted.GetValueOrDefault())
                return;

            // Not awaited; waits 5 seconds so sources can load from the edge server first. Missing
            // sources end the restore silently.
            Task.Run(async () =>
            {
                await Task.Delay((System.TimeSpan.FromSeconds(5)));
                if (edge.SelectedSource == null)
                    return;
                // Matching is by ConnectionId, so a source is restored only if the peer still has
                // the same hub connection id.
                if (!sourceRepo.Any(s => s.Identity.ConnectionId == edge.SelectedSource.Identity.ConnectionId))
                    return;
                SelectedSource = sourceRepo.First(s => s.Identity.ConnectionId == edge.SelectedSource.Identity.ConnectionId);

                // Replaces the first channel chosen by the SelectedSource setter with the channel
                // that has the saved index.
                SelectedChannel = GetSelectedChannel(edge.SelectedChannelIndex);

                await StartAsync();
            });
        }

        public async Task StartAsync()
        {
            var address = $"https://{SelectedChannel.Address}:{SelectedChannel.Port}/{SelectedChannel.Room}/{SelectedChannel.Key}";
            await StartAsync(address);
        }

        public async Task StartAsync(string address)
        {
            // Null marks start in progress until success or failure.
            IsStarted = null!;

            // Resolution is locked to the channel's before starting the stream.
            source.LockResolution(SelectedChannel.InputReslution);
            
            try
            {
                // With ConfigureAwait(false) the lines after this may run off the UI thread, so
                // Address and IsStarted can raise PropertyChanged there.
                await source.StartAsync(address).ConfigureAwait(false);
            }
            catch
            {
                // Any exception from the input shows this message, sets IsStarted to false and
                // leaves Address at its earlier value.
                dialog.Show($"We were unable to connect to the stream at: {address}. Please check your connection and try again.");
                IsStarted = false;
                return;
            }
            // Address is recorded only after a successful start.
            Address = address;
            IsStarted = true;
        }

        public async Task StopAsync()
        {
            // IsStarted stays null if the input's StopAsync throws, since the false assignment
            // below is then not reached.
            IsStarted = null!;
            await source.StopAsync().ConfigureAwait(false);
            IsStarted = false;
        }

        public override string ToString() => "Edge";

        /// <summary>
        /// Returns null when no source is selected or no channel has that index.
        /// </summary>
        private EdgeChannel GetSelectedChannel(int index)
        {
            // Both checks read SelectedSource, so the source must be selected before this is
            // called, as ApplySettingsAsync does.
            if (SelectedSource == null) return null;
            if (!SelectedSource.Channels.Any(c => c.Index == index))
                return null;

            return SelectedSource.Channels.First(c => c.Index == index);
        }

        private void PropertChanged(PropertyChangedEventArgs EventArgs)
        {
            if(EventArgs.PropertyName != nameof(Summary))
            {
                // Missing pieces appear as empty text through the null-conditional operators; with
                // no selection the result is three lines ending in "Resolution: " and "Channel:  -
                // ".
                string summary = $"Address: {source?.GetAddress()}";
                summary += $"\nResolution: {SelectedChannel?.InputReslution}";
                summary += $"\nChannel: {SelectedSource?.Identity?.ComputerName} - {SelectedChannel?.Name}";
                Summary = summary;
            }
        }

        /// <summary>
        /// Keeps the selection pointing into the current list: a null selection takes the first
        /// source, and a selection no longer in the list is replaced by the source whose Identity
        /// compares equal, or null.
        /// </summary>
        private void SourceRepo_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (SelectedSource == null)
                SelectedSource = sourceRepo.FirstOrDefault();

            // When the selected source is no longer in the list, it is matched again by identity.
            if (!sourceRepo.Contains(SelectedSource))
                SelectedSource = sourceRepo.FirstOrDefault(s => s.Identity == SelectedSource.Identity);
        }
    }
}
