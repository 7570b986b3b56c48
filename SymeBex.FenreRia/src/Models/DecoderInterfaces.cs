namespace SymeBex.FenreRia.Models
{
    /// <summary>
    /// A media type of the platform's media framework, handed from DecoderHelper.MFCreateMediaType
    /// to DecoderHelper.MFCreateVideoDecoder; it is only passed on, never read.
    /// </summary>
    public interface IMFMediaType
    {
    }

    /// <summary>
    /// A video decoder of the platform's media framework, as DecoderHelper.MFCreateVideoDecoder
    /// returns it; it is only received, never called.
    /// </summary>
    public interface IMFVideoDecoder
    {
    }
}
