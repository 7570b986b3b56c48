using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IRDI
    {
        double RDIRate { get; set; }

        Task StartRDI();

        /// <summary>
        /// StartRDI is awaitable, while StopRDI is synchronous.
        /// </summary>
        void StopRDI();
    }
}
