// Stand-in for the image enhancement library: its filters are an engine that is not here, so a picture comes back
// as it was given, unenhanced.
using System.Drawing;

namespace Emdalo
{
    public class ImageFilters
    {
        public Image EnhanceImage(Image image) => image;
    }
}
