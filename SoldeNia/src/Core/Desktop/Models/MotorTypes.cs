/*
 * Lists the two motor kinds, pan and tilt.
 */
namespace SoldeNia.Core.Desktop.Models
{
    public enum MotorTypes
    {
        Pan, Tilt
    }
}
