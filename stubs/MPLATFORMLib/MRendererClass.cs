// Stand-in for the video engine's COM interop library (MPLATFORMLib): the renderer to an output
// device. It keeps its device, properties, source and state; it outputs nothing.
namespace MPLATFORMLib
{
    public class MRendererClass : MObjectCore
    {
    }
}
