/*
 * Adds an observable Name to the UDP broadcaster, and the name replaces the base ToString text
 * once set.
 */
using System.Reflection;
using SoldeNia.Core.Desktop.Communicators;

namespace DravaFen.Features.Data;

[Obfuscation(Exclude = true)]
public class NamedObservableUDPBroadcaster : ObservableUDPBroadcaster
{
    private string? name;

    public NamedObservableUDPBroadcaster() : base(0) { }

    public string? Name {
        get => name;
        set => Set(ref name, value);
    }

    /// <summary>
    /// A null name falls back to the base text.
    /// </summary>
    public override string? ToString() => Name ?? base.ToString();
}
