namespace SoldeNia.Standard.Interfaces
{
    /// <summary>
    /// An object that is told apart from others of its type by a number.
    /// </summary>
    public interface IId
    {
        int Id { get; set; }
    }
}
