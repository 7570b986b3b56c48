/*
 * A device-backed preview input whose methods return data through out parameters: enumerate
 * devices of a type by count and index, read or set the current device, list or set video formats,
 * and get or set named string properties.
 */
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.ViewModels
{
    public interface ILiveSource : IPreviewInput
    {
        void DeviceGet(string deviceType, out string device, out string parameters, out int index);
        void DeviceGetByIndex(int deviceTypeEnum, string deviceType, int index, out string devName, out string description);
        void DeviceGetCount(int deviceTypeEnum, string type, out int count);
        void DeviceSet(string deviceType, string device, string parameters);
        void FormatVideoGetByIndex(eMFormatType eMFT_Input, int formatIndex, out M_VID_PROPS props, out string name);
        /// <summary>
        /// Takes the format structure by ref, so an implementation may change the caller's copy.
        /// </summary>
        void FormatVideoSet(eMFormatType eMFT_Input, ref M_VID_PROPS props);
        void PropsGet(string name, out string value);
        void PropsSet(string name, string value);
    }
}
