/*
 * Lists the external audio devices of a FenreRiaSource and applies the chosen one. PopulateInputs
 * reads device names by index into an array, then adds them to AudioInputs through the dispatcher.
 * Setting AudioInput passes a changed name to DeviceSet under "ext_audio".
 */
using GalaSoft.MvvmLight;

using SoldeNia.Standard.Extensions;

using SymeBex.Interfaces;
using SymeBex.FenreRia.Models;

using System.Collections.ObjectModel;

namespace SymeBex.FenreRia.ViewModels
{
    public class AudioVM(FenreRiaSource live, IDispatcher dispatcher) : ObservableObject
    {
        private readonly IDispatcher dispatcher = dispatcher;

        private readonly FenreRiaSource live = live;

        private string audioInput;

        public ObservableCollection<string> AudioInputs { get; } = [];

        public string AudioInput
        {
            get => audioInput;
            set
            {
                // DeviceSet runs only when the selection actually changes, so picking the same
                // device again does nothing.
                if (Set(ref audioInput, value))
                {
                    live.DeviceSet("ext_audio", value, string.Empty);
                }
            }
        }

        public void PopulateInputs()
        {
            live.DeviceGetCount(0, "ext_audio", out int count);
            string[] deviceArray = [];
            // A count of zero leaves the array empty, so nothing is added.
            if (count > 0)
            {
                deviceArray = new string[count];
                for (int i = 0; i < count; i++)
                {
                    live.DeviceGetByIndex(0, "ext_audio", i, out string device, out _);
                    deviceArray[i] = device;
                }
            }

            // Devices are queried on the calling thread; only the update of the bound collection
            // is marshalled through the dispatcher.
            dispatcher.Invoke(() =>
            {
                AudioInputs.AddRange(deviceArray);
            });
        }
    }
}
