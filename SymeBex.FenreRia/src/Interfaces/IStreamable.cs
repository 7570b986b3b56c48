/*
 * Starts streaming to a Uri and stops, both tasks reporting success, with a nullable started
 * state.
 */
using System;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IStreamable
    {
        bool? IsStarted { get; }

        Task<bool> StartStreamAsync(Uri uri);
        Task<bool> StopAsync();
    }
}
