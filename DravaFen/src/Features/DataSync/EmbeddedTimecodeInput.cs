using MPLATFORMLib;
using QRCodeDecoderLibrary;
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Enum;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Drawing;
using System.Timers;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.DataSync;

// Microsoft doesn't use obfuscation so neither should we (cause it hurts when we have to update our code)
[System.Reflection.Obfuscation(Exclude = true)]
public class EmbeddedTimecodeInput : MPlaylistClass, IPreviewInput, ISenderReceiver<CommunicationData>, IDataStreamInput
{   

    private readonly IStreamInput input;
    private readonly ITimeSourceService timeSourceService;
    /// <summary>
    /// Ticks every 500 ms until EmbeddedDataFrequency or SetCrop sets the interval to 1000 /
    /// frequency ms.
    /// </summary>
    private System.Timers.Timer parseTimer = new System.Timers.Timer(500);
    private string? address;
    private int embeddedDataFrequency;
    private bool? isStarted;
    
    public EmbeddedTimecodeInput(IStreamInput input, ITimeSourceService timeSourceService)
    {
        this.input = input;
        this.timeSourceService = timeSourceService;
        input.Connected += Input_Connected;
        input.Disconnected += Input_Disconnected;
        input.HardReset += Input_HardReset;
        parseTimer.Elapsed += ParseTimer_Elapsed;
    }

    public event EventHandler? Connected;

    public event EventHandler<string>? DataReceived;

    public event EventHandler? Disconnected;

    public event EventHandler<bool?>? IsStartedChanged;

    public event EventHandler<DateTime>? TimecodeGenerated;

    public int EmbeddedDataFrequency
    {
        get => embeddedDataFrequency;
        set
        {
            // Zero, negative and unchanged values are ignored; for example, 10 sets a 100 ms parse
            // interval.
            if (embeddedDataFrequency != value && value > 0)
            {
                embeddedDataFrequency = value;
                parseTimer.Interval = TimeSpan.FromSeconds(1d / embeddedDataFrequency).TotalMilliseconds;
            }
        }
    }
    public bool IsDataEmbedded { get; set; } = false;
    public bool? IsStarted
    {
        get => isStarted;
        set
        {
            if (isStarted == value)
            {
                return;
            }

            isStarted = value;
            IsStartedChanged?.Invoke(this, isStarted);
        }
    }

    public TransmissionTypes TransmissionType => input.TransmissionType;

    public string? GetAddress() => input.GetAddress();

    public IMObject? GetMObject() => this;

    public Size GetResolution()
    {
        FormatVideoGet(eMFormatType.eMFT_Input, out M_VID_PROPS vidProps, out _, out _);
        return new Size(vidProps.nWidth, vidProps.nHeight);
    }

    public void LockResolution(Size resolution) => input.LockResolution(resolution);
    public async Task RestartInput()
    {
        await input.StopAsync();
        await Task.Delay(1000);
        await input.StartAsync((string)address);
    }

    public Task SendAsync(CommunicationData data)
    {
        var message = data.ToString()!;
        DataReceived?.Invoke(this, message);
        return Task.CompletedTask;
    }

    public void SetName(string name) => ObjectNameSet(name);

    public async Task StartAsync(string address)
    {
        // The address is stored before the check, so a null or empty address replaces the previous
        // one and then throws.
        this.address = address;

        if (string.IsNullOrEmpty(address))
        {
            throw new ArgumentException($"'{nameof(address)}' cannot be null or empty.", nameof(address));
        }
        
        await input.StartAsync(address);
        
        var objectName = input.GetName();
        var pos = 0;
        // A failure to find the named object propagates out of StartAsync, leaving IsStarted
        // unchanged.
        PlaylistAdd(null, "mp://" + objectName, "copy", ref pos, out _);

        // SetCrop runs before playback, which starts the parse timer when data is embedded.
        SetCrop();
        FilePlayStart();
        IsStarted = true;
    }
    
    public async Task StartAsync()
    {
        await StartAsync((string)address);
    }

    public async Task StopAsync()
    {
        // Null marks the stop in progress, and IsStartedChanged fires for it and again for false.
        IsStarted = null;
        await input.StopAsync();
        await Task.Run(() => FilePlayStop(0));
        parseTimer.Stop();
        IsStarted = false;
    }

    public override string ToString() => "QR Embedded Stream Input";

    /// <summary>
    /// Each 8-character slice is read as base 2 into hours, minutes, seconds and a frame count; the
    /// frame count is multiplied by 33 and capped at 999 to give milliseconds. For example,
    /// 00001101 00000101 00101010 00001111 decodes to 13:05:42.495 on the time source's date. An
    /// hour above 23, or a minute or second above 59, makes the DateTime constructor throw.
    /// </summary>
    private static DateTime TimeFromBinary(string binaryTime, ITimeSourceService timeSourceService)
    {
        // Split the binary into 4 sections
        int h = Convert.ToInt32(binaryTime[..8], 2);
        int m = Convert.ToInt32(binaryTime.Substring(8, 8), 2);
        int s = Convert.ToInt32(binaryTime.Substring(16, 8), 2);
        int f = Math.Min(Convert.ToInt32(binaryTime.Substring(24, 8), 2) * 33, 999);

        DateTime currentDateTime = timeSourceService.Now();

        var time = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, h, m, s, f);

        return time;
    }

    private DateTime GetDateTime(Bitmap bmp)
    {
        // Each of the 32 columns is width / 32 pixels wide, for example 60 for 1920, and any
        // leftover pixels on the right are never sampled.
        int colSize = bmp.Width / 32;
        string bin = string.Empty;
        // Save the pixel color of the beginning of each section
        for (int i = 0; i < 32; i++)
        {
            using Bitmap tempBmp = bmp.Clone(new Rectangle(i * colSize, 0, colSize, bmp.Height), System.Drawing.Imaging.PixelFormat.DontCare);

            // Get the color of the left pixel
            Color pixel = tempBmp.GetPixel(0, 0);

            // Threshold between black and white
            bool white = pixel.R > 100;
            // Only the red channel of each column's top-left pixel is tested, and the bits are
            // built most significant first.
            bin += white ? "1" : "0";
        }

        // Turn the binary into time values
        return TimeFromBinary(bin, this.timeSourceService);
    }

    private void Input_Connected(object? sender, EventArgs e)
    {
        // A reconnect reapplies SetCrop, which restarts the parse timer when data is embedded.
        SetCrop();
        Connected?.Invoke(this, e);
    }

    private void Input_Disconnected(object? sender, EventArgs e)
    {
        // Parsing pauses while disconnected, and the next Connected event starts it again.
        parseTimer.Stop();
        Disconnected?.Invoke(this, e);
    }
    // Hard reset should only trigger on playouts
    private async void Input_HardReset(object? sender, EventArgs e)
    {
        // Restarts through StopAsync and the stored address, without writing an event-log entry.
        await StopAsync();
        await StartAsync();
    }
    private Bitmap? MFrame2Bitmap(ref MFrame mFrame, out M_VID_PROPS vidProps)
    {
        mFrame.FrameVideoGetBytes(out int nRowBytes, out long pBits);
        mFrame.FrameAVPropsGet(out M_AV_PROPS m_AV_PROPS);
        Bitmap? bitmap = null;
        try
        {
            // Wraps the frame's pixel memory without copying, using the frame's row stride. A
            // negative height is made positive, and any failure leaves null.
            bitmap = new(m_AV_PROPS.vidProps.nWidth, Math.Abs(m_AV_PROPS.vidProps.nHeight), m_AV_PROPS.vidProps.nRowBytes, System.Drawing.Imaging.PixelFormat.Format32bppRgb, new IntPtr(pBits));
        }
        catch (Exception)
        {
        }
        vidProps = m_AV_PROPS.vidProps;
        return bitmap;
    }
    /// <summary>
    /// Reads the top five rows across the full width, so the frame is released only after decoding,
    /// because frameBitmap reads its memory. For example, 13:05:42.495 yields the time source's
    /// date followed by 130542.495.
    /// </summary>
    private string ParseFrame()
    {
        var t1 = System.Diagnostics.Stopwatch.StartNew();
        MFrame frame = this.input.GetFrame();

        if (frame is null)
        {
            return string.Empty;
        }
        // Get the frame as an image
        using var frameBitmap = MFrame2Bitmap(ref frame, out _);
        // Crop the frame to only have the timecode strip
        using var croppedToQR = frameBitmap.Clone(new Rectangle(0, 0, frameBitmap.Width, 5), frameBitmap.PixelFormat);
        // Get the time decoded from the strip
        DateTime dateTime = GetDateTime(croppedToQR);
        var dateString = dateTime.ToString("yyyy-MM-dd HHmmss.fff");
        // Dispose of the DVR frame
        System.Runtime.InteropServices.Marshal.ReleaseComObject(frame);
        GC.Collect();

        // TimecodeGenerated is raised on the timer's thread-pool thread, after the frame has been
        // released.
        TimecodeGenerated?.Invoke(this, dateTime);

        return dateString;
    }

    private void ParseTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (!input.HasSignal)
        {
            return;
        }
        var data = ParseFrame();
        SendAsync(data);
       
    }
    private void SetCrop()
    {
        // With data embedded, the frequency is raised to at least 1 and the timer starts at that
        // rate; otherwise only the crop is cleared and the timer keeps its state.
        if (IsDataEmbedded)
        {
            if (EmbeddedDataFrequency <= 0)
            {
                EmbeddedDataFrequency = 1;
            }
            parseTimer.Interval = TimeSpan.FromSeconds(1d / embeddedDataFrequency).TotalMilliseconds;
            parseTimer.Start();
        }
        else
        {
            PropsSet("object::crop", "0,0,0,0");
        }
    }
}
