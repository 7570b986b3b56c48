/*
 * Exposes one cached command that shows a folder-picker dialog opening on the "R:" default
 * directory and, once the user confirms, passes the chosen folder as a DirectoryInfo to the
 * command given as its parameter.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Input;

namespace SoldeNia.Standard.Inspections.Services;


public class FolderPickingService
{
    private RelayCommand<ICommand> selectDirectoryCmd;
    [SuppressMessage("ReSharper", "OutOfScopeOrDerivedType")]
    public RelayCommand<ICommand> SelectDirectoryCmd
    {
        get
        {
            // The command is built on first read and reused afterwards; a cancelled dialog or a
            // null parameter does nothing.
            return selectDirectoryCmd ?? (selectDirectoryCmd = new RelayCommand<ICommand>(c =>
                    {
                        CommonOpenFileDialog fbd = new()
                        {
                            IsFolderPicker = true,
                            DefaultDirectory = "R:"
                        };


                        if (fbd.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                            c?.Execute(new DirectoryInfo(fbd.FileName));
                        }
                    }
                )
            );
        }
    }
}
