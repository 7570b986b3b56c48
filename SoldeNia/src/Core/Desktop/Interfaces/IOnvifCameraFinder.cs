/*
 * Describes a camera search that is started synchronously or asynchronously and stopped, raising
 * an event per camera found and one on completion.
 */
using SoldeNia.Core.Desktop.Models;
using System;
using System.Threading.Tasks;


namespace SoldeNia.Core.Desktop.Interfaces
{
    public interface IOnvifCameraFinder
    {
        event EventHandler<IOnvifCamera> CameraFound;
        event EventHandler SearchComplete;

        void Start();
        Task StartAsync();
        void Stop();
    }
}
