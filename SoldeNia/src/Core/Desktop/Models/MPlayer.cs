/*
 * Launches mplayer.exe as a hidden child process that plays an H.264 stream from a named pipe
 * inside an existing window, and kills it on Stop. IsStarted records whether the process was
 * launched and raises IsStartedChanged only on real changes.
 */
using System;
using System.Diagnostics;

namespace SoldeNia.Core.Desktop.Models;

public class MPlayer
{
    private static readonly string MPlayerPath =
        "mplayer.exe";

    private bool isStarted;
    private Process mPlayer;

    public MPlayer()
    {
    }

    public event EventHandler<bool> IsStartedChanged;

    public bool IsStarted
    {
        get => isStarted;
        set
        {
            if (isStarted == value) return;
            isStarted = value;
            IsStartedChanged?.Invoke(this, isStarted);
        }
    }

    public void StartPipe(string pipeName, int panelHandle)
    {
        // Only one player process is kept, so a running one is killed before a new one replaces
        // mPlayer.
        if (IsStarted) Stop();

        var mPlayerArgs = "";
        mPlayer = new Process();
        mPlayer.StartInfo.UseShellExecute = false;
        mPlayer.StartInfo.RedirectStandardInput = true;
        mPlayer.StartInfo.FileName = MPlayerPath;
        mPlayer.StartInfo.CreateNoWindow = true;

        // Quotes are stripped from the pipe name so it cannot close the surrounding quotes. For
        // pipe name cam1, the first argument becomes "\\.\pipe\cam1"; a null name leaves just
        // "\\.\pipe\".
        mPlayerArgs = "\"" + @"\\.\pipe\" + pipeName?.Replace("\"", string.Empty) + "\"" + " -demuxer +h264es -fps 120 -nosound -cache 512";
        mPlayerArgs += " -nofs -noquiet -identify -slave ";
        mPlayerArgs += " -nomouseinput -sub-fuzziness 1 ";
        mPlayerArgs += " -vo direct3d, -ao dsound -wid ";
        // The window handle follows -wid, so the video is drawn into that panel.
        mPlayerArgs += panelHandle.ToString();

        mPlayer.StartInfo.Arguments = mPlayerArgs;
        mPlayer.Start();
        IsStarted = true;
    }

    public void Stop()
    {
        if (!IsStarted) return;
        mPlayer.Kill();
        IsStarted = false;
    }
}
