/*
 * Wraps the cloud API's v2 endpoints in typed async methods. Every request goes through SendJson,
 * which tries hosts from the control-plane pool in order, attaches a bearer token read once per
 * request, and records per-path transport info for Transport(). Non-2xx answers are matched on
 * status code plus the server's "error" key and turned into APIException factories that carry a
 * localization key. WarmUpControlPlaneAsync fetches /config so ControlPlane learns the current
 * domains, and concurrent callers share one running warm-up. AuthStore must be set before
 * authenticated calls; otherwise RequireToken throws SessionExpired.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

/// <summary>Talks to the SyveZa Cloud API. Base URL is derived from the domain pool.</summary>
public class APIClient
{
    /// <summary>
    /// Lazy's default mode builds the shared instance once, even when first reads race.
    /// </summary>
    private static readonly Lazy<APIClient> _instance = new(() => new APIClient());
    public static APIClient Instance => _instance.Value;
    /// <summary>
    /// This is recomputed on each read, so it follows whatever ControlPlane reports at that moment.
    /// </summary>
    public static string BaseUrl => ControlPlane.PrimaryApiBase();

    /// <summary>
    /// Snake-case lowercase maps a property such as DeviceLabel to device_label, and null members
    /// are left out of request bodies. The same options parse error bodies and the default success
    /// decoding.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// This is sent as the X-NS-Client-Caps header on every request.
    /// </summary>
    internal const string ClientCaps = "hy2,hy2sig1,week7";
    private readonly HttpClient _http;
    private Task? _warmUp;
    private readonly object _warmUpLock = new();

    public APIClient()
    {
        // The 30 s limit bounds each SendAsync call. A per-attempt timeout passed to SendJson can
        // only cut an attempt shorter than this.
        _http = new HttpClient(ControlPlaneHttp.CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"SyveZa-Windows/{Telemetry.AppVersion}");
        _http.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.Add("X-NS-Client-Caps", ClientCaps);
        // The device id header is added only when the id is exactly 32 lowercase hex characters;
        // any other value is silently omitted. Default headers are fixed here, so a later change
        // to DeviceId is not sent.
        var did = Telemetry.DeviceId;
        if (System.Text.RegularExpressions.Regex.IsMatch(did, "^[0-9a-f]{32}$"))
            _http.DefaultRequestHeaders.Add("X-NS-Device-Id", did);
    }

    /// <summary>
    /// This is read on every authenticated request and on every 401. While it is null,
    /// authenticated calls throw SessionExpired before any network I/O.
    /// </summary>
    public AuthStore? AuthStore { get; set; }

    // Public

    public Task<AuthResponse> SignupAsync(string email, string password, string deviceLabel)
        => PostJson<SignupRequest, AuthResponse>("auth/signup", new SignupRequest(email, password, deviceLabel), requireAuth: false);

    /// <summary>
    /// With requireAuth false no bearer is attached, and a 401 never signs anyone out. The server
    /// key invalid_credentials becomes InvalidCredentials.
    /// </summary>
    public Task<AuthResponse> LoginAsync(string email, string password, string deviceLabel)
        => PostJson<LoginRequest, AuthResponse>("auth/login", new LoginRequest(email, password, deviceLabel), requireAuth: false);

    /// <summary>
    /// A null body makes PostJson send the literal "{}".
    /// </summary>
    public Task<OkResponse> LogoutAsync() => PostJson<object, OkResponse>("auth/logout", null);
    /// <summary>
    /// The custom decoder replaces default deserialization of the raw body.
    /// </summary>
    public Task<MeResponse> MeAsync() => Get<MeResponse>("me", decode: MeDecode.Parse);
    /// <summary>
    /// This shares the "me" transport record with MeAsync, because TransportKey drops the query.
    /// </summary>
    public Task<MeResponse> MeInlineAsync() => Get<MeResponse>("me?inline=1", decode: MeDecode.Parse);
    public Task<SubscriptionPayload> SubAsync() => Get<SubscriptionPayload>("me/sub", decode: StrictDecode.Subscription);

    public Task<IReadOnlyList<DeviceInfo>> DevicesAsync()
        => Get<IReadOnlyList<DeviceInfo>>("me/devices", decode: DeviceDecode.Devices);

    public Task<DeviceCountResult> ResetDevicesAsync()
        => PostJson<object, DeviceCountResult>("me/reset-devices", null, decode: DeviceDecode.Count);

    /// <summary>
    /// Invariant formatting keeps the id as plain ASCII digits in the path whatever the UI culture.
    /// </summary>
    public Task<DeviceCountResult> UnbindDeviceAsync(long id)
        => Delete<DeviceCountResult>($"me/devices/{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}", decode: DeviceDecode.Count);

    public Task<OkResponse> DeleteAccountAsync() => Delete<OkResponse>("me/account");

    /// <summary>
    /// The code is uppercased invariantly before sending, so "ab12" goes out as "AB12".
    /// </summary>
    public Task<RedeemResponse> RedeemAsync(string code)
        => PostJson<RedeemRequest, RedeemResponse>("redeem", new RedeemRequest(code.ToUpperInvariant()));

    public Task<FreeActivateResponse> FreeActivateAsync()
        => PostJson<FreeActivateRequest, FreeActivateResponse>(
            "free/activate", new FreeActivateRequest(true), decode: FreeActivateDecode.Parse);

    /// <summary>
    /// No bearer is attached, so this works signed out.
    /// </summary>
    public Task<PlansResponse> PlansAsync() => Get<PlansResponse>("plans", requireAuth: false);

    /// <summary>The latest release for an <see cref="UpdateArch.PlatformId"/> key; 404 when the
    /// platform has none.</summary>
    public Task<UpdateRelease> UpdateAsync(string platform)
        => Get<UpdateRelease>("update?platform=" + Uri.EscapeDataString(platform), requireAuth: false);

    public Task<PaylinkResponse> PaylinkAsync(string plan, string? lang = null)
        => PostJson<PaylinkRequest, PaylinkResponse>("paylink", new PaylinkRequest(plan, lang));

    /// <summary>
    /// Unlike the warm-up, this has no per-attempt timeout and does not feed the result into
    /// ControlPlane.
    /// </summary>
    public Task<ControlPlaneConfig> ConfigAsync()
        => Get<ControlPlaneConfig>("config", requireAuth: false);

    /// <summary>
    /// This limits each host in the warm-up, so the worst-case total grows with the number of hosts
    /// tried.
    /// </summary>
    private static readonly TimeSpan WarmUpPerHostTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Asks /config once so the host pool learns the current domains. Concurrent callers
    /// share the warm-up that is still running.</summary>
    public Task WarmUpControlPlaneAsync()
    {
        // In offline smoke mode the call returns an already finished task and stores nothing in
        // _warmUp.
        if (AppPaths.OfflineSmoke)
        {
            AppLog.Info("control-plane: warm-up skipped (offline smoke)");
            return Task.CompletedTask;
        }
        // The lock makes check-and-replace atomic. A running task is handed back to every caller,
        // while a completed one (success or failure) is replaced, so a later call tries again.
        lock (_warmUpLock)
        {
            var warmUp = _warmUp;
            if (warmUp == null || warmUp.IsCompleted)
            {
                // RunWarmUpAsync catches every exception, so awaiting the shared task never
                // throws.
                warmUp = Task.Run(() => RunWarmUpAsync());
                _warmUp = warmUp;
            }
            return warmUp;
        }
    }

    private async Task RunWarmUpAsync()
    {
        try
        {
            // This walks the same host fallback as any other request, with each host capped at
            // WarmUpPerHostTimeout.
            var config = await Get<ControlPlaneConfig>("config", requireAuth: false,
                attemptTimeout: WarmUpPerHostTimeout).ConfigureAwait(false);
            // Each domain becomes an https base URL before ControlPlane.Learn sees it.
            ControlPlane.Learn(config.Domains.Select(d => "https://" + d));
            AppLog.Info("control-plane: warm-up ok, first host now " + ControlPlane.HostPool()[0]);
        }
        catch (APIException ex) when (ex.StatusCode == 0)
        {
            AppLog.Info("control-plane: warm-up got no answer from any host");
        }
        catch (Exception ex)
        {
            AppLog.Info($"control-plane: warm-up reached a host but /config was not usable ({ex.GetType().Name})");
        }
    }

    // Transport record per hostless API path. It lives only in memory, so a
    // previous run's record can never leak into the next fetch.
    private readonly ConcurrentDictionary<string, ApiTransportInfo> _transport =
        new(StringComparer.Ordinal);

    /// Transport record for the last request to api v2 <paramref name="path"/>,
    /// relative, hostless (`"me"`, `"me/sub"`, …). Query and fragment are ignored.
    public ApiTransportInfo? Transport(string path)
        => _transport.TryGetValue(TransportKey(path), out var t) ? t : null;

    /// <summary>
    /// This cuts at the first '?' or '#'. "me/sub?x=1" gives "me/sub" and "me?inline=1" gives "me",
    /// so both /me variants share one record.
    /// </summary>
    private static string TransportKey(string path)
    {
        var q = path.IndexOfAny(new[] { '?', '#' });
        return q >= 0 ? path[..q] : path;
    }

    // Plumbing

    // ---- Control-plane attempt pool ----------------------------------------
    async Task<T> Get<T>(string path, bool requireAuth = true,
        TimeSpan? attemptTimeout = null, Func<string, T>? decode = null)
        => await SendJson(HttpMethod.Get, path, requireAuth, null,
            attemptTimeout: attemptTimeout, decode: decode);

    /// <summary>
    /// Delete sends no body.
    /// </summary>
    async Task<T> Delete<T>(string path, bool requireAuth = true, Func<string, T>? decode = null)
        => await SendJson(HttpMethod.Delete, path, requireAuth, null, decode: decode);

    /// <summary>
    /// A factory is passed instead of content because content cannot be sent twice; each host
    /// attempt builds its own.
    /// </summary>
    async Task<TResp> PostJson<TReq, TResp>(string path, TReq? body, bool requireAuth = true,
        Func<string, TResp>? decode = null) where TReq : class
        => await SendJson(HttpMethod.Post, path, requireAuth,
            () => body == null
                ? new StringContent("{}", System.Text.Encoding.UTF8, "application/json")
                : JsonContent.Create(body, options: _json),
            decode: decode);

    /// <summary>Bearer used when an authenticated request was sent. Captured once per request and
    /// deliberately fixed across host rotation: a rotation redelivers the same logical request, it
    /// must not straddle a sign-out or replace account.</summary>
    private string RequireToken()
        => AuthStore?.GetCurrentToken() is { Length: > 0 } token ? token : throw APIException.SessionExpired();

    /// <summary>
    /// One logical request walking a fallback list of up to three control-plane hosts.
    /// HttpRequestMessage is single-use, so every attempt builds its own; an optional
    /// per-attempt timeout bounds each host, and rotation eligibility is delegated to
    /// ControlPlane.ShouldRotate.
    /// </summary>
    async Task<T> SendJson<T>(HttpMethod method, string path, bool requireAuth,
        Func<HttpContent?>? contentFactory, TimeSpan? attemptTimeout = null,
        Func<string, T>? decode = null)
    {
        // Any active smoke screen mode blocks every request. It surfaces as a Network exception
        // with status 0.
        if (SmokeScreenMode.Active is { })
        {
            AppLog.Info("smoke: request blocked " + method.Method + " " + path);
            throw APIException.Network(new InvalidOperationException("smoke screen mode"));
        }
        // The record is removed before the first attempt, so Transport() returns null rather than
        // a stale entry while this request runs.
        var transportKey = TransportKey(path);
        // Drop the previous record; the attempt that ends the request records its
        // transport, successful requests too.
        _transport.TryRemove(transportKey, out _);
        // This times the whole request across all attempts, not just one host.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The host list is copied once, so domains learned mid-request do not change this
        // request's attempts.
        var hosts = ControlPlane.HostPool().Take(ControlPlane.MaxHostsPerRequest).ToList();
        Exception? transportError = null;
        string? bearer = null;                         // resolved once, lazily, on the first attempt
        HttpResponseMessage? response = null;
        string? respHost = null;
        // The loop breaks on any HTTP response, error statuses included. It continues on a
        // rotatable transport error and throws on any other.
        for (var attempt = 0; attempt < hosts.Count; attempt++)
        {
            // The URL is host + "/api/v2/" + path, with the query string kept.
            var req = new HttpRequestMessage(method, $"{hosts[attempt]}/api/v2/{path}");
            if (contentFactory != null) req.Content = contentFactory();
            if (requireAuth)
            {
                // This runs outside the try, so a missing token throws SessionExpired directly and
                // is never treated as a transport error.
                bearer ??= RequireToken();
                req.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            }
            // The timeout covers this attempt only and is disposed when the attempt ends.
            var attemptTimeoutCts = attemptTimeout.HasValue ? new CancellationTokenSource(attemptTimeout.Value) : null;
            // Any status counts as an answer: the attempt index and status code are recorded and
            // the loop stops.
            try
            { response = await _http.SendAsync(req, attemptTimeoutCts?.Token ?? CancellationToken.None); respHost = hosts[attempt]; _transport[transportKey] = new ApiTransportInfo(attempt, (int)response.StatusCode, null, sw.ElapsedMilliseconds); break; }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // The last host never rotates, so the final attempt either answers or throws.
                var rotate = attempt < hosts.Count - 1 && ControlPlane.ShouldRotate(ex, method);
                // IsCancellationRequested separates this attempt's own timeout from other
                // cancellation, such as HttpClient's 30 s limit.
                var diag = attemptTimeoutCts?.IsCancellationRequested == true
                    ? $"no answer within {attemptTimeout!.Value.TotalSeconds:0} s" : AppLog.Describe(ex, false);
                AppLog.Warn($"api: {method.Method} {path} via {hosts[attempt]} transport error, {(rotate ? "trying next host" : "giving up")}: {diag}");
                // The error is kept so it becomes the cause if no later attempt succeeds.
                if (rotate) { transportError = ex; continue; }
                // The failing attempt is recorded with no status and a classified URL error.
                _transport[transportKey] = new ApiTransportInfo(attempt, null,
                    SubscriptionFetchTelemetry.UrlErrorFor(ex), sw.ElapsedMilliseconds);
                throw APIException.Network(ex);
            }
            finally { if (attemptTimeoutCts != null) attemptTimeoutCts.Dispose(); }
        }
        // Because the last host never rotates, a null response here means the host list was empty.
        if (response == null)
        {
            _transport[transportKey] = new ApiTransportInfo(0, null, SubscriptionFetchTelemetry.CannotConnectToHost, sw.ElapsedMilliseconds);
            throw APIException.Network(
                transportError ?? new InvalidOperationException("控制面域池为空"));
        }
        // A 429/503 is still an answer: feeding it back into host selection
        // would rotate us off a host that is merely busy.
        ControlPlane.RecordSuccess(respHost!);
        // The body is read for every status, because error bodies carry the server key.
        var raw = await response.Content.ReadAsStringAsync();
        var code = (int)response.StatusCode;
        // An empty string means there is no server key. A body that is not JSON leaves it empty
        // because the parse error is swallowed below.
        var serverErrorKey = "";
        ApiErrorResponse? err = null;
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                err = JsonSerializer.Deserialize<ApiErrorResponse>(raw, _json);
                serverErrorKey = err?.Error ?? "";
            }
            catch { }
            AppLog.Warn($"api: {method.Method} {path} -> {code} {(serverErrorKey.Length > 0 ? serverErrorKey : "(no error code)")}");
        }

        // A 401 signs out only if this request was authenticated and its captured bearer still
        // belongs to the current session.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Only THIS request's authenticated session is at stake. A stale 401 (an /me that was
            // in flight while signout then replace+re-login landed) must not tear down a valid new
            // session. Unauthenticated calls (login/signup) never touch the shared store at all.
            if (requireAuth && AuthStore is { } stillThisSession && stillThisSession.IsCurrentSession(bearer))
                stillThisSession.SignOut(SignOutReason.TokenExpired);
            // Any 401 without invalid_credentials is reported as SessionExpired.
            throw serverErrorKey == "invalid_credentials"
                ? APIException.InvalidCredentials()
                : APIException.SessionExpired();
        }
        // A 403 with an unlisted key falls through to the generic mapping at the end.
        if (code == 403)
        {
            switch (serverErrorKey)
            {
                case "no_subscription":
                    throw APIException.NoSubscription();
                case "device_limit_exceeded":
                    throw APIException.DeviceLimitExceeded(err?.Used, err?.Max);
                case "account_disabled":
                case "account_suspended":
                    throw APIException.AccountDisabled(serverErrorKey);
            }
        }
        // A 429 maps to TooManyAttempts whatever the server key says.
        if (code == 429)
            throw APIException.TooManyAttempts();
        // A 503 with any other key falls through to HttpGeneric.
        if (code == 503 && serverErrorKey == "fleet_empty")
            throw APIException.FleetEmpty();
        if (code == 503 && serverErrorKey == "server_busy")
            throw APIException.ServerBusy();
        if (code == 426)
            throw APIException.ClientUpgradeRequired();
        // These keys are only matched on 404 or 409. The same key on another status is caught by
        // the switch below.
        if (code is 404 or 409)
        {
            switch (serverErrorKey)
            {
                case "code_already_used":
                    throw APIException.CodeAlreadyUsed();
                case "code_not_found_or_expired":
                    throw APIException.CodeNotFound();
                case "invalid_code_format":
                    throw APIException.InvalidCodeFormat();
                case "email_taken":
                    throw APIException.EmailTaken();
                case "trial_not_stackable":
                    throw APIException.TrialNotStackable();
            }
        }
        // Non-2xx with serverErrorKey that didn't match a specific branch
        // (or wasn't 4xx) — map to a generic APIException with the
        // serverErrorKey as fallback message.
        if (!response.IsSuccessStatusCode)
        {
            // This catches keys arriving on other statuses. A 400 with invalid_code_format gives
            // InvalidCodeFormat, a 400 with "x" gives HttpGeneric(400, "x"), and a 400 with no key
            // gives "status 400".
            APIException? specific = serverErrorKey switch
            {
                "invalid_credentials" => APIException.InvalidCredentials(),
                "invalid_code_format" => APIException.InvalidCodeFormat(),
                "email_taken" => APIException.EmailTaken(),
                _ => null,
            };
            throw specific ?? APIException.HttpGeneric(code,
                serverErrorKey.Length > 0 ? serverErrorKey : $"status {code}");
        }
        // A custom decoder receives the raw body text. Otherwise the shared snake-case options
        // deserialize it.
        var result = decode != null
            ? decode(raw)
            : JsonSerializer.Deserialize<T>(raw, _json)!;
        // A body of "null" deserializes to null and becomes HttpGeneric(200, "empty response").
        if (result == null)
            throw APIException.HttpGeneric((int)response.StatusCode, "empty response");
        return result;
    }
}

/// <summary>
/// This is the error body shape. Explicit property names override the snake-case policy.
/// </summary>
class ApiErrorResponse
{
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// Used and Max are only passed on for device_limit_exceeded.
    /// </summary>
    [JsonPropertyName("used")] public int? Used { get; set; }
    [JsonPropertyName("max")] public int? Max { get; set; }
}

/// <summary>
/// The latest release of one platform, e.g. {"version":"1.2.0","min_version":"1.0.0","url":"https://…"}:
/// below min_version the update is forced, and url is its download page.
/// </summary>
public class UpdateRelease
{
    /// <summary>
    /// Versions are kept as the server's strings; nothing here parses or compares them.
    /// </summary>
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("min_version")] public string? MinVersion { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}

/// <summary>Carries an i18n key string, so UserMessage() can resolve to a clean
/// localized message.</summary>
public class APIException : Exception
{
    /// <summary>
    /// 0 means no HTTP answer was received; otherwise this is the status the factory assigns.
    /// </summary>
    public int StatusCode { get; }
    public string ErrorKey { get; }
    /// <summary>
    /// This is left empty by SessionExpired, InvalidCredentials, the redemption-code factories,
    /// EmailTaken, Network and HttpGeneric.
    /// </summary>
    public string ServerCode { get; } = "";
    public int? Used { get; }
    public int? Max { get; }

    /// <summary>
    /// The private constructor means instances come only from the static factories below.
    /// </summary>
    APIException(string fallbackMessage, string errorKey, int statusCode,
        string serverCode = "", int? used = null, int? max = null) : base(fallbackMessage)
    {
        ErrorKey = errorKey;
        StatusCode = statusCode;
        ServerCode = serverCode;
        Used = used;
        Max = max;
    }

    /// <summary>
    /// The user-facing text comes from ErrorKey, while Message keeps the English fallback.
    /// </summary>
    public string UserMessage() => Localization.T(ErrorKey);

    public static APIException SessionExpired() =>
        new("Session expired, please sign in again", "error.session_expired", 401);

    public static APIException InvalidCredentials() =>
        new("Invalid email or password", "error.invalid_credentials", 401);

    public static APIException NoSubscription() =>
        new("No active subscription", "error.no_subscription", 403, "no_subscription");

    public static APIException DeviceLimitExceeded(int? used, int? max) =>
        new("Device limit reached", "error.device_limit", 403, "device_limit_exceeded", used, max);

    /// <summary>
    /// The incoming key (account_disabled or account_suspended) is kept in ServerCode, while both
    /// share one localization key.
    /// </summary>
    public static APIException AccountDisabled(string serverCode) =>
        new("Account disabled", "error.account_disabled.windows", 403, serverCode);

    public static APIException TooManyAttempts() =>
        new("Too many attempts", "error.too_many_attempts", 429, "too_many_attempts");

    public static APIException ServerBusy() =>
        new("Server busy", "error.server_busy", 503, "server_busy");

    public static APIException FleetEmpty() =>
        new("No servers available right now", "error.fleet_empty", 503, "fleet_empty");

    public static APIException ClientUpgradeRequired() =>
        new("Client upgrade required", "error.upgrade_required", 426, "client_upgrade_required");

    public static APIException TrialNotStackable() =>
        new("Trial code not stackable", "error.trial_not_stackable", 409, "trial_not_stackable");

    public static APIException CodeAlreadyUsed() =>
        new("This redemption code has already been used", "error.code_already_used", 409);

    public static APIException CodeNotFound() =>
        new("Redemption code not found or expired", "error.code_not_found", 404);

    public static APIException InvalidCodeFormat() =>
        new("Invalid code format", "error.invalid_code_format", 400);

    public static APIException EmailTaken() =>
        new("Email already registered", "error.email_taken", 409);

    /// <summary>
    /// Only the cause's message is kept, folded into Message. Status 0 marks a request that got no
    /// HTTP answer.
    /// </summary>
    public static APIException Network(Exception cause) =>
        new("Network: " + cause.Message, "error.network", 0);

    /// <summary>
    /// Detail is either the server key or "status N".
    /// </summary>
    public static APIException HttpGeneric(int code, string detail) =>
        new($"HTTP {code}: {detail}", "error.http_generic", code);
}
