using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services
{
    /// <summary>
    /// Thin desktop adapter over <see cref="TelemetryOutbox"/>.
    /// <see cref="Log"/> applies the permission rules (never in offline smoke,
    /// diagnostics preference off only lets the consent outcome through);
    /// persistence and sending live in the shared core outbox.
    /// </summary>
    public partial class Telemetry : ITelemetrySink
    {
        /// <summary>
        /// The Lazy default is thread-safe, so the process gets one instance and one outbox.
        /// </summary>
        private static readonly Lazy<Telemetry> _instance = new(() => new Telemetry());
        public static Telemetry Instance => _instance.Value;

        readonly TelemetryOutbox _outbox;

        private Telemetry()
        {
            _outbox = BuildOutbox();
        }

        /// <summary>
        /// Outbox whose store and transport make it a permanent no-op
        /// (NullQueueStore + NullTransport). Log/FlushForExit never use this instance.
        /// </summary>
        private static TelemetryOutbox ClosedOutbox()
        {
            return new TelemetryOutbox(new NullQueueStore(), new NullTransport(),
                new SystemClock(), new SystemScheduler(),
                () => Array.Empty<string>(), () => 2,
                true, TelemetrySendRules.MaxBodyBytes, null, null);
        }

        /// <summary>NsBuildNumber assembly metadata; absent -> null.</summary>
        private static string? BuildNumber()
        {
            try
            {
                foreach (var a in typeof(Telemetry).Assembly
                             .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                {
                    var m = (AssemblyMetadataAttribute)a;
                    // The first matching entry with a non-empty value wins. Empty values are
                    // skipped, so the result is null rather than "".
                    if (m.Key == "NsBuildNumber" && !string.IsNullOrEmpty(m.Value)) return m.Value;
                }
            }
            catch { }
            return null;
        }

        public AuthStore? AuthStore { get; set; }

        /// <summary>
        /// The registry is read once, at type initialisation, and every event in the process
        /// carries this value.
        /// </summary>
        public static readonly string DeviceId = ComputeMachineId();

        public static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>App version combined with the build number, if any.</summary>
        public static readonly string TelemetryVersion = TelemetryAppVersion.Compose(AppVersion, BuildNumber());

        // Process / OS architecture names, added to the event metadata via TelemetryArch.Tags;
        // the host source is a seam for tests.
        private static readonly string ProcessArchName = TelemetryArch.Name(RuntimeInformation.ProcessArchitecture);
        private static readonly string OsArchName = TelemetryArch.Name(RuntimeInformation.OSArchitecture);

        /// <summary>Host info source; by default the host is unknown.</summary>
        internal static Func<HostInfo?> HostInfoSource { get; set; } = () => null;

        public void Log(string type, string level = "info", string? serverName = null, string? errorCode = null, string? errorMessage = null, long? durationMs = null, Dictionary<string, object>? metadata = null)
        {
            // Returning before ShouldSend leaves the queue untouched in offline smoke. The blocked
            // branch below would discard counters.
            if (AppPaths.OfflineSmoke)
            {
                return;
            }

            // The discard runs on every blocked call, not only once when diagnostics are turned
            // off.
            if (!ShouldSend(type, AppPaths.OfflineSmoke, DiagnosticsPreference.Enabled))
            {
                // Queued unsent counters must not survive until enable + a later launch.
                _outbox.Discard(TelemetryEnvelope.IsConsentCounter);
                return;
            }

            // Architecture tags: additive metadata keys only.
            metadata = TelemetryArch.Merge(metadata, TelemetryArch.Tags(
                ProcessArchName, OsArchName, HostInfoSource()));

            var evt = new TelemetryEvent
            {
                Ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Type = type,
                Level = level,
                Platform = "windows",
                AppVersion = TelemetryVersion,
                OsVersion = $"Windows {Environment.OSVersion.Version}",
                DeviceFingerprint = DeviceId,
                ServerName = serverName,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                DurationMs = durationMs,
                Metadata = metadata
            };

            try
            {
                // The envelope takes the outbox's reject count and last reject as they stand at
                // enqueue time.
                _outbox.Enqueue(TelemetryEnvelope.Build(evt, _outbox.RejectCount, _outbox.LastReject), false);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, so event fields never reach the log.
                AppLog.Warn("telemetry: event not queued (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>Permission predicate: offline smoke blocks everything; outside
        /// offline smoke only the consent outcome goes out when diagnostics are
        /// disabled.</summary>
        internal static bool ShouldSend(string type, bool offlineSmoke, bool diagnosticsEnabled)
        {
            if (offlineSmoke) return false;
            // This is an exact, case-sensitive match. Any other type, consent-related or not,
            // needs diagnostics enabled.
            if (type == "consent.accepted") return true; // always-on consent outcome
            return diagnosticsEnabled;
        }

        // Exit contract: one final foreground attempt inside a hard 2 s
        // total cap, then exit regardless.
        static readonly TimeSpan ExitFlushCap = TimeSpan.FromSeconds(2);

        /// <summary>Exit flush: a single foreground flush attempt awaited under a
        /// 2 s deadline; exiting is not blocked beyond that cap.</summary>
        internal async Task FlushForExitAsync()
        {
            try
            {
                // WhenAny does not rethrow a faulted flush. After 2 s it returns with the flush
                // still running in the background.
                await Task.WhenAny(_outbox.FlushNowAsync(),
                    Task.Delay(ExitFlushCap)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // swallowed: exiting is not blocked by an unfinished flush.
                AppLog.Warn("telemetry: exit flush did not finish (" + ex.GetType().Name + ")");
            }
        }

        // Earliest tick count (ms) at which the next foreground flush may start.
        long _nextForegroundFlushMs;
        const long ForegroundFlushGapMs = 30000;

        /// <summary>Foreground flush for the desktop process: best effort, never
        /// waited out, at most once per gap.</summary>
        internal void FlushOnForeground()
        {
            try
            {
                // TickCount64 is unaffected by wall-clock changes. A call at 10000 ms allows the
                // next flush at 40000 ms.
                long now = Environment.TickCount64;
                if (now < Interlocked.Read(ref _nextForegroundFlushMs)) return;
                Interlocked.Exchange(ref _nextForegroundFlushMs, now + ForegroundFlushGapMs);
                // The task is discarded, so a failure inside the flush is not observed here.
                _ = _outbox.FlushNowAsync(); // best effort, never waited out
            }
            catch (Exception ex)
            {
                AppLog.Warn("telemetry: foreground flush did not start (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>Diagnostics opt-out: discards queued counters selected by
        /// <see cref="TelemetryEnvelope.IsConsentCounter"/>.</summary>
        internal void DiscardForDiagnosticsOff()
        {
            _outbox.Discard(TelemetryEnvelope.IsConsentCounter);
        }

        public void VpnAttempt(string server)
        {
            Log("vpn.connect.attempt", "info", serverName: server);
        }

        public void VpnSuccess(string server, long durationMs)
        {
            Log("vpn.connect.success", "info", serverName: server, durationMs: durationMs);
        }

        public void VpnFail(string server, string code, string msg, long durationMs)
        {
            Log("vpn.connect.fail", "error", serverName: server, errorCode: code, errorMessage: msg, durationMs: durationMs);
        }

        public void VpnDisconnect(string server)
        {
            Log("vpn.disconnect", "info", serverName: server);
        }

        // ---- normalized counter-record API ----

        void ITelemetrySink.Log(TelemetryRecord record)
        {
            // A null record throws before anything is queued.
            ArgumentNullException.ThrowIfNull(record);
            // Redaction of the message and metadata happens only on this path. The named Vpn* and
            // SessionExpired helpers pass their values to Log as given.
            Log(record.Type, record.Level, record.ServerName, record.ErrorCode,
                AppLog.RedactTelemetryText(record.ErrorMessage), record.DurationMs,
                AppLog.RedactTelemetryMetadata(record.Metadata));
        }

        /// <summary>Named counter entrypoint for callers that should not build
        /// raw <see cref="Log"/> names by hand.</summary>
        public void SessionExpired()
        {
            Log("auth.session.expired", "info");
        }

        private static string ComputeMachineId()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same key as a 64-bit one.
                using var key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64);
                using var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var guid = sub?.GetValue("MachineGuid") as string;
                // Every machine without a readable MachineGuid shares this one fingerprint.
                if (string.IsNullOrWhiteSpace(guid)) return "windows-unknown";

                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid));
                var hex = new StringBuilder(32);
                // Only the SHA-256 of MachineGuid leaves the machine, cut to its first 16 bytes,
                // which gives 32 lowercase hex characters.
                for (int i = 0; i < 16; i++) hex.Append(hash[i].ToString("x2"));
                return hex.ToString();
            }
            catch { return "windows-unknown"; }
        }

        /// <summary>Current access token, if signed in.</summary>
        private string? CurrentToken() => AuthStore?.GetCurrentToken();

        /// <summary>Queue store that keeps nothing.</summary>
        private sealed class NullQueueStore : ITelemetryQueueStore
        {
            public byte[]? ReadAll() => null;
            public void WriteAll(byte[] content) { }
        }

        private sealed class NullTransport : ITelemetryTransport
        {
            public Task<TelemetryHttpResult> PostAsync(Uri url, byte[] body)
                => Task.FromResult(new TelemetryHttpResult(0, null, null));
        }
    }
}
