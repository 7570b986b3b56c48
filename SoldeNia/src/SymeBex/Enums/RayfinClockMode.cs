namespace SymeBex.Enums
{
    /// <summary>
    /// How a camera keeps its clock: set by hand, or kept by network time (NTP).
    /// </summary>
    public enum RayfinClockMode
    {
        Manual,
        Auto
    }
}
