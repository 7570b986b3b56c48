/*
 * Combines a video preview input with extra audio sources through a mixer object, and exposes
 * either the raw video object or the mixer as its output. StartAsync starts the video input; only
 * if the audio source is running does it start the mixer, copy the video format into it, add the
 * video as a full-frame stream and attach the audio source as a second stream. IsStarted is false
 * when idle, null while StartAsync runs and true afterwards. A handler on the video input's
 * IsStartedChanged starts or stops this object so it follows the video.
 */
using MPLATFORMLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models;

public class MixedInput : IPreviewInput
{
    /// <summary>
    /// Audio objects already added to the mixer; GetMObject switches from the video object to the
    /// mixer as soon as this list holds one entry.
    /// </summary>
    private readonly List<IMObject> audioInputs = [];
    private readonly FenreRiaSource audioInput;
    private readonly IPreviewInput videoInput;
    private bool isMixed;
    private bool? isStarted = false;

    private MMixerClass mixer = new MMixerClass();

    public MixedInput(FenreRiaSource audioInput, IPreviewInput videoInput)
    {
        this.audioInput = audioInput;
        this.videoInput = videoInput;

        videoInput.IsStartedChanged += VideoInput_IsStartedChanged;
    }

    public event EventHandler<bool?>? IsStartedChanged;

    public bool? IsStarted
    {
        get => isStarted;
        set
        {
            if (isStarted == value)
                return;

            isStarted = value;
            IsStartedChanged?.Invoke(this, isStarted);
        }
    }

    /// <summary>
    /// An object already in the list is ignored, so each audio object becomes exactly one mixer
    /// stream plus one element under the mixer's first element, linked to it by streamName with an
    /// audio gain of 0.
    /// </summary>
    public void AddAudioInput(IMObject audioInput, string streamName)
    {
        if (audioInputs.Contains(audioInput))
            return;

        audioInputs.Add(audioInput);

        mixer.ElementsGetByIndex(0, out MElement mixerContainer);

        mixer.StreamsAdd(streamName, audioInput, string.Empty, string.Empty, out MItem _);

        ((IMElements)mixerContainer).ElementsAdd(string.Empty, "video", @$"stream_id='{streamName}' x=2 show=1 audio_gain=0", out MElement _);
    }

    public IMObject GetMObject()
    {
        if (!audioInputs.Any())
            return videoInput.GetMObject();

        return mixer;
    }

    public Size GetResolution()
    {
        return videoInput.GetResolution();
    }

    public IMObject GetVideoInput()
    {
        return videoInput.GetMObject();
    }

    public async Task StartAsync()
    {
        // Null marks starting: a started event that the video input raises during this call does
        // not re-enter StartAsync, because the handler needs IsStarted to be false.
        IsStarted = null;

        if (videoInput.IsStarted is not true)
            await videoInput.StartAsync();

        // Without a running audio source the mixer is never started and isMixed stays false, so
        // StopAsync will not close the mixer.
        if (audioInput.IsStarted is not true)
        {
            EventLog.WriteEntry("SoldeNia DVR", "Audio is NOT started.");
            IsStarted = true;
            return;
        }

        EventLog.WriteEntry("SoldeNia DVR", "Audio is started.");

        mixer.ObjectStart();
        mixer.FilePlayStart();
        isMixed = true;

        var videoProps = new M_VID_PROPS();

        await Task.Delay(1000);

        (videoInput as IMFormat).FormatVideoGet(eMFormatType.M_FMT_CURRENT, out videoProps, out int _, out string _);
        (videoInput as IMFormat).FormatVideoGet(eMFormatType.M_FMT_DEFAULT, out videoProps, out int _, out string _);
        (videoInput as IMFormat).FormatVideoGet(eMFormatType.M_FMT_SUGGESTED, out videoProps, out int _, out string _);
        (videoInput as IMFormat).FormatVideoGet(eMFormatType.M_FMT_INPUT, out videoProps, out int _, out string _);

        // Each of the four queries overwrites videoProps, so only the M_FMT_INPUT result survives;
        // if it reports 0x0, CURRENT and then SUGGESTED are read again as fallbacks.
        if (videoProps.nHeight == 0 && videoProps.nWidth == 0)
        {
            (videoInput as IMFormat).FormatVideoGet(eMFormatType.M_FMT_CURRENT, out videoProps, out int _, out string _);
        }

        if (videoProps.nHeight == 0 && videoProps.nWidth == 0)
        {
            (videoInput as IMFormat).FormatVideoGet(eMFormatType.M_FMT_SUGGESTED, out videoProps, out int _, out string _);
        }

        var audioProps = new M_AUD_PROPS
        {
            nChannels = 2,
            nBitsPerSample = 16,
            nSamplesPerSec = 48_000,
        };

        mixer.FormatAudioSet(eMFormatType.M_FMT_INPUT, ref audioProps);

        mixer.ElementsGetByIndex(0, out MElement mixerContainer);

        // The mixer takes the video format that was read from the source.
        mixer.FormatVideoSet(eMFormatType.M_FMT_INPUT, ref videoProps);

        mixer.StreamsAdd("videoStream", videoInput.GetMObject(), "live_src", string.Empty, out _);

        // Removing the source first lets AddAudioInput's duplicate check pass on a restart, so the
        // stream is added again to the newly started mixer.
        if (audioInputs.Contains(audioInput))
            audioInputs.Remove(audioInput);

        audioInput.DeviceGet("ext_audio", out string currentAudioInput, out string _, out int _);

        // A null device name gives false, and so does the '<no external audio>' entry in any
        // letter case.
        var hasAudioDevice = currentAudioInput?.Equals("<no external audio>", StringComparison.InvariantCultureIgnoreCase) == false;

        if (audioInput.IsStarted is true && hasAudioDevice)
        {
            AddAudioInput(audioInput, "audioStream");
        }

        ((IMElements)mixerContainer).ElementsAdd(string.Empty, "video", @"stream_id='videoStream' h=1 w=1 x=0 y=0 show=1 audio_gain=-100", out MElement _);

        IsStarted = true;
    }

    public async Task StopAsync()
    {
        if (videoInput.IsStarted is true)
            await videoInput.StopAsync();

        if (isMixed)
        {
            mixer.FilePlayStop();
            mixer.ObjectClose();
        }

        isMixed = false;

        IsStarted = false;
    }

    /// <summary>
    /// Acts on a video start only when this object is fully stopped (false, not null); any video
    /// stop stops this object.
    /// </summary>
    private void VideoInput_IsStartedChanged(object? sender, bool? e)
    {
        if (e == true && IsStarted is false)
            StartAsync();
        else if (e == false)
            StopAsync();
    }
}
