namespace SymeBex.Interfaces
{
    /// <summary>
    /// Marks an object that is brought up by being started, such as a source of plugins.
    /// </summary>
    public interface IStartable
    {
    }
}
