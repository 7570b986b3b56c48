/*
 * Adds an extension that raises an EventHandler with empty event args only when it has
 * subscribers.
 */
namespace SymeBex.FenreRia.Helpers
{
    public static class DelegateHelpers
    {
        #region Methods

        public static void SafeInvoke(this System.EventHandler eventHandler, object sender)
        {
            if (eventHandler != null) eventHandler(sender, System.EventArgs.Empty);
        }

        #endregion Methods
    }
}
