/*
 * Represents one numbered expansion output on the device, addressed by Id in each per-output REST
 * path. The on and off commands send a switch request, then read the fault and on state back from
 * the device instead of assuming the request worked. If the port type reads as Hibernate,
 * switching on also blocks picture taking for 1.5 seconds. ApplyStateAsync fills the same
 * properties from a saved state snapshot.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin;

public class ExpansionOutputService : ObservableObject
{
    public ExpansionOutputService(RestHelper rest, string id)
    {
        this.rest = rest;
        Id = id;
    }

    public string Id { get; }

    public bool IsFaulted
    {
        get => isFaulted;
        set => Set(ref isFaulted, value);
    }

    public bool IsTakingPictureDisabled
    {
        get => isTakingPictureDisabled;
        private set => Set(ref isTakingPictureDisabled, value);
    }

    public bool IsOn
    {
        get => isOn;
        set
        {
            // Set returns false when the value is unchanged, so the commands are re-evaluated only
            // on a real change.
            if (!Set(ref isOn, value)) return;
            OnCmd.RaiseCanExecuteChanged();
            OffCmd.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand OffCmd => offCmd ?? (offCmd = new RelayCommand(async () =>
    {
        await rest.RestGetAsync($"/expansion/off/{Id}");
        IsFaulted = await rest.RestGetAsync<bool>($"/expansion/isfaulted/{Id}");
        IsOn = await rest.RestGetAsync<bool>($"/expansion/ison/{Id}");
    }));

    public RelayCommand OnCmd => onCmd ?? (onCmd = new RelayCommand(async () =>
    {
        Console.WriteLine(Id);
        await rest.RestGetAsync($"/expansion/on/{Id}");
        IsFaulted = await rest.RestGetAsync<bool>($"/expansion/isfaulted/{Id}");
        IsOn = await rest.RestGetAsync<bool>($"/expansion/ison/{Id}");

        // Picture taking is held off only when the port reports Hibernate; any other port type
        // leaves the flag untouched.
        var portType = (await rest.RestGetAsync<string>("/expansion/porttype"));
        if (portType == "Hibernate")
        {
            IsTakingPictureDisabled = true;
            await Task.Delay(1500);
            IsTakingPictureDisabled = false;
        }
    }));

    public async Task ApplyStateAsync(RayfinState state)
    {
        // Keys end with the raw Id, so Id "2" reads "expansion.IsOn2"; a null result becomes false
        // below.
        state.TryGetValue("expansion.IsOn" + Id, out bool? isOn);
        state.TryGetValue("expansion.IsFaulted" + Id, out bool? isFaulted);

        IsOn = isOn ?? false;
        IsFaulted = isFaulted ?? false;
    }

    readonly RestHelper rest;
    bool isFaulted;
    bool isOn;
    RelayCommand offCmd;
    RelayCommand onCmd;
    bool isTakingPictureDisabled;
}
