using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SymeBex.Interfaces;

namespace DravaFen.Tests.FenreRia
{
    /// <summary>
    /// Keeps every line given to it, in order.
    /// </summary>
    class ListLogger : ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public Task LogAsync(string data)
        {
            Lines.Enqueue(data);
            return Task.CompletedTask;
        }

        public Task LogAsync(string data, FileInfo file) => LogAsync(data);
    }

    static class Wait
    {
        /// <summary>
        /// Polls until the condition holds, failing after five seconds or the time given.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 5)
        {
            var end = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                await Task.Delay(20);
            }
        }
    }
}
