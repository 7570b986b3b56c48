/*
 * Contract that holds a COM port name plus header and cell match values, all as strings.
 */
namespace SymeBex.Overlay.Controls.Overlays.Interfaces
{
    public interface ISerialOverlay
    {
        public string HeaderToMatch { get; set; }
        public string CellsToMatch { get; set; }
        public string ComPort { get; set; }
    }
}
