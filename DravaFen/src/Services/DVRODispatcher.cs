/*
 * Runs delegates on the WPF application dispatcher. It calls them directly when the caller is
 * already on the dispatcher thread, and otherwise hands them over with a synchronous dispatcher
 * Invoke. A null delegate returns default or does nothing.
 */
using SymeBex.Interfaces;
using System.Windows;
using System;

namespace DravaFen.Services
{
    public class DVRODispatcher : IDispatcher
    {

        public T Invoke<T>(Func<T> func)
        {
            if (func == null)
            {
                return default;
            }
            else if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                return func();
            }
            else
            {
                // If Application.Current is gone, this overload throws, while the Action overload
                // silently skips the call.
                return Application.Current != null ? Application.Current.Dispatcher.Invoke(func) : throw new NullReferenceException("Application is null. Are you closed/closing?");
            }
        }

        public void Invoke(Action action)
        {
            if (action == null)
            {
                return;
            }
            else if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                action();
            }
            else
            {
                Application.Current?.Dispatcher?.Invoke(action);
            }
        }
    }
}
