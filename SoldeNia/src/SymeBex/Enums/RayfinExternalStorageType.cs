namespace SymeBex.Enums
{
    /// <summary>
    /// How a camera's SD card is set up: as removable storage (External), as part of the
    /// camera's own storage (Internal), or split between the two (Mixed).
    /// </summary>
    public enum RayfinExternalStorageType
    {
        External,
        Internal,
        Mixed,
    }
}
