using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SyveZa.Core
{
    /// <summary>
    /// Asks one origin for its clock: a HEAD of the origin's root whose single Date header is
    /// returned raw. The status does not matter; any response carries the server's Date.
    /// </summary>
    public sealed class HttpDateProbe
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        private readonly HttpClient client;

        public HttpDateProbe(HttpMessageHandler handler, string userAgent)
        {
            ArgumentNullException.ThrowIfNull(handler);
            ArgumentException.ThrowIfNullOrEmpty(userAgent);
            this.client = new HttpClient(handler) { Timeout = RequestTimeout };
            this.client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        /// <summary>
        /// The Date value, or null when the request failed, timed out or the response had no
        /// single Date. Only the caller's own cancellation throws.
        /// </summary>
        public async Task<string?> FetchDateAsync(string origin, CancellationToken ct)
        {
            ArgumentException.ThrowIfNullOrEmpty(origin);
            using var request = new HttpRequestMessage(HttpMethod.Head, origin + "/");
            // A cached answer would carry a cached Date.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            try
            {
                using HttpResponseMessage response = await this.client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                return ClockObservingHandler.SingleDate(response);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as a cancellation.
                return null;
            }
        }
    }
}
