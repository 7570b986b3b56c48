/*
 * Adds an observable Name to the UDP communicator, which ToString returns when it is not null.
 */
using System.Reflection;
using SoldeNia.Core.Desktop.Communicators;

namespace DravaFen.Features.Data;

[Obfuscation(Exclude = true)]
public class NamedUDPCommunicator : SoldeNiaObservableUDP
{
    private string? name;

    public string? Name {
        get => name;
        set => Set(ref name, value);
    }

    public override string? ToString() => Name ?? base.ToString();
}
