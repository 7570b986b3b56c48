// Stand-in for the Windows API code pack's open dialog: hands on to WPF's own OpenFileDialog and OpenFolderDialog,
// which show the system dialog on Windows.
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public class CommonOpenFileDialog
    {
        public string DefaultDirectory { get; set; }

        public bool IsFolderPicker { get; set; }

        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        /// <summary>
        /// The chosen file or folder, once the dialog closed with Ok.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if(IsFolderPicker)
            {
                var folderDialog = new Microsoft.Win32.OpenFolderDialog { DefaultDirectory = DefaultDirectory };
                if(folderDialog.ShowDialog() == true)
                {
                    FileName = folderDialog.FolderName;
                    return CommonFileDialogResult.Ok;
                }
                return CommonFileDialogResult.Cancel;
            }

            var fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                DefaultDirectory = DefaultDirectory,
                Filter = string.Join("|", Filters.Select(f => f.ToFilterString()))
            };
            if(fileDialog.ShowDialog() == true)
            {
                FileName = fileDialog.FileName;
                return CommonFileDialogResult.Ok;
            }
            return CommonFileDialogResult.Cancel;
        }
    }
}
