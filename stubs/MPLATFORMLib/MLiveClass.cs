// Stand-in for the video engine's COM interop library (MPLATFORMLib): the live source. It keeps the
// devices, formats, properties, plugins, name and state that it is given; it lists no devices and no
// device formats, and captures nothing.
using System;

namespace MPLATFORMLib
{
    public class MLiveClass : IMObject, IMProps, IMFormat, IMPlugins, IMAudio
    {
        private readonly MObjectCore core = new MObjectCore();

        public event MEventHandler OnEventSafe;

        public event MFrameHandler OnFrameSafe;

        /// <summary>
        /// The index is -1, as the device is not one of a listed set.
        /// </summary>
        public void DeviceGet(string bsDeviceType, out string pbsName, out string pbsParam, out int pnIndex)
        {
            (pbsName, pbsParam) = core.DeviceGet(bsDeviceType);
            pnIndex = -1;
        }

        public void DeviceSet(string bsDeviceType, string bsName, string bsParam)
        {
            core.DeviceSet(bsDeviceType, bsName, bsParam);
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

        public void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pVidProps, out int pnIndex, out string pbsName)
        {
            pVidProps = core.VideoGet(eType);
            pnIndex = -1;
            pbsName = null;
        }

        public void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pVidProps)
        {
            core.VideoSet(eType, pVidProps);
        }

        public void FormatVideoGetCount(eMFormatType eType, out int pnCount)
        {
            pnCount = 0;
        }

        public void FormatVideoGetByIndex(eMFormatType eType, int nIndex, out M_VID_PROPS pVidProps, out string pbsName)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No formats are listed.");
        }

        public void ObjectStart(object pSource)
        {
            core.Start(pSource);
        }

        public void ObjectClose()
        {
            core.Close();
        }

        public void ObjectNameGet(out string pbsName)
        {
            pbsName = core.Name;
        }

        public void ObjectNameSet(string bsName)
        {
            core.Name = bsName;
        }

        public void ObjectStateGet(out eMState peState)
        {
            peState = core.State;
        }

        public void ObjectFrameGet(out MFrame ppFrame, string bsProps)
        {
            ppFrame = core.FrameGet();
        }

        /// <summary>
        /// Callers pass the frame by ref as well as by out; C# cannot overload on that alone, so
        /// this form takes one more, optional, parameter.
        /// </summary>
        public void ObjectFrameGet(ref MFrame ppFrame, string bsProps, int nReserved = 0)
        {
            ObjectFrameGet(out ppFrame, bsProps);
        }

        public void PropsGet(string bsName, out string pbsValue)
        {
            pbsValue = core.PropsGet(bsName);
        }

        public void PropsSet(string bsName, string bsValue)
        {
            core.PropsSet(bsName, bsValue);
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

        /// <summary>
        /// Nothing is captured, so there are no audio tracks.
        /// </summary>
        public void AudioTracksGetCount(out int pnCount)
        {
            pnCount = 0;
        }

        public void AudioTrackGetByIndex(int nIndex, out string pbsName, out IMAudioTrack ppTrack)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "There are no audio tracks.");
        }
    }
}
