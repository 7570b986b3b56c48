namespace SoldeNia.Core.Interfaces
{
    /// <summary>
    /// Fills in the time tokens of a path template from the current time, leaving the others.
    /// </summary>
    public interface IPathTimeParsingService
    {
        string ParseTime(string template);
    }
}
