/*
 * Widens an input video by a 480-pixel band, mixes the input into a scaled share of the frame, and
 * draws a QR code of the latest data message in an overlay. A timer paced by the encode frequency
 * sets a flag on each tick, and drawing a code clears it. Data notifications that arrive while the
 * flag is clear are dropped, so at most one new code appears per tick. AddOverlay must run before
 * any code is drawn.
 */
using MPLATFORMLib;
using QRCoder;
using Size = System.Drawing.Size;
using SymeBex.Messaging.Models;
using SymeBex.Services;
using System.Drawing;
using MLCHARGENLib;
using System;
using System.Timers;
using System.Runtime.InteropServices;
namespace DravaFen.Features.DataSync;
public class DataMixer : IMixer
{
    private const string DefaultData = "No Data";
    private const int MaxDataLength = 300, QrCodeSize = 480;

    private readonly DataRelayService dataOutput;
    private readonly CoMLCharGenClass qrCodeOverlay = new();
    private readonly QRCodeGenerator qrGenerator = new();
    private readonly MMixerClass mixer;

    private System.Timers.Timer? encodeTimer;
    private bool encodeFlag = true, overlayAdded;
    private string qrId = string.Empty;

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr hObject);

    public DataMixer(IMFormat input, DataRelayService dataOutput, int encodeFrequency)
    {
        this.dataOutput = dataOutput;

        input.FormatVideoGet(eMFormatType.eMFT_Input, out M_VID_PROPS vidProps, out _, out _);
        int origWidth = vidProps.nWidth;
        // Height must be at least 480 so the square code fits the frame, and a zero width is
        // rejected too.
        if (origWidth == 0 || vidProps.nHeight < QrCodeSize)
        {
            throw new ArgumentException($"Input resolution is invalid for embedding data. {origWidth}x{vidProps.nHeight}");
        }

        // A non-positive frequency becomes 1 Hz; for example, 4 gives a 250 ms interval.
        if (encodeFrequency <= 0)
        {
            encodeFrequency = 1;
        }
        encodeTimer = new(TimeSpan.FromSeconds(1d / encodeFrequency).TotalMilliseconds);
        encodeTimer.Elapsed += (_, __) => encodeFlag = true;
        encodeTimer.Start();

        // For example, a 1920x1080 input becomes 2400 wide with 4800 row bytes at two bytes per
        // pixel, and aspect X is 2400*9/1080 = 20 by integer division.
        vidProps.nWidth = origWidth + QrCodeSize;
        vidProps.nRowBytes = (origWidth + QrCodeSize) * 2;
        vidProps.nAspectY = 9;
        vidProps.nAspectX = (short)((origWidth + QrCodeSize) * 9 / vidProps.nHeight);
        vidProps.eVideoFormat = eMVideoFormat.eMVF_Custom;
        input.FormatVideoSet(eMFormatType.eMFT_Output, ref vidProps);

        dataOutput.Notify += DataOutput_Notify;

        mixer = new MMixerClass();
        mixer.FormatVideoSet(eMFormatType.eMFT_Output, ref vidProps);
        mixer.ObjectStart(null);
        mixer.FilePlayStart();
        mixer.ElementsGetByIndex(0, out MElement mixerRoot);
        var streamID = "stream_1";
        if (mixerRoot is not null)
        {
            // With widths 1920 and 2400 the scale is 0.8 and x is -0.1, so the input keeps its
            // proportions in a 0.8-wide share.
            var scale = (double)origWidth / vidProps.nWidth;
            mixer.StreamsAdd(streamID, input, "live_src", string.Empty, out var item, 0);
            ((IMElements)mixerRoot).ElementsAdd(string.Empty, "video", FormattableString.Invariant($"stream_id={streamID} w={scale} h=1 x={-0.5 + (scale * 0.5)} y=0 show=1"), out _, 0);
        }
    }

    public IMPlugins Mixer => mixer;

    public void AddOverlay()
    {
        // EmbedData returns early until this flag is set, so the default text becomes the first
        // code.
        mixer.PluginsAdd(qrCodeOverlay, 0);
        overlayAdded = true;
        EmbedData(DefaultData);
    }

    public void Close()
    {
        encodeTimer.Stop();
        dataOutput.Notify -= DataOutput_Notify;
        mixer.FilePlayStop(0);
        mixer.ObjectClose();
    }
    public void SetFrequency(int hz)
    {
        if (hz <= 0)
        {
            hz = 1;
        }

        encodeTimer.Interval = TimeSpan.FromSeconds(1d / hz).TotalMilliseconds;
    }
    /// <summary>
    /// Only Data messages that arrive while the flag is set are drawn; the others are discarded,
    /// not queued.
    /// </summary>
    private void DataOutput_Notify(object sender, NotifyEventArgs e)
    {
        if (!encodeFlag)
        {
            return;
        }
        
        if (e.MessageType == MessageTypes.Data)
        {
            EmbedData(e.Message);
        }
    }

    private void EmbedData(string data)
    {
        if (!encodeFlag)
        {
            return;
        }

        if (!overlayAdded)
        {
            return;
        }

        if (string.IsNullOrEmpty(data))
        {
            data = DefaultData;
        }

        // Uses Q error correction at 6 pixels per module, then scales the result to 480x480
        // whatever the module count.
        var qrData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q);
        var qrCode = new QRCode(qrData);
        using var qrCodeRaw = qrCode.GetGraphic(6);
        using Bitmap qrCodeImg = new(qrCodeRaw, new Size(QrCodeSize, QrCodeSize));

        // NOTE: This method SOMETIMES throws an ArgumentException that we can't handle :(
        try
        {
            // The previous item is removed first, and AddImageByHandle writes the new item's id
            // back into qrId.
            if (!string.IsNullOrEmpty(qrId))
            {
                qrCodeOverlay.RemoveItem(qrId, 0);
            }
               
            
            var hBitmap = qrCodeImg.GetHbitmap();
            try
            {
                qrCodeOverlay.AddImageByHandle(hBitmap.ToInt32(), 0, 0, 0, 0, ref qrId);
            }
            finally
            {
                // GetHbitmap creates a GDI bitmap owned by the caller, so it is freed here even
                // when adding fails.
                DeleteObject(hBitmap);
            }
            qrCodeOverlay.SetItemSize(qrId, QrCodeSize, QrCodeSize, 0, 0);
            qrCodeOverlay.SetItemAnchorPos(qrId, eCG_Align.eCGA_Center, eCG_Align.eCGA_Center);
            qrCodeOverlay.ShowItem(qrId, 1, 0);
            
        }
        catch { }


        // The flag is cleared even when drawing failed, so the next attempt waits for the next
        // tick.
        encodeFlag = false;
    }
}
