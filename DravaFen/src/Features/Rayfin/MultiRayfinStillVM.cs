/*
 * Runs still captures and RDI sessions on several cameras at once by fanning each command out to
 * the media capture services whose Id is in the control view model's started camera IDs. Each
 * command runs the per-camera calls in parallel and awaits them together, and an exception from
 * one camera is swallowed so the rest still finish. While a capture runs, handlers are attached to
 * save events of the first started camera and forwarded as StillTaken. The control view model's
 * IsAllRayfinsChanged event picks the picture taker for every camera and attaches the RDI state
 * handlers, which keep IsMultiRDI and IsMultiRDIing in step with the cameras.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using DravaFen.Features.Stills;
using DravaFen.MediaCaptureWizard;
using DravaFen.Services;
using SymeBex.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class MultiRayfinStillVM : ObservableObject
    {
		/// <summary>
		/// Raised with null arguments by every save handler below, so subscribers learn that a
		/// capture finished but not which file or camera.
		/// </summary>
		public event EventHandler StillTaken;

        private readonly IDispatcher dispatcher;
        private readonly IDialogService dialog;
        /// <summary>
        /// Every entry gets the same stills path in UpdatePathTemplate; a null list makes that
        /// update do nothing.
        /// </summary>
        private readonly List<PathService> picturePathServices;
        /// <summary>
        /// One service per camera, matched to started cameras by Id; several methods call First()
        /// on it, which throws on an empty sequence.
        /// </summary>
        private readonly IEnumerable<MediaCaptureService> mediaCaptureServices;
        private readonly MultiRayfinControlVM multiRayfinControlVM;
        private readonly PathService pathService;
        private readonly GridPathSourceService gridPathSourceService;

        public MultiRayfinStillVM(IDispatcher dispatcher,
            IDialogService dialog,
            List<PathService> picturePathServices,
            IEnumerable<MediaCaptureService> mediaCaptureServices,
            MultiRayfinControlVM multiRayfinControlVM,
            PathService pathService,
            GridPathSourceService gridPathSourceService)
		{
			this.dispatcher = dispatcher;
			this.dialog = dialog;
			this.picturePathServices = picturePathServices;
			this.mediaCaptureServices = mediaCaptureServices;
			this.multiRayfinControlVM = multiRayfinControlVM;
			this.pathService = pathService;
			this.gridPathSourceService = gridPathSourceService;
			// The RDI state handlers are attached only inside this handler, so RDI syncing begins
			// after the first IsAllRayfinsChanged event.
			multiRayfinControlVM.IsAllRayfinsChanged += MultiRayfinControlVM_IsAllRayfinsChanged;
		}

		#region Stills
		RelayCommand takeInternalPictureCmd;
		public RelayCommand TakeInternalPictureCmd => takeInternalPictureCmd ?? (takeInternalPictureCmd = new RelayCommand(async () =>
		{
			// Only the first started camera is subscribed, so StillTaken fires once per capture
			// round rather than once per camera. Nothing happens if no camera is started.
			if (!GetPictureTakingVMs().Any())
				return;
			GetPictureTakingVMs().First().InternalRayfinPictureSaved += MultiRayfinStillVM_InternalRayfinPictureSaved;

			// Each camera gets its own Task.Run, so one slow camera does not hold up the start of
			// the others.
			await Task.WhenAll(GetPictureTakingVMs().Select(vm => Task.Run(async () =>
			{
				try
				{
					// The returned task is awaited, so the WhenAll completes once each picture
					// is saved.
					await vm.RayfinInternalTakePictureAsync();
				}
				catch (Exception)
				{
				}
			})));

			// The started set is queried again here, so the handler is removed from every camera
			// started now, not just the one it was attached to.
			Parallel.ForEach(GetPictureTakingVMs(), (r, _) =>
			{
				r.InternalRayfinPictureSaved -= MultiRayfinStillVM_InternalRayfinPictureSaved;
			});
		}));

		RelayCommand takePictureCmd;
		public RelayCommand TakePictureCmd
		{
			get
			{
				return takePictureCmd
					?? (takePictureCmd = new RelayCommand(async () =>
					{
						// An invalid folder shows a dialog and stops before any camera is touched;
						// the template is then refreshed so new files get the current time.
						if(!CheckPath())
							return;

						UpdatePathTemplate();

						if (!GetPictureTakingVMs().Any())
							return;
						// External stills report through the saving service's PictureSaved, and
						// internal ones through the view model event, so both kinds of capture
						// reach StillTaken.
						mediaCaptureServices.First().PictureSavingService.PictureSaved += PictureSavingService_PictureSaved;
						GetPictureTakingVMs().First().InternalRayfinPictureSaved += MultiRayfinStillVM_InternalRayfinPictureSaved;

						await Task.WhenAll(GetPictureTakingVMs().Select(vm => Task.Run(async () =>
						{
							try
							{
								await vm.TakePictureAsync();
							}
							catch (Exception)
							{
							}
						})));

						Parallel.ForEach(GetPictureTakingVMs(), (r, _) =>
						{
							r.InternalRayfinPictureSaved -= MultiRayfinStillVM_InternalRayfinPictureSaved;
						});
						// Detached from every service, not only the first, so none stays attached
						// after the round.
						Parallel.ForEach(mediaCaptureServices, (r, _) =>
						{
							r.PictureSavingService.PictureSaved -= PictureSavingService_PictureSaved;
						});


					}));
			}
		}
        #endregion

        #region RDI
        RelayCommand startInternalRDICmd;
        public RelayCommand StartInternalRDICmd => startInternalRDICmd ?? (startInternalRDICmd = new RelayCommand(async () =>
        {
            // The rate is set on every started camera first, and the 200 ms wait separates that
            // from the start calls.
            Parallel.ForEach(GetRDIVMs(), r =>
            {
                r.RDIRate = 0.5;
            });

            await Task.Delay(200);
            await Task.WhenAll(GetRDIVMs().Select(vm => Task.Run(() =>
            {
                try
                {
                    vm.StartInternalRDI();
                }
                catch (Exception)
                {
                }
            })));
        }));

        private RelayCommand startRDICmd;
        public RelayCommand StartRDICmd => startRDICmd ?? (startRDICmd = new RelayCommand(async () =>
        {
			if (!CheckPath())
				return;

            UpdatePathTemplate();

            Parallel.ForEach(GetRDIVMs(), r =>
            {
                r.RDIRate = 0.5;
            });

            await Task.Delay(200);
            await Task.WhenAll(GetRDIVMs().Select(vm => Task.Run(() =>
            {
                try
                {
                    vm.StartRDI();
                }
                catch (Exception)
                {
                }
            })));

			// Set once all start calls have returned, even if some of them threw, because those
			// exceptions are swallowed.
			IsMultiRDIing = true;
		}));

		private RelayCommand multiSelectCmd;
		public RelayCommand MultiSelectCmd => multiSelectCmd ?? (multiSelectCmd = new RelayCommand(() =>
		{
			Parallel.ForEach(mediaCaptureServices, p =>
			{
				p.PictureSourceSelectionService.SelectCmd.Execute(null);
			});
		}));
		private RelayCommand stopRDICmd;
        public RelayCommand StopRDICmd => stopRDICmd ?? (stopRDICmd = new RelayCommand(async () =>
        {
            await Task.WhenAll(GetRDIVMs().Select(vm => Task.Run(() =>
            {
                try
                {
                    // Each stop command runs through the dispatcher, even though the surrounding
                    // call runs on a pool thread.
                    dispatcher.Invoke(() => vm.StopRDICmd.Execute(null));
                }
                catch (Exception)
                {
                }
            })));

            IsMultiRDIing = false;
		}));

		private RelayCommand stopInternalRDICmd;
		public RelayCommand StopInternalRDICmd => stopInternalRDICmd ?? (stopInternalRDICmd = new RelayCommand(async () =>
		{
			await Task.WhenAll(GetRDIVMs().Select(vm => Task.Run(() =>
			{
				try
				{
                    dispatcher.Invoke(() => vm.StopInternalRDICmd.Execute(null));
				}
				catch (Exception)
				{
				}
			})));
		}));
		#endregion


		private bool isMultiRDI;
		public bool IsMultiRDI
		{
			get => isMultiRDI;
			// Set raises a change notification only when the value differs, but the value is
			// pushed to every started camera either way.
			set
			{
				Set(() => IsMultiRDI, ref isMultiRDI, value);
				Parallel.ForEach(GetRDIVMs(), r => r.IsRDI = value);

				isMultiRDI = value;
			}
		}

		private bool isMultiRDIing;
		public bool IsMultiRDIing
		{
			get => isMultiRDIing;
			set
			{
				Set(() => IsMultiRDIing, ref isMultiRDIing, value);
				isMultiRDIing = value;
			}
		}

        /// <summary>
        /// The inequality check ends the loop: setting IsMultiRDI writes IsRDI on every camera, and
        /// their echoed events then match. For example, camera A turns RDI on while IsMultiRDI is
        /// false, so every started camera is switched on too.
        /// </summary>
        private void Rdivm_IsRDIChanged(object sender, bool e)
        {
            if (IsMultiRDI != e)
            {
                if (multiRayfinControlVM.IsActive)
                    IsMultiRDI = e;
            }
        }

		private void Rdivm_IsRDIingChanged(object sender, bool e)
		{
            if (!multiRayfinControlVM.IsActive)
                return;

			try
			{
				// Everything is detached first, so handlers stay on at most one running camera
				// whichever camera changed.
				Parallel.ForEach(GetRDIVMs(), (r, _) =>
				{
					r.InternalRayfinPictureSaved -= Rdivm_InternalRayfinPictureSaved;
				});
				Parallel.ForEach(mediaCaptureServices, (r, _) =>
				{
					r.PictureSavingService.PictureSaved -= PictureSavingService_PictureSaved;
				});

				// Only the first running camera, in service order, gets the handlers. For example,
				// if cameras 1 and 2 are running and 1 stops, they move to camera 2.
				foreach (var rdivm in GetRDIVMs())
				{
					if (rdivm is null)
						continue;

					if (rdivm.IsRDIing)
					{
						rdivm.InternalRayfinPictureSaved += Rdivm_InternalRayfinPictureSaved;
						// The match always exists, because this view model came from a service
						// with that same Id.
						mediaCaptureServices.Where(r => r.Id == rdivm.Id).First().PictureSavingService.PictureSaved += PictureSavingService_PictureSaved;
						IsMultiRDIing = true;
						break;
					}
				}

				if (GetRDIVMs().All(r => !r.IsRDIing))
				{
					Parallel.ForEach(GetRDIVMs(), (r, _) =>
					{
						r.InternalRayfinPictureSaved -= Rdivm_InternalRayfinPictureSaved;
					});
					Parallel.ForEach(mediaCaptureServices, (r, _) =>
					{
						r.PictureSavingService.PictureSaved -= PictureSavingService_PictureSaved;
					});
					IsMultiRDIing = false;
				}
			}
			catch (Exception _)
			{
			}

			// Runs even if the block above threw: any camera in internal RDI switches the control
			// view model into multi-internal mode.
			if (GetRDIVMs().Any(r => r.IsInternalRDIing) && !multiRayfinControlVM.IsMultiInternal)
				multiRayfinControlVM.IsMultiInternal = true;
		}

		private bool CheckPath()
		{
			if (!pathService.IsPathValid(out string status))
			{
				dialog.Show("The directory configuration for Priority Mode and Sync Mode are independent. Please select a folder from the lower right Folder Settings button while in Sync Mode.", "Vantage", MessageBoxButton.OK);
				return false;
			}
			return true;
		}

		private void UpdatePathTemplate()
		{
			if (picturePathServices is null) return;

			// The directory comes from the expanded template but the file name from the raw one,
			// so file name tokens stay for later expansion. For example, root\{A}\shot{B}.png,
			// where {A} expands to X, gives root\X\shot{B} with the extension dropped.
			var expandedFullPath = PathParsingService.Parse(gridPathSourceService.GetFullPathTemplate(),
								   DateTime.Now,
								   "${type}");
			string directory = Path.GetDirectoryName(expandedFullPath);
			string fileName = Path.GetFileNameWithoutExtension(gridPathSourceService.GetFullPathTemplate());
			string stillsPath = Path.Combine(directory, fileName);

			Parallel.ForEach(picturePathServices, p =>
			{
				p.PathTemplate = stillsPath;
			});
		}


		private void MultiRayfinControlVM_IsAllRayfinsChanged(object sender, bool e)
        {
            // Nothing changes while the control view model is inactive, not even the picture taker
            // selection.
            if (!multiRayfinControlVM.IsActive)
                return;

            if (!e)
            {
                Parallel.ForEach(mediaCaptureServices, p =>
                {
                    // First() throws if a service has no taker of the required type.
                    p.PictureSourceSelectionService.SelectedPictureTaker = p.PictureSourceSelectionService.PictureTakers.First(a => a is FrameGrabService);
                });
            }
            else
            {
                Parallel.ForEach(mediaCaptureServices, p =>
                {
                    p.PictureSourceSelectionService.SelectedPictureTaker = multiRayfinControlVM.IsMultiInternal
                        ? p.PictureSourceSelectionService.PictureTakers.First(a => a is RayfinInternalStillService)
                        : p.PictureSourceSelectionService.PictureTakers.First(b => b is RayfinStillService);
                });
            }

			foreach(var rdivm in GetRDIVMs())
			{
				// These are added again on every mode change and are never removed in this class.
				rdivm.IsRDIChanged += Rdivm_IsRDIChanged;
				rdivm.IsRDIingChanged += Rdivm_IsRDIingChanged;
			}

			// Earlier handlers are removed first so only one of each stays attached.
			foreach (var m in mediaCaptureServices)
			{
				m.PictureSavingService.PictureSaved -= AllRayfins_PictureSaved;
				m.PictureTakingVM.InternalRayfinPictureSaved -= AllRayfins_InternalRayfinPictureSaved;
			}
			// Attached to the first service even if that camera is not started, unlike the view
			// model event below.
			mediaCaptureServices.First().PictureSavingService.PictureSaved += AllRayfins_PictureSaved;

			if (!GetPictureTakingVMs().Any())
				return;

			GetPictureTakingVMs().First().InternalRayfinPictureSaved += AllRayfins_InternalRayfinPictureSaved;
		}

		/// <summary>
		/// The five handlers below do the same thing; as separate delegates, each can be removed
		/// with -= without detaching the others.
		/// </summary>
		private void AllRayfins_PictureSaved(object sender, System.IO.FileInfo e)
		{
			StillTaken?.Invoke(this, null);
		}

		private void AllRayfins_InternalRayfinPictureSaved(object sender, EventArgs e)
		{
			StillTaken?.Invoke(this, null);
		}

		private void Rdivm_InternalRayfinPictureSaved(object sender, EventArgs e)
		{
			StillTaken?.Invoke(this, null);
		}

		private void PictureSavingService_PictureSaved(object sender, System.IO.FileInfo e)
		{
			StillTaken?.Invoke(this, null);
		}

		private void MultiRayfinStillVM_InternalRayfinPictureSaved(object sender, EventArgs e)
		{
			StillTaken?.Invoke(this, null);
		}

		private IEnumerable<PictureTakingVM> GetPictureTakingVMs()
		{
			// Lazy, and the started IDs are re-read for each service, so every enumeration
			// reflects the current started set.
			return mediaCaptureServices.Where(m => multiRayfinControlVM.GetStartedRayfinIDs().Contains(m.Id)).Select(m => m.PictureTakingVM);
		}

		private IEnumerable<RDI.RDIVM> GetRDIVMs()
		{
			return mediaCaptureServices.Where(m => multiRayfinControlVM.GetStartedRayfinIDs().Contains(m.Id)).Select(m => m.RDIVM);
		}
	}
}
