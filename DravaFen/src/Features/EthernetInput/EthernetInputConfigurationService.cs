/*
 * Holds the Ethernet input settings for one channel, keyed by Id: a persisted selected preset name
 * and an in-memory table of named presets. The JSON constructor only sets Id, so an instance built
 * from saved settings has an empty preset table. The preferred constructor, used for dependency
 * injection, chains to it and then fills the table with four entries. Each preset pairs a
 * disable-video option with a space-separated list of key=value options.
 */
using SoldeNia.Standard.Interfaces;
using System.Reflection;
using System.Threading.Tasks;
using DravaFen.API.Interfaces;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Ioc;
using SymeBex.Attributes;
using Newtonsoft.Json;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight;
using System.Windows.Controls;

namespace DravaFen.Features.EthernetInput;

[Obfuscation(Exclude = true)]
public class EthernetInputConfigurationService : ObservableObject, ISetting, IId
{
    private readonly EthernetInputVM ethernetInputVM;
    private RelayCommand<SelectionChangedEventArgs> applyPresetCmd;
    private string selectedPreset;

    [JsonIgnore]
    public Dictionary<string, (string disableVideoOption, string miscOptions)> Presets { get; } = [];

    [JsonConstructor]
    public EthernetInputConfigurationService(int id)
    {
        this.Id = id;
    }

    [PreferredConstructor]
    public EthernetInputConfigurationService(EthernetInputVM ethernetInputVM, int id) : this(id)
    {
        this.ethernetInputVM = ethernetInputVM;

        // Dictionary.Add throws on a repeated key, so each preset name must be unique.
        this.Presets.Add("Default", new()
        {
            disableVideoOption = "Default",
            miscOptions = "network.low_delay=false network.min_buffer=0.0 network.max_buffer=0.5 loop=true"
        });
        this.Presets.Add("FLIR", new()
        {
            disableVideoOption = "UDP",
            miscOptions = "network.buffer_max=1 network.buffer_min=0 network.low_delay=false external_process=false experimental.mfcodecs=true experimental.out_video_packets=true experimental.out_audio_packets=true probesize=32 loop=true"
        });
        this.Presets.Add("Hikvision", new()
        {
            disableVideoOption = "TCP",
            miscOptions = "external_process=false experimental.mfcodecs=true experimental.out_video_packets=true experimental.out_audio_packets=true probesize=32 loop=true"
        });
        this.Presets.Add("Imenco", new()
        {
            disableVideoOption = "TCP",
            miscOptions = string.Empty
        });
    }

    [PrimaryKey]
    public int Id { get;set; }

    public string SelectedPreset { get => this.selectedPreset; set => this.Set(nameof(this.SelectedPreset), ref this.selectedPreset, value); }

    public async Task ApplySettingsAsync(object clone)
    {
        
    }
}
