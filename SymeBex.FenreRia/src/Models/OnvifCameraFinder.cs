/*
 * Runs ONVIF device discovery in repeated passes. It raises CameraFound for each device reported
 * and SearchComplete when a pass ends, is cancelled or fails. Each StartAsync first calls Stop, so
 * an earlier pass is cancelled and a fresh token source is used. A pass that ends normally starts
 * the next one, so searching goes on until Stop cancels it.
 */
using OnvifDiscovery;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop.Interfaces;
using EventHandler = System.EventHandler;

namespace SymeBex.FenreRia.Models;

public class OnvifCameraFinder : IOnvifCameraFinder
{
    /// <summary>
    /// Passed to DiscoverAsync as the timeout of each pass.
    /// </summary>
    private const int TickTime = 10;

    private readonly Discovery discovery = new();

    private CancellationTokenSource cancellationTokenSource = new();
    private CancellationToken cancellationToken;

    public event EventHandler<IOnvifCamera>? CameraFound;

    public event EventHandler? SearchComplete;

    public void Start()
    {
        // just to make async method fire and forget
        _ = StartAsync();
    }

    public async Task StartAsync()
    {
        Console.WriteLine("Starting ONVIF camera discovery...");

        Stop();

        cancellationToken = cancellationTokenSource.Token;
        try
        {
            await foreach (var device in discovery.DiscoverAsync(TickTime, cancellationToken))
            {
                if (device is null)
                    continue;

                // The name joins manufacturer and model with '%20' turned into spaces; for
                // example, model 'Cam%20X' gives 'Cam X'.
                var deviceName = $"{device.Mfr} {device.Model.Replace("%20", " ")}";
                CameraFound?.Invoke(this, new OnvifCamera(deviceName, device.Address));
            }

            SearchComplete?.Invoke(this, EventArgs.Empty);

            // try to start it over again
            StartAsync();
        }
        catch (OperationCanceledException)
        {
            SearchComplete?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            SearchComplete?.Invoke(this, EventArgs.Empty);

            EventLog.WriteEntry("SoldeNia Onvif Camera Finder", e.ToString(), EventLogEntryType.Warning);
        }
    }

    public void Stop()
    {
        cancellationTokenSource.Cancel();

        // A cancelled source cannot simply be reused, so if TryReset fails a new source replaces
        // it; StartAsync reads the token only after this call.
        if (!cancellationTokenSource.TryReset())
            cancellationTokenSource = new CancellationTokenSource();
    }
}
