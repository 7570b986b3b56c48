/*
 * Offers observable lists of audio device names and detected cameras, so bound views follow their
 * changes.
 */
using System.Collections.ObjectModel;

using SymeBex.FenreRia.ViewModels;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IInputDetector
    {
        ObservableCollection<string> AudioDevices { get; }
        ObservableCollection<DetectedVideoVM> Cameras { get; }
    }
}
