/*
 * Names three device kinds, numbered from zero in declaration order.
 */
namespace SymeBex.FenreRia.Enums
{
    public enum DeviceTypes
    {
        Video,
        Renderer,
        Ext_Audio
    }
}
