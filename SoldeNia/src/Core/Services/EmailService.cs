using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SoldeNia.Core.Services
{
    /// <summary>
    /// Sends a plain-text email through an HTTP email relay: one JSON post per message,
    /// authorised by the relay's key. A refused post throws.
    /// </summary>
    public class EmailService
    {
        private readonly Uri relay;
        private readonly string apiKey;

        public EmailService(Uri relay, string apiKey)
        {
            this.relay = relay;
            this.apiKey = apiKey;
        }

        public async Task SendEmailAsync(string fromAddress, string fromName, string toAddress, string toName, string subject, string body)
        {
            var message = new
            {
                from = new { email = fromAddress, name = fromName },
                to = new[] { new { email = toAddress, name = toName } },
                subject,
                text = body
            };

            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, relay)
            {
                Content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            using var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }
    }
}
