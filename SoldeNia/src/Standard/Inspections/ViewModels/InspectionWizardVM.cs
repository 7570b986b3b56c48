/*
 * Holds the state of a wizard that either names a new inspection folder under a chosen directory
 * or opens an existing one. Setting the name or the directory recomputes whether the name is
 * legal, whether that folder already exists and the overall IsValid flag, which gates
 * ValidateInspectionCmd. Creating and opening both go through Start, which makes sure the folder
 * exists, switches to the loading state and raises InspectionOpening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Standard.Helpers;

namespace SoldeNia.Standard.Inspections.ViewModels;



public class InspectionWizardVM : ObservableObject
{
    #region Fields

    private RelayCommand clearCmd;
    private RelayCommand createCmd;
    private DirectoryInfo inspectionDirectory;

    private bool inspectionFileExists;

    private string inspectionName;

    private bool isInspectionNameValid;

    private bool isLoading;

    private bool isValid;

    private RelayCommand<DirectoryInfo> openExistingCmd;
    private RelayCommand openFolderCmd;

    private RelayCommand<DirectoryInfo> setDirectoryCmd;

    private RelayCommand validateInspectionCmd;
    /// <summary>
    /// Starts at 6, the value ClearCmd restores; Start sets it to 8.
    /// </summary>
    private int dataFinishedSlide = 6;

    #endregion Fields

    #region Events

    /// <summary>
    /// Raised last in Start with the inspection folder, which exists by then.
    /// </summary>
    public event EventHandler<DirectoryInfo> InspectionOpening;
    #endregion Events

    #region Properties

 
    public RelayCommand ClearCmd
    {
        get
        {
            // Because the name is cleared first, the directory setter then sees an empty name and
            // skips its recomputation.
            return clearCmd ?? (clearCmd = new RelayCommand(() =>
            {
                InspectionName = string.Empty;
                InspectionDirectory = null;
                IsInspectionNameValid = false;
                DataFinishedSlide = 6;
            }));
        }
    }




    public RelayCommand CreateCmd
    {
        get
        {
            return createCmd ?? (createCmd = new RelayCommand(() =>
            {
                // The can-execute check ensures a directory is set, so InspectionFile cannot
                // dereference null, and that no folder of that name exists yet.
                DirectoryInfo d = new(InspectionFile);
                Start(d);

            }
            , () => InspectionDirectory != null && IsInspectionNameValid && !InspectionFileExists));
        }
    }
    public int DataFinishedSlide
    {
        get => dataFinishedSlide;
        private set
        {
            Set(ref dataFinishedSlide, value);
        }
    }
    public DirectoryInfo InspectionDirectory
    {
        get => inspectionDirectory;
        private set
        {
            if (Set(ref inspectionDirectory, value))
            {
                // InspectionFile needs both parts, so with an empty name only the directory is
                // stored.
                if (!string.IsNullOrEmpty(inspectionName))
                {
                    // The inspection is a folder, so its existence is checked with
                    // Directory.Exists.
                    InspectionFileExists = Directory.Exists(InspectionFile);

                    IsValid = IsInspectionNameValid && InspectionDirectory != null &&
                              InspectionDirectory.Exists && !InspectionFileExists;
                }
            }
        }
    }

    /// <summary>
    /// Throws if InspectionDirectory is null. Example: directory C:\Data and name Site1 give
    /// C:\Data\Site1.
    /// </summary>
    public string InspectionFile => Path.Combine(InspectionDirectory.FullName, InspectionName);

    public bool InspectionFileExists
    {
        get => inspectionFileExists;
        private set
        {
            Set(ref inspectionFileExists, value);
        }
    }


    public string InspectionName
    {
        get => inspectionName;
        set
        {
            if (Set(ref inspectionName, value))
            {
                IsInspectionNameValid = !string.IsNullOrEmpty(InspectionName) &&
                                        Paths.IsLegalFileOrFolderName(InspectionName, FileSystem.PFileSystem, true);


                if (InspectionDirectory != null)
                {
                    InspectionFileExists = Directory.Exists(InspectionFile);

                    IsValid = IsInspectionNameValid && InspectionDirectory != null &&
                              InspectionDirectory.Exists && !InspectionFileExists;
                }
            }
        }
    }

    public bool IsInspectionNameValid
    {
        get => isInspectionNameValid;
        private set
        {
            Set(ref isInspectionNameValid, value);
        }
    }

    public bool IsLoading
    {
        get => isLoading;
        set => Set(ref isLoading, value);
    }

    public bool IsValid
    {
        get => isValid;
        set
        {
            Set(ref isValid, value);
        }
    }





    public RelayCommand<DirectoryInfo> OpenExistingCmd
    {
        get
        {
            return openExistingCmd ?? (openExistingCmd = new RelayCommand<DirectoryInfo>(path =>
                {
                    // The name is set before the directory so that the directory setter, which
                    // needs a non-empty name, recomputes existence and validity.
                    InspectionName = path.Name;
                    InspectionDirectory = path;
                    Start(path);
                })
            );
        }
    }



    public RelayCommand OpenFolderCmd
    {
        get
        {
            return openFolderCmd ?? (openFolderCmd = new RelayCommand(() =>
            {
                // The can-execute check keeps this from running with a null directory.
                Process.Start("explorer.exe", InspectionDirectory.FullName);
            }, () => InspectionDirectory != null));
        }
    }



    public RelayCommand<DirectoryInfo> SetDirectoryCmd
    {
        get
        {
            return setDirectoryCmd ?? (setDirectoryCmd = new RelayCommand<DirectoryInfo>(
                    d => { InspectionDirectory = d; }
                )
            );
        }
    }

    public RelayCommand ValidateInspectionCmd
    {
        get
        {
            // Executing does nothing; the command only exposes IsValid as its can-execute state.
            return validateInspectionCmd ?? (validateInspectionCmd = new RelayCommand(
                    () => { }
                    , () => IsValid
                )
            );
        }
    }

    #endregion Properties
 
    #region Methods

    public void Start(DirectoryInfo path)
    {
        if (path == null)
            throw new ArgumentNullException(nameof(path));

        // Creating a missing folder lets both CreateCmd and OpenExistingCmd use this method; an
        // existing folder is left as is apart from its last-access time.
        if (!Directory.Exists(path.FullName))
            Directory.CreateDirectory(path.FullName);

        Directory.SetLastAccessTime(path.FullName, DateTime.Now);
        IsLoading = true;
        DataFinishedSlide = 8;
        InspectionOpening?.Invoke(this, path);
    }

    #endregion Methods
}
