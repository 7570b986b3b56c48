namespace SoldeNia.Core.Enums
{
    /// <summary>
    /// Image formats a still or frame grab is encoded as. JPEG is the same format as Jpeg.
    /// </summary>
    public enum ImageFileTypes
    {
        Png,
        Jpeg,
        JPEG = Jpeg
    }
}
