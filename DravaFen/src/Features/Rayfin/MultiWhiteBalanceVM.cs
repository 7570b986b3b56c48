/*
 * Sends white balance adjustments to every Rayfin whose input is started, so several cameras can
 * be tuned from one set of buttons. Each command looks up the started cameras' WhiteBalanceVM when
 * it runs and calls the same command on each one. The class follows MultiRayfinControlVM.IsActive
 * through PropertyChanged. Turning it on puts every started camera into auto white balance, and
 * while it stays on, switching to manual copies the first camera's R, G and B to the others.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.Interfaces;

namespace DravaFen.Features.Rayfin;

public class MultiWhiteBalanceVM
{
    private readonly IEnumerable<RayfinService> rayfins;
    private bool isActive;
    /// <summary>
    /// isActive is a copy of multi.IsActive that only this handler updates, so it stays false until
    /// the first change notification arrives.
    /// </summary>
    public MultiWhiteBalanceVM(IEnumerable<RayfinService> rayfins, MultiRayfinControlVM multi)
    {
        this.rayfins = rayfins;
        multi.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MultiRayfinControlVM.IsActive)) return;
            isActive = multi.IsActive;
            if(isActive)
            {
                // The reset is not awaited, so the handler returns while the cameras are still
                // switching to auto.
                _ = ResetAsync();
            }
        };
    }
    private RelayCommand bDownCmd;
    public RelayCommand BDownCmd => bDownCmd ??= new RelayCommand(() =>
    {
        // Parallel.ForEach blocks until every camera's command has run, and its loop result is
        // discarded. The other five channel commands follow the same pattern.
        _ = Parallel.ForEach(GetStartedRayfins(), (WhiteBalanceVM r) => r.BDownCmd.Execute(null));
    });

    private RelayCommand bUpCmd;
    public RelayCommand BUpCmd => bUpCmd ??= new RelayCommand(() =>
    {
        _ = Parallel.ForEach(GetStartedRayfins(), (WhiteBalanceVM r) => r.BUpCmd.Execute(null));
    });

    private RelayCommand gDownCmd;
    public RelayCommand GDownCmd => gDownCmd ??= new RelayCommand(() =>
    {
        _ = Parallel.ForEach(GetStartedRayfins(), (WhiteBalanceVM r) => r.GDownCmd.Execute(null));
    });


    private RelayCommand gUpCmd;
    public RelayCommand GUpCmd => gUpCmd ??= new RelayCommand(() =>
    {
        _ = Parallel.ForEach(GetStartedRayfins(),(WhiteBalanceVM r) => r.GUpCmd.Execute(null));
    });


    private RelayCommand rDownCmd;

    public RelayCommand RDownCmd => rDownCmd ??= new RelayCommand(() =>
    {
        _ = Parallel.ForEach(GetStartedRayfins(), (WhiteBalanceVM r) => r.RDownCmd.Execute(null));
    });

    private RelayCommand rUpCmd;
    public RelayCommand RUpCmd => rUpCmd ??= new RelayCommand(() =>
    {
        _ = Parallel.ForEach(GetStartedRayfins(), (WhiteBalanceVM r) => r.RUpCmd.Execute(null));
    });

    private RelayCommand toggleWhiteBalanceCmd;
    public RelayCommand ToggleWhiteBalanceCmd => toggleWhiteBalanceCmd ??= new RelayCommand(async () =>
    {
        // The query is lazy, so the check after the delay evaluates again which cameras are
        // started rather than reusing this moment's set.
        var rayfins = GetStartedRayfins();
        foreach (var r in rayfins)
        {
            r.ToggleWhiteBalanceCmd.Execute(null);
        }
        // Delay before checking mode again
        await Task.Delay(1000);
        if (!isActive) return;
        // Only check first
        if (rayfins.FirstOrDefault() is { IsAuto: false })
        {
            SwitchToManualAsync();
        }
    });

    private IEnumerable<WhiteBalanceVM> GetStartedRayfins()
    {
        // IsStarted is a nullable bool, and null counts as not started. The query runs again each
        // time it is enumerated.
        return rayfins.Where(r => r.RayfinInput.IsStarted.GetValueOrDefault()).Select(r => r.WhiteBalance);
    }

    private async Task ResetAsync()
    {
        // SetIsAutoAsync(true) runs for each started camera concurrently, and the method finishes
        // when all of them have completed.
        await Parallel.ForEachAsync(GetStartedRayfins(), async (WhiteBalanceVM r, CancellationToken _) => await r.SetIsAutoAsync(true));
    }

    // This method is called when switching from auto to manual
    // Applies the first rayfin's values to all started rayfins
    private async Task SwitchToManualAsync()
    {
        var rayfins = GetStartedRayfins();
        // The first started camera supplies the values. For example, if it reads R 1.2, G 1.0 and
        // B 0.8, every started camera gets those three values: R on all of them first, then G,
        // then B.
        float r = rayfins.First().R;
        float g = rayfins.First().G;
        float b = rayfins.First().B;
        await Parallel.ForEachAsync(rayfins, async (WhiteBalanceVM w, CancellationToken _) =>
        {
            w.R = r;
        });
        await Parallel.ForEachAsync(rayfins, async (WhiteBalanceVM w, CancellationToken _) =>
        {
            w.G = g;
        });
        await Parallel.ForEachAsync(rayfins, async (WhiteBalanceVM w, CancellationToken _) =>
        {
            w.B = b;
        });
    }
}
