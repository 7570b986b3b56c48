/*
 * Video encoder choices that the converters map to file extensions.
 */
namespace SymeBex.DVROverlay.Enums;

public enum Encoders
{
    MPEG2,
    H263,
    H264,
    MOV,
    HEVC
}
