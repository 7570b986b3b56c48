/*
 * Runs delegates on the WPF application's UI thread: directly when the caller already has
 * dispatcher access, otherwise through a blocking Dispatcher.Invoke. Null delegates are ignored,
 * and the function form then returns default(T).
 */
using SymeBex.Interfaces;
using System;
using System.Windows;

namespace SoldeNia.Standard.Helpers
{
    public class AppDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func)
        {
            if (func == null)
            {
                return default(T);
            }

            if (Application.Current?.Dispatcher?.CheckAccess() ?? false)
            {
                return func();
            }

            return Application.Current.Dispatcher.Invoke(func);
        }

        public void Invoke(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (Application.Current?.Dispatcher?.CheckAccess() ?? false)
            {
                action();
                return;
            }

            // Without a current Application or dispatcher the action is skipped.
            Application.Current?.Dispatcher?.Invoke(action);
        }
    }
}
