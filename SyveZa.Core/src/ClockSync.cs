using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace SyveZa.Core
{
    /// <summary>
    /// The client's estimate of how far the server clock is from the local one, in whole seconds,
    /// used to sign hy2 material. Evidence comes from the Date header of any control-plane response
    /// (<see cref="ClockObservingHandler"/>) and, when the estimate is stale, from a probe of the
    /// last control-plane origin. The estimate survives restarts through <see cref="ClockStateFile"/>.
    /// </summary>
    public sealed class ClockSync
    {
        /// <summary>
        /// An offset of a year or more is a broken header or a broken clock, not a skew: it is
        /// never used, and a stored one rejects the file.
        /// </summary>
        public const int MaxPlausibleOffsetSecs = 365 * 24 * 3600;

        // RefreshIfStaleAsync without an age refreshes a week-old estimate, the same bar the
        // engine config applies before signing.
        private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(7);

        // Probes are at least a minute apart, whoever asks; attempted_at carries this across
        // restarts.
        private const double MinAttemptSpacingSecs = 60;

        // An unchanged offset is written back at most hourly, only to keep measured_at current.
        private const double PersistEverySecs = 3600;

        private readonly object gate = new();
        private readonly IClock clock;
        private readonly ClockStateFile persistence;
        private readonly HttpDateProbe probe;
        private ClockState state;
        private double? savedMeasuredAt;

        public ClockSync(IClock clock, ClockStateFile persistence, HttpDateProbe probe)
        {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
            this.probe = probe ?? throw new ArgumentNullException(nameof(probe));
            this.state = persistence.Load();
            this.savedMeasuredAt = this.state.MeasuredAt;
        }

        /// <summary>(before, after) in seconds; raised outside the lock, after the new value is in place.</summary>
        public event Action<int, int>? OffsetChanged;

        /// <summary>Server time minus local time; 0 until the first measurement.</summary>
        public int OffsetSecs
        {
            get { lock (this.gate) return this.state.OffsetSecs; }
        }

        public bool HasMeasurement
        {
            get { lock (this.gate) return this.state.MeasuredAt is not null; }
        }

        /// <summary>
        /// True without a measurement, or when the last one is at least <paramref name="maxAge"/>
        /// old; a zero age is always stale.
        /// </summary>
        public bool IsStale(TimeSpan maxAge)
        {
            lock (this.gate) return this.IsStaleLocked(maxAge);
        }

        /// <summary>
        /// Only the exact <c>scheme://host[:port]</c> form <see cref="ClockObservingHandler"/>
        /// records, over https. Paths, user info and other schemes are
        /// refused, since the origin is later probed on its own.
        /// </summary>
        public static bool AcceptsOrigin(string? origin)
        {
            if (string.IsNullOrEmpty(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            return uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
                && string.Equals(uri.GetLeftPart(UriPartial.Authority), origin, StringComparison.Ordinal);
        }

        /// <summary>One raw Date header value; anything that is not an IMF-fixdate is ignored.</summary>
        public void Observe(string dateHeader) => this.TryObserve(dateHeader);

        public void RememberOrigin(string origin)
        {
            if (!AcceptsOrigin(origin))
            {
                return;
            }

            lock (this.gate)
            {
                if (string.Equals(this.state.Origin, origin, StringComparison.Ordinal))
                {
                    return;
                }

                this.state = this.state with { Origin = origin };
                this.SaveLocked();
            }
        }

        /// <summary>
        /// Probes the remembered origin when the estimate is older than <paramref name="maxAge"/>
        /// (default 7 days). True when a new measurement was taken. Nothing happens without a
        /// remembered origin or within a minute of the last attempt.
        /// </summary>
        public async Task<bool> RefreshIfStaleAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
        {
            string origin;
            lock (this.gate)
            {
                if (!this.IsStaleLocked(maxAge ?? DefaultMaxAge) || this.state.Origin is not { } remembered)
                {
                    return false;
                }

                double now = Seconds(this.clock.UtcNow);
                // A last attempt in the future (the local clock stepped back) does not block.
                if (this.state.AttemptedAt is double last && now - last is >= 0 and < MinAttemptSpacingSecs)
                {
                    return false;
                }

                // Stamped before the probe, so concurrent callers see the attempt and stand down.
                this.state = this.state with { AttemptedAt = now };
                this.SaveLocked();
                origin = remembered;
            }

            string? date = await this.probe.FetchDateAsync(origin, ct).ConfigureAwait(false);
            return this.TryObserve(date);
        }

        private bool TryObserve(string? dateHeader)
        {
            if (dateHeader == null
                || !DateTimeOffset.TryParseExact(dateHeader.Trim(), "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset server))
            {
                return false;
            }

            DateTimeOffset now = this.clock.UtcNow;
            // Date is cut to the whole second, so the middle of that second is the best estimate
            // of the server's time. Example: Date 12:00:10 read at local 12:00:00.2 gives 10.
            double raw = Math.Round((server.AddMilliseconds(500) - now).TotalSeconds, MidpointRounding.AwayFromZero);
            if (Math.Abs(raw) >= MaxPlausibleOffsetSecs)
            {
                return false;
            }

            int before;
            int after;
            lock (this.gate)
            {
                before = this.state.OffsetSecs;
                // One second either way is within the header's resolution and keeps the current
                // estimate, so the offset does not flap between neighbours.
                after = this.state.MeasuredAt is not null && Math.Abs((int)raw - before) <= 1 ? before : (int)raw;
                double at = Seconds(now);
                this.state = this.state with { OffsetSecs = after, MeasuredAt = at };
                if (after != before || this.savedMeasuredAt is not double saved || at - saved >= PersistEverySecs)
                {
                    this.SaveLocked();
                }
            }

            if (after != before)
            {
                this.OffsetChanged?.Invoke(before, after);
            }

            return true;
        }

        private bool IsStaleLocked(TimeSpan maxAge) =>
            this.state.MeasuredAt is not double at || Seconds(this.clock.UtcNow) - at >= maxAge.TotalSeconds;

        private void SaveLocked()
        {
            // Best effort: a refused write keeps the in-memory state and is retried on the next change.
            if (this.persistence.TrySave(this.state))
            {
                this.savedMeasuredAt = this.state.MeasuredAt;
            }
        }

        private static double Seconds(DateTimeOffset time) => time.ToUnixTimeMilliseconds() / 1000.0;
    }
}
