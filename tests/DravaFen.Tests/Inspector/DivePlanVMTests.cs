/*
 * DivePlanVM takes one object both as folder lister and as the place a chosen inspection folder is
 * sent; Folders plays both roles and records each path it is given. The test checks the drive
 * list, the sorted tree under Root, and that selecting the same item twice sends its path once.
 */
using SoldeNia.Inspector.WPF.UI.Interfaces;
using SoldeNia.Inspector.WPF.UI.Models;
using SoldeNia.Inspector.WPF.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Tests.Inspector
{
    public class DivePlanVMTests
    {
        class Folders : IDirectoryService, IInspectionDirectoryService
        {
            /// <summary>
            /// Paths passed to SetInspectionDirectoryAsync, in call order.
            /// </summary>
            public readonly List<string> Chosen = new List<string>();

            public Task CreateDirectoryAsync(string directory) => Task.CompletedTask;

            public Task<IEnumerable<string>> GetDirectoriesAsync(string directory) =>
                Task.FromResult<IEnumerable<string>>(new[] { "Logs", "Data" });

            /// <summary>
            /// Drives come back in D, C order so the test can tell which view keeps that order and
            /// which sorts it.
            /// </summary>
            public Task<IEnumerable<string>> GetAllDrives() =>
                Task.FromResult<IEnumerable<string>>(new[] { "D:\\", "C:\\" });

            public Task SetInspectionDirectoryAsync(string directory)
            {
                Chosen.Add(directory);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void DrivesAreListedAndChoosingAFolderSendsItsPathOnce()
        {
            var folders = new Folders();
            var vm = new DivePlanVM(folders, folders);

            // Directories keeps the service's order, and each drive's FullName is expected without
            // a trailing backslash.
            Assert.Equal(new[] { "D:", "C:" }, vm.Directories.Select(d => d.Directory.FullName));
            // Root's children are sorted by name, so C:\ comes before D:\.
            Assert.Equal(new[] { "C:\\", "D:\\" }, vm.Root.SubDirectories.Select(d => d.Name));

            var drive = vm.Directories[1];
            vm.Selected = drive;
            // Selecting the same drive a second time sends nothing, as the expected Chosen list
            // shows.
            vm.Selected = drive;
            // Subfolders come back sorted, Data before Logs, each path joining the drive and the
            // folder name.
            drive.SetSubdirectories(new[] { "Logs", "Data" });
            Assert.Equal(new[] { "C:\\Data", "C:\\Logs" }, drive.SubDirectories.Select(d => d.Directory.FullName));
            // Index 1 is Logs after sorting, so its full path is the second one sent.
            vm.Selected = drive.SubDirectories[1];

            Assert.Equal(new[] { "C:", "C:\\Logs" }, folders.Chosen);
        }
    }
}
