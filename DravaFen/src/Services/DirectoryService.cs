/*
 * Offers file-system browsing as Task-returning calls that all finish synchronously: creating a
 * directory, listing the names of visible subdirectories, and listing drive names.
 */
using SoldeNia.Inspector.WPF.UI.Interfaces;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Services;

public class DirectoryService : IDirectoryService
{
    public Task CreateDirectoryAsync(string directory)
    {
        Directory.CreateDirectory(directory);

        return Task.CompletedTask;
    }

    public Task<IEnumerable<string>> GetDirectoriesAsync(string directory)
    {
        // A bare drive such as D: becomes D:\ so that the drive root is listed rather than the
        // current directory on that drive. Hidden directories are removed below.
        var result = Directory.GetDirectories(directory.EndsWith(":") ? directory + "\\" : directory).Select(d => new DirectoryInfo(d)).ToList();

        result.RemoveAll(d => d.Attributes.HasFlag(FileAttributes.Hidden));

        return Task.FromResult(result.Select(d => d.Name));
    }

    public Task<IEnumerable<string>> GetAllDrives()
    {
        var result = DriveInfo.GetDrives().Select(d => d.Name);
        return Task.FromResult(result);
    }
}
