/*
 * Summarises whether any preview, recorder, RDI service or recording selection is active, for data
 * binding. Each summary property is recomputed from the injected collections on every read. The
 * constructor hooks each item's change event once, and each hook raises PropertyChanged for the
 * properties that depend on that item, so bound views query them again.
 */
using GalaSoft.MvvmLight;
using DravaFen.API.Interfaces;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using SymeBex.Enums;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.Grid
{
    public class GlobalStateListener : ObservableObject
    {
        private readonly IEnumerable<PreviewVM>? previewVMs;
        private readonly IEnumerable<RDIService> rdiServices;
        private readonly IEnumerable<RecordingSelectionService?> rayfinRecordings;
        private readonly IEnumerable<IRecorder> recorders;

        /// <summary>
        /// Counts started previews; for example, three previews with two started gives 2, and the
        /// null fallback yields 0.
        /// </summary>
        public int NumberOfStartedInputs => previewVMs?.Where(p => p.IsStarted).ToList().Count ?? 0;
        public bool IsAnyPreviewStarted => previewVMs?.Any(p => p.IsStarted) == true;
        /// <summary>
        /// Topside means running and not internal, so one internal RDI running makes
        /// IsAnyRDIStarted true but leaves this false.
        /// </summary>
        public bool IsAnyTopsideRDIStarted => rdiServices?.Any(r => r?.IsRDIing == true && r?.IsInternalRDI == false) == true;
        public bool IsAnyRDIStarted => rdiServices?.Any(r => r?.IsRDIing == true) == true;
        public bool IsAnyTopsideRecordingStarted => recorders?.Any(r => r?.IsRecording == true) == true;
        public bool IsAnyRecordingStarted => (rayfinRecordings?.Any(r => r?.RecordingState == RecordingStates.Recording) == true);

        public GlobalStateListener(IEnumerable<PreviewVM>? previewVMs, IEnumerable<IRecorder> recorders, IEnumerable<RDIService> rdiServices, IEnumerable<RecordingSelectionService?> rayfinRecordings)
        {
            // Every collection is required, and a null one throws before any handler is attached.
            if (previewVMs == null) { throw new System.ArgumentException("previewVMs cannot be null"); }
            if (recorders == null) { throw new System.ArgumentException("recorders cannot be null"); }
            if (rdiServices == null) { throw new System.ArgumentException("rdiServices cannot be null"); }
            if (rayfinRecordings == null) { throw new System.ArgumentException("rayfinRecordings cannot be null"); }
            // Both preview properties derive from IsStarted, so each preview change raises both.
            foreach (PreviewVM preview in previewVMs) preview.IsStartedChanged += (_, __) =>
            {
                RaisePropertyChanged(nameof(IsAnyPreviewStarted));
                RaisePropertyChanged(nameof(NumberOfStartedInputs));
            };
            foreach (IRecorder? recorder in recorders) recorder.IsRecordingChanged += (_, __) =>
            {
                RaisePropertyChanged(nameof(IsAnyTopsideRecordingStarted));
            };
            // One RDI change can flip either RDI summary, so both are raised together.
            foreach (RDIService? rdiService in rdiServices) rdiService.IsRDIingChanged += (_, __) =>
            {
                RaisePropertyChanged(nameof(IsAnyTopsideRDIStarted));
                RaisePropertyChanged(nameof(IsAnyRDIStarted));
            };
            // Null entries are skipped here, matching the null-tolerant check in
            // IsAnyRecordingStarted.
            foreach (RecordingSelectionService? rayfinRecording in rayfinRecordings) if (rayfinRecording != null) rayfinRecording.RecordingStateChanged += (_, __) => { RaisePropertyChanged(nameof(IsAnyRecordingStarted)); };
            this.previewVMs = previewVMs;
            this.recorders = recorders;
            this.rdiServices = rdiServices;
            this.rayfinRecordings = rayfinRecordings;
        }
    }
}
