/*
 * Mirrors the camera's four file-naming templates and the refresh flag as bindable properties.
 * Values flow in from RayfinFileService through its change events; user edits sit only in this
 * view model until ApplyCmd passes them to the service setters, which assign the service property
 * first and so raise the same events back here. UpdateCmd reloads all four templates from the
 * camera through the service.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.Core.Desktop.Messaging.Interfaces;

namespace DravaFen.Features.Rayfin
{
    public class RayfinFileVM : ObservableObject
    {
        private readonly IDialogService dialogService;
        private readonly RayfinFileService rayfinFileService;
        /// <summary>
        /// The command fields start null and are built on the first getter call, then reused for
        /// later bindings.
        /// </summary>
        private RelayCommand applyCmd;
        private bool isRefreshRequired;
        private string recordingdirectory;
        private string recordingfilename;
        private string stilldirectory;
        private string stillfilename;
        private RelayCommand updateCmd;

        /// <summary>
        /// The service's change events push its values into this view model so the bindings follow
        /// loads and applies.
        /// </summary>
        public RayfinFileVM(RayfinFileService rayfinFileService, IDialogService dialogService)
        {
            rayfinFileService.StillDirectoryTemplateChanged += (_, e) => this.StillDirectory = e;
            rayfinFileService.StillFilenameTemplateChanged += (_, e) => this.StillFilename = e;
            rayfinFileService.RecordingDirectoryTemplateChanged += (_, e) => this.RecordingDirectory = e;
            rayfinFileService.RecordingFilenameTemplateChanged += (_, e) => this.RecordingFilename = e;
            rayfinFileService.IsRefreshRequiredChanged += (_, e) => this.IsRefreshRequired = e;

            this.rayfinFileService = rayfinFileService;
            this.dialogService = dialogService;
        }

        public RelayCommand UpdateCmd
        {
            get
            {
                // The async lambda runs as fire-and-forget, and LoadSettings swallows its own
                // failures, so a failed reload shows nothing to the user.
                return updateCmd ?? (updateCmd = new RelayCommand(async () => await rayfinFileService.LoadSettings()));
            }
        }

        public RelayCommand ApplyCmd
        {
            get
            {
                return applyCmd ?? (applyCmd = new RelayCommand(async () =>
                {
                    try
                    {
                        // Only exceptions land in the catch below; a setter returning false is
                        // reported by ApplyFileSettings itself and does not throw.
                        await ApplyFileSettings();
                    }
                    catch (Exception ex)
                    {
                        dialogService.ShowDialog(ex.Message, "DeepView", MessageBoxButton.OK);
                    }
                }));
            }
        }

        /// <summary>
        /// Gets a bool value that indicates whether or not the settings
        /// match the currently stored Rayfin settings
        /// </summary>
        public bool IsRefreshRequired
        {
            get => isRefreshRequired;
            // The setter is private, so only the service's IsRefreshRequiredChanged event changes
            // the flag.
            private set
            {
                Set(nameof(IsRefreshRequired), ref isRefreshRequired, value);
            }
        }

        public RayfinFileService RayfinFileService => rayfinFileService;

        public string RecordingDirectory
        {
            get => recordingdirectory;
            set
            {
                // Set raises PropertyChanged only when the value differs, so the value echoed back
                // by the service during an apply causes no second notification.
                Set(nameof(RecordingDirectory), ref recordingdirectory, value);
            }
        }

        public string RecordingFilename
        {
            get => recordingfilename;
            set
            {
                Set(nameof(RecordingFilename), ref recordingfilename, value);
            }
        }

        public string StillDirectory
        {
            get => stilldirectory;
            set
            {
                Set(nameof(StillDirectory), ref stilldirectory, value);
            }
        }

        public string StillFilename
        {
            get => stillfilename;
            set
            {
                Set(nameof(StillFilename), ref stillfilename, value);
            }
        }

        /// <summary>
        /// All four templates are sent even if an earlier one fails, and each failure shows its own
        /// dialog. A recording in progress also makes the recording templates fail with this
        /// message.
        /// </summary>
        public async Task ApplyFileSettings()
        {
            // An exception from any setter skips the remaining templates and yields a single
            // dialog from ApplyCmd. The order of the calls is recording directory, still
            // directory, recording filename, still filename.
            if (!await rayfinFileService.SetRecordingDirectoryTemplate(RecordingDirectory))
            {
                dialogService.ShowDialog("Recording directory must have a valid name.", "DeepView", MessageBoxButton.OK);
            }

            // Still templates are not blocked by a running recording, so this dialog appears only
            // when the camera answers with a non-success status.
            if (!await rayfinFileService.SetStillDirectoryTemplate(StillDirectory))
            {
                dialogService.ShowDialog("Still directory must have a valid name.", "DeepView", MessageBoxButton.OK);
            }

            if (!await rayfinFileService.SetRecordingFilenameTemplate(RecordingFilename))
            {
                dialogService.ShowDialog("Recording filename must have a valid name.", "DeepView", MessageBoxButton.OK);
            }

            if (!await rayfinFileService.SetStillFilenameTemplate(StillFilename))
            {
                dialogService.ShowDialog("Still filename must have a valid name.", "DeepView", MessageBoxButton.OK);
            }
        }
    }
}
