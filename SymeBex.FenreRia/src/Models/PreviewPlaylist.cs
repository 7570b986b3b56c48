/*
 * Lets a playlist object act as a preview input. It returns itself as the media object and reads
 * its resolution from the input video format. StartAsync and StopAsync start or stop playback on
 * the thread pool and raise IsStartedChanged from that thread when the state changes.
 */
using MPLATFORMLib;
using System;
using System.Drawing;
using System.Threading.Tasks;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models;

public class PreviewPlaylist : MPlaylistClass, IPreviewInput
{
    /// <summary>
    /// Null until the first start or stop; this class never sets it back to null.
    /// </summary>
    private bool? isStarted;

    public event EventHandler<bool?>? IsStartedChanged;

    public bool? IsStarted
    {
        get => isStarted;
        private set
        {
            if (isStarted != value)
            {
                isStarted = value;
                IsStartedChanged?.Invoke(this, value);
            }
        }
    }

    public IMObject GetMObject()
    {
        return this;
    }

    public Size GetResolution()
    {
        FormatVideoGet(eMFormatType.M_FMT_INPUT, out var videoProps, out int _, out var _);

        return new Size(videoProps.nWidth, videoProps.nHeight);
    }

    public Task StartAsync() => Task.Run(() =>
    {
        FilePlayStart();
        IsStarted = true;
    });

    public Task StopAsync() => Task.Run(() =>
    {
        FilePlayStop();
        IsStarted = false;
    });
}
