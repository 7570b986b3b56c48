/*
 * View model for a pan and tilt unit controlled over REST. Move turns a direction vector into one
 * of eight directions, with a speed set by the vector's length. It then adjusts for tilt inversion
 * and the selected mounting rotation, sends a move request, and starts a one second timer. The
 * timer polls the unit's position into Pan and Tilt until StopAllCmd stops it. ApplySettingsAsync
 * copies the endstop and rotation settings from another instance, and the commands and position
 * values are left out of JSON.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using Swan;
using SoldeNia.Standard.Interfaces;
using Timer = System.Timers.Timer;
using SymeBex.Attributes;
using Newtonsoft.Json;

namespace DravaFen.Features.Rayfin;

[Obfuscation(Exclude = true)]
public class PanAndTiltVM : ObservableObject, ISetting, IId
{
    private readonly RestHelper restHelper;

    /// <summary>
    /// Starts at 0, the first entry in RotationDegrees, so Move sends unrotated values by default.
    /// </summary>
    private string rotationSelected = "0";
    private Timer pollTimer;
    private int pan;
    private int tilt;
    private Point force;
    private bool invertTilt;
    private bool disableEndstops;

    [JsonIgnore]
    public List<string> RotationDegrees { get; } = new List<string>();

    /// <summary>
    /// On this deserialization path only Id is set, so restHelper and pollTimer stay null and
    /// RotationDegrees stays empty.
    /// </summary>
    [JsonConstructor]
    public PanAndTiltVM(int id)
    {
        Id = id;
    }

    [PreferredConstructor]
    public PanAndTiltVM(int id, RestHelper restHelper)
    {
        Id = id;
        this.restHelper = restHelper;
        RotationDegrees.Add("0");
        RotationDegrees.Add("90");
        RotationDegrees.Add("180");
        RotationDegrees.Add("270");
        pollTimer = new(1000)
        {
            AutoReset = true,
        };
        // Each tick starts GetState without awaiting the task it returns.
        pollTimer.Elapsed += (_, __) => GetState();
    }

    public bool DisableEndstops
    {
        get { return disableEndstops; }
        set { Set(ref disableEndstops, value); }
    }

    private RelayCommand disableEndstopsCmd;

    [JsonIgnore]
    public RelayCommand DisableEndstopsCmd => disableEndstopsCmd ??= new RelayCommand(async () =>
    {
        // The flag is set first. DisableEndstopsAsync sends the request only when the helper
        // reports a connection.
        DisableEndstops = true;
        await DisableEndstopsAsync();
    });

    private RelayCommand enableEndstopsCmd;

    [JsonIgnore]
    public RelayCommand EnableEndstopsCmd => enableEndstopsCmd ??= new RelayCommand(() =>
    {
        // Only the local flag is cleared; no request is sent to the unit.
        DisableEndstops = false;
    });

    public Point Force
    {
        get { return force; }
        set { Set(ref force, value); }
    }

    [PrimaryKey]
    public int Id { get; set; }

    public bool InvertTilt
    {
        get { return invertTilt; }
        set { Set(ref invertTilt, value); }
    }

    private RelayCommand moveCmd;

    [JsonIgnore]
    public RelayCommand MoveCmd => moveCmd ??= new RelayCommand(async () =>
    {
        // Move is async void, so GetState here starts before the move request has completed.
        Move(Force);
        GetState();
    });

    [JsonIgnore]
    public int Pan
    {
        get { return pan; }
        private set { Set(ref pan, value); }
    }

    public string SelectedRotation
    {
        get { return rotationSelected; }
        set
        {
            Set(ref rotationSelected, value);
        }
    }

    private RelayCommand stopAllCmd;

    [JsonIgnore]
    public RelayCommand StopAllCmd => stopAllCmd ??= new RelayCommand(async () =>
    {
        // The stop request goes out first and then polling stops. After two seconds, one final
        // read records where the unit came to rest.
        await restHelper.RestGetAsync($"pantilt/stop");
        pollTimer.Stop();
        await Task.Delay(2000);
        GetState();
    });

    [JsonIgnore]
    public int Tilt
    {
        get { return tilt; }
        private set { Set(ref tilt, value); }
    }

    public Task ApplySettingsAsync(object clone)
    {
        // Only DisableEndstops and SelectedRotation are copied; InvertTilt, Force and Id keep
        // their current values.
        var vm = clone as PanAndTiltVM;
        DisableEndstops = vm.DisableEndstops;
        SelectedRotation = vm.SelectedRotation;
        return Task.CompletedTask;
    }

    public async Task DisableEndstopsAsync()
    {
        if (!restHelper.IsConnected) return;
        await restHelper.RestGetAsync("pantilt/disableendstops");
    }

    public void MoveLeft()
    {
        Move(new Point(-5, 0));
    }

    public void MoveRight()
    {
        Move(new Point(5, 0));
    }

    public void MoveUp()
    {
        Move(new Point(0, -5));
    }

    public void MoveDown()
    {
        Move(new Point(0, 5));
    }

    public async void Move(Point vector)
    {
        // polar.X holds the angle in degrees and polar.Y the length of the vector.
        var polar = CartesianToPolar(vector);
        // A vector shorter than 5 counts as a stop. It sends a zero move and does not start
        // polling.
        if (polar.Y < 5)
        {
            await restHelper.RestGetAsync($"pantilt/move/0/0");
            return;
        }
        // Speed rises linearly from 32 at length 0 to 64 at length 100. For example, MoveRight's
        // length of 5 gives 33.6, which the int cast sends as 33.
        double Pan = ((polar.Y / 100) * 32) + 32;
        double Tilt = Pan;
        // The angle picks one of eight sectors around the circle. Screen Y points down, so 90
        // degrees is down and 270 is up. The diagonal sectors keep both axes at full speed.
        if (polar.X >= 337.5 || polar.X < 22.5)
        {
            Tilt = 0;
        }
        else if (polar.X >= 22.5 && polar.X < 67.5)
        {

        }
        else if (polar.X >= 67.5 && polar.X < 111.5)
        {
            Pan = 0;
        }
        else if (polar.X >= 111.5 && polar.X < 157.5)
        {
            Pan = -Pan;
        }
        else if (polar.X >= 157.5 && polar.X < 202.5)
        {
            Pan = -Pan;
            Tilt = 0;
        }
        else if (polar.X >= 202.5 && polar.X < 247.5)
        {
            Pan = -Pan;
            Tilt = -Tilt;
        }
        else if (polar.X >= 247.5 && polar.X < 293.5)
        {
            Pan = 0;
            Tilt = -Tilt;
        }
        else if (polar.X >= 293.5 && polar.X < 337.5)
        {
            Tilt = -Tilt;
        }

        // This negation makes upward screen motion a positive tilt. For example, MoveUp's (0, -5)
        // lies at 270 degrees, the sector sets Tilt to -33.6, and it goes out as +33. InvertTilt
        // flips it back again.
        Tilt = -Tilt;
        if (InvertTilt)
        {
            Tilt = -Tilt;
        }

        // The selected rotation swaps and negates the axes. At 90 the tilt value is sent as pan
        // and the negated pan as tilt, at 180 both are negated, and 270 is the reverse of 90.
        if (SelectedRotation == RotationDegrees[0])
        {
            await restHelper.RestGetAsync($"pantilt/move/{(int)Pan}/{(int)Tilt}");
        }
        if (SelectedRotation == RotationDegrees[1])
        {
            await restHelper.RestGetAsync($"pantilt/move/{(int)Tilt}/{(int)-Pan}");
        }
        if (SelectedRotation == RotationDegrees[2])
        {
            await restHelper.RestGetAsync($"pantilt/move/{(int)-Pan}/{(int)-Tilt}");
        }
        if (SelectedRotation == RotationDegrees[3])
        {
            await restHelper.RestGetAsync($"pantilt/move/{(int)-Tilt}/{(int)Pan}");
        }
        // Polling starts after any non-stop move and runs until StopAllCmd stops it.
        pollTimer.Start();
    }
    private Point CartesianToPolar(Point cart)
    {
        // Atan2 gives an angle from -180 to 180 degrees. Adding 360 and taking the remainder maps
        // it to 0 to 360, so (0, -5) gives -90 and then 270.
        double angle = (System.Math.Atan2(cart.Y, cart.X) / System.Math.PI * 180 + 360) % 360;
        double r = System.Math.Sqrt(cart.X * cart.X + cart.Y * cart.Y);
        return new Point(angle, r);
    }

    private async Task GetState()
    {
        // A null reply leaves Pan and Tilt unchanged. Each key that is present is parsed as an
        // integer, and a missing key keeps the previous value.
        var state = await restHelper.RestGetAsync<Dictionary<string, string>>("pantilt/state");
        if (state == null) return;
        if (state.ContainsKey("pan"))
        {
            Pan = int.Parse(state["pan"]);
        }
        if (state.ContainsKey("tilt"))
        {
            Tilt = int.Parse(state["tilt"]);
        }
    }
}
