/*
 * Mixes an input into an output of the same size and overlays a strip of 32 rectangles, 10 pixels
 * high, across the top, each showing one bit of the current time in black or white. A timer, about
 * 30 times a second by default, reads the time source and recolours the rectangles, but nothing
 * changes until AddOverlay has added the overlay. EmbeddedTimecodeInput samples this layout as 32
 * equal columns.
 */
using MPLATFORMLib;
using SoldeNia.Core.Interfaces;
using Size = System.Drawing.Size;
using System.Drawing;
using System;
using System.Timers;
using MLCHARGENLib;

namespace DravaFen.Features.DataSync;
public class TimecodeMixer : IMixer
{

    private readonly MMixerClass mixer;
    private readonly ITimeSourceService timeSource;
    private readonly CoMLCharGenClass chargen = new();

    private System.Timers.Timer? encodeTimer;
    private bool overlayAdded;

    public TimecodeMixer(IMFormat input, ITimeSourceService timeSource)
    {

        input.FormatVideoGet(eMFormatType.eMFT_Input, out M_VID_PROPS vidProps, out _, out _);
        int origWidth = vidProps.nWidth;
        if(origWidth == 0)
        {
            throw new ArgumentException($"Input resolution is invalid for embedding data. {origWidth}x{vidProps.nHeight}");
        }

        // 1000 / 30 is integer division, so the default interval is 33 ms.
        encodeTimer = new(TimeSpan.FromMilliseconds(1000/ 30).TotalMilliseconds);
        encodeTimer.Elapsed += EncodeTimer_Elapsed;
        encodeTimer.Start();

        // The width stays the same; for example, 1920x1080 gives 3840 row bytes and aspect X 16,
        // and the scale is 1, so x is 0.
        vidProps.nWidth = origWidth;
        vidProps.nRowBytes = origWidth * 2;
        vidProps.nAspectY = 9;
        vidProps.nAspectX = (short)((origWidth) * 9 / vidProps.nHeight);
        vidProps.eVideoFormat = eMVideoFormat.eMVF_Custom;
        input.FormatVideoSet(eMFormatType.eMFT_Output, ref vidProps);

        mixer = new MMixerClass();
        mixer.FormatVideoSet(eMFormatType.eMFT_Output, ref vidProps);
        mixer.ObjectStart(null);
        mixer.FilePlayStart();
        mixer.PreviewEnable("", 0, 1);
        mixer.ElementsGetByIndex(0, out MElement mixerRoot);
        var streamID = "stream_1";
        if (mixerRoot is not null)
        {
            var scale = (double)origWidth / vidProps.nWidth;
            mixer.StreamsAdd(streamID, input, "live_src", string.Empty, out var item, 0);
            ((IMElements)mixerRoot).ElementsAdd(string.Empty, "video", FormattableString.Invariant($"stream_id={streamID} w={scale} h=1 x={-0.5 + (scale * 0.5)} y=0 show=1"), out _, 0);
        }

        // Items 0 to 31 start black at x = width * i, for example 60-pixel columns for 1920.
        int width = origWidth / 32;
        for (int i = 0; i < 32; i++)
        {
            var id = i.ToString();
            var graphicsItem = $"<graphics type='rect' color='black' width='{width}' height='10'/>";
            chargen.AddNewItem(graphicsItem, width * i, 0, 0, 1, ref id);
        }

        this.timeSource = timeSource;
    }

    public IMPlugins Mixer => mixer;

    public void AddOverlay()
    {
        mixer.PluginsAdd(chargen, 0);
        overlayAdded = true;
    }

    public void Close()
    {
        encodeTimer.Stop();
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

    private static string TimeToBinary(DateTime dateTime)
    {
        // Milliseconds become a frame count by dividing by 33 and rounding, so 500 gives 15 and
        // 999 gives 30. Every part fits in 8 bits, giving 32 characters.
        return ToBinary(dateTime.Hour) + ToBinary(dateTime.Minute) + ToBinary(dateTime.Second) + ToBinary((int)Math.Round(dateTime.Millisecond / 33.0));
    }
    private static string ToBinary(int myValue)
    {
        string binaryValue = Convert.ToString(myValue, 2);

        int nbs = 0, bits = 8;
        // Rounds the length up to a multiple of 8, so 13 pads to 00001101 and 0 to 00000000.
        for (int i = 0; i < binaryValue.Length; i = i + bits) nbs = nbs + bits;

        return binaryValue.PadLeft(nbs, '0');
    }
    private void EmbedData()
    {
        if (!overlayAdded)
        {
            return;
        }
        var timeBinary = TimeToBinary(this.timeSource.Now());
        
        for (int i = 0; i < 32; i++)
        {
            // A 0 bit draws black and a 1 draws white, with the most significant bit leftmost.
            var color = timeBinary[i] == '0' ? "black" : "white";
            chargen.SetItemProperties(i.ToString(), "graphics::color", color, string.Empty, 0);
        }

    }

    private void EncodeTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        EmbedData();
    }
}
