using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IInspectionFramegrabService
    {
        event EventHandler<string>? FramegrabTaken;

        /// <summary>
        /// Directory and both templates have setters, so callers can change them between
        /// framegrabs.
        /// </summary>
        DirectoryInfo Directory { get; set; }
        string DirectoryTemplate { get; set; }
        string FilenameTemplate { get; set; }

        string GetFileExtension();

        Task<bool> TakeFramegrabAsync();

        Task TakePicture(string path);
    }
}
