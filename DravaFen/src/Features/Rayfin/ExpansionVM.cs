/*
 * Holds the expansion port type fetched from the device, and a refresh command that polls the on
 * state of outputs 0 through 3.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin;

public class ExpansionVM : ObservableObject
{
    public ExpansionVM(RestHelper rest)
    {
        this.rest = rest;
    }

    public RelayCommand RefreshCmd => refreshCmd ?? (refreshCmd = new RelayCommand(async () =>
    {
        // The inclusive bound gives four requests, ids 0 to 3, and the replies are not stored
        // here.
        for(int i = 0; i <= 3; i++)
        {
            await rest.RestGetAsync($"/expansion/ison/{i}");
        }
    }));

    public string ExpansionPortType
    {
        get => expansionType;
        set => Set(ref expansionType, value);
    }

    public async Task GetExpansionPortType()
    {
        ExpansionPortType = await rest.RestGetAsync<string>("/expansion/porttype");
    }

    readonly RestHelper rest;

    RelayCommand refreshCmd;
    /// <summary>
    /// Shown until GetExpansionPortType replaces it with the device's reply.
    /// </summary>
    string expansionType = "None";
}
