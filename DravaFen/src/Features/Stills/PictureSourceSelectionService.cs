/*
 * Holds the list of picture sources and which one is active. The selection switches between the
 * Rayfin still source and other sources by command, by saved settings, and when the monitored
 * input changes. Each change updates SelectedPictureTakerName, the only selection value that is
 * serialized, and raises SelectedPictureTakerChanged. TakePictureAsync just forwards to the active
 * source.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;
using DravaFen.API.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using SymeBex.Attributes;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace DravaFen.Features.Stills
{
    [Obfuscation(Exclude = true)]
    public class PictureSourceSelectionService : ObservableObject, IAsyncPictureTaker, ISetting, IId
    {
        private readonly InputMonitorService inputMonitorService;
        private RelayCommand selectCmd;
        private IAsyncPictureTaker selectedPictureTaker;
        /// <summary>
        /// Set by the command while a Rayfin RTSP input is shown, when the user picked a frame-grab
        /// source. A later change to such an input then keeps the frame-grab source.
        /// </summary>
        private bool wasRayfinOnFramegrab = false;

        [JsonConstructor]
        public PictureSourceSelectionService(int id)
        {
            Id = id;
        }

        public PictureSourceSelectionService(IEnumerable<IAsyncPictureTaker> pictureTakers, InputMonitorService inputMonitorService, int id) : this(id)
        {
            PictureTakers = pictureTakers;
            this.inputMonitorService = inputMonitorService;
            // First throws on an empty list; otherwise the first source is the starting selection.
            SelectedPictureTaker = PictureTakers.First();
            inputMonitorService.SelectedInputTypeChanged += InputMonitorService_SelectedInputChanged;
        }
        public event EventHandler<IAsyncPictureTaker> SelectedPictureTakerChanged;

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public IEnumerable<IAsyncPictureTaker> PictureTakers { get; }

        [JsonIgnore]
        public RelayCommand SelectCmd
            => selectCmd ??= new RelayCommand(() =>
            {
                if(SelectedPictureTaker is RayfinStillService)
                {
                    // Toggles from the Rayfin still source to the first other source, or the other
                    // way. First throws if no source matches.
                    SelectedPictureTaker = PictureTakers.First(p => p is not RayfinStillService);
                }
                else
                {
                    SelectedPictureTaker = PictureTakers.First(p => p is RayfinStillService);
                }
                

                if(inputMonitorService.SelectedInput is RayfinRTSPInputVM) 
                {
                    wasRayfinOnFramegrab = SelectedPictureTaker is FrameGrabService;
                }

            });

        [JsonIgnore]
        public IAsyncPictureTaker SelectedPictureTaker
        {
            get => selectedPictureTaker;
            set
            {
                if (!Set(nameof(SelectedPictureTaker), ref selectedPictureTaker, value))
                {
                    return;
                }
                // Only the type's short name is stored, so restoring picks the first source whose
                // type has that name.
                SelectedPictureTakerName = selectedPictureTaker.GetType().Name;
                SelectedPictureTakerChanged?.Invoke(this, value);
            }
        }

        public string SelectedPictureTakerName { get; set; }

        public Task ApplySettingsAsync(object clone)
        {
            var settings = (PictureSourceSelectionService)clone;
            if (settings.SelectedPictureTakerName != null)
            {
                // Throws if no source has the saved type name.
                SelectedPictureTaker = PictureTakers.First(p => p.GetType().Name == settings.SelectedPictureTakerName);
            }
            return Task.CompletedTask;
        }

        public Task<(Stream, bool)> TakePictureAsync()
        {
            return SelectedPictureTaker.TakePictureAsync();
        }

        private void InputMonitorService_SelectedInputChanged(object sender, IPreviewInputVM e)
        {
            // A non-Rayfin input, or a Rayfin input after the user chose frame grabs there,
            // selects the frame-grab source.
            if(e is RayfinRTSPInputVM && !wasRayfinOnFramegrab)
            {
                SelectedPictureTaker = PictureTakers.First(p => p is RayfinStillService);
            }
            else
            {
                SelectedPictureTaker = PictureTakers.First(p => p is FrameGrabService);

            }
        }
    }
}
