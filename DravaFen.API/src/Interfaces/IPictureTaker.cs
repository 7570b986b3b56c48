using SoldeNia.Core.Enums;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IPictureTaker
    {
        Task TakePicture();

        /// <summary>
        /// This overload lets the caller pass an ImageFileTypes value, which the parameterless
        /// overload does not.
        /// </summary>
        Task TakePicture(ImageFileTypes type);
    }

}
