using System;
using SymeBex.Interfaces;

namespace DravaFen.Tests
{
    /// <summary>
    /// Runs work at once on the calling thread, as a UI thread that is free would.
    /// </summary>
    public class InlineDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func) => func();

        public void Invoke(Action action) => action();
    }
}
