// Stand-in for the EXIF library: ImageFile reads a picture through SixLabors.ImageSharp, takes EXIF tags, and saves
// the picture in its own format with the tags in its EXIF profile.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ExifLibrary
{
    public class ImageFile
    {
        private readonly Image image;
        private readonly IImageFormat format;

        private ImageFile(Image image, IImageFormat format)
        {
            this.image = image;
            this.format = format;
            Format = Enum.Parse<ImageFileFormat>(format.Name, true);
            Properties = new ExifPropertyCollection(image.Metadata);
        }

        public ImageFileFormat Format { get; }

        public ExifPropertyCollection Properties { get; }

        /// <summary>
        /// Reads a picture from the stream's current position; data in no known format throws.
        /// </summary>
        public static async Task<ImageFile> FromStreamAsync(Stream stream)
        {
            var (image, format) = await Image.LoadWithFormatAsync(stream);
            return new ImageFile(image, format);
        }

        /// <summary>
        /// Writes the picture, in the format it was read in, with its EXIF tags.
        /// </summary>
        public async Task SaveAsync(string filename)
        {
            await image.SaveAsync(filename, Configuration.Default.ImageFormatsManager.FindEncoder(format));
        }
    }
}
