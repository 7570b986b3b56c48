/*
 * Code-behind for a window with custom chrome. The constructor binds the system window commands,
 * with the resize and minimize commands enabled according to ResizeMode. When the template is
 * applied, the window wires title-bar dragging and shows the current version. It then asks
 * UpdateService, limited by the selected license's maintenance period when there is one, whether
 * an update exists. The answer chooses one of three status icons and the update button's command.
 * A settings panel slides in and out through the Translate transform. Closing asks for
 * confirmation and logs the process exit code.
 */
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Models;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using File = System.IO.File;

namespace DravaFen;

public partial class DVROMainWindow : Window
{
    /// <summary>
    /// This is both the panel width and its hidden X offset. Opening animates X to 0, and closing
    /// animates it to 500 so the panel slides fully off the right edge.
    /// </summary>
    private const int SettingsWidth = 500;

    /// <summary>
    /// Set in OnApplyTemplate and read by GetDisplayVersion. Until then it holds the enum's default
    /// value.
    /// </summary>
    private SymeBex.Enums.DeploymentEnvironments currentEnvironment;

    public DVROMainWindow()
    {
        InitializeComponent();

        Closing += MainWindow_Closing;
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow,
            OnCanResizeWindow));
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow,
            OnCanMinimizeWindow));
        CommandBindings.Add(
            new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
    }

    /// <summary>
    /// Being async void, the update checks finish after the template is applied, so the icons
    /// change later. Exceptions thrown after an await surface through the dispatcher, not to the
    /// caller.
    /// </summary>
    public override async void OnApplyTemplate()
    {
        // Set the title bar to invoke the DragMove method
        if (GetTemplateChild("TopBar") is Rectangle topBar)
        {
            topBar.MouseLeftButtonDown += TopBar_MouseDown;
        }

        var version = GetTemplateChild("CurrentVersion") as TextBlock;
        var locator = FindResource("Locator") as ViewModelLocator;
        // The template must supply CurrentVersion and the resources must supply Locator; otherwise
        // this line throws.
        version!.Text = "Current Version: v" + locator.SKUVM.DisplayVersion;
        currentEnvironment = locator.SKUVM.Version.Environment;

        var unknownVersionIcon = GetTemplateChild("UnknownVersionIcon") as Grid;
        var outdatedLicenseIcon = GetTemplateChild("OutdatedLicenseIcon") as Grid;
        var correctVersionIcon = GetTemplateChild("CorrectVersionIcon") as Grid;
        var latestVersion = GetTemplateChild("LatestVersion") as TextBlock;
        var updateButton = GetTemplateChild("UpdateButton") as Button;
        // The whole update section depends on the template having an UpdateButton. The icon and
        // text elements fetched above are then assumed to exist too.
        if (updateButton != null)
        {
            var updateService = SimpleIoc.Default.GetInstance<UpdateService>();
            var licenseService = SimpleIoc.Default.GetInstance<LicenseService>();

            // Null means the check gave no answer, true means an update exists, and false means
            // none does.
            bool? isUpdateAvailable = null;
            string latestVersionStr = "Unknown";
            // Without a license the check covers all releases. With one, it covers only releases
            // within the license's maintenance period.
            if (licenseService.SelectedLicense == null)
            {
                isUpdateAvailable = await updateService.IsUpdateAvailableAsync();
                if (isUpdateAvailable != null)
                {
                    var latestVersionObject = await updateService.GetLatestVersionAsync();
                    latestVersionStr = GetDisplayVersion(latestVersionObject);
                }
            }
            else
            {
                isUpdateAvailable =
                    await updateService.IsUpdateAvailableAsync(licenseService.SelectedLicense.MaintenancePeriod);
                if (isUpdateAvailable != null)
                {
                    var latestVersionObject = await updateService.GetLatestVersionAsync(licenseService.SelectedLicense
                        .MaintenancePeriod);
                    latestVersionStr = GetDisplayVersion(latestVersionObject);
                }
            }

            // Only the true case makes the update button visible.
            if (isUpdateAvailable == true)
            {
                updateButton.Visibility = Visibility.Visible;
                if (licenseService.SelectedLicense == null)
                {
                    updateButton.Command =
                        SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateCmd;
                }
                else
                {
                    updateButton.Command =
                        SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateEndDateCmd;
                    // The maintenance period becomes the command's argument, so the download is
                    // limited the same way the check was.
                    updateButton.CommandParameter = licenseService.SelectedLicense.MaintenancePeriod;
                }

                latestVersion!.Text = "Latest Version: v" + latestVersionStr;
            }
            else if (isUpdateAvailable == false)
            {
                // Nothing is available within the license, so a second check ignores the license.
                // If a newer release exists beyond the period, its version is shown with the
                // outdated-license icon. Otherwise the correct-version icon is shown.
                var checkUpdateAgain = await updateService.IsUpdateAvailableAsync();
                if (checkUpdateAgain == true)
                {
                    latestVersion!.Text = "Latest Version: v" +
                                          GetDisplayVersion(await updateService.GetLatestVersionAsync());
                    outdatedLicenseIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    latestVersion!.Text = "Latest Version: v" + latestVersionStr;
                    correctVersionIcon.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // A null answer gives the unknown icon.
                latestVersion!.Text = "Latest Version: Unknown";
                unknownVersionIcon.Visibility = Visibility.Visible;
            }
        }

        if (GetTemplateChild("HelpButton") is Button HelpButton)
        {
            HelpButton.Click += (s, e) =>
            {
                // The path is relative to the current working directory.
                FileInfo fileInfo = new FileInfo(".\\Documentation\\" + locator.SKUVM.ManualFilename);

                if (fileInfo.Exists)
                {
                    try
                    {
                        SystemCommandHelper.OpenWithDefaultProgram(fileInfo.FullName);
                    }
                    catch
                    {
                        // Any failure while opening the manual shows the full path so the user can
                        // open it by hand.
                        SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Unable to open manual, please try to open it manually by going to " + fileInfo.FullName, "SoldeNia", MessageBoxButton.OK);
                    }
                }
                else
                {
                    SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Manual doesn't exist, please contact support@vendor.example", "SoldeNia", MessageBoxButton.OK);
                }
            };
        }
    }

    private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
    {
        // Minimizing is allowed in every mode except NoResize, CanMinimize included.
        e.CanExecute = ResizeMode != ResizeMode.NoResize;
    }

    private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
    {
        // Maximize and restore are allowed only when the window can actually resize.
        e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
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

    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Any answer other than Yes cancels the close.
        e.Cancel =
            SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Are you sure you want to quit?", "SoldeNia",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes;

        // The entry is written on every closing attempt, including one the user just cancelled.
        // Exit code 0 is logged as a normal close, 1000 as a warning with the client-hub text, and
        // anything else as an error.
        if (Environment.ExitCode == 0)
            EventLog.WriteEntry(SKUService.ApplicationTitle ?? "", "Closed gracefully");
        else if (Environment.ExitCode == 1000)
            EventLog.WriteEntry(SKUService.ApplicationTitle ?? "", "Application was terminated by the client hub", EventLogEntryType.Warning);
        else
            EventLog.WriteEntry(SKUService.ApplicationTitle ?? "", $"Crashed with exit code {Environment.ExitCode}",
                EventLogEntryType.Error);
    }

    private void Open(string fileName)
    {
        // Nothing happens when the file does not exist.
        if (File.Exists(fileName)) Process.Start(fileName);
    }

    private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled so the default handling does not run as well.
        e.Handled = true;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        // DragMove blocks until the button is released. On a double-click the second press returns
        // at once and then toggles between maximized and normal.
        DragMove();

        if (e.ClickCount == 2)
            if (WindowState == WindowState.Normal)
                WindowState = WindowState.Maximized;
            else
                WindowState = WindowState.Normal;
    }

    // open settings from the right
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The panel is made visible before the slide starts, and X animates from its current value
        // to 0 over 250 ms.
        Settings.Visibility = Visibility.Visible;
        Settings.Width = SettingsWidth;
        var animation = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(250) };
        Translate.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    // slide to the right
    private void CloseSettings()
    {
        // Nothing happens while the pointer is over the panel or once X already reads the hidden
        // offset.
        if (!Settings.IsMouseOver && Translate.X != SettingsWidth)
        {
            var animation = new DoubleAnimation { To = SettingsWidth, Duration = TimeSpan.FromMilliseconds(250) };
            // The panel is hidden only after the slide has finished, so it stays visible while it
            // moves.
            animation.Completed += (s, e) => Settings.Visibility = Visibility.Hidden;
            Translate.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseSettings();
        // A click anywhere on the window also clears the grid selection.
        GridModeComponent.DeselectAll();
    }

    /// <summary>
    /// A null version becomes an empty string, which fails the pattern and comes back empty.
    /// </summary>
    private string GetDisplayVersion(SoldeNiaVersion version) => GetDisplayVersion(version?.ToString() ?? string.Empty);

    private string GetDisplayVersion(string version)
    {
        string pattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?";
        Match match = Regex.Match(version, pattern);
        if (match.Success)
        {
            if (currentEnvironment == SymeBex.Enums.DeploymentEnvironments.UAT)
            {
                return $"{match.Groups[1]}.{match.Groups[2]}.{match.Groups[3]}";
            }
            return match.Value ?? "";
        }
        return version;
    }
}
