/*
 * Shows a progress indicator while any registered trigger is pending. Each trigger pairs a
 * completion check with a message. Run polls every second on a background task, removes triggers
 * whose check returns true, and sets ShowProgress when triggers remain and the user has not hidden
 * it. The loop ends when the main window closes, when the application is gone, or when the UI
 * update throws.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.Interfaces;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Services
{
    public class ProgressService : ObservableObject
    {
        public ObservableCollection<System.Tuple<System.Func<bool>, string>> Triggers { get; } = new ObservableCollection<System.Tuple<System.Func<bool>, string>>();

        private readonly IDispatcher dispatcher;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        private bool hide;

        private RelayCommand hideCmd;
        private bool showProgress;

        private CancellationToken token;

        public ProgressService(IDispatcher dispatcher)
        {
            // Subscribing goes through the dispatcher because MainWindow belongs to the UI thread,
            // and it must already exist when this service is built.
            dispatcher.Invoke(() => System.Windows.Application.Current.MainWindow.Closed += MainWindow_Closed);
            this.dispatcher = dispatcher; 
            token = cts.Token;
        }

        /// <summary>
        /// Hiding lasts only until the next Add.
        /// </summary>
        public RelayCommand HideCmd => hideCmd ?? (hideCmd = new RelayCommand(() =>
                                    {
                                        hide = true;
                                    }));

        public bool ShowProgress
        {
            get => showProgress;
            private set => Set(ref showProgress, value);
        }

        public void Add(System.Tuple<System.Func<bool>, string> trigger)
        {
            // A new trigger clears the hide flag so progress shows again.
            hide = false;
            dispatcher.Invoke(() => Triggers.Add(trigger));
        }

        public void EvaluateTriggers()
        {
            // Checks run on the calling thread, which is the background loop when called from Run,
            // so each removal is sent to the UI thread. ToList keeps the iteration independent of
            // those removals.
            foreach (var trigger in Triggers.ToList())
            {

                if (trigger.Item1())
                {
                    _ = dispatcher.Invoke(() => Triggers.Remove(trigger));
                }
            }
        }

        public async Task Run()
        {
            await Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    EvaluateTriggers();
                    try
                    {
                        if (System.Windows.Application.Current == null)
                        {
                            cts.Cancel();
                        }
                        else
                        {
                            // ShowProgress is set on the UI thread because it is bound there.
                            _ = dispatcher.Invoke(() => ShowProgress = !hide && (Triggers?.Any() ?? false));
                        }

                    }
                    catch
                    {
                        // Any failure reaching the dispatcher stops the loop.
                        cts.Cancel();
                    }
                    try
                    {
                        // Cancellation makes the delay throw, and the break then exits the loop at
                        // once.
                        await Task.Delay(System.TimeSpan.FromSeconds(1), token);
                    }
                    catch
                    {
                        break;
                    }
                }
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        private void MainWindow_Closed(object sender, System.EventArgs e)
        {
            cts.Cancel();
        }
    }
}
