/*
 * Code-behind for a window with custom chrome. The constructor binds the system close, maximize,
 * minimize and restore commands, with their availability tied to ResizeMode. When the template is
 * applied, the window hooks title-bar dragging and shows the current version. It then queries
 * UpdateService, limited by the selected license's maintenance period when one exists, and chooses
 * between an update button and three status icons. Mouse clicks on the window slide the settings
 * panel out through the Translate transform. Closing asks for confirmation and records the exit
 * code in the event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Messaging;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Models;
using DravaFen.Services;
using SymeBex.Helpers;

namespace DravaFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is the panel width and also the X offset at which the panel is fully off-screen to
        /// the right.
        /// </summary>
        private const int SettingsWidth = 500;
        /// <summary>
        /// Filled in OnApplyTemplate and used by GetDisplayVersion to decide how much of a version
        /// to show.
        /// </summary>
        private SymeBex.Enums.DeploymentEnvironments currentEnvironment;

        public MainWindow()
        {
            InitializeComponent();
            
            Closing += MainWindow_Closing;
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
        }

        /// <summary>
        /// Because this is async void, the awaited update checks complete after the template is
        /// applied, and exceptions from them are raised on the dispatcher.
        /// </summary>
        public override async void OnApplyTemplate()
        {
            // Get the Title bar
            if (GetTemplateChild("TopBar") is System.Windows.Shapes.Rectangle titleBar)
            {
                titleBar.MouseLeftButtonDown += TopBar_MouseDown;
            }

            var currentVersion = GetTemplateChild("CurrentVersion") as TextBlock;
            // A missing Locator resource or CurrentVersion element makes these lines throw.
            var locator = FindResource("Locator") as ViewModelLocator;
            this.currentEnvironment = locator.SKUVM.Version.Environment;
            currentVersion.Text = $"Current Version: v{locator.SKUVM.DisplayVersion}";

            var unknownVersionIcon = GetTemplateChild("UnknownVersionIcon") as Grid;
            var outdatedLicenseIcon = GetTemplateChild("OutdatedLicenseIcon") as Grid;
            var correctVersionIcon = GetTemplateChild("CorrectVersionIcon") as Grid;
            var latestVersion = GetTemplateChild("LatestVersion") as TextBlock;
            var updateButton = GetTemplateChild("UpdateButton") as Button;

            // Without an UpdateButton in the template the update section is skipped entirely. With
            // one, the icon and text elements are assumed present.
            if (updateButton != null)
            {
                var updateService = SimpleIoc.Default.GetInstance<UpdateService>() as UpdateService;
                var licenseService = SimpleIoc.Default.GetInstance<LicenseService>();
                // This stays null when the check gives no answer; true and false are the definite
                // results.
                bool? isUpdateAvailable = null;
                string latestVersionStr = "Unknown";
                // With no license the check spans all releases. With one, it spans only releases
                // within the maintenance period.
                if (licenseService.SelectedLicense == null)
                {
                    isUpdateAvailable = await updateService.IsUpdateAvailableAsync();
                    if (isUpdateAvailable != null)
                    {
                        var latest = await updateService.GetLatestVersionAsync();
                        latestVersionStr = this.GetDisplayVersion(latest);
                    }
                }
                else
                {
                    isUpdateAvailable = await updateService.IsUpdateAvailableAsync(licenseService.SelectedLicense.MaintenancePeriod);
                    if (isUpdateAvailable != null)
                    {
                        var latest = await updateService.GetLatestVersionAsync(licenseService.SelectedLicense.MaintenancePeriod);
                        latestVersionStr = this.GetDisplayVersion(latest);
                    }
                }

                if (isUpdateAvailable == true)
                {
                    updateButton.Visibility = Visibility.Visible;

                    if (licenseService.SelectedLicense == null)
                    {
                        updateButton.Command = SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateCmd;
                    }
                    else
                    {
                        // The update command receives the maintenance period so the download is
                        // limited like the check.
                        updateButton.Command = SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateEndDateCmd;
                        updateButton.CommandParameter = licenseService.SelectedLicense.MaintenancePeriod;
                    }

                    latestVersion.Text = $"Latest Version: v{latestVersionStr}";
                }
                else if (isUpdateAvailable == false)
                {
                    // Nothing is available within the license, so this checks again without the
                    // license limit. A newer release there means the license no longer covers the
                    // latest version, shown with the outdated-license icon.
                    var isUpdateAvailableToAll = await updateService.IsUpdateAvailableAsync();
                    
                    if (isUpdateAvailableToAll == true)
                    {
                        latestVersion.Text = $"Latest Version: v{this.GetDisplayVersion(await updateService.GetLatestVersionAsync())}";
                        outdatedLicenseIcon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // No newer release exists at all, so the correct-version icon is shown.
                        latestVersion.Text = $"Latest Version: v{latestVersionStr}";
                        correctVersionIcon.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // An unanswered check shows the unknown state.
                    latestVersion.Text = $"Latest Version: Unknown";
                    unknownVersionIcon.Visibility = Visibility.Visible;
                }
            }

            // Open manual
            if (GetTemplateChild("HelpButton") is Button helpButton)
            {
                helpButton.Click += (object _, RoutedEventArgs _) =>
                {
                    // The path is relative to the current working directory, not to the
                    // executable.
                    var manualPath = new FileInfo($@".\Documentation\{locator.SKUVM.ManualFilename}");
                    if (manualPath.Exists)
                    {
                        try
                        {
                            SystemCommandHelper.OpenWithDefaultProgram(manualPath.FullName);
                        }
                        catch
                        {
                            // Any exception from the default program ends here, and the message
                            // gives the full path.
                            SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog($"Unable to open manual, please try to open it manually by going to {manualPath.FullName}");
                        }
                    }
                    else
                    {
                        SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog($"Manual doesn't exist, please contact support@vendor.example");
                    }
                };
            }
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Minimizing is blocked only in NoResize mode.
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }


        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Maximize and restore need a resizable window.
            e.CanExecute = (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip);
        }



        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }



        private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }



        private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }



        private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Anything but Yes cancels the close.
            e.Cancel = !(SimpleIoc.Default.GetInstance<SoldeNia.Core.Desktop.Messaging.Interfaces.IDialogService>().ShowDialog("Are you sure you want to quit?", "SoldeNia", MessageBoxButton.YesNo) == MessageBoxResult.Yes);
            // Logging happens on every closing attempt, cancelled ones included. Exit code 0 is
            // logged as information, 1000 as a warning, and any other code as an error.
            if (Environment.ExitCode == 0)
            {
                EventLog.WriteEntry(SKUService.ApplicationTitle ?? string.Empty, $"Closed gracefully");
            }
            else if (Environment.ExitCode == 1000)
            {
                EventLog.WriteEntry(SKUService.ApplicationTitle ?? string.Empty, $"Application was terminated by the client hub", EventLogEntryType.Warning);
            }
            else
            {
                EventLog.WriteEntry(SKUService.ApplicationTitle ?? string.Empty, $"Crashed with exit code {Environment.ExitCode}", EventLogEntryType.Error);
            }
        }

        private void Open(string fileName)
        {
            // A missing file is ignored silently.
            if (File.Exists(fileName))
            {
                Process.Start(fileName);
            }
        }

        /// <summary>
        /// Here commences all the logic for the title bar of the program.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Because we are overriding the default system behavior, we
            // need to process the click ourselves.
            e.Handled = true;

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // DragMove returns only when the mouse button is released. After that, a double-click
            // toggles the window between maximized and normal.
            DragMove();

            if (e.ClickCount != 2)
            {
                return;
            }

            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The panel must be visible before X slides from its current value to 0 over 250 ms.
            Settings.Visibility = Visibility.Visible;
            Settings.Width = SettingsWidth;

            var animation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250)
            };
            this.Translate.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Settings panel expanded hides self if the mouse is away
        /// </summary>
        private void CloseSettings()
        {
            // The check skips the animation while the pointer is on the panel or once X already
            // equals the hidden offset.
            if (this.Settings.IsMouseOver == false && Translate.X != SettingsWidth)
            {
                var animation = new DoubleAnimation
                {
                    To = SettingsWidth,
                    Duration = TimeSpan.FromMilliseconds(250)
                };
                // The panel is hidden only when the slide completes, so it stays visible while
                // moving.
                animation.Completed += (s, e) => { this.Settings.Visibility = Visibility.Hidden; };
                this.Translate.BeginAnimation(TranslateTransform.XProperty, animation);
            }
        }

        /// <summary>
        /// Hide the Settings if they're open
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.CloseSettings();
        }

        private string GetDisplayVersion(SoldeNiaVersion version)
        {
            // A null version turns into an empty string, which does not match and comes back
            // empty.
            return this.GetDisplayVersion(version?.ToString() ?? string.Empty);
        }

        private string GetDisplayVersion(string version)
        {
            var versionPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?";

            Match match = Regex.Match(version, versionPattern);

            if (match.Success)
            {
                if (currentEnvironment == SymeBex.Enums.DeploymentEnvironments.Release)
                {
                    return $"{match.Groups[1]}.{match.Groups[2]}.{match.Groups[3]}";
                }
                else
                {
                    return match.Value ?? string.Empty;
                }
            }
            else
            {
                return version;
            }
        }
    }
}
