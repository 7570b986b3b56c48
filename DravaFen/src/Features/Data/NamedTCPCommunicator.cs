/*
 * Adds an observable Name to the TCP client, which ToString returns when it is not null.
 */
using System.Reflection;
using SoldeNia.Core.Desktop.Communicators;

namespace DravaFen.Features.Data;

[Obfuscation(Exclude = true)]
public class NamedTCPCommunicator : SoldeNiaObservableTCPClient
{
    private string? name;

    public string? Name {
        get => name;
        set => Set(ref name, value);
    }

    public override string? ToString() => Name ?? base.ToString();
}
