using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Net;
using System;

namespace DravaFen.Features.Rayfin {
	/// <summary>
	/// Wraps GET and POST calls to the camera's REST API on port 8080 under /api/. Static overloads
	/// take an explicit address; instance overloads resolve it from the IP service first.
	/// </summary>
	public class RestHelper {
		/// <summary>
		/// The default timeout in milliseconds for REST requests.  Used to prevent the request from stopping
		/// the SubCDVR when the device is roaming and if its not a ping it could be lost down to 0.8 b/s.
		/// </summary>
		private const int DefaultTimeout = 10000;
		private readonly RayfinIPService rayfinIPService;

		public RestHelper(RayfinIPService rayfinIPService) {
			this.rayfinIPService = rayfinIPService;
		}

		/// <summary>
		/// Only checks that an address string exists, not that it parses, so callers still need
		/// TryParse.
		/// </summary>
		public bool IsConnected => rayfinIPService?.IPAddress != null;

		/// <summary>
		/// Static async method to asynchronous perform REST calls when all requirements are known.
		/// </summary>
		/// <typeparam name="T">The type returned by the call</typeparam>
		public static async Task<T> RestGetAsync<T>(IPAddress ip, string route, int timeout = DefaultTimeout) {
			// This overload rejects a null ip or an empty route; the other static overloads do not
			// check route, and Trim would throw on null there.
			if (ip == null) throw new ArgumentNullException(nameof(ip));
			if (string.IsNullOrEmpty(route)) throw new ArgumentNullException(nameof(route));

			// Trim any leading or trailing '/' from the route as to not cause issues with the URL path.
			string trimmedRoute = route.Trim('/');

			using HttpClient client = new HttpClient {
				Timeout = TimeSpan.FromMilliseconds(timeout)
			};

			try {
				// Every failure, including timeouts, bad JSON and refused connections, comes back
				// as default(T), so callers cannot tell "no data" from "zero value".
				return await client.GetFromJsonAsync<T>($"http://{ip}:8080/api/{trimmedRoute}");
			}
			catch (TaskCanceledException) {
				// this is a timeout, For this use case we know the device is roaming so we can return default here.  Other use cases we'd want
				// to handle this differently.
				return default;
			}
			catch (Exception) {
				return default;
			}
		}
		/// <summary>
		/// The response is discarded, so a non-success status code is never reported to the caller.
		/// </summary>
		public static async Task RestGetAsync(IPAddress ip, string route, int timeout = DefaultTimeout) {
			// Trim any leading or trailing '/' from the route as to not cause issues with the URL path.
			string trimmedRoute = route.Trim('/');

			using HttpClient client = new HttpClient {
				Timeout = TimeSpan.FromMilliseconds(timeout)
			};

			try {
				var requestUri = $"http://{ip}:8080/api/{trimmedRoute}";
				await client.GetAsync(requestUri);
			}
			catch (TaskCanceledException) {
				// this is a timeout, For this use case we know the device is roaming so we can return default here.  Other use cases we'd want
				// to handle this differently.
				return;
			}
			catch (Exception) {
				return;
			}
		}
		public static async Task<HttpResponseMessage> RestGetResponseAsync(IPAddress ip, string route, int timeout = DefaultTimeout) {
			// A null address returns null instead of throwing, unlike the generic GET overload.
			if (ip == null) return null;
			// Trim any leading or trailing '/' from the route as to not cause issues with the URL path.
			string trimmedRoute = route.Trim('/');

			using HttpClient client = new HttpClient {
				Timeout = TimeSpan.FromMilliseconds(timeout)
			};

			try {
				var requestUri = $"http://{ip}:8080/api/{trimmedRoute}";
				// The returned response outlives the disposed client; the caller owns it and
				// should dispose it.
				return await client.GetAsync(requestUri);
			}
			catch (TaskCanceledException) {
				// this is a timeout, For this use case we know the device is roaming so we can return default here.  Other use cases we'd want
				// to handle this differently.
				return null;
			}
			catch (Exception) {
				return null;
			}
		}
		/// <summary>
		/// The caller keeps ownership of content; on failure null is returned rather than an
		/// exception.
		/// </summary>
		public static async Task<HttpResponseMessage> RestPostAsync(IPAddress ip, string route, HttpContent content, int timeout = DefaultTimeout) {
			// Trim any leading or trailing '/' from the route as to not cause issues with the URL path.
			string trimmedRoute = route.Trim('/');

			using HttpClient client = new HttpClient {
				Timeout = TimeSpan.FromMilliseconds(timeout)
			};
			try {
				return await client.PostAsync($"http://{ip}:8080/api/{trimmedRoute}", content);
			}
			catch (TaskCanceledException) {
				// this is a timeout, For this use case we know the device is roaming so we can return default here.  Other use cases we'd want
				// to handle this differently.
				return null;
			}
			catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Asynchronously perform a REST GET request and return the result.
		/// </summary>
		/// <typeparam name="T">The return type for the operation</typeparam>
		public async Task<T> RestGetAsync<T>(string route, int timeout = DefaultTimeout) {
			// Logs and returns default instead of throwing when no address is known, so a
			// disconnected camera reads as empty data.
			if (!this.IsConnected) {
				EventLog.WriteEntry("RestHelper:RestGetAsync", "Cannot make a rest call before the IP service is initialized and a rayfin is connected.", EventLogEntryType.Warning);
				return default;
			}
			if (rayfinIPService.IPAddress == null) {
				throw new InvalidOperationException("Cannot make REST calls without a valid IP address to connect to.");
			}
			// An address string that fails to parse throws here, unlike the non-generic overload,
			// which only logs.
			if (!IPAddress.TryParse(rayfinIPService.IPAddress, out var ip)) {
				throw new InvalidOperationException("Invalid IP address: " + rayfinIPService.IPAddress);
			}
			return await RestGetAsync<T>(ip, route, timeout);
		}
		/// <summary>
		/// Asynchronously perform a REST GET request.
		/// </summary>
		public async Task RestGetAsync(string route, int timeout = DefaultTimeout) {
			if (!IsConnected) {
				EventLog.WriteEntry("RestHelper:RestGetAsync", "Cannot make a rest call before the IP service is initialized and a rayfin is connected.", EventLogEntryType.Warning);
				return;
			}
			if (!IPAddress.TryParse(rayfinIPService?.IPAddress, out var ip)) {
				EventLog.WriteEntry("RestHelper:RestGetAsync", "Cannot make a rest call to an invalid IP address.", EventLogEntryType.Warning);
				return;
			}

			await RestGetAsync(ip, route, timeout);
		}
		/// <summary>
		/// Unlike the GET overloads, this one throws when disconnected, so callers must handle
		/// InvalidOperationException.
		/// </summary>
		public async Task<HttpResponseMessage> RestGetResponseAsync(string route, int timeout = DefaultTimeout) {
			if (!this.IsConnected) {
				throw new InvalidOperationException("Cannot make a rest call before the IP service is initialized and a rayfin is connected.");
			}
			if (!IPAddress.TryParse(rayfinIPService?.IPAddress, out var ip)) {
				throw new InvalidOperationException("Cannot make a rest call to an invalid IP address: " + rayfinIPService?.IPAddress);
			}
			return await RestGetResponseAsync(ip, route, timeout);
		}
		public async Task<HttpResponseMessage> RestPostAsync(string route, HttpContent content, int timeout = DefaultTimeout) {
			// IPAddress.Parse throws on a missing or malformed address; there is no connection
			// check first.
			return await RestPostAsync(IPAddress.Parse(rayfinIPService.IPAddress), route, content, timeout);
		}
	}
}
