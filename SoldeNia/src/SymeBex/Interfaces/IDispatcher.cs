using System;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Runs work on the thread that owns the user interface.
    /// </summary>
    public interface IDispatcher
    {
        T Invoke<T>(Func<T> func);

        void Invoke(Action action);
    }
}
