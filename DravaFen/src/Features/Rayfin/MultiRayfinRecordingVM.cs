/*
 * View model behind start and stop commands for a set of recording selections. Both commands act
 * on the internal recorder of every selection whose UseRayfin flag is set. Start runs the
 * recorders one after another, awaiting each. On the first non-empty error it shows a dialog, runs
 * the stop command over all flagged recorders and skips the rest.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DravaFen.Features.Recording;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;

namespace DravaFen.Features.Rayfin
{
    public class MultiRayfinRecordingVM : ObservableObject
    {
        /// <summary>
        /// Filtered again on each GetStartedRayfins call, so a UseRayfin change between start and
        /// stop changes which recorders are touched.
        /// </summary>
        readonly IEnumerable<RecordingSelectionService> recordings;
        readonly IDialogService dialog;

        /// <summary>
        /// Each command is built on first access of its property and reused afterwards, so every
        /// binding gets the same instance.
        /// </summary>
        RelayCommand startRecordingCmd;
        RelayCommand stopRecordingCmd;


        public MultiRayfinRecordingVM(IEnumerable<RecordingSelectionService> recordings, IDialogService dialog)
        {

            this.recordings = recordings;
            this.dialog = dialog;
        }

        /// <summary>
        /// Start Rayfin recording for all rayfins that are enabled in record enable
        /// </summary>
        public RelayCommand StartRecordingCmd => startRecordingCmd ?? (startRecordingCmd = new RelayCommand(async () =>
                                                                           {
                                                                               foreach (var rayfin in GetStartedRayfins())
                                                                               {
                                                                                   // An empty string means the start succeeded. Any
                                                                                   // other value is treated as an error message for the
                                                                                   // dialog.
                                                                                   var error = await rayfin.StartAsync();

                                                                                   if (error != string.Empty)
                                                                                   {
                                                                                       dialog.Show(error, "SoldeNia", MessageBoxButton.OK);
                                                                                       StopRecordingCmd.Execute(null); // Stop all the rayfins to ensure we do not get asynchronous IDs
                                                                                       break;
                                                                                   }
                                                                               }
                                                                           }));

        /// <summary>
        /// Stop Rayfin recording for all rayfins that are actively recording
        /// </summary>
        public RelayCommand StopRecordingCmd => stopRecordingCmd ?? (stopRecordingCmd = new RelayCommand(() =>
                                                                          {
                                                                              foreach (var rayfin in GetStartedRayfins())
                                                                              {
                                                                                  // The returned task is not awaited, so each stop is
                                                                                  // issued without waiting for the previous one to
                                                                                  // finish.
                                                                                  rayfin.StopAsync();
                                                                              }
                                                                          }));            

        /// <summary>
        /// This is a deferred query. It picks recorders by the UseRayfin flag, not by whether they
        /// are running, so stop also reaches recorders the start loop never got to.
        /// </summary>
        IEnumerable<RayfinInternalRecorder> GetStartedRayfins() => recordings.Where(r => r.UseRayfin).Select(r => r.RayfinInternalRecorder);
    }
}
