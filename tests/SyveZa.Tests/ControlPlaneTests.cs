using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyveZa.Core;
using SyveZa.Services;

namespace SyveZa.Tests;

/// <summary>
/// The app's API client against the control-plane stand-in (stubs/controlplane), which must already
/// run at SYVEZA_CONTROLPLANE_URL (default https://localhost:8443; .ci/run starts it). The client
/// finds it the way the app does, through the host pool's settings.
/// </summary>
public class ControlPlaneTests
{
    private static readonly string Url =
        Environment.GetEnvironmentVariable("SYVEZA_CONTROLPLANE_URL") is { Length: > 0 } u ? u.TrimEnd('/') : "https://localhost:8443";

    private const string Password = "standin-pass-1";

    public ControlPlaneTests()
    {
        AppSettings.SetString("ns.controlPlane.learnedHosts", JsonSerializer.Serialize(new[] { Url }));
        AppSettings.SetString("ns.controlPlane.lastGoodHost", Url);
        // As App does at startup: the client signs requests with the store's session.
        APIClient.Instance.AuthStore = AuthStore.Instance;
    }

    private static async Task<string> SignUpAndInAsync()
    {
        var email = "t" + Guid.NewGuid().ToString("N")[..12] + "@example.com";
        await APIClient.Instance.SignupAsync(email, Password, DeviceLabel.Current);
        var login = await APIClient.Instance.LoginAsync(email, Password, DeviceLabel.Current);
        AuthStore.Instance.SignIn(login.SessionToken, login.AccountId, email);
        return email;
    }

    [Fact]
    public async Task SignUpSignInAndTheFreeClaimBringsTheSubscription()
    {
        await SignUpAndInAsync();
        Assert.True(AuthStore.Instance.IsSignedIn);
        var store = SubscriptionStore.Instance;

        // A new account has nothing: the refresh starts the free claim, which refreshes again.
        await store.RefreshAsync();
        for (var i = 0; i < 100 && (store.IsClaiming || store.IsRefreshing || !store.HasSubscription); i++)
            await Task.Delay(100);

        var sub = await APIClient.Instance.SubAsync();
        Assert.True(store.HasSubscription);
        Assert.Equal("free", store.Subscription!.PlanType);
        Assert.NotEmpty(sub.Servers);
        Assert.Equal(sub.Servers.Count, store.Servers.Count);
        Assert.Equal(sub.UserUuid, AuthStore.Instance.UserUuid);
        Assert.Null(store.LastErrorCode);
    }

    [Fact]
    public async Task PaylinkGivesAnOrderPageAndAPaidOrderBringsThePlan()
    {
        await SignUpAndInAsync();
        var store = SubscriptionStore.Instance;

        var link = await APIClient.Instance.PaylinkAsync("month", "en");
        Assert.True(ExternalLinks.IsAllowed(link.Url));
        // The order stays unpaid until the test pays it.
        Assert.NotEqual("monthly", (await APIClient.Instance.MeAsync()).Subscription?.PlanType);

        // The test's own call, a route of the stand-in alone, marks the order paid.
        var code = System.Web.HttpUtility.ParseQueryString(new Uri(link.Url).Query)["code"];
        using var http = new HttpClient();
        (await http.PostAsync(Url + "/__standin/orders/" + code + "/pay", null)).EnsureSuccessStatusCode();
        await store.RefreshAsync();
        Assert.Equal("monthly", store.Info?.PlanType);
        Assert.Equal("monthly", store.Subscription?.PlanType);
    }

    [Fact]
    public async Task UpdateCheckOffersANewerReleaseAndNothingWhenNoneIsNewer()
    {
        // data.json's release for this machine's platform is newer than the running app, and the
        // running app is below its min_version.
        await UpdateChecker.Instance.CheckAsync();
        Assert.Equal(new UpdateChecker.UpdateInfo("1.1.0", true, "https://jalneza.net/download.html"), UpdateChecker.Instance.Info);

        // A stand-in of the test's own whose releases are the running version offers nothing.
        var dir = typeof(ControlPlaneTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "ControlPlaneStandInDir").Value!;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "data.json")))!;
        foreach (var (_, release) in data["update"]!.AsObject()) release!["version"] = Telemetry.AppVersion;
        var dataFile = Path.Combine(StartPath.Root, "update-data.json");
        File.WriteAllText(dataFile, data.ToJsonString());
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var standIn = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(dir, "ControlPlane.dll"), "--urls", url, "--data", dataFile },
            RedirectStandardOutput = true,
        })!;
        try
        {
            using var http = new HttpClient();
            for (var i = 0; i < 100; i++)
            {
                try { (await http.GetAsync(url + "/api/v2/config")).EnsureSuccessStatusCode(); break; }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            AppSettings.SetString("ns.controlPlane.learnedHosts", JsonSerializer.Serialize(new[] { url }));
            AppSettings.SetString("ns.controlPlane.lastGoodHost", url);

            await UpdateChecker.Instance.CheckAsync();
            Assert.Null(UpdateChecker.Instance.Info);
        }
        finally
        {
            standIn.Kill();
        }
    }

    [Fact]
    public async Task TelemetryReachesTheControlPlaneUnderTheSession()
    {
        await SignUpAndInAsync();
        var marker = Guid.NewGuid().ToString("N");
        // The outbox as Telemetry builds it, minus the process gate that keeps test hosts quiet.
        var outbox = new TelemetryOutbox(new TelemetryQueueFileStore(Path.Combine(StartPath.Root, marker + ".json")),
            new HttpTelemetryTransport(ControlPlaneHttp.CreateHandler(), AuthStore.Instance.GetCurrentToken),
            new SystemClock(), new SystemScheduler(), () => ControlPlane.HostPool(), () => 2, false);

        outbox.Enqueue(TelemetryEnvelope.Build(new TelemetryEvent { Type = "app.launch", ServerName = marker }, 0, null));
        await outbox.FlushNowAsync();

        Assert.Equal(0, outbox.Count);
        using var http = new HttpClient();
        var kept = JsonNode.Parse(await http.GetStringAsync(Url + "/__standin/telemetry"))!.AsArray();
        var mine = Assert.Single(kept, t => (string?)t!["event"]!["server_name"] == marker);
        Assert.Equal(AuthStore.Instance.AccountId, (long?)mine!["account_id"]);
    }

    [Fact]
    public async Task Unauthorized401SignsOutOnlyTheSessionItWasSentWith()
    {
        var email = await SignUpAndInAsync();

        // Sign-in is not authenticated: a wrong password leaves the stored session alone.
        var wrong = await Assert.ThrowsAsync<APIException>(
            () => APIClient.Instance.LoginAsync(email, "not-the-password", DeviceLabel.Current));
        Assert.Equal("error.invalid_credentials", wrong.ErrorKey);
        Assert.True(AuthStore.Instance.IsSignedIn);

        // A session the server does not know ends with the token-expired sign-out.
        AuthStore.Instance.SignIn("not-a-session", AuthStore.Instance.AccountId, email);
        var expired = await Assert.ThrowsAsync<APIException>(() => APIClient.Instance.MeAsync());
        Assert.Equal("error.session_expired", expired.ErrorKey);
        Assert.False(AuthStore.Instance.IsSignedIn);
        Assert.Equal(SignOutReason.TokenExpired, AuthStore.Instance.LastSignOutReason);
    }
}
