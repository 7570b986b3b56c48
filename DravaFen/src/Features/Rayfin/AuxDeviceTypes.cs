/*
 * Enumerates auxiliary device kinds. NoDevice is zero, so it is the default value of any unset
 * field of this type.
 */
namespace DravaFen.Features.Rayfin
{
    public enum AuxDeviceTypes
    {
        NoDevice = 0,
        AquoreaMk3,
        TTLLaser,
        TTLLaserNMEA,
        KongsbergPanTilt,
        STRMultiSenseTTL,
    }
}
