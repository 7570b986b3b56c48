using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DravaFen.Services
{
    /// <summary>
    /// Calls the cloud's functions: GET {base}api/{function}/{arg}/{arg}...?code={key}, and reads
    /// the JSON answer as T. A failed call throws, so callers choose their fallback.
    /// </summary>
    public class StreamFunctionsService
    {
        private readonly Uri baseAddress;
        private readonly string code;

        public StreamFunctionsService(Uri baseAddress, string code)
        {
            this.baseAddress = baseAddress;
            this.code = code;
        }

        public async Task<T> ExecuteFunction<T>(string function, params string[] args)
        {
            var route = string.Join("/", new[] { function.Trim('/') }.Concat(args.Select(Uri.EscapeDataString)));
            var uri = new Uri(baseAddress, $"api/{route}?code={Uri.EscapeDataString(code ?? string.Empty)}");

            using var client = new HttpClient();
            using var response = await client.GetAsync(uri);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
