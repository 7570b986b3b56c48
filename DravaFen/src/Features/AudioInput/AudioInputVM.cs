/*
 * View model for one external audio input that lists the available devices, pushes the chosen
 * device and gain to a FenreRiaSource, polls its level and starts, stops or mutes it through
 * commands. The constructor that takes a source refreshes the input list through the dispatcher
 * and starts a 100 ms level timer. The JSON constructor only sets Id and leaves audioInput and
 * dispatcher null, so such an instance only holds values; ApplySettingsAsync copies them onto a
 * live instance. Muting does not stop the source: it saves the gain and sets it to zero.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using DravaFen.Extensions;
using SymeBex.Attributes;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Models;
using System.Collections.ObjectModel;
using System.Timers;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.AudioInput;

[System.Reflection.Obfuscation(Exclude = true)]
public class AudioInputVM : ObservableObject, ISetting, IId
{
    private readonly FenreRiaSource? audioInput;
    private readonly IDispatcher? dispatcher;

    private double audioLevel;
    private int audioGain = 100;
    private string input;
    private bool isMuted;
    private bool? isStarted = false;
    private int previousGain = 100;
    private RelayCommand? muteCmd;
    private RelayCommand? startCmd;
    private RelayCommand? stopCmd;

    [Newtonsoft.Json.JsonConstructorAttribute]
    public AudioInputVM(int id)
    {
        Id = id;
    }

    [PreferredConstructor]
    public AudioInputVM(FenreRiaSource audioInput, IDispatcher dispatcher, int id) : this(id)
    {
        this.audioInput = audioInput;
        this.dispatcher = dispatcher;
        Refresh();

        // The timer runs on a thread-pool thread every 100 ms and reports 0 instead of the
        // measured level while muted.
        System.Timers.Timer timer = new(100);
        timer.Elapsed += (_, _) => AudioLevel = IsMuted ? 0 : audioInput.GetAudioLevel();
        timer.Start();
    }

    public int AudioGain
    {
        get => audioGain;
        set
        {
            if (Set(ref audioGain, value))
            {
                // AudioGain uses 100 as neutral and the source receives the offset from it, so 100
                // sends "0", 0 sends "-100" and 150 sends "50".
                audioInput?.PropsSet("object::audio_gain", (value - 100).ToString());
            }
        }
    }

    public double AudioLevel
    {
        get => audioLevel;
        set => Set(ref audioLevel, value);
    }

    [PrimaryKey]
    public int Id { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public ObservableCollection<string> Inputs { get; } = new();

    public string Input
    {
        get => input;
        set
        {
            if (Set(ref input, value))
            {
                // The chosen name becomes the source's "ext_audio" device; on an instance without
                // a source the value is only stored.
                audioInput?.SetDevice("ext_audio", value);
            }
        }
    }

    public bool IsMuted
    {
        get => isMuted;
        private set => Set(ref isMuted, value);
    }

    public bool? IsStarted
    {
        get => isStarted;
        set => Set(ref isStarted, value);
    }

    [Newtonsoft.Json.JsonIgnore]
    public RelayCommand MuteCmd => muteCmd ?? (muteCmd = new RelayCommand(() =>
    {
        // The flag flips first, then the gain follows it: gain 80, mute, gain 0 (the source gets
        // "-100"), unmute, gain 80 again.
        IsMuted = !IsMuted;

        if (IsMuted)
        {
            previousGain = AudioGain;
            AudioGain = 0;
        }
        else
        {
            AudioGain = previousGain;
        }
    }));

    [Newtonsoft.Json.JsonIgnore]
    public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(async () =>
    {
        // A running source is stopped before it is started again, so the command also works as a
        // restart.
        if (isStarted == true)
        {
            await audioInput.StopAsync();
            IsStarted = false;
        }

        // If the selection contains "no external audio" in any letter case, the command ends here
        // and leaves the source stopped.
        if (Input?.ToLower().Contains("no external audio") == true)
        {
            return;
        }

        Start();
    }));

    [Newtonsoft.Json.JsonIgnore]
    public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() => Stop(), () => IsStarted == true));

    public Task ApplySettingsAsync(object clone)
    {
        var settings = clone as AudioInputVM;

        // Input is set before Start runs because Start returns at once on an empty Input; an empty
        // saved value falls back to the first listed device, or null if the list is empty.
        Input = string.IsNullOrEmpty(settings.Input) ? Inputs.FirstOrDefault() : settings.Input;
        AudioGain = settings.AudioGain;

        if (settings.IsStarted == true)
        {
            Start();
        }

        return Task.CompletedTask;
    }

    public void Refresh()
    {
        var extAudioInputs = audioInput.GetExternalAudioInputs();

        // The list is changed through the dispatcher so the bound collection is only modified on
        // the dispatcher's thread.
        dispatcher.Invoke(() => Inputs.MakeEqualTo(extAudioInputs));
    }

    public async void Start()
    {
        if (string.IsNullOrEmpty(Input))
        {
            return;
        }

        // Necessary for mute
        audioInput.DeviceSet("video", "<None>", string.Empty);

        // Start is async void, so StartCmd and ApplySettingsAsync go on before the source runs;
        // IsStarted becomes true only after StartAsync completes.
        await audioInput.StartAsync();

        IsStarted = true;
    }

    public async void Stop()
    {
        // Like Start, callers are not held up; IsStarted turns false only once StopAsync has
        // finished.
        await audioInput.StopAsync();
        IsStarted = false;
    }
}
