using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SyveZa.Core
{
    /// <summary>
    /// The single HttpClient decoration that feeds clock evidence into ClockSync, so every
    /// caller is observed without per-callsite plumbing. Observation is best-effort by
    /// construction and can never fail or delay the request.
    /// </summary>
    public sealed class ClockObservingHandler : DelegatingHandler
    {
        public const string DateHeader = "Date";
        private readonly ClockSync clock;

        public ClockObservingHandler(ClockSync clock)
        {
            ArgumentNullException.ThrowIfNull(clock);
            this.clock = clock;
        }

        /// <summary>
        /// The response's exactly-one Date value, else null: distinguishing zero from many is
        /// the point of using NonValidated (a framework accessor would merge or throw).
        /// </summary>
        public static string? SingleDate(HttpResponseMessage response)
        {
            ArgumentNullException.ThrowIfNull(response);
            // A missing header and a repeated one both yield null, so conflicting dates are never
            // observed.
            if (!response.Headers.NonValidated.TryGetValues(DateHeader, out HeaderStringValues values)
                || values.Count != 1)
            {
                return null;
            }

            foreach (string value in values)
            {
                return value;
            }

            return null;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The origin is read before sending; if the send throws, nothing is recorded.
            string? origin = OriginOf(request);
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Record(response, origin);
            return response;
        }

        /// <summary>
        /// The synchronous path records exactly as SendAsync does.
        /// </summary>
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string? origin = OriginOf(request);
            HttpResponseMessage response = base.Send(request, cancellationToken);
            Record(response, origin);
            return response;
        }

        private static string? OriginOf(HttpRequestMessage? request)
        {
            Uri? uri = request?.RequestUri;
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return null;
            }

            // Keeps scheme, host and any non-default port; path and query are dropped.
            return uri.GetLeftPart(UriPartial.Authority);
        }

        private void Record(HttpResponseMessage response, string? origin)
        {
            // The date is observed for any status code, and for a relative request URI the date is
            // still recorded without an origin.
            string? date = SingleDate(response);
            if (date != null)
            {
                this.clock.Observe(date);
            }

            if (origin != null)
            {
                this.clock.RememberOrigin(origin);
            }
        }
    }
}
