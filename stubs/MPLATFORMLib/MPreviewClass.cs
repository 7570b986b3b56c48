// Stand-in for the video engine's COM interop library (MPLATFORMLib): the preview. It keeps its
// source, properties, plugins, preview switch and state; it shows nothing.
namespace MPLATFORMLib
{
    public class MPreviewClass : IMPlugins
    {
        private readonly MObjectCore core = new MObjectCore();
        private bool isPreviewing;

        public event MEventHandler OnEvent;

        public void PreviewEnable(string bsDevice, int nAudio, int nVideo)
        {
            isPreviewing = nVideo != 0;
        }

        public void PropsSet(string bsName, string bsValue)
        {
            core.PropsSet(bsName, bsValue);
        }

        public void ObjectStart(object pSource)
        {
            core.Start(pSource);
        }

        public void ObjectClose()
        {
            core.Close();
        }

        public void PluginsAdd(object pPlugin, int nPosition)
        {
            core.PluginsAdd(pPlugin, nPosition);
        }

        public void PluginsRemove(object pPlugin)
        {
            core.PluginsRemove(pPlugin);
        }

        public void PluginsReorder(object pPlugin, int nPosition)
        {
            core.PluginsReorder(pPlugin, nPosition);
        }
    }
}
