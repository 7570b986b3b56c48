/*
 * Implements ILogger with both LogAsync overloads returning an already completed task and writing
 * nothing anywhere.
 */
using SymeBex.Interfaces;
using System.IO;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class DebugLogger : ILogger
    {
        public Task LogAsync(string data)
        {
            return Task.CompletedTask;
        }

        public Task LogAsync(string data, FileInfo file)
        {
            return Task.CompletedTask;
        }
    }
}
