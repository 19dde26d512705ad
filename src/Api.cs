/*
 * Sends requests to the backend's JSON API through one shared HttpClient and turns each
 * unsuccessful reply into an ApiException carrying the HTTP status. The constructor sets the base
 * address and a 15-second timeout once, and Request resolves each path against that base.
 * Successful bodies are parsed with Json.Read, and error bodies are parsed only to look for a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Allarel
{
    /// <summary>
    /// The backend's JSON API. Its address is ALLAREL_API when set.
    /// </summary>
    internal sealed class Api : IDisposable
    {
        readonly HttpClient client;
        public Api()
        {
            var address = Environment.GetEnvironmentVariable("ALLAREL_API");
            client = new HttpClient { BaseAddress = new Uri(string.IsNullOrEmpty(address) ? "https://vpn.example/api/" : address.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        }
        /// <summary>
        /// A null body is a GET, any other a POST of the body as JSON. A reply other than success
        /// throws ApiException with the backend's message.
        /// </summary>
        public async Task<Dictionary<string, object>> Request(string path, string token, Dictionary<string, object> body)
        {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path))
            {
                // A null or empty token sends the request without an Authorization header.
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = new StringContent(Json.Codec.Serialize(body), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode) return Json.Read(text);
                    Dictionary<string, object> error = null;
                    // A body that isn't JSON is ignored here, so the exception is still thrown
                    // with the status code.
                    try { error = Json.Read(text); } catch { }
                    throw new ApiException(response.StatusCode, Json.Text(error, "message", "后台暂时无法处理请求（" + (int)response.StatusCode + "）"));
                }
            }
        }
        public void Dispose() { client.Dispose(); }
    }

    internal sealed class ApiException : Exception
    {
        public readonly HttpStatusCode Status;
        public ApiException(HttpStatusCode status, string message) : base(message) { Status = status; }
    }
}
