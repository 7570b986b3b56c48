/*
 * Lists the two stacking directions, ToFront and ToBack, used by the view models.
 */
namespace SymeBex.Overlay.ViewModels
{
    public enum Directions { ToFront, ToBack }

}
