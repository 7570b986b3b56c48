/*
 * Switches the lamp, strobe and laser off when a reported depth falls below 5. Once depth rises
 * above 5, it switches back on only the ones it turned off, and it acts only while IsDepthChecked
 * is set. It listens to DataChanged on the defined-data view model and drives the LED and laser
 * view models through their commands. Three private flags record what was turned off, so a later
 * reading above 5 restores exactly that set.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;
using System.Globalization;

namespace DravaFen.Features.Rayfin;

public class FunctionalSafety
{
    public FunctionalSafety(
        RayfinDefinedDataVM rayfinDefinedData,
        LEDSettingsVM led,
        LaserSettingsVM laser)
    {
        this.led = led;
        this.laser = laser;
        rayfinDefinedData.DataChanged += RayfinDefinedData_RayfinData;
    }

    public bool IsDepthChecked
    {
        get; set;
    }

    private void RayfinDefinedData_RayfinData(object? sender, IDictionary<string, string> e)
    {
        if (e.ContainsKey("Depth"))
        {
            // Parsing uses the invariant culture, so "4.5" counts but "4,5" fails and the reading
            // is ignored; a depth of exactly 5 matches neither branch.
            if (double.TryParse(e["Depth"], NumberStyles.Float, CultureInfo.InvariantCulture, out var depth))
            {
                if (IsDepthChecked && depth < 5)
                {
                    if (led.LampIsOn)
                    {
                        this.lampIsOn = true;
                        led.SetLampCmd.Execute(false);
                    }

                    if (led.IsStrobeEnabled)
                    {
                        this.isStrobeEnabled = true;
                        led.SetStrobeCmd.Execute(false);
                    }

                    if (laser.LaserIsOn)
                    {
                        this.laserIsOn = true;
                        // While the laser is inverted, this command ignores the false argument and
                        // flips the current state instead.
                        laser.ToggleLaserCmd.Execute(false);
                        return;
                    }
                }
                else if(IsDepthChecked && depth > 5)
                {
                    if (lampIsOn)
                    {
                        led.SetLampCmd.Execute(true);
                        this.lampIsOn = false;
                    }

                    if (isStrobeEnabled)
                    {
                        led.SetStrobeCmd.Execute(true);
                        this.isStrobeEnabled = false;
                    }

                    if (laserIsOn)
                    {
                        laser.ToggleLaserCmd.Execute(true);
                        this.laserIsOn = false;
                    }
                }
            }
        }
    }

    readonly LEDSettingsVM led;
    readonly LaserSettingsVM laser;
    bool lampIsOn = false;
    bool laserIsOn = false;
    bool isStrobeEnabled = false;
}
