using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// Each save operation has two overloads, one without a path and one taking an explicit path.
    /// </summary>
    public interface IAsyncPictureSaver
    {
        Task<FileInfo> SavePictureAsync(Stream imageStream);

        Task<FileInfo> SavePictureAsync(Stream imageStream, string path);

        Task<FileInfo> SavePictureAddExifAsync(Stream imageStream);

        Task<FileInfo> SavePictureAddExifAsync(Stream imageStream, string path);
    }
}
