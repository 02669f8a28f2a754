using System.Text;
using SyveZa.Core;

namespace SyveZa.Core.Tests;

public class HostWireTests
{
    private static HostMessage RoundTrip(HostMessage message)
    {
        var line = PipeCodec.DecodeHostLine(PipeCodec.EncodeHostMessage(message));
        Assert.Equal(PipeCodec.LineStatus.Ok, line.Status);
        return line.Message!;
    }

    public static TheoryData<HostMessage> EveryKind() => new()
    {
        new HostHelloOk(1, "1.2.3", "b7", "x64", "x64", "0.14", "SyveZa", ["stale_route"]),
        new HostGateRejected("busy"),
        new HostPhase("a1", "handshake", 42),
        new HostConnected("a1", true, 1080, "Tokyo-1", "hy2", "ok", 35, "", 120, 300),
        new HostFailed("a1", "handshake_failed", 7, "remote", 3, "refused", "dial", "Tokyo-1", "reality"),
        new HostDropped("a1", 3600, "link_lost", 9, 4, "idle timeout"),
        new HostStopped("a1", "user", true, 15),
        new HostRecord("a1", "{\"k\":1}"),
        new HostEvent(HostEventKind.DefaultRouteChanged, 7),
        new HostLog("info", "hello"),
        new HostHealth("a1", "degraded", "rtt", 30),
        new HostStableSession("a1", 600, 2),
        new HostEngineSample("a1", "Tokyo-1", "hy2", true, 3, 60, false, 1, 2, 3, 4, 5, 6, 7, 8, 9, null),
        new HostRouting("a1", "settled", "{\"type\":\"routing\",\"attempt_id\":\"a1\",\"phase\":\"settled\"}"),
        new HostProbeResult("p1", true, "", 30, new Dictionary<string, ProbeSample> { ["Tokyo-1"] = new(25, 0) }),
        new HostBaselineResult("b2", null, 0, "timeout", "no_route"),
        new HostDiagResult("b3", true, "{\"type\":\"diag_result\",\"req_id\":\"b3\",\"ok\":true}"),
    };

    [Theory]
    [MemberData(nameof(EveryKind))]
    public void EveryHostMessageSurvivesEncodeAndDecode(HostMessage message)
    {
        var back = RoundTrip(message);
        Assert.IsType(message.GetType(), back);
        Assert.Equal(PipeCodec.EncodeHostMessage(message), PipeCodec.EncodeHostMessage(back));
    }

    [Fact]
    public void NewMessagesDecodeFieldByFieldFromTheirWireKeys()
    {
        // A connected line without a transport leaves the key out.
        var json = Encoding.UTF8.GetString(PipeCodec.EncodeHostMessage(
            new HostConnected("a1", true, 1080, "Tokyo-1", null, "ok", 35, "", 120, 300)));
        Assert.DoesNotContain("transport", json);

        var failed = PipeCodec.DecodeHostLine(Encoding.UTF8.GetBytes(
            "{\"type\":\"failed\",\"attempt_id\":\"a\",\"id\":\"handshake_failed\",\"code\":7,\"locus\":\"remote\"," +
            "\"reason\":3,\"detail\":\"d\",\"stage\":\"dial\",\"chosen_server\":\"S\"}")).Message;
        Assert.Equal(new HostFailed("a", "handshake_failed", 7, "remote", 3, "d", "dial", "S", null), failed);

        var dropped = PipeCodec.DecodeHostLine(Encoding.UTF8.GetBytes(
            "{\"type\":\"dropped\",\"attempt_id\":\"a\",\"uptime_s\":5000000000,\"id\":\"x\",\"code\":1,\"reason\":2,\"detail\":\"d\"}")).Message;
        Assert.Equal(new HostDropped("a", 5000000000, "x", 1, 2, "d"), dropped);

        // A missing required key drops the message.
        var bad = PipeCodec.DecodeHostLine(Encoding.UTF8.GetBytes("{\"type\":\"dropped\",\"attempt_id\":\"a\"}"));
        Assert.Equal(PipeCodec.LineStatus.Invalid, bad.Status);
    }

    [Fact]
    public void TheSelfCheckRequestDecodesOnTheHostSide()
    {
        var line = PipeCodec.DecodeUiLine(PipeCodec.EncodeDiag("d3").Bytes);
        Assert.Equal((PipeCodec.LineStatus.Ok, "diag", "d3"), (line.Status, line.Type, line.ReqId));
    }

    [Fact]
    public void EnumsWriteTheirWireStrings()
    {
        Assert.Equal(["suspend", "resume", "default_route_changed", "offline", "online"],
            HostEventKinds.All.Select(k => System.Text.Json.JsonDocument.Parse(
                PipeCodec.EncodeHostMessage(new HostEvent(k, null))).RootElement.GetProperty("kind").GetString()!));
        Assert.Equal(["user_tap", "launch_auto", "auto_recover", "chain_retry"],
            ChainIntentSources.All.Select(ChainIntentSources.ToWire));
        Assert.Equal(["local", "remote", "unknown"], FailureLoci.All.Select(FailureLoci.ToWire));
        Assert.Equal(["manual", "geo", "timezone", "node", "language", "none"],
            Enum.GetValues<CountrySource>().Select(CountryResolver.Wire));
        Assert.Equal(["no_credentials", "entry_not_found", "unsupported_line", "malformed_server", "rules_path_missing"],
            Enum.GetValues<ConfigBuildError>().Select(EngineConfigService.ErrorName));
        Assert.Equal(["crash_loop", "rate_limited"], Enum.GetValues<AutoReconnectDenial>().Select(AutoReconnectPolicy.DenialWire));
        Assert.Equal(DecidedByKind.Race, new DecidedBy("race+score").Kind);
        Assert.Equal(DecidedByKind.Score, new DecidedBy("race+score").RaceSource);
        Assert.Equal(DecidedByKind.Unknown, new DecidedBy("bogus").Kind);
    }

    [Fact]
    public void HostExitCodesDecideTheFollowUp()
    {
        Assert.Equal(new CleanupVerdict(CleanupNext.Proceed, true, null), HostExitPolicy.ForCleanup(19971, false));
        Assert.Equal(new CleanupVerdict(CleanupNext.RunAgain, false, HostIncidentKind.CleanupPanicked), HostExitPolicy.ForCleanup(19972, false));
        Assert.Equal(CleanupNext.KillStaleThenRunAgain, HostExitPolicy.ForCleanup(19970, false).Next);
        Assert.Equal(CleanupNext.Proceed, HostExitPolicy.ForCleanup(19969, true).Next);

        Assert.Equal(new StdioVerdict(HostLossKind.Recycled, false, StdioFollowUp.Restart, null),
            HostExitPolicy.ForStdio(0, StdioOrigin.Recycle, true));
        Assert.Equal(new StdioVerdict(HostLossKind.TakenOver, false, StdioFollowUp.Down, null),
            HostExitPolicy.ForStdio(0, StdioOrigin.Unrequested, true));
        Assert.Equal(StdioFollowUp.Incompatible, HostExitPolicy.ForStdio(2, StdioOrigin.Unrequested, true).FollowUp);
        Assert.Equal(StdioFollowUp.KillStaleThenRestart, HostExitPolicy.ForStdio(19970, StdioOrigin.Unrequested, false).FollowUp);
        Assert.Equal(new StdioVerdict(HostLossKind.Unexpected, true, StdioFollowUp.Restart, HostIncidentKind.HostCrashed),
            HostExitPolicy.ForStdio(19970, StdioOrigin.Unrequested, true));
        // A session ending is a deliberate stop like a shutdown: never restarted.
        Assert.Equal(new StdioVerdict(HostLossKind.Shutdown, true, StdioFollowUp.Stop, HostIncidentKind.HostPanicked),
            HostExitPolicy.ForStdio(19972, StdioOrigin.SessionEnding, true));
    }
}
