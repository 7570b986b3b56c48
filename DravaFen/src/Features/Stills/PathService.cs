/*
 * Builds picture file paths by passing a template plus an extension to a parsing service, and
 * checks whether a path can be written to. A valid UNC path passes at once. A local path needs an
 * existing drive root with at least 300,000,000 bytes free. PathTemplate can only be set from
 * outside, and each parse puts it in front of the extension.
 */
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Helpers;
using System.IO;

namespace DravaFen.Features.Stills
{
    public class PathService
    {
        private readonly IPathParsingService pathParsingService;

        public PathService(int id, IPathParsingService pathParsingService)
        {
            Id = id;
            this.pathParsingService = pathParsingService;
        }

        public int Id { get; }

        public IPathParsingService PathParsingService { get => pathParsingService; }
        public string PathTemplate { private get; set; }

        /// <summary>
        /// The checks run in order and the first failing one fills errorMessage. On success
        /// errorMessage stays empty.
        /// </summary>
        public static bool IsPathValid(string path, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (Paths.IsValidUNCPath(path, out _))
            {
                return true;
            }

            // A path that begins with two backslashes but failed the UNC check is rejected here
            // instead of being treated as a local path.
            if (path.StartsWith("\\\\"))
            {
                errorMessage = "Invalid UNC path: " + path + $"\nPlease check the path and try again.";
                return false;
            }

            var driveInfo = Path.GetPathRoot(path);
            // Rejects paths with no root, such as relative paths, and roots made only of slashes.
            // Also rejects drive roots that do not exist.
            if (string.IsNullOrEmpty(driveInfo) || string.IsNullOrEmpty(driveInfo.Trim('/', '\\')) || !Directory.Exists(driveInfo))
            {
                errorMessage = "The drive " + driveInfo + $" is not valid. Please check the path and try again.";
                return false;
            }

            // A UNC root passes here without the free-space check.
            if (Paths.IsValidUNCPath(driveInfo, out _))
            {
                return true;
            }

            var drive = new DriveInfo(driveInfo);
            if (drive.AvailableFreeSpace < 300_000_000)
            {
                errorMessage = $"There is less than 300MB of space on the drive {driveInfo}. Please free up space to continue.";
                return false;
            }
            return true;
        }

        public string GetParsedPath(string fileExtension)
        {
            // "jpg" and ".jpg" both give PathTemplate + ".jpg".
            if (!fileExtension.StartsWith("."))
            {
                fileExtension = "." + fileExtension;
            }
            return pathParsingService.Parse(PathTemplate + fileExtension);
        }

        public bool IsPathValid(out string errorMessage)
            => IsPathValid(GetParsedPath(".jpg"), out errorMessage);
    }
}
