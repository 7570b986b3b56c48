/*
 * Contract wrapping a mixer plugin collection with overlay, frequency and close operations.
 */
using MPLATFORMLib;

namespace DravaFen.Features.DataSync
{
    public interface IMixer
    {
        IMPlugins Mixer { get; }

        void AddOverlay();
        void Close();

        void SetFrequency(int value);
    }
}
