/*
 * Groups everything that belongs to one video channel into a single object identified by ID: its
 * input, output, recording, streaming, overlay and connection services and view models. Apart from
 * IsActive, the members are plain auto-properties that raise no change notification. If one is
 * replaced after a view has bound to it, that binding does not see the change. AccessCodeService
 * receives a collection of these objects.
 */
using GalaSoft.MvvmLight;
using DravaFen.Features.Channels;
using DravaFen.Features.Data;
using DravaFen.Features.Edge;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Orphie;
using DravaFen.Features.RDI;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Recording;
using DravaFen.ViewModels;
using SymeBex.DVR.ViewModels;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Services
{
    public class PriorityVideo : ObservableObject
    {
        /// <summary>
        /// Backing field for IsActive; it is written through Set so that views are notified.
        /// </summary>
        bool isActive;

        public BlackboxService BlackboxService { get; set; }
        public ChannelNameVM ChannelNameVM { get; set; }
        public SignalRDataReceivingService DataReceivingService { get; set; }
        public Features.Reconnection.DropoutCounter DropoutCounter { get; set; }
        public EdgeWebRTCInputVM EdgeInputVM { get; set; }
        public EdgeWebRTCOutputVM EdgeOutputVM { get; set; }
        public EthernetInputConfigurationService EthernetInputConfigurationService { get; set; }
        public EthernetInputVM EthernetInputVM { get; set; }
        /// <summary>
        /// Channel number, used in the fallback display name.
        /// </summary>
        public int ID { get; set; }
        public InputMonitorService InputMonitorService { get; set; }
        public SoldeNia.Core.Desktop.Services.TransitionerService InputTransitionerService { get; set; }

        public bool IsActive
        {
            get => isActive;
            set => Set(ref isActive, value);
        }

        public MediaCaptureWizard.MediaCaptureService MediaCaptureService { get; set; }
        public NDIInputVM NDIInputVM { get; set; }
        public NDIOutputVM NDIOutputVM { get; set; }
        public NetworkStatsService NetworkStatsService { get; set; }
        public OrphieInputVM OrphieInputVM { get; set; }
        public PreviewVM PreviewVM { get; set; }
        public RayfinConnectionVM RayfinConnectionVM { get; set; }
        public RayfinService RayfinService { get; set; }
        public RayfinStorageService RayfinStorageService { get; set; }
        public RDIVM RDIVM { get; set; }
        public RecordingSelectionService RecordingSelectionService { get; set; }
        public SymeBex.Interfaces.IRecordingTimer? RecordingTimer { get; set; }
        public RTSPConnectionService RTSPConnectionService { get; set; }
        public DravaFen.Features.RTSPOutput.RTSPOutputVM RTSPOutputVM { get; set; }
        public UDPInputVM SRTInputVM { get; set; }
        public UDPOutputVM SRTOutputVM { get; set; }
        public DravaFen.Features.VideoOutput.VideoOutputVM SoldeNiaOutputVM { get; set; }
        public SymeBex.Overlay.ViewModels.SoldeNiaOverlayVM SoldeNiaOverlayVM { get; set; }
        public SoldeNiaMultiStreamingVM SoldeNiaStreamingVM { get; set; }
        public UDPInputVM UDPInputVM { get; set; }
        public UDPOutputVM UDPOutputVM { get; set; }




        /// <summary>
        /// Returns the channel name when one is set, otherwise a numbered label: ID 2 with an empty
        /// name gives "Camera 2". ChannelNameVM must be assigned before this is called, because its
        /// name is read without a null check.
        /// </summary>
        public override string ToString()
        {
            return !string.IsNullOrEmpty(ChannelNameVM.ChannelName) ? ChannelNameVM.ChannelName : $"Camera {ID}";
        }
    }
}
