/*
 * Turns the strobe off when the picture source switches to a FrameGrabService while the selected
 * input is a RayfinRTSPInputVM that has started. The constructor subscribes to
 * SelectedPictureTakerChanged and keeps the LED settings and input monitor for the handler to
 * read.
 */
using DravaFen.API.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Services;

namespace DravaFen.Features.Rayfin {
	/// <summary>
	/// Service that disables the strobe if the user has a started <see cref="RayfinRTSPInputVM"/> and switches to the <see cref="FrameGrabService"/>.
	/// </summary>
	public class StrobeDisableService {
		private readonly SymeBex.FenreRia.Services.InputMonitorService inputMonitorService;
		private LEDSettingsVM ledSettings;

		public StrobeDisableService(DravaFen.Features.Stills.PictureSourceSelectionService pictureSourceSelectionService, LEDSettingsVM ledSettings, SymeBex.FenreRia.Services.InputMonitorService inputMonitorService) {
			this.ledSettings = ledSettings;
			this.inputMonitorService = inputMonitorService;
			pictureSourceSelectionService.SelectedPictureTakerChanged += PictureSourceSelectionService_SelectedPictureTakerChanged;
		}

		private void PictureSourceSelectionService_SelectedPictureTakerChanged(object sender, IAsyncPictureTaker e) {
			// Both checks must pass; any other source, any other input type, or a stopped input
			// leaves the strobe alone.
			if (e is FrameGrabService && inputMonitorService.SelectedInput is RayfinRTSPInputVM r) {
				if (r.IsStarted == true) {
					// False is passed as the command parameter.
					this.ledSettings.SetStrobeCmd.Execute(false);
				}
			}
		}
	}
}
