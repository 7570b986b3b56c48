// Stand-in for the Zeroconf package: one service that a host advertises; its text form lists its TXT properties.
namespace Zeroconf
{
    public interface IService
    {
    }
}
