using System.Net.Http;
using System.Net.Http.Headers;
using SyveZa.Core;

namespace SyveZa.Services
{
    public partial class Telemetry
    {
        /// <summary>The persisted queue, in the data folder.</summary>
        private static string QueueFile => Path.Combine(AppPaths.DataDir, "telemetry-queue.json");

        /// <summary>
        /// The process's outbox. Where the process gate is closed (offline smoke, CI, a test host)
        /// it is the no-op <see cref="ClosedOutbox"/>, so no queue file is read or written.
        /// Otherwise the queue lives in <see cref="QueueFile"/> and goes to the control-plane pool
        /// over <see cref="HttpTelemetryTransport"/>; with diagnostics off only the consent
        /// counter stays queued.
        /// </summary>
        private TelemetryOutbox BuildOutbox()
        {
            var closed = TelemetryProcessGate.IsClosed(Environment.GetEnvironmentVariable,
                AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name ?? ""));
            if (closed) return ClosedOutbox();
            return new TelemetryOutbox(new TelemetryQueueFileStore(QueueFile),
                new HttpTelemetryTransport(ControlPlaneHttp.CreateHandler(), CurrentToken),
                new SystemClock(), new SystemScheduler(),
                () => ControlPlane.HostPool(), () => 2,
                false, TelemetrySendRules.MaxBodyBytes,
                () => DiagnosticsPreference.Enabled, TelemetryEnvelope.IsConsentCounter);
        }
    }

    /// <summary>
    /// Telemetry posts over the app's control-plane HTTP: the same handler as the API client
    /// (system TLS validation, the clock observer), its User-Agent, and the session's bearer while
    /// signed in. A transport failure throws; the outbox counts it as a retryable round.
    /// </summary>
    internal sealed class HttpTelemetryTransport : ITelemetryTransport
    {
        private readonly HttpClient _http;
        private readonly Func<string?> _token;

        public HttpTelemetryTransport(HttpMessageHandler handler, Func<string?> token)
        {
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd($"SyveZa-Windows/{Telemetry.AppVersion}");
            _token = token;
        }

        public async Task<TelemetryHttpResult> PostAsync(Uri url, byte[] body)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            if (_token() is { Length: > 0 } token)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            // Retry-After is passed on as sent; the outbox reads only its seconds form.
            var retryAfter = resp.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;
            var answer = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return new TelemetryHttpResult((int)resp.StatusCode, retryAfter, answer);
        }
    }
}
