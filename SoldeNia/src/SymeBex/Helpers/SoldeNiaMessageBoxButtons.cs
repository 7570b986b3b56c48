namespace SymeBex.Helpers
{
    /// <summary>
    /// Button sets of the program's own message boxes.
    /// </summary>
    public enum SoldeNiaMessageBoxButtons
    {
        YesNo
    }
}
