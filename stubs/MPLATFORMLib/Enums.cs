// Stand-in for the video engine's COM interop library (MPLATFORMLib): the enumerations the program uses.
using System;

namespace MPLATFORMLib
{
    /// <summary>
    /// Which of an object's formats a call reads or writes. Names that mean the same format share
    /// one value, so a format set under one name is read back under the other.
    /// </summary>
    public enum eMFormatType
    {
        eMFT_Input = 0,
        eMFT_Output = 1,
        eMFT_Convert = 2,
        M_FMT_INPUT = eMFT_Input,
        M_FMT_OUTPUT = eMFT_Output,
        M_FMT_DEFINED = 3,
        M_FMT_CURRENT = 4,
        M_FMT_DEFAULT = 5,
        M_FMT_SUGGESTED = 6,
        M_FMT_SOURCE = 7,
        FORMAT_INPUT = eMFT_Input,
        FORMAT_IN_PROCESSING = 8,
        FORMAT_OUTPUT_OTHERS = 9,
        FORMAT_OUTPUT_STORAGE = 10,
        eMFormatType_MEDIA = 11,
    }

    /// <summary>
    /// State of an object; the started names all stand for the running state.
    /// </summary>
    public enum eMState
    {
        eMS_Closed = 0,
        eMS_Stopped = 1,
        eMS_Running = 2,
        STATE_STARTED = eMS_Running,
        State_Started = eMS_Running,
    }

    /// <summary>
    /// Pixel format; eMFCC_Default (0) leaves the format to the source.
    /// </summary>
    public enum eMFCC
    {
        eMFCC_Default = 0,
        eMFCC_YV12,
        eMFCC_UYVY,
        eMFCC_YUY2,
        eMFCC_HDYC,
        eMFCC_ARGB32,
    }

    /// <summary>
    /// Named video format; eMVF_Custom (0) means the sizes and rate of the props are used as they are.
    /// </summary>
    public enum eMVideoFormat
    {
        eMVF_Custom = 0,
    }

    public enum eMInterlace
    {
        eMIL_UNKNOWN = 0,
    }

    [Flags]
    public enum eMTimecodeFlags
    {
        eMTCF_HasTimecode = 1,
    }
}
