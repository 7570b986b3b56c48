/*
 * Adds an observable Name to the broadcast listener, shown by ToString when set.
 */
using SoldeNia.Core.Desktop.Communicators;

namespace DravaFen.Features.Data;

public class NamedUDPBroadcastListener : SubCUDPBroadcastListener
{
    string? name;

    public string? Name {
        get => name;
        set => Set(ref name, value);
    }

    public override string? ToString() => Name ?? base.ToString();
}
