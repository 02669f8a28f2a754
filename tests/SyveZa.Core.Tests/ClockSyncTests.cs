/*
 * Exercises ClockSync against a settable clock, a state file in a per-test temp folder, and a Date
 * probe whose handler answers locally. The tests cover four things: taking an offset from a Date
 * header and persisting it, ignoring an implausible header, the origin filter, and refreshing a
 * stale estimate from a remembered origin.
 */
using System.Net;
using SyveZa.Core;
using Xunit;

namespace SyveZa.Core.Tests;

public sealed class ClockSyncTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes together with its contents.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("clocksync").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private sealed class FixedClock : IClock
    {
        /// <summary>
        /// The extra 200 ms makes the whole-second rounding visible: a header 9.8 s ahead gives an
        /// offset of 10, and one 5.2 s behind gives -5.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; } = new(2025, 1, 1, 12, 0, 0, 200, TimeSpan.Zero);
        public long MonotonicMs => 0;
    }

    /// <summary>Answers every request locally with the given Date and records the URI asked for.</summary>
    private sealed class DateHandler(string? date) : HttpMessageHandler
    {
        public Uri? Seen { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen = request.RequestUri;
            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            // TryAddWithoutValidation passes the string through unparsed, and a null date yields a
            // 204 with no Date header at all.
            if (date != null) response.Headers.TryAddWithoutValidation("Date", date);
            return Task.FromResult(response);
        }
    }

    private ClockSync Make(IClock clock, DateHandler handler) =>
        new(clock, new ClockStateFile(Path.Combine(dir, "clock.json")), new HttpDateProbe(handler, "test/1"));

    [Fact]
    public void DateHeaderSetsPersistedOffsetAndImplausibleOneIsIgnored()
    {
        var clock = new FixedClock();
        var sync = Make(clock, new DateHandler(null));
        (int, int)? changed = null;
        sync.OffsetChanged += (before, after) => changed = (before, after);

        sync.Observe("Wed, 01 Jan 2025 12:00:10 GMT");
        Assert.Equal(10, sync.OffsetSecs);
        Assert.Equal((0, 10), changed);

        // A year off is a broken header, not a skew.
        sync.Observe("Thu, 01 Jan 2026 12:00:10 GMT");
        Assert.Equal(10, sync.OffsetSecs);
        // A second ClockSync over the same file starts at 10, which shows the accepted offset was
        // persisted and the rejected one was not.
        Assert.Equal(10, Make(clock, new DateHandler(null)).OffsetSecs);
    }

    [Fact]
    public void OnlyBareHttpsOriginsAreAccepted()
    {
        Assert.True(ClockSync.AcceptsOrigin("https://cp.example"));
        Assert.False(ClockSync.AcceptsOrigin("http://cp.example"));
        Assert.False(ClockSync.AcceptsOrigin("https://cp.example/api"));
        Assert.False(ClockSync.AcceptsOrigin("https://user@cp.example"));
        Assert.False(ClockSync.AcceptsOrigin(null));
    }

    [Fact]
    public async Task StaleEstimateIsRefreshedFromTheRememberedOrigin()
    {
        var clock = new FixedClock();
        var handler = new DateHandler("Wed, 01 Jan 2025 11:59:55 GMT");
        var sync = Make(clock, handler);
        sync.RememberOrigin("https://127.0.0.1:9");

        Assert.True(await sync.RefreshIfStaleAsync());
        // The probe asks for the root of the remembered origin, hence the trailing slash.
        Assert.Equal(new Uri("https://127.0.0.1:9/"), handler.Seen);
        Assert.Equal(-5, sync.OffsetSecs);
        // Fresh now, so nothing is probed.
        Assert.False(await sync.RefreshIfStaleAsync());
    }
}
