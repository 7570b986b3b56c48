// Stand-in for the video engine's COM interop library (MPLATFORMLib): the preview. It keeps its
// source, properties, plugins, preview switch and state; it shows nothing.
namespace MPLATFORMLib
{
    public class MPreviewClass : MObjectCore, IMPlugins
    {
        private bool isPreviewing;

        public event MEventHandler OnEvent;

        public void PreviewEnable(string bsDevice, int nAudio, int nVideo)
        {
            isPreviewing = nVideo != 0;
        }
    }
}
