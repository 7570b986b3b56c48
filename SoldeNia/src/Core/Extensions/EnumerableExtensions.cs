using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SoldeNia.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Starts the work for every item at once and completes when all of it has.
        /// </summary>
        public static Task ParallelForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body)
        {
            return Task.WhenAll(source.Select(body));
        }
    }
}
