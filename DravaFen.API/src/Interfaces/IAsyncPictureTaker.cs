using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IAsyncPictureTaker
    {
        /// <summary>
        /// The result pairs the picture stream with a bool flag.
        /// </summary>
        Task<(Stream, bool)> TakePictureAsync();
    }
}
