/*
 * Holds three private directory-path strings, one each for mk1, mk2 and zoom.
 */
namespace DravaFen.Features.Rayfin
{
    public class CloudRayfinUpdateService
    {
        private string mk1RomDirectory;
        private string mk2RomDirectory;
        private string zoomRomDirectory;
    }
}
