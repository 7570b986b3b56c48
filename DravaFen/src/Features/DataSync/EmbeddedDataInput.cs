using MPLATFORMLib;
using QRCodeDecoderLibrary;
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Enum;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Drawing;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.DataSync;

// Microsoft doesn't use obfuscation so neither should we (cause it hurts when we have to update our code)
[System.Reflection.Obfuscation(Exclude = true)]
public class EmbeddedDataInput : MPlaylistClass, IPreviewInput, ISenderReceiver<CommunicationData>, IDataStreamInput
{
    private static readonly Size QRSize = new(480, 480);

    private readonly IStreamInput input;
    private string? address;
    private int embeddedDataFrequency;
    private bool? isStarted;
    private QRDecoder qRCodeDecoder;

    public EmbeddedDataInput(IStreamInput input)
    {
        this.input = input;
        input.Connected += Input_Connected;
        input.Disconnected += Input_Disconnected;
        input.HardReset += Input_HardReset;
        qRCodeDecoder = new QRDecoder();
    }

    public event EventHandler? Connected;

    public event EventHandler<string>? DataReceived;

    public event EventHandler? Disconnected;

    public event EventHandler<bool?>? IsStartedChanged;

    public int EmbeddedDataFrequency
    {
        get => embeddedDataFrequency;
        set
        {
            // Zero, negative and unchanged values are ignored, so once set the frequency stays
            // positive.
            if (embeddedDataFrequency != value && value > 0)
            {
                embeddedDataFrequency = value;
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
    /// <summary>
    /// Restarts only the wrapped input with the stored address after a one-second pause; this
    /// playlist is neither stopped nor re-added.
    /// </summary>
    public async Task RestartInput()
    {
        await input.StopAsync();
        await Task.Delay(1000);
        await input.StartAsync((string)address);
    }

    /// <summary>
    /// The data's text is raised as DataReceived, and ParseTimer_Elapsed sends decoded QR text
    /// through here.
    /// </summary>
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
        try
        {
            // If the named object can't be found, a warning is logged and IsStarted becomes false,
            // while the wrapped input remains started.
            PlaylistAdd(null, "mp://" + objectName, "copy", ref pos, out _);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            System.Diagnostics.EventLog.WriteEntry("EmbeddedDataInput:StartAsync", $"Input failed to start.\n{ex}: {objectName}", System.Diagnostics.EventLogEntryType.Warning);
            IsStarted = false;
            return;
        }

        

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
        IsStarted = false;
    }

    public override string ToString() => "QR Embedded Stream Input";

    private string BitmapToText(System.Drawing.Bitmap b)
    {
        try
        {
            // Only the first decoded code is used; no code, or a decoder exception, yields an
            // empty string, and the exception is written to the console.
            var results = qRCodeDecoder.ImageDecoder(b);
            if (results is null || !results.Any())
            {
                return string.Empty;
            }

            string text = QRDecoder.ByteArrayToStr(results[0].DataArray);
            return text;
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e);
        }

        return string.Empty;
    }

    private void Input_Connected(object? sender, EventArgs e) => Connected?.Invoke(this, e);

    private void Input_Disconnected(object? sender, EventArgs e) => Disconnected?.Invoke(this, e);
    // Hard reset should only trigger on playouts
    private async void Input_HardReset(object? sender, EventArgs e)
    {
        // A failed log write is swallowed so that the stop and restart below still run with the
        // stored address.
        try
        {
            System.Diagnostics.EventLog.WriteEntry("EmbeddedDataInput:Input_HardReset", $"Input had to be hard reset.\nAddress: {GetAddress()}", System.Diagnostics.EventLogEntryType.Warning);
        }
        catch (InvalidOperationException)
        {
        }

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
            // The bitmap wraps the frame's own pixel memory using its row stride instead of
            // copying it. A negative height is made positive, and any construction failure leaves
            // null.
            bitmap = new(m_AV_PROPS.vidProps.nWidth, Math.Abs(m_AV_PROPS.vidProps.nHeight), m_AV_PROPS.vidProps.nRowBytes, System.Drawing.Imaging.PixelFormat.Format32bppRgb, new IntPtr(pBits));
        }
        catch (Exception)
        {
        }
        vidProps = m_AV_PROPS.vidProps;
        return bitmap;
    }
    /// <summary>
    /// Crops the 480x480 square at the frame's top-right and decodes it; for example, a 2400x1080
    /// frame is cut at x = 1920. The frame is released only after decoding, because frameBitmap
    /// reads its memory. A null frame gives an empty string.
    /// </summary>
    private string ParseFrame()
    {
        MFrame frame = input.GetFrame();
        if (frame is null)
        {
            return string.Empty;
        }
        // Get the frame as an image
        using var frameBitmap = MFrame2Bitmap(ref frame, out _);
        // Crop the frame to only have the QR code
        using var croppedToQR = frameBitmap.Clone(new Rectangle(frameBitmap.Width - QRSize.Width, 0, QRSize.Width, QRSize.Width), frameBitmap.PixelFormat);
        // Get the data decoded from the QR code
        var data = BitmapToText(croppedToQR);
        // Dispose of the DVR frame
        System.Runtime.InteropServices.Marshal.ReleaseComObject(frame);
        GC.Collect();
        return data;
    }

    private void ParseTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Frames are read only while the input reports a signal, and the decoded text, even when
        // empty, goes out through SendAsync.
        if (!input.HasSignal)
        {
            return;
        }
        var data = ParseFrame();
        SendAsync(data);
    }

    private void SetCrop()
    {
        // With embedded data the crop hides a QR-width band and the frequency is raised to at
        // least 1; otherwise the crop is cleared.
        if (IsDataEmbedded)
        {
            PropsSet("object::crop", $"0,0,{QRSize.Width},0");
            if (EmbeddedDataFrequency <= 0)
            {
                EmbeddedDataFrequency = 1;
            }
        }
        else
        {
            PropsSet("object::crop", "0,0,0,0");
        }
    }
}
