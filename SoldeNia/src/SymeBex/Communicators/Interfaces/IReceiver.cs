using System;

namespace SymeBex.Communicators.Interfaces
{
    /// <summary>
    /// Something that receives data of type T and raises each item as Received.
    /// </summary>
    public interface IReceiver<T>
    {
        event EventHandler<T> Received;
    }
}
