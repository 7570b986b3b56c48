/*
 * Sets up the process before any window opens. The constructor runs the protection routine and
 * re-runs it every hour on a timer. It then ends other processes carrying the application title,
 * and can start a bundled RTSP server, logging each failure to the Windows event log. OnStartup
 * attaches handlers that log unhandled exceptions. Application_Startup builds the single settings
 * service: it loads the main XML file, folds the other XML files from the same folder into it,
 * deletes those files and registers the result in SimpleIoc.
 */
using CommonServiceLocator;
using SoldeNia.Core.Desktop.IOC;
using DravaFen.Services;
using SymeBex.Helpers;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Timer = System.Timers.Timer;

namespace DravaFen;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Runs once here before anything else, and again on every timer tick.
        MLProtect.MLProtect.IntializeProtection();

        // The interval is one hour, which is 3,600,000 ms. A System.Timers timer raises Elapsed on
        // a thread-pool thread, not on the UI thread, and by default it repeats.
        var timer = new Timer()
        {
            Interval = TimeSpan.FromHours(1).TotalMilliseconds,
        };
        timer.Elapsed += (s, e) => MLProtect.MLProtect.IntializeProtection();
        timer.Start();

        try
        {
            // Processes are matched both by the title as written and by the title with spaces
            // removed, so a title "A B" also ends "AB".
            SystemCommandHelper.KillAllProcesses(SKUService.ApplicationTitle, false);
            SystemCommandHelper.KillAllProcesses(SKUService.ApplicationTitle.Replace(" ", string.Empty), false);
        }
        catch(Exception e)
        {
            // A failure only shows a message box; construction carries on.
            MessageBox.Show("Another SoldeNia DVR+O process is running and could not be ended!\n" + e.Message);
        }

        // The server is started only when the SKU turns RTSP output on.
        if (SKUService.ShowRTSPOutput)
        {
            // start rtsp simple server
            var folder = AppDomain.CurrentDomain.BaseDirectory + "Utilities\\";
            var file = folder + "rtsp-simple-server.exe";
            // A missing executable is logged, but the start is still attempted, so a second "Could
            // not start" entry follows.
            if (File.Exists(file) == false)
            {
                EventLog.WriteEntry("SoldeNia", "Could not find " + file, EventLogEntryType.Error);
            }

            // The config path is quoted so that an install folder with spaces reaches the server
            // as one argument.
            if (SoldeNia.Core.Desktop.Helpers.Processes.StartProcess(file, "\"" + folder + "rtsp-simple-server.yml\"") == false)
            {
                EventLog.WriteEntry("SoldeNia", "Could not start " + file, EventLogEntryType.Error);
            }

            // A final check by process name catches a start that reported success but left no
            // running server. This case also tells the user.
            if (SystemCommandHelper.IsProcessRunning("rtsp-simple-server") == false)
            {
                EventLog.WriteEntry("SoldeNia", "RTSP server process not detected. Is this application running without elevated privileges?", EventLogEntryType.Error);

                MessageBox.Show("RTSP server process not detected.");
            }
        }
    }

    /// <summary>
    ///     Gets or sets the title.
    /// </summary>
    /// <value>
    ///     The title.
    /// </value>
    public string Title { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Both handlers are attached before base.OnStartup raises the Startup event, so failures
        // inside Startup handlers are logged too.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;

        base.OnStartup(e);
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        InitIOC();
    }

    /// <summary>
    /// Copies every setting name and value from each other XML file in the folder into the main
    /// settings, then deletes that file. A file is skipped if its path contains "Overlay" or if its
    /// name is the main settings file. When two files share a name, the file enumerated later wins.
    /// For example, if Camera.xml holds X=5, then X=5 is written into the main settings and
    /// Camera.xml is removed.
    /// </summary>
    private void ConsolidateSettings(SubCXDoc settings, string path)
    {
        var settingFiles = Directory.GetFiles(path, "*.xml");
        foreach (var file in settingFiles)
        {
            if (file.Contains("Overlay") || file.Contains("DVROverlay")) continue;
            if (string.Equals(Path.GetFileName(file), "DravaFen.xml", StringComparison.OrdinalIgnoreCase)) continue;

            var previousSettings = new SubCXDoc(file);
            foreach (var s in previousSettings.LoadAll())
                settings.Update(s.Name, s.Value);

            if (File.Exists(file))
                File.Delete(file);
        }
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject.ToString includes the type and stack trace. A null argument falls back
        // to a fixed text.
        string errorMessage = e?.ExceptionObject?.ToString() ?? "An unknown exception occurred.";
        EventLog.WriteEntry("SoldeNia AppDomain Unhandled Exception: ", errorMessage, EventLogEntryType.Error);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Only the message is logged. Handled stays false, so WPF still treats the exception as
        // unhandled afterwards.
        string errorMessage = e?.Exception?.Message ?? "An unknown exception occurred.";
        EventLog.WriteEntry("SoldeNia Dispatcher Unhandled Exception: ", errorMessage, EventLogEntryType.Error);
    }

    private void InitIOC()
    {
        // The locator provider is set on every call. The settings work below runs only the first
        // time.
        ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
        if (SimpleIoc.Default.IsRegistered<ISettingsService>() == false)
        {
            // The relative path resolves against the current working directory, not against the
            // executable's folder.
            var settings = new SubCXDoc("Settings\\DravaFen.xml");
            ConsolidateSettings(settings, "Settings");

            // The factory returns the same instance each time, so every consumer shares one
            // settings object.
            SimpleIoc.Default.Register<ISettingsService>(() => settings);
        }
    }
}
