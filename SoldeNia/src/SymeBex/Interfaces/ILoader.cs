namespace SymeBex.Interfaces
{
    /// <summary>
    /// Looks up a value by its key.
    /// </summary>
    public interface ILoader<TKey, TValue>
    {
        TValue Load(TKey key);
    }
}
