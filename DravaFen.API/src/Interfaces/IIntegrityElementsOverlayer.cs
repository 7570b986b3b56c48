namespace DravaFen.API.Interfaces
{
    public interface IIntegrityElementsOverlayer
    {
        /// <summary>
        /// Overlay text is placed by an integer line number.
        /// </summary>
        void OverlayText(int line, string text);

        void ClearOverlays();
    }
}
