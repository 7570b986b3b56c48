/*
 * Exposes the injected snackbar service to a view, so bindings can reach its message queue through
 * SnackbarService.
 */
using SoldeNia.Inspector.WPF.UI.Services;

namespace SoldeNia.Inspector.WPF.UI.ViewModels
{
    public class SnackbarVM
    {
        #region ctors

        public SnackbarVM(SnackbarService snackbarService)
        {
            SnackbarService = snackbarService;
        }

        #endregion ctors

        #region props

        public SnackbarService SnackbarService { get; }

        #endregion props
    }
}
