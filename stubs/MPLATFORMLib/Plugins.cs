// Stand-in for the video engine's COM interop library (MPLATFORMLib): objects the program only creates
// and adds to plugin chains or holds. They process nothing.
namespace MPLATFORMLib
{
    /// <summary>
    /// The colour correction plugin.
    /// </summary>
    public class CoMColorsClass
    {
    }

    /// <summary>
    /// The character generator of the engine library.
    /// </summary>
    public class MCharGen2Class
    {
    }

    /// <summary>
    /// The engine's platform object.
    /// </summary>
    public class MPlatform
    {
    }
}
