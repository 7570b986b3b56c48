// Stand-in for the video engine's COM interop library (MPLATFORMLib): an item of a playlist or a
// stream of a mixer. It keeps its file name; as nothing is opened, its position, in and out points and
// duration stay 0.
namespace MPLATFORMLib
{
    public class MItem
    {
        private readonly string fileName;

        internal MItem(string fileName)
        {
            this.fileName = fileName;
        }

        public void FileNameGet(out string pbsPath)
        {
            pbsPath = fileName;
        }

        public void FilePosGet(out double pdblPos)
        {
            pdblPos = 0;
        }

        public void FileInOutGet(out double pdblIn, out double pdblOut, out double pdblDuration)
        {
            pdblIn = 0;
            pdblOut = 0;
            pdblDuration = 0;
        }

        public void FileFrameGet(double dblPos, int nFlags, out MFrame ppFrame)
        {
            ppFrame = new MFrame(default);
        }
    }
}
