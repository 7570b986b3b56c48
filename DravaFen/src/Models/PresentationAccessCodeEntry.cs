/*
 * Pairs a presentation with an access code that raises change notifications for binding.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Standard.Models;

namespace DravaFen.Models;
public class PresentationAccessCodeEntry : ObservableObject
{
    public string AccessCode
    {
        get => _accessCode;
        set => Set(ref _accessCode, value);
    }
    /// <summary>
    /// Required and init-only, so each entry gets its Presentation at creation and keeps it.
    /// </summary>
    public required Presentation Presentation { get; init; }
    private string _accessCode = string.Empty;
}
