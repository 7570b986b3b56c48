/*
 * Groups the protection setup of four library license classes behind one static call.
 */
using SoldeNia.Mixing;
using SoldeNiaFrameIssueResolver;
using SoldeNiaInspector;
using SoldeNiaProduction.Common;

namespace DravaFen.MLProtect;

public static class MLProtect
{
    /// <summary>
    /// Calls IntializeProtection on each license class in a fixed order.
    /// </summary>
    public static void IntializeProtection()
    {
        MPlatformSDKLic.IntializeProtection();
        DecoderlibLic.IntializeProtection();
        EncoderlibLic.IntializeProtection();
        StreamingPackLic.IntializeProtection();
    }
}
