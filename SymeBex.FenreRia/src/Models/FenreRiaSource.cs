/*
 * Wraps a live capture device so callers can choose a device, its line-in input and its output
 * video format by name, and each change raises an event carrying the new name. Input lists and
 * format lists are read from the device by index, and format names containing "Auto" are left out
 * of the format list. Starting and stopping run on the thread pool and are reported through
 * IsStarted, which raises IsStartedChanged only when its value changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using MPLATFORMLib;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;

namespace SymeBex.FenreRia.Models
{
    public class FenreRiaSource : MLiveClass, ILiveSource, IPreviewInput
    {
        public event EventHandler<string> DeviceChanged;
        public event EventHandler<string> FormatChanged;
        public event EventHandler<string> InputChanged;

        public event EventHandler<bool?> IsStartedChanged;

		/// <summary>
		/// Null means neither started nor stopped yet. A failed start sets it to false, which is a
		/// separate state from null.
		/// </summary>
		private bool? isStarted = new bool?();
		public bool? IsStarted
		{
			get
			{
				return isStarted;
			}
			set
			{
				// Setting the same value returns early, so subscribers see only real transitions.
				// A move from null to false still counts as a change.
				if (isStarted == value)
				{
					return;
				}

				isStarted = value;
				IsStartedChanged?.Invoke(this, isStarted);
			}
		}

		public void DeviceSet(DeviceTypes deviceType, string name)
        {
            // The enum member's name in lower case becomes the device type string, so
            // DeviceTypes.Video becomes "video".
            DeviceSet(deviceType.ToString().ToLower(), name, string.Empty);

            // Only a video device change raises DeviceChanged. Other device types are set without
            // any event.
            if (deviceType != DeviceTypes.Video)
            {
                return;
            }

            DeviceChanged?.Invoke(this, name);
        }

        public void FormatVideoSet(string format) 
        { 
            var formats = GetVideoFormats();

            // When the device offers no non-Auto formats, the call does nothing and FormatChanged
            // is not raised.
            if (!formats.Any())
            {
                return;
            }

            // This index is into the filtered list, so it only serves to reject unknown names. The
            // loop below replaces it with the device's own index: for a device list "Auto", "F1",
            // format "F1" is 0 here and becomes 1.
            var index = formats.ToList().IndexOf(format);

            if (index == -1)
            {
                throw new ArgumentOutOfRangeException($"{format} doesn't exit");
            }

            // The name is looked up among the device's own formats, which may include "Auto"
            // entries, to reach the device's own format index.
            FormatVideoGetCount(eMFormatType.M_FMT_OUTPUT, out var count);
            for (int i = 0; i < count; i++)
            {
                FormatVideoGetByIndex(eMFormatType.M_FMT_OUTPUT, i, out _, out var name);
                if (name == format)
                {
                    index = i;
                    break;
                }
            }

            // The properties of the matched entry become the output format.
            FormatVideoGetByIndex(eMFormatType.M_FMT_OUTPUT, index, out M_VID_PROPS props, out _);
            FormatVideoSet(eMFormatType.M_FMT_OUTPUT, ref props);

            FormatChanged?.Invoke(this, format);
        }

        public IMObject GetMObject() 
        {
            return this; 
        }

        public IEnumerable<string> GetAudioInputs() 
        {
            return GetInputs("audio");
        }

        public string GetDevice() 
        {
            DeviceGet("video", out var deviceName, out _, out _);

            return deviceName;
        }

        public IEnumerable<string> GetExternalAudioInputs() 
        {
            return GetInputs("ext_audio");
        }

        public string GetFormat() 
        {
            FormatVideoGet(eMFormatType.M_FMT_OUTPUT, out M_VID_PROPS _, out int _, out string format);
            return format;
        }

        public string GetInput() 
        {
            // Reads the same "video::line-in" key that InputSet writes.
            DeviceGet("video::line-in", out var inputName, out _, out _);
            return inputName;
        }

        public Size GetResolution() 
        {
            FormatVideoGet(eMFormatType.M_FMT_OUTPUT, out M_VID_PROPS props, out _, out _);

            return new Size(props.nWidth, props.nHeight);
        }

        public IEnumerable<string> GetVideoFormats()
        {
            FormatVideoGetCount(eMFormatType.M_FMT_OUTPUT, out var count);

            // The sequence is lazy, so each enumeration queries the device again.
            for (int i = 0; i < count; i++)
            {
                FormatVideoGetByIndex(eMFormatType.M_FMT_OUTPUT, i, 
                    out var videoProps, 
                    out var formatName);

                // Contains is case-sensitive, so only names with "Auto" in exactly that casing are
                // skipped.
                if(formatName.Contains("Auto"))
                {
                    continue;
                }

                yield return formatName;
            }
        }

        public void InputSet(string name)
        {
            DeviceSet("video::line-in", name, string.Empty);
            InputChanged?.Invoke(this, name);
        }

        public Task StartAsync()
        {
            return Task.Run(() => 
            {
                try
                {
                    // Any exception from ObjectStart is swallowed and becomes IsStarted = false,
                    // so a start failure does not fault the returned task.
                    ObjectStart(null);
                }
                catch
                {
                    IsStarted = false;
                    return;
                }
                IsStarted =  true;
            });
        }

        public Task StopAsync()
        {
            return Task.Run(() => 
            { 
                // An exception from ObjectClose is not caught; it faults the returned task and
                // leaves IsStarted unchanged.
                ObjectClose();
                IsStarted = false;
            });
        }

        private IEnumerable<string> GetInputs(string inputType)
        {
            int count;
            try
            {
                // If the count query fails, the method returns an empty list instead of throwing.
                DeviceGetCount(0, inputType, out count);
            }
            catch
            {
                return Enumerable.Empty<string>();
            }

            var result = Array.Empty<string>();
            // The name and description strings are passed by ref and reused on each call in the
            // loop.
            string name = default;
            string description = default;

            if (count > 0)
            {
                result = new string[count];
                for (int i = 0; i < count; i++)
                {
                    DeviceGetByIndex(0,
                        inputType,
                        i,
                        ref name,
                        ref description);

                    result[i] = name;
                }
            }

            return result;
        }
    }
}
