namespace SymeBex.Interfaces
{
    /// <summary>
    /// Turns a line of text into an object.
    /// </summary>
    public interface IParser
    {
        object Parse(string data);
    }
}
