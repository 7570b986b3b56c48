/*
 * Presents every started camera as one: bound commands fan out to each camera's control, laser,
 * LED and storage view models, and bound values mirror what the cameras report. Dependencies come
 * only through the container constructor. Stepping commands snapshot the cameras, broadcast, wait,
 * pick a responder and align the rest. They then write the result through a setter that re-queries
 * can-execute. Turning IsActive on runs ResetAsync, which applies common defaults in a fixed order
 * and then aligns storage, grid paths and the lamp, strobe and laser flags. Input start and stop
 * events recompute IsAllRayfins.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;

using Newtonsoft.Json;

using DravaFen.Features.Grid;
using DravaFen.Services;

using SymeBex.Attributes;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Services;

using System.ComponentModel;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{

    /// <summary>
    /// Drives every started camera as one unit. Most commands follow one pattern. The handler
    /// records each camera's current value and sends the same command to all of them in parallel.
    /// It then waits 200 ms and picks the first camera whose value moved the expected way. Every
    /// camera that differs is set to that camera's value. If no camera moved within the wait,
    /// nothing is aligned and the bound value here is left as it was.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MultiRayfinControlVM : ObservableObject, SoldeNia.Standard.Interfaces.ISetting, SoldeNia.Standard.Interfaces.IId, IGridModeTracker
    {
        /// <summary>
        /// Raised with the new value when IsAllRayfins changes. IsMultiInternal also raises it with
        /// the unchanged value, so listeners re-read storage state.
        /// </summary>
        public event EventHandler<bool> IsAllRayfinsChanged;

        /// <summary>
        /// Only ResetAsync uses this. It calls ApplySettings once storage has been aligned and
        /// before the light flags are reset. It is null on a JSON-built instance, which never runs
        /// a reset because that constructor attaches no PropertyChanged handler.
        /// </summary>
        private readonly GridPathSourceVM gridPathSourceVM;
        /// <summary>
        /// Input monitors used to decide IsAllRayfins. Entries may be null. The constructor
        /// subscribes only the non-null ones, and both IsAllRayfins computations tolerate null
        /// entries through their null-conditional operators.
        /// </summary>
        private readonly IEnumerable<InputMonitorService> inputs;
        /// <summary>
        /// One service per camera. Each supplies the RayfinInput whose IsStarted decides
        /// membership, plus the control, LED, laser and two aux view models that the selectors
        /// project out. The sequence is filtered again on every selector call and is never cached
        /// here.
        /// </summary>
        private readonly IEnumerable<RayfinService> rayfinControlServices;
        private readonly IEnumerable<Recording.SoldeNiaRecorderVM> recordingVMs;
        /// <summary>
        /// Storage services for all cameras, whatever their started state. IsMultiInternal writes
        /// every entry. ResetAsync takes the first entry's IsInternal as the value the others are
        /// switched to.
        /// </summary>
        private readonly IEnumerable<RayfinStorageService> storageServices;
        /// <summary>
        /// Backing fields for the lazily built commands. Each stays null until its property is
        /// first read; after that the property returns the same instance. The value setters rely on
        /// this when they call RaiseCanExecuteChanged on the property, because it reaches the
        /// command the view is bound to.
        /// </summary>
        private RelayCommand exposureDownCmd;
        private RelayCommand exposureStopsDownCmd;
        private RelayCommand exposureStopsUpCmd;
        private RelayCommand exposureUpCmd;
        private RelayCommand focusFarCmd;
        private RelayCommand focusFarFasterCmd;
        private RelayCommand focusNearCmd;
        private RelayCommand focusNearFasterCmd;
        private bool isActive;
        /// <summary>
        /// Backing field for IsAllRayfins. It starts false and is written only through the
        /// property, by Input_IsStartedChanged and at the start of ResetAsync, both using the same
        /// expression.
        /// </summary>
        private bool isAllRayfins;
        /// <summary>
        /// Backing fields for the combined storage and light flags. The setters for storage, lamp,
        /// laser-on and strobe push the value to services or view models. The LED and laser
        /// selection flags are only stored.
        /// </summary>
        private bool isMultiInternal;
        private bool isMultiLampOn;
        private bool isMultiLaser;
        private bool isMultiLaserOn;
        private bool isMultiLED;
        private bool isMultiStrobeEnabled;
        private RelayCommand isoDownCmd;
        private RelayCommand isoUpCmd;
        private RelayCommand resetShutterLimitCmd;
        private RelayCommand<bool> setExposureCmd;
        private RelayCommand<int> setExposureValueCmd;
        private RelayCommand<bool> setFocusCmd;
        private RelayCommand<bool> setIsActiveCmd;
        private RelayCommand<bool> setLampCmd;
        private RelayCommand<bool> setMultiStorageCmd;
        private RelayCommand setShutterLimitCmd;
        private RelayCommand<bool> setStrobeCmd;
        private RelayCommand shutterDownCmd;
        private RelayCommand shutterLimitDownCmd;
        private RelayCommand shutterLimitUpCmd;
        private RelayCommand shutterUpCmd;
        private RelayCommand<bool> toggleLaserCmd;
        private RelayCommand zoomInCmd;
        private RelayCommand zoomOutCmd;
        /// <summary>
        /// Set only by ResetAsync: false when any started camera reports no video, true just before
        /// the video defaults are applied.
        /// </summary>
        private bool hasVideo;
        /// <summary>
        /// Bound mirrors of the cameras' values. They are written from a responder camera after a
        /// command, or from the first started camera after a reset. Their own setters never push
        /// anything back to the cameras; they only re-query the matching commands.
        /// </summary>
        private float focusValue;
        /// <summary>
        /// The initial 1 equals the zoom ResetAsync sends to every camera. ResetAsync does not
        /// write ZoomValue itself, so after zooming and a later reset this field keeps its last
        /// value.
        /// </summary>
        private int zoomValue = 1;
        private int exposureStops;
        private float exposureValue;
        private int iso;
        /// <summary>
        /// Used to set bound properties after awaits, when the continuation may run off the UI
        /// thread. It is null on a JSON-built instance.
        /// </summary>
        private readonly IDispatcher dispatcher;
        private long shutterSpeed;


        /// <summary>
        /// Used when settings are loaded from JSON. Only Id is restored here; dispatcher, services
        /// and inputs stay null. ApplySettingsAsync reads only IsActive from such an instance.
        /// </summary>
        [JsonConstructor]
        public MultiRayfinControlVM(int id)
        {
            // Only Id is set here and no PropertyChanged handler is attached. A later assignment
            // of IsActive on this instance therefore starts no reset; the value is only carried
            // until ApplySettingsAsync reads it.
            Id = id;
        }

        /// <summary>
        /// The container uses this constructor.
        /// </summary>
        [PreferredConstructor]
        public MultiRayfinControlVM(IDispatcher dispatcher, IEnumerable<InputMonitorService> inputs, IEnumerable<RayfinService> rayfinControlVMs, IEnumerable<RayfinStorageService> storageServices, GridPathSourceVM gridPathSourceVM)
        {
            // Stored for use after awaits. The handlers call Invoke, which waits for the
            // assignment to finish, so each bound value is set before the handler moves on.
            this.dispatcher = dispatcher;
            this.inputs = inputs;
            // The parameter named for view models is kept as the per-camera service list. Every
            // selector starts from it, so its order is the order in which responders are searched.
            rayfinControlServices = rayfinControlVMs;
            this.storageServices = storageServices;
            // Held for the ApplySettings call near the end of ResetAsync; nothing else in this
            // class touches it.
            this.gridPathSourceVM = gridPathSourceVM;
            // Makes IsActive turning true start a reset of every started camera to common
            // defaults.
            PropertyChanged += MultiRayfinControlVM_PropertyChanged;
            // Null inputs are skipped. Every start or stop of a non-null input recomputes
            // IsAllRayfins.
            inputs.Where(r => r != null).ToList().ForEach(r => r.IsStartedChanged += Input_IsStartedChanged);
        }

        /// <summary>
        /// Steps every started camera's exposure value down and aligns them to the first that
        /// dropped. Can-execute is true while any started camera reads above -12. It inspects the
        /// cameras, so a stale bound ExposureValue does not disable the button.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ExposureDownCmd => exposureDownCmd ?? (exposureDownCmd = new RelayCommand(async () =>
                                                                               {
                                                                                   // This snapshot fixes which cameras are compared and
                                                                                   // aligned. A camera that starts during the 200 ms
                                                                                   // wait is not in the dictionary, so it is never
                                                                                   // looked up there.
                                                                                   var rayfins = GetStartedRayfins()
                                                                                             .ToList();
                                                                                   // Keyed by control instance. ToDictionary throws
                                                                                   // ArgumentException if the same instance occurs
                                                                                   // twice in the started list, so each service must
                                                                                   // expose a distinct control.
                                                                                   var originalValue = rayfins
                                                                                                      .ToDictionary(r => r, r => r.ExposureValue);
                                                                                   // Parallel.ForEach blocks the calling thread until
                                                                                   // every camera's command has been issued. The await
                                                                                   // below only begins after that.
                                                                                   Parallel.ForEach(GetStartedRayfins(), r =>
                                                                                                       {
                                                                                                           // The broadcast enumerates GetStartedRayfins again
                                                                                                           // rather than using the snapshot. A camera started
                                                                                                           // between the two reads gets the command but is
                                                                                                           // never compared or aligned. A camera stopped in
                                                                                                           // between stays in the snapshot and can still be
                                                                                                           // compared and written.
                                                                                                           r.ExposureDownCmd.Execute(null);
                                                                                                       });
                                                                                   // Gives the cameras time to report their new value
                                                                                   // before the results are compared. A camera that
                                                                                   // answers later than 200 ms counts as not having
                                                                                   // responded.
                                                                                   await Task.Delay(200);
                                                                                   // "Responded" means the value dropped below the
                                                                                   // snapshot. A camera already at the lower limit
                                                                                   // stays put and is passed over.
                                                                                   var respondingRayfin = rayfins
                                                                                                         .FirstOrDefault(r => r.ExposureValue <
                                                                                                              originalValue[r]);
                                                                                   // Reached when no started camera moved, including
                                                                                   // when none are started at all.
                                                                                   if (respondingRayfin == null)
                                                                                   {
                                                                                       // Leaving here skips the bound-value write. The
                                                                                       // ExposureValue setter does not run, so this command
                                                                                       // causes no can-execute refresh.
                                                                                       return;
                                                                                   }

                                                                                   // Example: snapshot A=0, B=0. After the step A reads
                                                                                   // -1 and B still 0, so A is the responder and
                                                                                   // expectedValue is -1. B differs and is sent -1, A
                                                                                   // is skipped, and the bound value becomes -1.
                                                                                   var expectedValue = respondingRayfin
                                                                                                      .ExposureValue;
                                                                                   // Only cameras that differ from the responder are
                                                                                   // written. The cast truncates toward zero, e.g.
                                                                                   // -1.5f becomes -1.
                                                                                   await Task.WhenAll(rayfins.Where(r =>
                                                                                                       r.ExposureValue !=
                                                                                                       expectedValue)
                                                                                                  .Select(r =>
                                                                                                       r.SetExposureValueAsync((int)expectedValue)));
                                                                                   // Convert.ToInt32 rounds to the nearest integer,
                                                                                   // with halves going to the even number: 2.5 becomes
                                                                                   // 2 and 3.5 becomes 4. The property is raised on the
                                                                                   // dispatcher because this continuation may not be on
                                                                                   // the UI thread.
                                                                                   dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(expectedValue));
                                                                               },
                                                                               () =>
                                                                                  GetStartedRayfins()
                                                                                      .Any(r =>
                                                                                           r.ExposureValue >
                                                                                           -12f)));

        /// <summary>
        /// Steps every started camera's exposure stops down. Unlike exposure value, stops are not
        /// written back to the other cameras. Only the bound value is taken from the first camera
        /// that dropped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ExposureStopsDownCmd => exposureStopsDownCmd ?? (exposureStopsDownCmd = new RelayCommand(async () =>
                                                                                     {
                                                                                         // Enabled while any started camera reads more than 0
                                                                                         // stops. The snapshot keeps service-list order, so
                                                                                         // when several cameras drop, the earliest in that
                                                                                         // order decides the bound value.
                                                                                         var rayfins = GetStartedRayfins()
                                                                                                   .ToList();
                                                                                         var originalValue = rayfins
                                                                                                            .ToDictionary(r =>
                                                                                                                 r,
                                                                                                                 r =>
                                                                                                                     r.ExposureStops);
                                                                                         // Stops are broadcast through each camera's own
                                                                                         // stops-down command, and the handler blocks here
                                                                                         // until every call has returned.
                                                                                         Parallel.ForEach(GetStartedRayfins(),
                                                                                                             r =>
                                                                                                             {
                                                                                                                 r.ExposureStopsDownCmd
                                                                                                                  .Execute(null);
                                                                                                             });
                                                                                         // After this wait the handler only reads the
                                                                                         // cameras; nothing more is sent to them.
                                                                                         await Task.Delay(200);
                                                                                         // Example: snapshot A=3, B=3. After the step A reads
                                                                                         // 2 and B still 3. A is chosen and the bound
                                                                                         // ExposureStops becomes 2. B is left at 3 because
                                                                                         // stops have no write-back.
                                                                                         var respondingRayfin = rayfins
                                                                                                               .FirstOrDefault(r =>
                                                                                                                    r
                                                                                                                       .ExposureStops <
                                                                                                                    originalValue[r]);
                                                                                         // If no camera dropped, the bound ExposureStops
                                                                                         // keeps its old value. Its setter, which re-queries
                                                                                         // both stops commands, does not run.
                                                                                         if (respondingRayfin == null)
                                                                                         {
                                                                                             return;
                                                                                         }

                                                                                         var expectedValue = respondingRayfin
                                                                                           .ExposureStops;
                                                                                         // Set without the dispatcher, so the change is
                                                                                         // raised on whatever thread the continuation resumes
                                                                                         // on.
                                                                                         ExposureStops = expectedValue;
                                                                                     },
                                                                                     () =>
                                                                                         GetStartedRayfins().Any(r =>
                                                                                              r.ExposureStops > 0)));

        /// <summary>
        /// Steps every started camera's exposure stops up. As with stops down, only the bound value
        /// follows the first camera that rose.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ExposureStopsUpCmd => exposureStopsUpCmd ?? (exposureStopsUpCmd = new RelayCommand(async () =>
                                                                                   {
                                                                                       // Enabled while any started camera reads fewer than
                                                                                       // 15 stops. Otherwise this is the same flow as
                                                                                       // ExposureStopsDownCmd with the comparison reversed.
                                                                                       var rayfins = GetStartedRayfins()
                                                                                                 .ToList();
                                                                                       var originalValue = rayfins
                                                                                                          .ToDictionary(
                                                                                                               r => r,
                                                                                                               r => r
                                                                                                                   .ExposureStops);
                                                                                       Parallel.ForEach(GetStartedRayfins(),
                                                                                                           r => { r.ExposureStopsUpCmd.Execute(null); });
                                                                                       // Same 200 ms window. A camera that updates its
                                                                                       // stops later is treated as not having moved.
                                                                                       await Task.Delay(200);
                                                                                       // Example: snapshot A=14, B=15. After the step A
                                                                                       // reads 15, and B, already at the top, stays 15. A
                                                                                       // is chosen and the bound value becomes 15.
                                                                                       var respondingRayfin = rayfins
                                                                                                             .FirstOrDefault(r =>
                                                                                                                  r.ExposureStops >
                                                                                                                  originalValue[r]);
                                                                                       if (respondingRayfin == null)
                                                                                       {
                                                                                           return;
                                                                                       }

                                                                                       var expectedValue = respondingRayfin
                                                                                         .ExposureStops;
                                                                                       // Assigned off the dispatcher, as in the down
                                                                                       // command. On a real change the setter re-queries
                                                                                       // both stops commands.
                                                                                       ExposureStops = expectedValue;
                                                                                   },
                                                                                   () =>
                                                                                       GetStartedRayfins().Any(r =>
                                                                                            r.ExposureStops < 15)));

        /// <summary>
        /// Steps every started camera's exposure value up, then aligns all of them to the first
        /// camera that rose.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ExposureUpCmd => exposureUpCmd ?? (exposureUpCmd = new RelayCommand(async () =>
                                                                             {
                                                                                 // Enabled while any started camera reads below 12.
                                                                                 // Mirrors ExposureDownCmd with the comparison
                                                                                 // reversed.
                                                                                 var rayfins = GetStartedRayfins()
                                                                                                   .ToList();
                                                                                 var originalValue = rayfins
                                                                                                    .ToDictionary(r => r,
                                                                                                         r => r.ExposureValue);
                                                                                 // Blocks until every camera's up command has been
                                                                                 // issued; only then does the delay start.
                                                                                 Parallel.ForEach(GetStartedRayfins(), r =>
                                                                                                     {
                                                                                                         r.ExposureUpCmd.Execute(null);
                                                                                                     });
                                                                                 await Task.Delay(200);
                                                                                 // A camera already at the upper limit does not rise
                                                                                 // and cannot be chosen as the responder.
                                                                                 var respondingRayfin = rayfins
                                                                                                       .FirstOrDefault(r => r.ExposureValue >
                                                                                                            originalValue[r]);
                                                                                 // Covers the case where every started camera was
                                                                                 // already at its top and none rose, and the case of
                                                                                 // an empty snapshot.
                                                                                 if (respondingRayfin == null)
                                                                                 {
                                                                                     return;
                                                                                 }

                                                                                 // Example: snapshot A=1, B=2. After the step A reads
                                                                                 // 2 and B reads 3. A comes first in the snapshot and
                                                                                 // rose, so expectedValue is 2. B differs and is sent
                                                                                 // 2, and the bound value becomes 2.
                                                                                 var expectedValue = respondingRayfin
                                                                                                    .ExposureValue;
                                                                                 // The writes run concurrently, and the handler waits
                                                                                 // for every write task to finish before updating the
                                                                                 // bound value. The view therefore changes only after
                                                                                 // all aligned values have been sent.
                                                                                 await Task.WhenAll(rayfins.Where(r =>
                                                                                                     r.ExposureValue !=
                                                                                                     expectedValue)
                                                                                                .Select(r =>
                                                                                                     r.SetExposureValueAsync((int)expectedValue)));
                                                                                 // With whole-number readings the truncating cast
                                                                                 // above and Convert.ToInt32 agree. For a reading of
                                                                                 // 2.7 the cameras are sent 2 while the bound value
                                                                                 // becomes 3.
                                                                                 dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(expectedValue));
                                                                             },
                                                                             () =>
                                                                                 GetStartedRayfins()
                                                                                     .Any(r =>
                                                                                          r.ExposureValue <
                                                                                          12f)));


        /// <summary>
        /// Moving focus far lowers FocusValue, so the responder is the first camera whose value
        /// dropped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand FocusFarCmd => focusFarCmd ?? (focusFarCmd = new RelayCommand(async () =>
                                                                           {
                                                                               // Enabled while any started camera reads focus above
                                                                               // 0.1. The bound FocusValue plays no part in this
                                                                               // test.
                                                                               var rayfins = GetStartedRayfins()
                                                                                             .ToList();
                                                                               var originalValue = rayfins
                                                                                                  .ToDictionary(r => r,
                                                                                                       r => r.FocusValue);
                                                                               // Each camera's own far step is issued in parallel,
                                                                               // and the handler blocks until all calls return.
                                                                               Parallel.ForEach(GetStartedRayfins(), r => { r.FocusFarCmd.Execute(null); });
                                                                               await Task.Delay(200);
                                                                               // Example: snapshot A=0.8, B=0.8. After the step A
                                                                               // reads 0.6 and B still 0.8, so A responds and B is
                                                                               // sent 0.6.
                                                                               var respondingRayfin = rayfins
                                                                                                     .FirstOrDefault(r => r.FocusValue <
                                                                                                          originalValue[r]);
                                                                               // No camera lowered its focus within the wait, so
                                                                               // nothing is written back and the bound focus is
                                                                               // unchanged.
                                                                               if (respondingRayfin == null)
                                                                               {
                                                                                   return;
                                                                               }

                                                                               var expectedValue = respondingRayfin
                                                                                 .FocusValue;
                                                                               // The comparison is exact float equality. Any
                                                                               // difference in the reported value, however small,
                                                                               // leads to a write.
                                                                               await Task.WhenAll(rayfins.Where(r => r
                                                                                                       .FocusValue !=
                                                                                                     expectedValue)
                                                                                   .Select(r => r.SetFocusValueAsync(
                                                                                                expectedValue)));
                                                                               // Focus is a float and is copied unchanged to the
                                                                               // other cameras and to the bound value.
                                                                               dispatcher.Invoke(() => FocusValue = expectedValue);
                                                                           },
                                                                           () =>
                                                                               GetStartedRayfins()
                                                                                   .Any(r => r.FocusValue >
                                                                                             0.1f)));

        /// <summary>
        /// Same as FocusFarCmd, but sends each camera's faster far step. The size of the step is up
        /// to each camera.
        /// </summary>
        [JsonIgnore]
        public RelayCommand FocusFarFasterCmd => focusFarFasterCmd ?? (focusFarFasterCmd = new RelayCommand(async () =>
                                                                                   {
                                                                                       // Enabled under the same rule as FocusFarCmd: any
                                                                                       // started camera above 0.1.
                                                                                       var rayfins = GetStartedRayfins()
                                                                                                 .ToList();
                                                                                       var originalValue = rayfins
                                                                                                          .ToDictionary(
                                                                                                               r => r,
                                                                                                               r => r
                                                                                                                   .FocusValue);
                                                                                       // The faster step is sent to every currently started
                                                                                       // camera in parallel; the call blocks until each has
                                                                                       // been issued.
                                                                                       Parallel.ForEach(GetStartedRayfins(),
                                                                                                           r =>
                                                                                                           {
                                                                                                               r.FocusFarFasterCmd
                                                                                                                .Execute(null);
                                                                                                           });
                                                                                       await Task.Delay(200);
                                                                                       // As in FocusFarCmd, the first camera in snapshot
                                                                                       // order whose focus fell is taken, whatever the size
                                                                                       // of its step.
                                                                                       var respondingRayfin = rayfins
                                                                                                             .FirstOrDefault(r =>
                                                                                                                  r.FocusValue <
                                                                                                                  originalValue[r]);
                                                                                       if (respondingRayfin == null)
                                                                                       {
                                                                                           return;
                                                                                       }

                                                                                       // Cameras that took a smaller step or none are set
                                                                                       // to the responder's value, so all end at the first
                                                                                       // responder's faster-step result.
                                                                                       var expectedValue = respondingRayfin
                                                                                         .FocusValue;
                                                                                       await
                                                                                           Task.WhenAll(rayfins.Where(r =>
                                                                                               r.FocusValue !=
                                                                                               expectedValue)
                                                                                           .Select(r =>
                                                                                               r.SetFocusValueAsync(
                                                                                                   expectedValue)));
                                                                                       // The FocusValue setter re-queries all four focus
                                                                                       // commands after this write, provided the value
                                                                                       // actually changed.
                                                                                       dispatcher.Invoke(() => FocusValue = expectedValue);
                                                                                   },
                                                                                   () =>
                                                                                       GetStartedRayfins()
                                                                                           .Any(r =>
                                                                                                r.FocusValue >
                                                                                                0.1f)));

        /// <summary>
        /// Moving focus near raises FocusValue, so the responder is the first camera whose value
        /// rose.
        /// </summary>
        [JsonIgnore]
        public RelayCommand FocusNearCmd => focusNearCmd ?? (focusNearCmd = new RelayCommand(async () =>
                                                                             {
                                                                                 // Enabled while any started camera's focus is below
                                                                                 // that camera's own MaxFocus, so cameras with
                                                                                 // different maxima are judged separately.
                                                                                 var rayfins = GetStartedRayfins()
                                                                                                   .ToList();
                                                                                 var originalValue = rayfins
                                                                                                    .ToDictionary(r => r,
                                                                                                         r => r.FocusValue);
                                                                                 // The near step is issued to every started camera in
                                                                                 // parallel before the wait begins.
                                                                                 Parallel.ForEach(GetStartedRayfins(), r => { r.FocusNearCmd.Execute(null); });
                                                                                 await Task.Delay(200);
                                                                                 // Example: snapshot A=0.5, B=0.5. After the step A
                                                                                 // reads 0.7 and B still 0.5, so A responds and B is
                                                                                 // sent 0.7.
                                                                                 var respondingRayfin = rayfins
                                                                                                       .FirstOrDefault(r => r.FocusValue >
                                                                                                           originalValue[r]);
                                                                                 if (respondingRayfin == null)
                                                                                 {
                                                                                     return;
                                                                                 }

                                                                                 var expectedValue = respondingRayfin
                                                                                                    .FocusValue;
                                                                                 // Only cameras whose value differs are sent
                                                                                 // SetFocusValueAsync. All writes run at once and are
                                                                                 // awaited together.
                                                                                 await Task.WhenAll(rayfins.Where(r =>
                                                                                                     r.FocusValue !=
                                                                                                     expectedValue)
                                                                                                .Select(r =>
                                                                                                     r.SetFocusValueAsync(expectedValue)));

                                                                                 // Set through the dispatcher after all focus writes
                                                                                 // have completed.
                                                                                 dispatcher.Invoke(() => FocusValue = expectedValue);
                                                                             },
                                                                             () =>
                                                                                 GetStartedRayfins()
                                                                                     .Any(r =>
                                                                                          r.FocusValue <
                                                                                          r.MaxFocus)));

        /// <summary>
        /// Same as FocusNearCmd, but sends each camera's faster near step.
        /// </summary>
        [JsonIgnore]
        public RelayCommand FocusNearFasterCmd => focusNearFasterCmd ?? (focusNearFasterCmd = new RelayCommand(async () =>
                                                                                     {
                                                                                         // Same enablement as FocusNearCmd: per-camera
                                                                                         // MaxFocus.
                                                                                         var rayfins = GetStartedRayfins()
                                                                                                   .ToList();
                                                                                         var originalValue = rayfins
                                                                                                            .ToDictionary(
                                                                                                                 r => r,
                                                                                                                 r => r
                                                                                                                   .FocusValue);
                                                                                         Parallel.ForEach(GetStartedRayfins(),
                                                                                                             r =>
                                                                                                             {
                                                                                                                 r.FocusNearFasterCmd
                                                                                                                  .Execute(null);
                                                                                                             });
                                                                                         await Task.Delay(200);
                                                                                         // The first camera whose focus rose within the wait
                                                                                         // becomes the responder, regardless of how far it
                                                                                         // moved.
                                                                                         var respondingRayfin = rayfins
                                                                                                               .FirstOrDefault(r =>
                                                                                                                   r.FocusValue >
                                                                                                                   originalValue[r]);
                                                                                         if (respondingRayfin == null)
                                                                                         {
                                                                                             return;
                                                                                         }

                                                                                         // Stragglers are moved to the responder's exact
                                                                                         // float value.
                                                                                         var expectedValue = respondingRayfin
                                                                                           .FocusValue;
                                                                                         await
                                                                                             Task.WhenAll(rayfins.Where(r =>
                                                                                                     r.FocusValue !=
                                                                                                     expectedValue)
                                                                                                 .Select(r =>
                                                                                                     r.SetFocusValueAsync(expectedValue)));

                                                                                         // The bound focus follows the responder, and the
                                                                                         // setter re-queries the four focus commands.
                                                                                         dispatcher.Invoke(() => FocusValue = expectedValue);
                                                                                     },
                                                                                     () =>
                                                                                         GetStartedRayfins()
                                                                                             .Any(r =>
                                                                                                  r.FocusValue <
                                                                                                  r.MaxFocus)));

        /// <summary>
        /// Key used to store and find these settings.
        /// </summary>
        [PrimaryKey] public int Id { get; set; }

        /// <summary>
        /// Setting this to true triggers ResetAsync through the PropertyChanged handler. Setting it
        /// to false does nothing beyond the flag.
        /// </summary>
        public bool IsActive { get => isActive; set => Set(ref isActive, value); }

        /// <summary>
        /// Written by Input_IsStartedChanged and at the start of ResetAsync. When false, ResetAsync
        /// takes the mixed-source path and skips the video defaults.
        /// </summary>
        [JsonIgnore]
        public bool IsAllRayfins
        {
            get => isAllRayfins;
            set
            {
                // The event fires only on an actual change.
                if (Set(ref isAllRayfins, value))
                {
                    // Raised after Set has already raised PropertyChanged, so listeners read the
                    // new property value.
                    IsAllRayfinsChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Assigned by SetMultiStorageCmd and ResetAsync. Every assignment, even of the current
        /// value, reaches the storage services and the event, because the setter does not check
        /// Set's result.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiInternal
        {
            get => isMultiInternal;
            set
            {
                // Set raises PropertyChanged only when the value changes; the lines below run
                // regardless.
                Set(ref isMultiInternal, value);
                // Written to every storage service, not only those of started cameras.
                Parallel.ForEach(storageServices, r => r.IsInternal = value);

                // Fires even when IsAllRayfins has not changed, so subscribers re-evaluate after a
                // storage change.
                IsAllRayfinsChanged?.Invoke(this, IsAllRayfins);
            }
        }

        /// <summary>
        /// Assigned false at the end of ResetAsync. Every assignment is pushed, even an unchanged
        /// one, because Set's result is not checked.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiLampOn
        {
            get => isMultiLampOn;
            set
            {
                Set(ref isMultiLampOn, value);
                // Sends the lamp command to the LED settings of started cameras, then stores the
                // flag on each directly. The UI shows the requested state without waiting for the
                // camera.
                Parallel.ForEach(GetLEDVms(), r => r.SetLampCmd.Execute(value));
                // Runs only after the first loop completes, since Parallel.ForEach returns when
                // all Execute calls have returned. GetLEDVms is enumerated again here, so the two
                // loops may see different cameras if one starts or stops in between.
                Parallel.ForEach(GetLEDVms(), r => r.LampIsOn = value);
            }
        }

        /// <summary>
        /// Only stored; no camera is contacted. ResetAsync sets it from IsLaserAuxDeviceSelected.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiLaser
        {
            get => isMultiLaser;
            set
            {
                Set(ref isMultiLaser, value);

                if (isMultiLaser != value)
                {
                    isMultiLaser = value;
                }
            }
        }

        /// <summary>
        /// Assigned false at the end of ResetAsync, which switches the laser off on every started
        /// camera.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiLaserOn
        {
            get => isMultiLaserOn;
            set
            {
                Set(ref isMultiLaserOn, value);
                // Same order as the lamp: send the laser command, then store the flag on each
                // started camera's laser settings.
                Parallel.ForEach(GetLaserVms(), r => r.ToggleLaserCmd.Execute(value));
                // Stores the flag on each laser view model after the command loop has returned.
                Parallel.ForEach(GetLaserVms(), r => r.LaserIsOn = value);
            }
        }

        /// <summary>
        /// Only stored. ResetAsync sets it from IsLEDAuxDeviceSelected, and nothing here sends it
        /// to a camera.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiLED
        {
            get => isMultiLED;
            set
            {
                Set(ref isMultiLED, value);

                if (isMultiLED != value)
                {
                    isMultiLED = value;
                }
            }
        }

        /// <summary>
        /// Assigned false at the end of ResetAsync, after the lamp and before the laser.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiStrobeEnabled
        {
            get => isMultiStrobeEnabled;
            set
            {
                Set(ref isMultiStrobeEnabled, value);
                // Sends the strobe command to each started camera's LED settings, then stores the
                // flag on each.
                Parallel.ForEach(GetLEDVms(), r => r.SetStrobeCmd.Execute(value));
                // Stores the strobe flag on each LED view model once every strobe command has been
                // issued.
                Parallel.ForEach(GetLEDVms(), r => r.IsStrobeEnabled = value);
            }
        }

        /// <summary>
        /// Steps ISO down on every camera, then aligns all of them to the first camera whose ISO
        /// dropped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ISODownCmd => isoDownCmd ?? (isoDownCmd = new RelayCommand(async () =>
                                                                       {
                                                                           // Enabled while any started camera reads ISO above
                                                                           // 50.
                                                                           var rayfins = GetStartedRayfins()
                                                                                             .ToList();
                                                                           var originalValue = rayfins
                                                                                              .ToDictionary(r => r,
                                                                                                   r => r.ISO);
                                                                           // Blocks until every camera's own ISO-down command
                                                                           // has been issued.
                                                                           Parallel.ForEach(GetStartedRayfins(), r => { r.ISODownCmd.Execute(null); });
                                                                           await Task.Delay(200);
                                                                           // Example: snapshot A=200, B=200. After the step A
                                                                           // reads 100 and B still 200, so A responds and B is
                                                                           // sent 100.
                                                                           var respondingRayfin = rayfins
                                                                                                 .FirstOrDefault(r => r.ISO <
                                                                                                      originalValue[r]);
                                                                           // No camera's ISO fell within the wait, for instance
                                                                           // when all were at their lowest, so the bound ISO
                                                                           // stays.
                                                                           if (respondingRayfin == null)
                                                                           {
                                                                               return;
                                                                           }

                                                                           var expectedValue = respondingRayfin.ISO;
                                                                           // ISO is copied unchanged. Only cameras that differ
                                                                           // from the responder are written.
                                                                           await Task.WhenAll(rayfins.Where(r => r.ISO !=
                                                                                                    expectedValue)
                                                                                            .Select(r =>
                                                                                                 r.SetISOAsync(
                                                                                                       expectedValue)));
                                                                           // The ISO setter re-queries both ISO commands once
                                                                           // the value changes.
                                                                           dispatcher.Invoke(() => ISO = Convert.ToInt32(expectedValue));
                                                                       },
                                                                       () =>
                                                                           GetStartedRayfins()
                                                                               .Any(r => r.ISO >
                                                                                         50)));

        /// <summary>
        /// Steps ISO up on every camera, then aligns all of them to the first camera whose ISO
        /// rose.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ISOUpCmd => isoUpCmd ?? (isoUpCmd = new RelayCommand(async () =>
                                                                 {
                                                                     // Enabled while any started camera reads ISO below
                                                                     // 3200.
                                                                     var rayfins = GetStartedRayfins()
                                                                                       .ToList();
                                                                     var originalValue = rayfins
                                                                                        .ToDictionary(r => r,
                                                                                             r => r.ISO);
                                                                     Parallel.ForEach(GetStartedRayfins(), r => { r.ISOUpCmd.Execute(null); });
                                                                     await Task.Delay(200);
                                                                     // The first camera in snapshot order whose ISO rose
                                                                     // becomes the responder.
                                                                     var respondingRayfin = rayfins
                                                                                           .FirstOrDefault(r => r.ISO >
                                                                                                originalValue[r]);
                                                                     if (respondingRayfin == null)
                                                                     {
                                                                         return;
                                                                     }

                                                                     var expectedValue = respondingRayfin.ISO;
                                                                     // Only cameras still differing from the responder
                                                                     // are written, concurrently, and the handler awaits
                                                                     // them all.
                                                                     await Task.WhenAll(rayfins.Where(r => r.ISO !=
                                                                                              expectedValue)
                                                                                      .Select(r =>
                                                                                           r.SetISOAsync(expectedValue)));
                                                                     // The bound ISO is set through the dispatcher after
                                                                     // every write has completed.
                                                                     dispatcher.Invoke(() => ISO = Convert.ToInt32(expectedValue));
                                                                 },
                                                                 () =>
                                                                     GetStartedRayfins()
                                                                         .Any(r => r.ISO <
                                                                                   3200)));

        /// <summary>
        /// Forwarded to every started camera with no alignment or readback. Each camera keeps
        /// whatever limit its own command produces.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ResetShutterLimitCmd => resetShutterLimitCmd ?? (resetShutterLimitCmd = new RelayCommand(() =>
                                                                                                {
                                                                                                    // Synchronous handler. Parallel.ForEach returns when
                                                                                                    // every camera's reset command has been issued, and
                                                                                                    // nothing is read back.
                                                                                                    Parallel.ForEach(GetStartedRayfins(),
                                                                                                        r =>
                                                                                                        {
                                                                                                            r.ResetShutterLimitCmd
                                                                                                             .Execute(null);
                                                                                                        });
                                                                                                }));

        /// <summary>
        /// Switches exposure mode on every camera. The responder is the first camera whose
        /// IsManualExposure flipped. A camera already in the requested mode does not flip and
        /// cannot be chosen.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetExposureCmd => setExposureCmd ?? (setExposureCmd = new RelayCommand<bool>(async e =>
                                                                                   {
                                                                                       // No can-execute is given, so the command is always
                                                                                       // enabled, even with no started camera. In that case
                                                                                       // every step below sees an empty list and the
                                                                                       // handler returns after the wait.
                                                                                       var rayfins = GetStartedRayfins()
                                                                                                         .ToList();
                                                                                       // Shutter and ISO snapshots are taken before the
                                                                                       // mode change. Only the mode snapshot is used to
                                                                                       // find the responder.
                                                                                       var originalShutterSpeedValues = rayfins
                                                                                          .ToDictionary(r => r,
                                                                                               r => r.ShutterSpeed);
                                                                                       // Taken here but not compared later. In the manual
                                                                                       // branch it is the responder's current shutter and
                                                                                       // ISO, not these, that are copied.
                                                                                       var originalISOValues = rayfins
                                                                                                              .ToDictionary(r =>
                                                                                                                   r, r =>
                                                                                                                       r.ISO);
                                                                                       var originalExposureModeValues =
                                                                                           rayfins.ToDictionary(r => r,
                                                                                               r =>
                                                                                                   r.IsManualExposure);
                                                                                       // e is the requested mode. The comparison below only
                                                                                       // looks for a flip, not for a match with e.
                                                                                       Parallel.ForEach(GetStartedRayfins(),
                                                                                                           r =>
                                                                                                           {
                                                                                                               r.SetExposureCmd
                                                                                                                .Execute(e);
                                                                                                           });
                                                                                       // Gives the cameras 200 ms to report the new mode
                                                                                       // before the flip check.
                                                                                       await Task.Delay(200);
                                                                                       // Example: snapshot A=false, B=false, e=true. After
                                                                                       // the wait A reads true and B still false, so A is
                                                                                       // the responder and B is sent SetExposureCmd(true).
                                                                                       var respondingRayfin = rayfins
                                                                                          .FirstOrDefault(r =>
                                                                                               r.IsManualExposure !=
                                                                                               originalExposureModeValues[
                                                                                                   r]);
                                                                                       if (respondingRayfin == null)
                                                                                       {
                                                                                           return;
                                                                                       }

                                                                                       // The mode the responder ended in, which every
                                                                                       // straggler is told to adopt.
                                                                                       var expectedExposureModeValue =
                                                                                           respondingRayfin
                                                                                               .IsManualExposure;
                                                                                       // Sent one camera at a time, not in parallel, and
                                                                                       // without waiting for the cameras to report back.
                                                                                       rayfins.Where(r => r
                                                                                                         .IsManualExposure !=
                                                                                                     expectedExposureModeValue)
                                                                                                  .ToList()
                                                                                                  .ForEach(r =>
                                                                                                       r.SetExposureCmd
                                                                                                        .Execute(
                                                                                                             expectedExposureModeValue));
                                                                                       // Only when e is true are shutter and ISO copied
                                                                                       // from the responder to every camera, including the
                                                                                       // responder itself.
                                                                                       if (e)
                                                                                       {
                                                                                           // Read after the straggler commands were issued, so
                                                                                           // the values are whatever the responder reports at
                                                                                           // this moment.
                                                                                           var expectedShutterValue = respondingRayfin
                                                                                             .ShutterSpeed;
                                                                                           var expectedISOValue =
                                                                                               respondingRayfin.ISO;
                                                                                           // Every camera, including the responder, is sent the
                                                                                           // shutter value. These writes run concurrently and
                                                                                           // are awaited together.
                                                                                           await Task.WhenAll(rayfins
                                                                                               .Select(r =>
                                                                                                    r.SetShutterAsync(
                                                                                                        expectedShutterValue)));
                                                                                           // Keeps the shutter writes and the ISO writes 200 ms
                                                                                           // apart. All shutter writes finish before any ISO
                                                                                           // write starts.
                                                                                           await Task.Delay(200);
                                                                                           await Task.WhenAll(rayfins
                                                                                               .Select(r =>
                                                                                                    r.SetISOAsync(
                                                                                                        expectedISOValue)));
                                                                                           // Two separate Invoke calls: first the shutter
                                                                                           // setter, then the ISO setter, each re-querying its
                                                                                           // own pair of commands.
                                                                                           dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(expectedShutterValue));
                                                                                           dispatcher.Invoke(() => ISO = Convert.ToInt32(expectedISOValue));
                                                                                       }
                                                                                   }));

        /// <summary>
        /// Sends an absolute exposure value. The responder is any camera whose value changed, in
        /// either direction. Cameras already at i do not change, so if all of them are already at
        /// i, nothing happens.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<int> SetExposureValueCmd =>
            setExposureValueCmd ?? (setExposureValueCmd = new RelayCommand<int>(async i =>
                                                                                {
                                                                                    // Always enabled. i is an absolute target, not a
                                                                                    // step.
                                                                                    var rayfins = GetStartedRayfins()
                                                                                                      .ToList();
                                                                                    var originalValue = rayfins
                                                                                                       .ToDictionary(r => r,
                                                                                                            r => r
                                                                                                                .ExposureValue);
                                                                                    // Every started camera is asked for i in parallel.
                                                                                    // The call blocks until each Execute has returned.
                                                                                    Parallel.ForEach(GetStartedRayfins(),
                                                                                                        r =>
                                                                                                        {
                                                                                                            r.SetExposureValueCmd
                                                                                                             .Execute(i);
                                                                                                        });
                                                                                    await Task.Delay(200);
                                                                                    // Example: i=3, snapshot A=0, B=3. B is already at 3
                                                                                    // and does not change; A moves to 3 and responds. B
                                                                                    // equals the result and is skipped, and the bound
                                                                                    // value becomes 3.
                                                                                    var respondingRayfin = rayfins
                                                                                                          .FirstOrDefault(r =>
                                                                                                               r.ExposureValue !=
                                                                                                               originalValue[
                                                                                                                   r]);
                                                                                    // Also reached when the snapshot is empty or every
                                                                                    // camera ignored the request.
                                                                                    if (respondingRayfin == null)
                                                                                    {
                                                                                        return;
                                                                                    }

                                                                                    var expectedValue = respondingRayfin
                                                                                      .ExposureValue;

                                                                                    // Aligns to what the responder actually took, which
                                                                                    // may differ from i if that camera clamps or rounds
                                                                                    // the request.
                                                                                    await Task.WhenAll(rayfins.Where(r => r
                                                                                                          .ExposureValue !=
                                                                                                      expectedValue)
                                                                                        .Select(r =>
                                                                                             r.SetExposureValueAsync(
                                                                                                 (int)expectedValue)));

                                                                                    // The bound value is updated after all alignment
                                                                                    // writes finish; its setter refreshes both exposure
                                                                                    // step commands.
                                                                                    dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(expectedValue));
                                                                                }));

        /// <summary>
        /// Switches focus mode on every camera. The responder is the first camera whose
        /// IsManualFocus flipped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetFocusCmd => setFocusCmd ?? (setFocusCmd = new RelayCommand<bool>(async e =>
                                                                               {
                                                                                   // Always enabled. Uses the same broadcast, wait and
                                                                                   // flip detection as SetExposureCmd, without copying
                                                                                   // any other value.
                                                                                   var rayfins = GetStartedRayfins()
                                                                                                     .ToList();
                                                                                   var originalValue = rayfins.ToDictionary(
                                                                                        r => r, r => r.IsManualFocus);
                                                                                   Parallel.ForEach(GetStartedRayfins(), r =>
                                                                                                                              {
                                                                                                                                  r.SetFocusCmd
                                                                                                                                   .Execute(e);
                                                                                                                              });
                                                                                   await Task.Delay(200);
                                                                                   var respondingRayfin = rayfins
                                                                                       .FirstOrDefault(r =>
                                                                                            r.IsManualFocus !=
                                                                                            originalValue[r]);
                                                                                   if (respondingRayfin == null)
                                                                                   {
                                                                                       return;
                                                                                   }

                                                                                   var expectedValue = respondingRayfin
                                                                                     .IsManualFocus;
                                                                                   // Stragglers receive the responder's mode one after
                                                                                   // another, and the handler does not wait for them to
                                                                                   // report back.
                                                                                   rayfins.Where(r => r.IsManualFocus !=
                                                                                                      expectedValue)
                                                                                          .ToList()
                                                                                          .ForEach(r =>
                                                                                               r.SetFocusCmd.Execute(
                                                                                                    expectedValue));
                                                                                   // When the resulting mode has IsManualFocus false,
                                                                                   // the bound focus value follows the responder.
                                                                                   // Otherwise it is left as it was.
                                                                                   if (!expectedValue)
                                                                                   {
                                                                                       // Reads the responder's focus when the dispatcher
                                                                                       // runs this, which is after the straggler commands
                                                                                       // were issued.
                                                                                       dispatcher.Invoke(() => FocusValue = respondingRayfin.FocusValue);
                                                                                   }
                                                                               }));

        /// <summary>
        /// Always enabled. Set raises PropertyChanged only on a change, so executing true while
        /// already active does not start another reset.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetIsActiveCmd => setIsActiveCmd ?? (setIsActiveCmd = new RelayCommand<bool>(e =>
                                                                       {
                                                                           IsActive = e;
                                                                       }));

        /// <summary>
        /// Works on the LED settings of started cameras. The responder is the first camera whose
        /// LampIsOn flipped. The same snapshot list is used for the broadcast and the comparison.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetLampCmd => setLampCmd ?? (setLampCmd = new RelayCommand<bool>(async e =>
                                                                         {
                                                                             // Materialised once; the LED view models come from
                                                                             // every started service.
                                                                             var rayfins = GetLEDVms().ToList();
                                                                             var originalValue = rayfins.ToDictionary(r => r,
                                                                                                            r => r.LampIsOn);
                                                                             // The broadcast iterates the snapshot list rather
                                                                             // than calling the selector again, so a camera that
                                                                             // starts during the handler receives nothing.
                                                                             Parallel.ForEach(rayfins, r => { r.SetLampCmd.Execute(e); });
                                                                             await Task.Delay(200);
                                                                             // Example: e=true, snapshot A=false, B=false. After
                                                                             // the wait A reads true and B still false, so A
                                                                             // responds and B is sent SetLampCmd(true).
                                                                             var respondingRayfin = rayfins
                                                                                 .FirstOrDefault(r => r.LampIsOn !=
                                                                                                      originalValue[r]);
                                                                             if (respondingRayfin == null)
                                                                             {
                                                                                 return;
                                                                             }

                                                                             // The responder's lamp state after the wait, used as
                                                                             // the target for the others.
                                                                             var expectedValue = respondingRayfin
                                                                                               .LampIsOn;
                                                                             // Stragglers get the responder's state, which may
                                                                             // differ from e if the camera did not accept the
                                                                             // request as sent.
                                                                             rayfins.Where(r => r.LampIsOn != expectedValue)
                                                                                    .ToList()
                                                                                    .ForEach(r =>
                                                                                         r.SetLampCmd.Execute(expectedValue));
                                                                         }));

        /// <summary>
        /// Maps true to internal storage and false to external, through IsMultiInternal. This
        /// pushes the value to every storage service.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetMultiStorageCmd =>
            setMultiStorageCmd ?? (setMultiStorageCmd = new RelayCommand<bool>(async f =>
                                                                               {
                                                                                   // Each execution assigns IsMultiInternal, even with
                                                                                   // an unchanged value. Every storage service is
                                                                                   // written and IsAllRayfinsChanged fires every time.
                                                                                   if (f)
                                                                                   {
                                                                                       IsMultiInternal = true;
                                                                                   }
                                                                                   else
                                                                                   {
                                                                                       IsMultiInternal = false;
                                                                                   }
                                                                               }));

        /// <summary>
        /// Forwarded to every started camera with no alignment or readback.
        /// </summary>
        [JsonIgnore]
        public RelayCommand SetShutterLimitCmd => setShutterLimitCmd ?? (setShutterLimitCmd = new RelayCommand(() =>
                                                                                             {
                                                                                                 // Issued to every started camera in parallel. The
                                                                                                 // handler is synchronous and returns when all calls
                                                                                                 // have returned.
                                                                                                 Parallel.ForEach(GetStartedRayfins(),
                                                                                                     r =>
                                                                                                     {
                                                                                                         r.SetShutterLimitCmd
                                                                                                          .Execute(null);
                                                                                                     });
                                                                                             }));

        /// <summary>
        /// Sent to each started camera's LED settings. Unlike IsMultiStrobeEnabled, the stored flag
        /// is not set here.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetStrobeCmd => setStrobeCmd ?? (setStrobeCmd = new RelayCommand<bool>(e => { Parallel.ForEach(GetLEDVms(), r => r.SetStrobeCmd.Execute(e)); }));

        /// <summary>
        /// Shutter down makes ShutterSpeed larger, so the responder is the first camera whose value
        /// rose.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ShutterDownCmd => shutterDownCmd ?? (shutterDownCmd = new RelayCommand(async () =>
                                                                                 {
                                                                                     // Enabled while any started camera's shutter reads
                                                                                     // below 33333333, the same value ResetAsync applies.
                                                                                     var rayfins = GetStartedRayfins()
                                                                                                       .ToList();
                                                                                     var originalValue = rayfins
                                                                                                        .ToDictionary(r => r,
                                                                                                             r => r
                                                                                                                 .ShutterSpeed);
                                                                                     // Each camera's own shutter-down command is issued
                                                                                     // in parallel before the wait.
                                                                                     Parallel.ForEach(GetStartedRayfins(),
                                                                                                         r =>
                                                                                                         {
                                                                                                             r.ShutterDownCmd
                                                                                                              .Execute(null);
                                                                                                         });
                                                                                     await Task.Delay(200);
                                                                                     // Example: snapshot A=1000, B=1000. After the step A
                                                                                     // reads 2000 and B is unchanged, so A responds and B
                                                                                     // is sent 2000.
                                                                                     var respondingRayfin = rayfins
                                                                                                           .FirstOrDefault(r =>
                                                                                                                r.ShutterSpeed >
                                                                                                                originalValue[r]);
                                                                                     if (respondingRayfin == null)
                                                                                     {
                                                                                         return;
                                                                                     }

                                                                                     // Already a long, so stragglers receive it
                                                                                     // unchanged.
                                                                                     var expectedValue = respondingRayfin
                                                                                       .ShutterSpeed;
                                                                                     await Task.WhenAll(rayfins.Where(r =>
                                                                                                         r.ShutterSpeed !=
                                                                                                         expectedValue)
                                                                                                    .Select(r =>
                                                                                                         r.SetShutterAsync(
                                                                                                             expectedValue)));
                                                                                     // Convert.ToInt64 keeps the value as is. The setter
                                                                                     // re-queries both shutter step commands.
                                                                                     dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(expectedValue));
                                                                                 },
                                                                                 () =>
                                                                                     GetStartedRayfins()
                                                                                         .Any(r => r.ShutterSpeed <
                                                                                                   33333333L)));

        /// <summary>
        /// Forwarded to every started camera with no alignment or readback.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ShutterLimitDownCmd => shutterLimitDownCmd ?? (shutterLimitDownCmd = new RelayCommand(() =>
                                                                                                  {
                                                                                                      // Synchronous; no value is read back, so the bound
                                                                                                      // ShutterSpeed is untouched.
                                                                                                      Parallel.ForEach(
                                                                                                          GetStartedRayfins(),
                                                                                                          r =>
                                                                                                          {
                                                                                                              r.ShutterLimitDownCmd
                                                                                                               .Execute(null);
                                                                                                          });
                                                                                                  }));

        /// <summary>
        /// Forwarded to every started camera with no alignment or readback.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ShutterLimitUpCmd => shutterLimitUpCmd ?? (shutterLimitUpCmd = new RelayCommand(() =>
                                                                                           {
                                                                                               // Like ShutterLimitDownCmd, a plain parallel forward
                                                                                               // with no alignment.
                                                                                               Parallel.ForEach(GetStartedRayfins(),
                                                                                                   r =>
                                                                                                   {
                                                                                                       r.ShutterLimitUpCmd
                                                                                                        .Execute(null);
                                                                                                   });
                                                                                           }));

        /// <summary>
        /// Shutter up makes ShutterSpeed smaller, so the responder is the first camera whose value
        /// dropped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ShutterUpCmd => shutterUpCmd ?? (shutterUpCmd = new RelayCommand(async () =>
                                                                           {
                                                                               // Enabled while any started camera's shutter reads
                                                                               // above 15385.
                                                                               var rayfins = GetStartedRayfins().ToList();
                                                                               var originalValue = rayfins
                                                                                                  .ToDictionary(r => r,
                                                                                                       r => r.ShutterSpeed);
                                                                               Parallel.ForEach(GetStartedRayfins(), r => { r.ShutterUpCmd.Execute(null); });
                                                                               await Task.Delay(200);
                                                                               // Example: snapshot A=2000, B=2000. After the step A
                                                                               // reads 1000 and B is unchanged, so A responds and B
                                                                               // is sent 1000.
                                                                               var respondingRayfin = rayfins
                                                                                                     .FirstOrDefault(r => r.ShutterSpeed <
                                                                                                          originalValue[r]);
                                                                               // If no shutter fell within 200 ms, the bound
                                                                               // shutter value stays as it was.
                                                                               if (respondingRayfin == null)
                                                                               {
                                                                                   return;
                                                                               }

                                                                               var expectedValue = respondingRayfin
                                                                                 .ShutterSpeed;
                                                                               await Task.WhenAll(rayfins.Where(r => r
                                                                                                      .ShutterSpeed !=
                                                                                                     expectedValue)
                                                                                   .Select(r => r.SetShutterAsync(
                                                                                                expectedValue)));
                                                                               // Set through the dispatcher once all shutter writes
                                                                               // have completed.
                                                                               dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(expectedValue));
                                                                           },
                                                                           () =>
                                                                               GetStartedRayfins()
                                                                                   .Any(r => r.ShutterSpeed >
                                                                                             15385L)));

        /// <summary>
        /// Works on the laser settings of started cameras. The responder is the first camera whose
        /// LaserIsOn flipped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> ToggleLaserCmd => toggleLaserCmd ?? (toggleLaserCmd = new RelayCommand<bool>(async e =>
                                                                             {
                                                                                 // Unlike SetLampCmd, the broadcast below calls
                                                                                 // GetLaserVms again, so the set it sends to can
                                                                                 // differ from this snapshot.
                                                                                 var rayfins = GetLaserVms().ToList();
                                                                                 var originalValue = rayfins.ToDictionary(r => r,
                                                                                                                r => r.LaserIsOn);
                                                                                 Parallel.ForEach(GetLaserVms(), r => { r.ToggleLaserCmd.Execute(e); });
                                                                                 await Task.Delay(200);
                                                                                 // Example: e=true, snapshot A=false, B=false. After
                                                                                 // the wait A reads true, so B is sent
                                                                                 // ToggleLaserCmd(true).
                                                                                 var respondingRayfin = rayfins
                                                                                     .FirstOrDefault(r => r.LaserIsOn !=
                                                                                                          originalValue[r]);
                                                                                 if (respondingRayfin == null)
                                                                                 {
                                                                                     return;
                                                                                 }

                                                                                 var expectedValue = respondingRayfin
                                                                                                   .LaserIsOn;
                                                                                 // Stragglers get the responder's laser state one by
                                                                                 // one, without waiting for their response.
                                                                                 rayfins.Where(r => r.LaserIsOn != expectedValue)
                                                                                        .ToList()
                                                                                        .ForEach(r =>
                                                                                             r.ToggleLaserCmd.Execute(
                                                                                                  expectedValue));
                                                                             }));

        /// <summary>
        /// Zooms every camera in, then aligns all of them to the first camera whose zoom rose.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ZoomInCmd => zoomInCmd ?? (zoomInCmd = new RelayCommand(async () =>
                                                                   {
                                                                       // Enabled while any started camera's zoom is below
                                                                       // its own MaxZoom.
                                                                       var rayfins = GetStartedRayfins().ToList();
                                                                       var originalValue = rayfins
                                                                                          .ToDictionary(r => r,
                                                                                               r => r.ZoomValue);
                                                                       Parallel.ForEach(GetStartedRayfins(), r => { r.ZoomInCmd.Execute(null); });
                                                                       await Task.Delay(200);
                                                                       // Example: snapshot A=1, B=1. After the step A reads
                                                                       // 2 and B still 1, so A responds and B is sent
                                                                       // ZoomToAsync(2).
                                                                       var respondingRayfin = rayfins
                                                                                             .FirstOrDefault(r => r.ZoomValue >
                                                                                                  originalValue[r]);
                                                                       if (respondingRayfin == null)
                                                                       {
                                                                           return;
                                                                       }

                                                                       var expectedValue = respondingRayfin
                                                                           .ZoomValue;
                                                                       // Only differing cameras are zoomed, concurrently,
                                                                       // and all are awaited before the bound value
                                                                       // changes.
                                                                       await Task.WhenAll(rayfins.Where(r => r
                                                                                                 .ZoomValue !=
                                                                                             expectedValue)
                                                                              .Select(r => r.ZoomToAsync(
                                                                                       expectedValue)));
                                                                       // Set without the dispatcher, unlike the exposure,
                                                                       // focus, ISO and shutter results.
                                                                       ZoomValue = Convert.ToInt32(expectedValue);
                                                                   },
                                                                   () =>
                                                                       GetStartedRayfins()
                                                                           .Any(r => r.ZoomValue <
                                                                                     r.MaxZoom)));

        /// <summary>
        /// Zooms every camera out, then aligns all of them to the first camera whose zoom dropped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ZoomOutCmd => zoomOutCmd ?? (zoomOutCmd = new RelayCommand(async () =>
                                                                      {
                                                                          // Enabled while any started camera's zoom is above
                                                                          // 1.
                                                                          var rayfins = GetStartedRayfins().ToList();
                                                                          var originalValue = rayfins
                                                                                              .ToDictionary(r => r,
                                                                                                   r => r.ZoomValue);
                                                                          Parallel.ForEach(GetStartedRayfins(), r => { r.ZoomOutCmd.Execute(null); });
                                                                          await Task.Delay(200);
                                                                          // The first camera in snapshot order whose zoom fell
                                                                          // becomes the responder.
                                                                          var respondingRayfin = rayfins
                                                                                                .FirstOrDefault(r =>
                                                                                                     r.ZoomValue <
                                                                                                     originalValue[r]);
                                                                          if (respondingRayfin == null)
                                                                          {
                                                                              return;
                                                                          }

                                                                          // The responder's zoom after the wait, copied to
                                                                          // every straggler through ZoomToAsync.
                                                                          var expectedValue = respondingRayfin.ZoomValue;
                                                                          await Task.WhenAll(rayfins.Where(r =>
                                                                                                  r.ZoomValue !=
                                                                                                  expectedValue)
                                                                                             .Select(r =>
                                                                                                  r.ZoomToAsync(
                                                                                                       expectedValue)));
                                                                          // Assigned off the dispatcher, as in ZoomInCmd. On a
                                                                          // change the setter re-queries both zoom commands.
                                                                          ZoomValue = Convert.ToInt32(expectedValue);
                                                                      },
                                                                      () =>
                                                                          GetStartedRayfins()
                                                                              .Any(r => r.ZoomValue >
                                                                                        1)));

        /// <summary>
        /// Has no JsonIgnore, so it is serialised with the settings, but ApplySettingsAsync does
        /// not restore it.
        /// </summary>
        public int ZoomValue
        {
            get => zoomValue;
            set
            {
                // Commands are re-queried only on a real change, so setting the same value does
                // not refresh button states.
                if (!Set(ref zoomValue, value))
                {
                    // Unchanged value: Set raised nothing and the commands are not re-queried.
                    return;
                }

                // Can-execute reads the cameras, not this value. This call only prompts the UI to
                // re-ask.
                ZoomInCmd.RaiseCanExecuteChanged();
                ZoomOutCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Written after the focus step commands, after SetFocusCmd when IsManualFocus ends false,
        /// and after a reset.
        /// </summary>
        [JsonIgnore]
        public float FocusValue
        {
            get => focusValue;
            set
            {
                if (!Set(ref focusValue, value))
                {
                    // No change means no PropertyChanged from Set and no command refresh.
                    return;
                }

                // All four focus commands depend on the cameras' focus, so all four are
                // re-queried.
                FocusFarCmd.RaiseCanExecuteChanged();
                FocusNearCmd.RaiseCanExecuteChanged();
                FocusFarFasterCmd.RaiseCanExecuteChanged();
                FocusNearFasterCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Written only by the two stops commands and the reset; never pushed to cameras.
        /// </summary>
        [JsonIgnore]
        public int ExposureStops
        {
            get => exposureStops;
            set
            {
                if (!Set(ref exposureStops, value))
                {
                    return;
                }

                ExposureStopsDownCmd.RaiseCanExecuteChanged();
                ExposureStopsUpCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Stores a float, but every writer in this class passes a Convert.ToInt32 result, so it
        /// holds whole numbers.
        /// </summary>
        [JsonIgnore]
        public float ExposureValue
        {
            get => exposureValue;
            set
            {
                if (!Set(ref exposureValue, value))
                {
                    return;
                }

                ExposureUpCmd.RaiseCanExecuteChanged();
                ExposureDownCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Written after the ISO commands, after SetExposureCmd with e true, and after a reset.
        /// </summary>
        [JsonIgnore]
        public int ISO
        {
            get => iso;
            set
            {
                if (!Set(ref iso, value))
                {
                    return;
                }

                ISODownCmd.RaiseCanExecuteChanged();
                ISOUpCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Written after the shutter commands, after SetExposureCmd with e true, and after a reset.
        /// </summary>
        [JsonIgnore]
        public long ShutterSpeed
        {
            get => shutterSpeed;
            set
            {
                if (!Set(ref shutterSpeed, value))
                {
                    return;
                }

                ShutterDownCmd.RaiseCanExecuteChanged();
                ShutterUpCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Serialised with the settings and set by ResetAsync; nothing else in this class reads it.
        /// </summary>
        public bool HasVideo { get => hasVideo; set => Set(ref hasVideo, value); }

        /// <summary>
        /// Restores settings from a loaded clone, which must be a MultiRayfinControlVM. Going
        /// through IsActive means a restored true also starts a reset.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            // If clone is of another type, multiVm is null, and the else branch throws
            // NullReferenceException when reading IsActive.
            var multiVm = clone as MultiRayfinControlVM;

            // With a single input there is nothing to combine, so the loaded setting is ignored
            // and the view stays inactive.
            if (SKUService.NumberOfInputs == 1)
            {
                // Assigning false starts no reset, and if IsActive was already false nothing is
                // raised at all.
                IsActive = false;
            }
            else
            {
                // Going from false to true raises PropertyChanged, and the async void handler
                // starts ResetAsync. This method returns its completed task without waiting for
                // that reset.
                IsActive = multiVm.IsActive;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The sequence is lazy. It reflects which cameras are started when it is enumerated, not
        /// when it is returned.
        /// </summary>
        public IEnumerable<int> GetStartedRayfinIDs()
        {
            // Yields each started camera's Id in service-list order, as read from its control view
            // model.
            return GetStartedRayfins().Select(r => r.Id);
        }

        /// <summary>
        /// The port-0 aux view model of each started camera, in service-list order.
        /// </summary>
        private IEnumerable<AuxDevicesVM> GetAux0Devices()
        {
            // IsStarted is a nullable bool. A null value counts as not started.
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.AuxDevicesVM0);
        }

        private IEnumerable<AuxDevicesVM> GetAux1Devices()
        {
            // The port-1 aux view model of each started camera, filtered the same way as port 0.
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.AuxDevicesVM1);
        }

        private IEnumerable<LaserSettingsVM> GetLaserVms()
        {
            // The laser settings of each started camera, used by IsMultiLaserOn and
            // ToggleLaserCmd.
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.LaserSettings);
        }

        private IEnumerable<LEDSettingsVM> GetLEDVms()
        {
            // The LED settings of each started camera, used by the lamp and strobe members.
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.LEDSettings);
        }

        /// <summary>
        /// The only selector that also skips null services. Every command and the reset go through
        /// it.
        /// </summary>
        private IEnumerable<RayfinControlVM> GetStartedRayfins()
        {
            // Each call filters the services again, so commands that call it twice may see
            // different sets.
            return rayfinControlServices.Where(r => r != null && r.RayfinInput.IsStarted == true).Select(r => r.RayfinControl);
        }

        /// <summary>
        /// IsAllRayfins is true when no started input has a selection other than a
        /// RayfinRTSPInputVM. Null inputs and null selections count as not started. With no inputs
        /// at all it is true.
        /// </summary>
        private void Input_IsStartedChanged(object sender, bool? e)
        {
            // Example: inputs hold a started RayfinRTSPInputVM selection and a started other
            // selection. The filter keeps the other, Any finds it started, and IsAllRayfins
            // becomes false. If that other selection is stopped, Any is false and IsAllRayfins
            // becomes true.
            IsAllRayfins = !inputs.Where(r => r?.SelectedInput is not RayfinRTSPInputVM)
                              .Any(r => r?.SelectedInput?.IsStarted ?? false);
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively on the devices of both aux ports of
        /// started cameras. One matching port on one camera is enough.
        /// </summary>
        private bool IsLaserAuxDeviceSelected()
        {
            // Both ports are evaluated before the test, and Any stops at the first matching device
            // within each port.
            var aux03 = GetAux0Devices().Any(r => r.SelectedDevice.Name == "Laser" || r.SelectedDevice.Name == "TTLNMEASensor" ||
                                                  r.SelectedDevice.Name == "STRMultiSenseTTL");
            var aux13 = GetAux1Devices().Any(r => r.SelectedDevice.Name == "Laser" || r.SelectedDevice.Name == "TTLNMEASensor" ||
                                                  r.SelectedDevice.Name == "STRMultiSenseTTL");

            if (aux03 || aux13)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule as the laser check, for the LED device names.
        /// </summary>
        private bool IsLEDAuxDeviceSelected()
        {
            // ToList materialises the started aux view models before the name test; the result
            // equals a direct Any.
            var aux04 = GetAux0Devices().ToList().Any(r => r.SelectedDevice.Name == "LED" || r.SelectedDevice.Name == "AquoreaMk3");
            var aux14 = GetAux1Devices().ToList().Any(r => r.SelectedDevice.Name == "LED" || r.SelectedDevice.Name == "AquoreaMk3");

            if (aux04 || aux14)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An event handler, so async void. Each switch to active runs a full reset, and an earlier
        /// reset may still be in progress.
        /// </summary>
        private async void MultiRayfinControlVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsActive changes matter here; changes to other properties of this object pass
            // through.
            if (e.PropertyName == nameof(IsActive))
            {
                if (IsActive)
                {
                    // Exceptions from the awaited reset surface in this async void handler rather
                    // than reaching a caller.
                    await ResetAsync();
                }
            }
        }

        private async Task ResetAsync()
        {
            // Only the IsAllRayfins computation is guarded. Failures in the later camera and
            // storage calls are not caught in this method.
            try
            {
                // If inputs cannot be evaluated, the reset stops silently and leaves the cameras
                // and flags untouched.
                IsAllRayfins = !inputs.Where(r => r?.SelectedInput is not RayfinRTSPInputVM)
                                      .Any(r => r?.SelectedInput?.IsStarted ?? false);
            }
            catch
            {
                return;
            }

            // Lazy, so each loop below re-reads which cameras are started.
            var rayfins = GetStartedRayfins();
            // Mixed sources: storage goes to external, and every started camera is switched to
            // JPEG image format. The video defaults below are skipped.
            if (!IsAllRayfins)
            {
                // Writes external storage to every storage service and raises IsAllRayfinsChanged.
                IsMultiInternal = false;
                // Returns once every started camera's JPEG command has been issued. On this path
                // none of the later defaults, bound-value reads or light flags are applied.
                Parallel.ForEach(rayfins, r => r.SetJpegImageFormatCmd.Execute(true));
                return;
            }

            // If any started camera has no video, the defaults are not applied. HasVideo goes
            // false so the UI can react.
            if (rayfinControlServices.Any(r => !r.RayfinInput.HasVideo && r.RayfinInput.IsStarted == true))
            {
                // The bound camera values and flags keep their earlier state on this path.
                HasVideo = false;
                return;
            }

            // Set before any default is sent, so the UI reflects video availability while the
            // defaults are still running.
            HasVideo = true;

            // Each default is applied to all cameras before the next one starts. The order is zoom
            // 1, exposure mode true, shutter 33333333, ISO 200, exposure value 0, focus mode
            // false.
            await Parallel.ForEachAsync(rayfins, async (r, _) => { await r.ZoomToAsync(1); });
            // Each Parallel.ForEachAsync enumerates the lazy selector again and, by default, runs
            // up to Environment.ProcessorCount cameras at once.
            await Parallel.ForEachAsync(rayfins, async (r, _) => { await r.SetExposureAsync(true); });
            // If every camera accepts this value, none reads below 33333333 afterwards, and
            // ShutterDownCmd can no longer execute.
            await Parallel.ForEachAsync(rayfins, async (r, _) => { await r.SetShutterAsync(33333333); });
            // ISO 200 lies strictly between the 50 and 3200 limits of the ISO commands, so both
            // stay enabled after the reset.
            await Parallel.ForEachAsync(rayfins, async (r, _) => { await r.SetISOAsync(200); });
            // Exposure value 0 lies inside the -12 to 12 range tested by ExposureDownCmd and
            // ExposureUpCmd.
            await Parallel.ForEachAsync(rayfins, async (r, _) => { await r.SetExposureValueAsync(0); });
            // Sent last; the bound focus read below is taken only after this step has completed on
            // every camera.
            await Parallel.ForEachAsync(rayfins, async (r, _) => { await r.SetFocusAsync(false); });

            // Requires at least one storage service, since First throws on an empty sequence. The
            // first service's setting becomes the common one.
            var firstRayfinIsInternal = storageServices.First().IsInternal;
            // Each bound value is read from the first started camera after the defaults are
            // applied. If no camera is started, the current field value is kept.
            dispatcher.Invoke(() => FocusValue = rayfins.FirstOrDefault()?.FocusValue ?? focusValue);
            // Each Invoke enumerates rayfins again and reads the first started camera. Invoke
            // waits for each assignment, so the five values are set in the order listed.
            dispatcher.Invoke(() => ExposureStops = rayfins.FirstOrDefault()?.ExposureStops ?? exposureStops);
            // Example: the first camera reports -0.4 after the reset, and Convert.ToInt32 gives 0
            // for the bound ExposureValue.
            dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(rayfins.FirstOrDefault()?.ExposureValue ?? exposureValue));
            // ISO is read back from the camera rather than assumed to be 200, so a camera that
            // adjusted the request sets the bound value.
            dispatcher.Invoke(() => ISO = Convert.ToInt32(rayfins.FirstOrDefault()?.ISO ?? iso));
            // Likewise, the shutter is read back instead of taken as 33333333.
            dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(rayfins.FirstOrDefault()?.ShutterSpeed ?? shutterSpeed));

            // Only services that differ are switched. IsMultiInternal then writes the same value
            // to all of them.
            storageServices.Where(r => r.IsInternal != firstRayfinIsInternal).ToList().ForEach(r => r.SetStorageCmd.Execute(firstRayfinIsInternal));
            // Pushes the chosen value to every storage service again, including those already
            // matching, and raises IsAllRayfinsChanged.
            IsMultiInternal = firstRayfinIsInternal;
            // Called after storage is aligned and before the light flags are reset.
            gridPathSourceVM.ApplySettings();
            // The LED and laser flags follow the aux devices currently selected. Lamp, strobe and
            // laser are then switched off on every started camera.
            IsMultiLED = IsLEDAuxDeviceSelected();
            // The laser selection flag is derived from the same started cameras' aux devices as
            // the LED flag above.
            IsMultiLaser = IsLaserAuxDeviceSelected();
            // These three setters switch lamp, strobe and laser off on every started camera, in
            // that order, each waiting for its own parallel loops.
            IsMultiLampOn = false;
            IsMultiStrobeEnabled = false;
            IsMultiLaserOn = false;
        }
    }
}
