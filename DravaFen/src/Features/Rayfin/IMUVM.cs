/*
 * Exposes IMU actions as commands, each sending one GET to an imu endpoint: horizontal or vertical
 * mounting, set zero and reset. The commands await the matching public methods, which can also be
 * called directly. This class writes IMUZero and IsHorizontalOrientation only in ApplyStateAsync,
 * from a saved state snapshot.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin;

public class IMUVM : ObservableObject
{
    public IMUVM(RestHelper restHelper)
    {
        this.restHelper = restHelper;
    }

    public RelayCommand HorizontalCmd => horizontalCmd ?? (horizontalCmd = new RelayCommand(async () =>
    {
        await HorizontalOrientation();
    }));

    public string IMUZero
    {
        get => imuZero;
        set => Set(ref imuZero, value);
    }

    public RelayCommand IMUZeroCmd => imuZeroCmd ?? (imuZeroCmd = new RelayCommand(async () =>
    {
        await SetIMUZero();
    }));

    public bool IsHorizontalOrientation
    {
        get => isHorizontalOrientation;
        set => Set(ref isHorizontalOrientation, value);
    }

    public RelayCommand ResetIMUCmd => resetIMUCmd ?? (resetIMUCmd = new RelayCommand(async () =>
    {
        await ResetIMU();
    }));

    public RelayCommand VerticalCmd => verticalCmd ?? (verticalCmd = new RelayCommand(async () =>
    {
        await VerticalOrientation();
    }));

    public async Task ApplyStateAsync(RayfinState state)
    {
        // Both values are assigned whatever TryGetValue returns, so a state without these keys
        // overwrites the current values too.
        state.TryGetValue("imu.IMUZero", out string zero);
        state.TryGetValue("imu.IsHorizontalOrientation", out bool orientation);

        IMUZero = zero;
        IsHorizontalOrientation = orientation;
    }

    public async Task HorizontalOrientation()
    {
        await restHelper.RestGetAsync("imu/horizontal");
    }

    public async Task ResetIMU()
    {
        await restHelper.RestGetAsync("imu/reset");
    }

    public async Task SetIMUZero()
    {
        await restHelper.RestGetAsync("imu/set/zero");
    }

    public async Task VerticalOrientation()
    {
        await restHelper.RestGetAsync("imu/vertical");
    }

    readonly RestHelper restHelper;

    /// <summary>
    /// Horizontal is assumed until a state snapshot says otherwise.
    /// </summary>
    bool isHorizontalOrientation = true;
    RelayCommand horizontalCmd;
    string imuZero;
    RelayCommand imuZeroCmd;
    RelayCommand resetIMUCmd;
    RelayCommand verticalCmd;
}
