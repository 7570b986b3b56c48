/*
 * Exposes one cached command that shows a file dialog filtered to ".si" files, opening on the "R:"
 * default directory, and on confirmation hands the chosen file to the command given as its
 * parameter.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace SoldeNia.Standard.Inspections.Services;

public class InspectionFilePickingService
{
    private RelayCommand<ICommand> openFileCmd;

    public RelayCommand<ICommand> OpenFileCmd
    {
        get
        {
            return openFileCmd ?? (openFileCmd = new RelayCommand<ICommand>(c =>
                    {
                        CommonOpenFileDialog fbd = new()
                        {
                            DefaultDirectory = "R:",
                           
                        };

                        fbd.Filters.Add(new CommonFileDialogFilter("SoldeNia Inspection", ".si"));

                        if (fbd.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                          
                            // The callback receives a FileInfo rather than a path string; with a
                            // null command the selection is dropped.
                            c?.Execute(new FileInfo(fbd.FileName));
                        }
                    }
                )
            );
        }
    }
}
