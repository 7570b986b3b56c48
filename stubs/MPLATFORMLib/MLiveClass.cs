// Stand-in for the video engine's COM interop library (MPLATFORMLib): the live source. It keeps the
// devices, formats, properties, plugins, name and state that it is given; it lists no devices and no
// device formats, and captures nothing.
using System;

namespace MPLATFORMLib
{
    public class MLiveClass : MSourceCore, IMObject, IMProps, IMFormat, IMPlugins, IMAudio
    {
        public event MEventHandler OnEventSafe;

        public event MFrameHandler OnFrameSafe;

        /// <summary>
        /// The index is -1, as the device is not one of a listed set.
        /// </summary>
        public void DeviceGet(string bsDeviceType, out string pbsName, out string pbsParam, out int pnIndex)
        {
            (pbsName, pbsParam) = DeviceGet(bsDeviceType);
            pnIndex = -1;
        }

        public void DeviceGetCount(int nDeviceIndex, string bsDeviceType, out int pnCount)
        {
            pnCount = 0;
        }

        public void DeviceGetByIndex(int nDeviceIndex, string bsDeviceType, int nIndex, out string pbsName, out string pbsDescription)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No devices are listed.");
        }

        /// <summary>
        /// Callers pass the name and description by ref as well as by out; C# cannot overload on
        /// that alone, so this form takes one more, optional, parameter.
        /// </summary>
        public void DeviceGetByIndex(int nDeviceIndex, string bsDeviceType, int nIndex, ref string pbsName, ref string pbsDescription, int nReserved = 0)
        {
            DeviceGetByIndex(nDeviceIndex, bsDeviceType, nIndex, out pbsName, out pbsDescription);
        }

        /// <summary>
        /// Callers pass the frame by ref as well as by out; C# cannot overload on that alone, so
        /// this form takes one more, optional, parameter.
        /// </summary>
        public void ObjectFrameGet(ref MFrame ppFrame, string bsProps, int nReserved = 0)
        {
            ObjectFrameGet(out ppFrame, bsProps);
        }
    }
}
