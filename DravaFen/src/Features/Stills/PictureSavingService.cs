/*
 * Writes captured still images to disk at paths from PathService. Raw DNG data is recognised by
 * its TIFF byte-order header. DNG streams are copied byte for byte. Other streams are either
 * decoded and saved through ExifLibrary or handed to ExifService together with the current time
 * from the time source. Each background write is awaited for at most 5000 ms. The methods that
 * take a path return null instead of writing over an existing file. After a completed write the
 * stream is closed and PictureSaved fires with the file.
 */
using ExifLibrary;
using SoldeNia.Core.Interfaces;
using DravaFen.API.Interfaces;
using DravaFen.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Features.Stills
{
    public class PictureSavingService : IAsyncPictureSaver
    {
        /// <summary>
        /// In milliseconds; shared by the DNG write and the EXIF write.
        /// </summary>
        private const int Timeout = 5000;
        private readonly PathService pathService;
        private readonly ITimeSourceService timeSourceService;

        public PictureSavingService(PathService pathService, ExifService exifService, ITimeSourceService timeSourceService)
        {
            this.pathService = pathService;
            ExifService = exifService;
            this.timeSourceService = timeSourceService;
        }

        public event EventHandler<FileInfo> PictureSaved;

        public ExifService ExifService { get; }

        /// <summary>
        /// Copies the whole stream into memory, then writes it in one call. A timeout only stops
        /// the wait; the background copy keeps running, and the caller still gets a
        /// TimeoutException. A failed copy or write is thrown to the caller.
        /// </summary>
        public static async Task WriteDngAsync(Stream stream, string path)
        {
            var action = Task.Run(async () =>
            {
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                var imageBytes = ms.ToArray();

                using var f = File.Create(path);
                await f.WriteAsync(imageBytes, 0, imageBytes.Length);
            });

            if (await Task.WhenAny(action, Task.Delay(Timeout)) != action)
            {
                throw new TimeoutException("Failed to write the file to storage:\n" + path);
            }
            await action;
        }

        public static async Task WriteJpgAsync(Stream stream, string path)
        {
            try
            {
                // A failure in either decoding or saving comes back as InvalidOperationException,
                // with the original as the inner exception.
                var imageFile = await ImageFile.FromStreamAsync(stream);
                await imageFile.SaveAsync(path);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Unsupported image format or corrupted stream.", ex);
            }
        }

        public async Task<FileInfo> SavePictureAddExifAsync(Stream imageStream)
        {
            // DNG data gets no EXIF and goes through SavePictureAsync.
            if (IsDng(imageStream))
            {
                var path = pathService.GetParsedPath("dng");
                try
                {
                    var gimmeFile = await SavePictureAsync(imageStream, path);
                    return gimmeFile;
                }
                catch (Exception ex)
                {

                    // If the write failed but the file exists anyway, the original error is
                    // rethrown. If the file is missing, a generic error takes its place.
                    if (!File.Exists(path))
                    {
                        throw new Exception("[Raw image] File doesnt exist");
                    }
                    else
                        throw ex;
                }
            }
            else
            {
                try
                {
                    // Decoding advances the stream, so it is rewound for the EXIF write that
                    // follows.
                    var imageFile = await ImageFile.FromStreamAsync(imageStream);
                    imageStream.Position = 0;
                    // The decoded format's enum name, lower-cased, becomes the file extension.
                    var path = pathService.GetParsedPath(imageFile.Format.ToString().ToLower());
                    return await SavePictureAddExifAsync(imageStream, path);
                }
                catch (Exception exc)
                {
                    // A TimeoutException from the inner save is also wrapped here.
                    throw new InvalidOperationException("Unsupported image format or corrupted stream.", exc);
                }
            }
        }

        /// <summary>
        /// Returns null for an empty or already used path, for a faulted write, and for a write
        /// that finished without leaving the file. If the write outlasts Timeout it throws
        /// TimeoutException; the stream is then left open and the write keeps running.
        /// </summary>
        public async Task<FileInfo> SavePictureAddExifAsync(Stream imageStream, string path)
        {
            if (string.IsNullOrEmpty(path) || File.Exists(path))
            {
                return null;
            }

            var action = Task.Run(async () =>
            {
                await ExifService.WriteFileWithExifAsync(path, imageStream, timeSourceService.Now());
            });

            if (await Task.WhenAny(action, Task.Delay(Timeout)) == action)
            {
                imageStream.Close();
                // The fault is observed here and turned into a null result, not rethrown.
                if (action.Exception != null)
                {
                    return null;
                }
                if (File.Exists(path))
                {
                    var gimmeFile = new FileInfo(path);
                    PictureSaved?.Invoke(this, gimmeFile);
                    return gimmeFile;
                }
            }
            else
            {
                throw new TimeoutException("Failed to write the file to storage:\n" + path);
            }
            return null;
        }

        public async Task<FileInfo> SavePictureAsync(Stream imageStream)
        {
            // Non-DNG streams get ".jpeg" without being decoded first; WriteJpgAsync decodes them
            // later.
            var fileExtension = "jpeg";
            if (IsDng(imageStream))
            {
                fileExtension = "dng";
            }
            var path = pathService.GetParsedPath(fileExtension);
            return await SavePictureAsync(imageStream, path);
        }

        public async Task<FileInfo> SavePictureAsync(Stream imageStream, string path)
        {
            if (string.IsNullOrEmpty(path) || File.Exists(path))
            {
                return null;
            }

            var file = new FileInfo(path);

            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Folders made by the directory template are created before writing.
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }

            // Here the extension, not the stream content, chooses the writer.
            if (path.EndsWith(".dng"))
            {
                await WriteDngAsync(imageStream, path);
            }
            else
            {
                await WriteJpgAsync(imageStream, path);
            }
            // Reached only after a successful write; an exception from either writer leaves the
            // stream open.
            imageStream.Close();

            if (!File.Exists(path))
            {
                throw new Exception("Failed to write the file to storage:\n" + path);
            }

            PictureSaved?.Invoke(this, file);
            return file;
        }

        /// <summary>
        /// Peeks at the first bytes and puts the position back when the stream can seek. A stream
        /// that can't seek stays moved forward by the bytes read. Buffer bytes that were not filled
        /// keep their zero value, so a short stream does not match.
        /// </summary>
        private bool IsDng(Stream stream)
        {
            if (stream == null || !stream.CanRead)
            {
                return false;
            }

            // Save the original position
            long originalPosition = 0;
            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
            }

            // Read the first 4 bytes of the stream
            Span<byte> buffer = stackalloc byte[4];

            stream.Read(buffer);

            // Reset the stream position to the same position as before
            if (stream.CanSeek)
            {
                stream.Position = originalPosition;
            }
            // Check if the bytes match the TIFF header signatures
            return (buffer[0] == 0x49 && buffer[1] == 0x49 && buffer[2] == 0x2A && buffer[3] == 0x00) || // II*\0
                   (buffer[0] == 0x4D && buffer[1] == 0x4D && buffer[2] == 0x00 && buffer[3] == 0x2A);   // MM\0*
        }
    }
}
