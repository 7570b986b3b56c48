using System.Threading.Tasks;
namespace SoldeNia.Standard.Interfaces
{
    /// <summary>
    /// Defines a contract for services that provide thumbnail image generation functionality.
    /// </summary>
    /// <remarks>Implementations of this interface are responsible for creating and returning thumbnail images, typically
    /// in response to client requests. This can be useful for scenarios such as real-time video preview, image preview
    /// generation, or real-time thumbnail from a streamed source. Thread safety is up to the implementing class</remarks>
    public interface IThumbnailService
    {
        /// <summary>
        /// Asynchronously retrieves a thumbnail image.
        /// </summary>
        /// <remarks>The returned bitmap is owned by the caller and should be disposed when no longer
        /// needed.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains a Bitmap representing the
        /// thumbnail image, or null if no thumbnail is available.</returns>
        Task<System.Drawing.Bitmap> GetThumbnailAsync();
    }
}
