namespace SymeBex
{
    /// <summary>
    /// How a <see cref="Matcher"/> picks data: by the line's header, by a regular expression, or
    /// not at all, where the data arrives already defined by name.
    /// </summary>
    public enum MatchTypes
    {
        Header,
        Expression,
        DefinedData,
    }
}
