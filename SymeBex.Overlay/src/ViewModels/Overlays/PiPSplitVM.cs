/*
 * View model for a picture-in-picture or split-screen overlay, holding the chosen source videos,
 * PiP size and offsets, and split size and orientation. The two modes exclude each other: enabling
 * either one switches the other off. Enabling a mode also sets ShowProgress, which UpdateCallback
 * clears on the next refresh. Enforced aspect settings tie values together: PiPSize makes PiP
 * height and width equal, and split enforcement snaps the split size to 50. Close disables both
 * modes before the base close triggers the refresh, and Reset restores the defaults.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using SymeBex.Interfaces;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class PiPSplitVM : BaseOverlayVM
    {
        public PiPSplitVM(string id, ISettingsService settings, List<string> videos, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {

            pipVideo = "Video1";
            splitscreenVideo = "Video1";

            Videos = new ObservableCollection<string>(videos);

            // The list must be non-empty, since First throws on an empty sequence. Both selections
            // start at the first video, replacing the placeholder values above.
            splitscreenVideo = pipVideo = Videos.First();

        }

        private ObservableCollection<string> videos = new ObservableCollection<string>();

        private string orientation;

        /// <summary>
        /// Gets and sets the split-screen orientation for the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.SplitOrientation)]
        public string Orientation 
        {
            get
            {
                // Falls back lazily to the first entry, "Bottom", when nothing has been set.
                if (orientation == null)
                    orientation = Orientations[0];
                return orientation;
            }
            set => Set(nameof(Orientation), ref orientation, value); 
        }

        /// <summary>
        /// Builds a new list on each read, so changes made by callers do not persist.
        /// </summary>
        public System.Collections.Generic.List<string> Orientations { get => new System.Collections.Generic.List<string>() { "Bottom", "Right", "Top", "Left" }; }

        private bool pipEnabled;

        [OverlayPropertyType(OverlayPropertyTypes.PiPEnabled)]
        public bool PiPEnabled
        {
            get => pipEnabled; 
            set
            {
                // Switching PiP on forces split-screen off first; switching it off leaves the
                // other mode and ShowProgress untouched.
                if (value)
                {
                    SplitscreenEnabled = false;
                    ShowProgress = true;
                }

                Set(nameof(PiPEnabled), ref pipEnabled, value); 
            }
        }
        private bool pipEnforceAr = true;

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PiPAr)]
        public bool PiPEnforceAR
        {
            get => pipEnforceAr; 
            set 
            {
                Set(nameof(PiPEnforceAR), ref pipEnforceAr, value); 
                
                if (value)
                {
                    // Makes height and width equal to the smaller of the two, e.g. height 40 and
                    // width 25 both become 25.
                    PiPSize = System.Math.Min(PiPHeight, PiPWidth);
                }
            }
        }

        private int height = 25;
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PiPHeight)]
        public int PiPHeight
        {
            get => height; 
            set => Set(nameof(PiPHeight), ref height, value); 
        }

        public int PiPSize
        {
            // Reports the smaller dimension even when aspect is not enforced.
            get => System.Math.Min(PiPHeight, PiPWidth);
            set
            {
                // Ignored unless PiPEnforceAR is true, so with free aspect, height and width
                // change only through their own setters.
                if (pipEnforceAr)
                {
                    PiPHeight = value;
                    PiPWidth = value;
                }
            }
        }

        private string pipVideo;
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PiPVideo)]
        public string PiPVideo
        {
            get => pipVideo; set
            {
                Set(nameof(PiPVideo), ref pipVideo, value);

            }
        }

        private int width = 25;
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PiPWidth)]
        public int PiPWidth
        {
            get => width;
            set => Set(nameof(PiPWidth), ref width, value);
        }

        private bool showProgress;

        public bool ShowProgress
        {
            get => showProgress;
            set
            {
                Set(nameof(ShowProgress), ref showProgress, value);
            }
        }

        private bool splitEnforceAr = true;

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.SplitAr)]
        public bool SplitEnforceAR
        {
            get => splitEnforceAr; 
            set 
            {
                Set(nameof(SplitEnforceAR), ref splitEnforceAr, value);
                
                if (value)
                {
                    // Turning enforcement on snaps SplitSize back to 50.
                    SplitSize = 50;
                }
            }
        }

        private bool splitscreenEnabled;

        [OverlayPropertyType(OverlayPropertyTypes.SplitEnabled)]
        public bool SplitscreenEnabled
        {
            get => splitscreenEnabled; set
            {
                if (value)
                {
                    // Mirrors PiPEnabled. The two setters only call each other with false, which
                    // does not call back.
                    PiPEnabled = false;
                    ShowProgress = true;
                }

                Set(nameof(SplitscreenEnabled), ref splitscreenEnabled, value);
            }
        }

        private string splitscreenVideo;
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.SplitVideo)]
        public string SplitscreenVideo
        {
            get => splitscreenVideo; set
            {
                Set(nameof(SplitscreenVideo), ref splitscreenVideo, value);

            }
        }
        private int splitSize = 50;

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.SplitSize)]
        public int SplitSize
        {
            get => splitSize; 
            set => Set(nameof(SplitSize), ref splitSize, value); 
        }

        public ObservableCollection<string> Videos { get; }

        private int xOffset;

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PiPxOffset)]
        public int XOffset
        {
            get => xOffset;
            set => Set(nameof(XOffset), ref xOffset, value);
        }

        private int yOffset;

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PiPyOffset)]
        public int YOffset
        {
            get => yOffset;
            set => Set(nameof(YOffset), ref yOffset, value);
        }


        public override void UpdateCallback(SoldeNiaOverlayVM vm)
        {
            base.UpdateCallback(vm);
            // A ShowProgress value set by enabling a mode stays true only until the next refresh
            // passes through here.
            ShowProgress = false;
        }

        public override void Close()
        {
            // Both modes are switched off before base.Close runs the Update callbacks, so the
            // refresh sees them disabled.
            PiPEnabled = false;

            SplitscreenEnabled = false;
            base.Close();
        }

        public override void Reset()
        {
            try
            {
                PiPEnabled = false;
                // FirstOrDefault gives null if Videos is empty, instead of throwing.
                PiPVideo = Videos.FirstOrDefault();
                XOffset = 0;
                YOffset = 0;
                // PiPSize takes effect only while aspect is enforced, so the explicit height and
                // width assignments below set 25 in either case.
                PiPSize = 25;
                PiPHeight = 25;
                PiPWidth = 25;


                SplitscreenEnabled = false;
                SplitscreenVideo = Videos.FirstOrDefault();
                // Resets orientation to "Bottom". This Reset does not call base.Reset, so no
                // UpdateCallback runs from here.
                Orientation = Orientations.FirstOrDefault();
                SplitSize = 50;
  
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Leaves out the video names, orientation and ShowProgress.
        /// </summary>
        public override object GetPropertyObject() => new { PiPEnabled, SplitscreenEnabled, PiPEnforceAR, SplitEnforceAR, PiPHeight, PiPWidth, SplitSize, XOffset, YOffset };

        /// <summary>
        /// Returns a fixed text element with show='no', whatever the property values are.
        /// </summary>
        public override string ToString() => "<text show='no' width='0.469%' height='3.148%' h-pos='5.000%' v-pos='5.000%' scale='text-scale' type='text' font='Arial' font-size='20' color='White' word-break='no'/>";
    }
}
