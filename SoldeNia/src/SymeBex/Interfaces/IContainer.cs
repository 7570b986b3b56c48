namespace SymeBex.Interfaces
{
    /// <summary>
    /// Something that items can be added to and removed from.
    /// </summary>
    public interface IContainer<T>
    {
        void Add(T item);

        void Remove(T item);
    }
}
