// Stand-in for the video engine's COM interop library (MPLATFORMLib): the renderer to an output
// device. It keeps its device, properties, source and state; it outputs nothing.
namespace MPLATFORMLib
{
    public class MRendererClass
    {
        private readonly MObjectCore core = new MObjectCore();

        public void DeviceSet(string bsDeviceType, string bsName, string bsParam)
        {
            core.DeviceSet(bsDeviceType, bsName, bsParam);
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
    }
}
