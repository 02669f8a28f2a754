// STAND-IN, NOT THE REAL SERVICE.
// This program stands in for the SyveZa control plane: the sign-in, subscription and billing HTTPS
// API the Windows app calls at <host>/api/v2/... (seed hosts https://cp-primary.example and
// https://cp-backup.example in SyveZa/src/Services/ControlPlane.cs). That server is not in this
// repo. The routes and shapes are written from the client's own callers and decoders: APIClient.cs,
// SubscriptionStore.cs, DeviceStore (DeviceLabel.cs), the telemetry outbox, and the core decoders
// MeDecode, StrictDecode, DeviceDecode and FreeActivateDecode.
// All state is in memory and is lost on exit. Servers, plans, releases, redeem codes, knobs and a
// few seed accounts come from data.json next to this file.
//
// Start:   dotnet run --project stubs/controlplane -- --urls https://localhost:8443
// TLS:     stubs/controlplane/trust-cert.sh makes a local CA and a localhost certificate, trusts the
//          CA system-wide and leaves the certificate in $CONTROLPLANE_CERT_DIR (default
//          ~/.controlplane-standin), where this program looks for it. Without those files Kestrel
//          uses the ASP.NET development certificate (`dotnet dev-certs https --trust`).
// Options: --data <file>   use another data file (for example one with a short session_ttl_secs).
//
// TEST-ONLY routes. The client never calls them and the real server has nothing like them:
//   POST /__standin/orders/{code}/pay   marks a paylink order paid and extends the account's plan.
//                                       Without this call every order stays unpaid.
//   GET  /__standin/telemetry           lists the telemetry events kept so far.

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ControlPlaneStandIn;

var builder = WebApplication.CreateBuilder(args);
// The client validates TLS normally, so HTTPS only.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("https://localhost:8443");
// A certificate made by trust-cert.sh is used unless Kestrel was given one explicitly.
var certDir = Environment.GetEnvironmentVariable("CONTROLPLANE_CERT_DIR") is { Length: > 0 } d
    ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".controlplane-standin");
if (builder.Configuration["Kestrel:Certificates:Default:Path"] == null
    && File.Exists(Path.Combine(certDir, "localhost.crt")) && File.Exists(Path.Combine(certDir, "localhost.key")))
{
    builder.Configuration["Kestrel:Certificates:Default:Path"] = Path.Combine(certDir, "localhost.crt");
    builder.Configuration["Kestrel:Certificates:Default:KeyPath"] = Path.Combine(certDir, "localhost.key");
}
// Wire names are written out as they go on the wire (snake_case, camelCase server fields).
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});

var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var S = new State(JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject());

var app = builder.Build();
// Kestrel already puts one Date header on every response; this only logs each call.
app.Use(async (ctx, next) =>
{
    await next();
    app.Logger.LogInformation("{Method} {Path}{Query} -> {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString, ctx.Response.StatusCode);
});

// The clock probe reads the Date header of a HEAD request to the host.
app.MapMethods("/", ["HEAD"], () => Results.NoContent());

app.MapGet("/api/v2/config", (HttpContext ctx) => Results.Json(new
{
    version = 1,
    domains = new[] { $"localhost:{ctx.Connection.LocalPort}" },
}));

app.MapPost("/api/v2/auth/signup", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var email = Str(body, "email")?.Trim().ToLowerInvariant();
    var password = Str(body, "password");
    if (email == null || !email.Contains('@')) return Err(400, "invalid_email");
    if (password == null || password.Length < 8) return Err(400, "weak_password");
    lock (S.Gate)
    {
        if (S.Accounts.Values.Any(a => a.Email == email)) return Err(409, "email_taken");
        var acc = S.AddAccount(email, password, disabled: false);
        return SignedIn(ctx, acc, Str(body, "device_label"));
    }
});

app.MapPost("/api/v2/auth/login", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var email = Str(body, "email")?.Trim().ToLowerInvariant() ?? "";
    var password = Str(body, "password") ?? "";
    var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
    lock (S.Gate)
    {
        if (S.TooManyFailures(ip)) return Err(429, "too_many_attempts");
        var acc = S.Accounts.Values.FirstOrDefault(a => a.Email == email);
        if (acc == null || !State.VerifyPassword(password, acc.PasswordHash))
        {
            S.RecordFailure(ip);
            return Err(401, "invalid_credentials");
        }
        if (acc.Disabled) return Err(403, "account_disabled");
        return SignedIn(ctx, acc, Str(body, "device_label"));
    }
});

app.MapPost("/api/v2/auth/logout", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) == null) return fail!;
        S.Sessions.Remove(State.Bearer(ctx)!);
        return Results.Json(new { ok = true });
    }
});

app.MapGet("/api/v2/me", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        var me = S.MeJson(acc);
        // Inline: the full payload comes along when the plan is usable, so no second round trip.
        if (ctx.Request.Query["inline"] == "1" && S.Entitled(acc) && S.Servers.Count > 0)
        {
            if (S.DeviceLimit(ctx, acc) is { } limit) return limit;
            me["sub"] = S.SubJson(ctx, acc);
        }
        return Results.Json(me);
    }
});

app.MapGet("/api/v2/me/sub", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        if (!S.Entitled(acc)) return Err(403, "no_subscription");
        if (S.DeviceLimit(ctx, acc) is { } limit) return limit;
        if (S.Servers.Count == 0) return Err(503, "fleet_empty");
        return Results.Json(S.SubJson(ctx, acc));
    }
});

app.MapGet("/api/v2/me/devices", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        var devices = S.Devices.Where(x => x.AccountId == acc.Id).Select(x => new
        {
            id = x.Id, ua = x.Ua, device_label = x.Label, fingerprint = x.Fingerprint,
            first_seen = x.FirstSeen, last_seen = x.LastSeen,
        });
        return Results.Json(new { devices });
    }
});

app.MapDelete("/api/v2/me/devices/{id:long}", (HttpContext ctx, long id) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        var removed = S.Devices.RemoveAll(x => x.AccountId == acc.Id && x.Id == id);
        return removed == 0 ? Err(404, "device_not_found") : Results.Json(new { ok = true, count = removed });
    }
});

app.MapPost("/api/v2/me/reset-devices", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        var removed = S.Devices.RemoveAll(x => x.AccountId == acc.Id);
        return Results.Json(new { ok = true, count = removed });
    }
});

app.MapDelete("/api/v2/me/account", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        S.Accounts.Remove(acc.Id);
        S.Devices.RemoveAll(x => x.AccountId == acc.Id);
        foreach (var t in S.Sessions.Where(kv => kv.Value.AccountId == acc.Id).Select(kv => kv.Key).ToList())
            S.Sessions.Remove(t);
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/api/v2/redeem", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var code = Str(body, "code") ?? "";
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        if (!Regex.IsMatch(code, "^NS-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$")) return Err(400, "invalid_code_format");
        var rc = S.Codes.FirstOrDefault(c => c.Code == code);
        if (rc == null || rc.ExpiresAt is { } exp && exp <= State.Now) return Err(404, "code_not_found_or_expired");
        if (rc.UsedBy != null) return Err(409, "code_already_used");
        // A trial does not stack on a paid plan that is still running.
        if (rc.Trial && acc.Sub is { IsFree: false } cur && State.StateOf(cur) != "expired") return Err(409, "trial_not_stackable");
        S.ApplyPlan(acc, rc.PlanType, rc.Days);
        if (rc.Trial) acc.Trial7Used = true;
        rc.UsedBy = acc.Id;
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/api/v2/free/activate", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        if (!S.FreeEnabled) return Results.Json(new { ok = false, outcome = "disabled" });
        var granted = !acc.FreeClaimed && acc.Sub == null;
        if (granted)
        {
            acc.FreeClaimed = true;
            var now = State.Now;
            acc.Sub = new Sub("free", now + S.FreeDays * 86400L, now + (S.FreeDays + S.GraceDays) * 86400L, S.FreeMaxDevices, IsFree: true);
        }
        // The account as GET me and me/sub give it; sub only when me/sub would answer with it.
        var reply = new JsonObject { ["ok"] = granted, ["outcome"] = granted ? "granted" : "already_claimed", ["me"] = S.MeJson(acc) };
        if (S.Entitled(acc) && S.Servers.Count > 0 && S.DeviceLimit(ctx, acc) is null) reply["sub"] = S.SubJson(ctx, acc);
        return Results.Json(reply);
    }
});

app.MapGet("/api/v2/plans", () =>
{
    lock (S.Gate)
        return Results.Json(new JsonObject
        {
            ["payment_ready"] = S.Data["payment_ready"]?.DeepClone(),
            ["methods"] = S.Data["methods"]?.DeepClone(),
            ["methods_notice"] = S.Data["methods_notice"]?.DeepClone(),
            ["plans"] = S.Plans.DeepClone(),
        });
});

// The latest release of the platform the request names, from data.json's update block.
app.MapGet("/api/v2/update", (string? platform) =>
{
    lock (S.Gate)
        return platform != null && S.Data["update"]?[platform] is JsonObject release
            ? Results.Json(release.DeepClone())
            : Err(404, "unknown_platform");
});

app.MapPost("/api/v2/paylink", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var plan = Str(body, "plan");
    lock (S.Gate)
    {
        if (S.Auth(ctx, out var fail) is not { } acc) return fail!;
        if (S.PlanDays(plan) == null) return Err(400, "unknown_plan");
        var order = new Order(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), acc.Id, plan!);
        S.Orders[order.Code] = order;
        // The order stays unpaid: only the test-only route below pays it.
        return Results.Json(new { url = $"{S.PayPage}?code={order.Code}" });
    }
});

app.MapPost("/api/v2/telemetry/events", async (HttpContext ctx) =>
{
    var raw = await ReadBody(ctx);
    if (raw == null) return Err(413, "body_too_large");
    JsonArray? events;
    try { events = JsonNode.Parse(raw)?["events"] as JsonArray; } catch (JsonException) { events = null; }
    if (events == null) return Err(400, "invalid_body");
    if (events.Count > 50) return Err(413, "too_many_events");
    var results = new JsonArray();
    lock (S.Gate)
    {
        var account = S.AccountOf(ctx);
        foreach (var e in events)
        {
            var ok = State.ValidEvent(e);
            if (ok) S.Telemetry.Add(new JsonObject { ["account_id"] = account, ["event"] = e!.DeepClone() });
            results.Add(ok ? new JsonObject() : new JsonObject { ["error"] = "invalid_event" });
        }
    }
    return Results.Json(new JsonObject { ["results"] = results });
});

app.MapPost("/api/v2/telemetry/event", async (HttpContext ctx) =>
{
    var raw = await ReadBody(ctx);
    if (raw == null) return Err(413, "body_too_large");
    JsonNode? e;
    try { e = JsonNode.Parse(raw); } catch (JsonException) { e = null; }
    if (!State.ValidEvent(e)) return Err(400, "invalid_event");
    lock (S.Gate) S.Telemetry.Add(new JsonObject { ["account_id"] = S.AccountOf(ctx), ["event"] = e });
    return Results.Json(new { ok = true });
});

// TEST-ONLY (see the top of this file): pays an order as the pay page would after a payment.
app.MapPost("/__standin/orders/{code}/pay", (string code) =>
{
    lock (S.Gate)
    {
        if (!S.Orders.TryGetValue(code, out var order)) return Err(404, "order_not_found");
        if (order.Paid) return Err(409, "order_already_paid");
        if (!S.Accounts.TryGetValue(order.AccountId, out var acc)) return Err(404, "account_not_found");
        order.Paid = true;
        var planType = order.Plan switch { "year" => "yearly", "quarterly" => "quarterly", "month" => "monthly", "week" => "weekly", var p => p };
        S.ApplyPlan(acc, planType, S.PlanDays(order.Plan)!.Value);
        if (order.Plan == "week") acc.Trial7Used = true;
        return Results.Json(new { ok = true, plan_type = planType, expires_at = acc.Sub!.ExpiresAt });
    }
});

// TEST-ONLY (see the top of this file).
app.MapGet("/__standin/telemetry", () =>
{
    lock (S.Gate) return Results.Json(new JsonArray(S.Telemetry.Select(t => t.DeepClone()).ToArray()));
});

app.Logger.LogInformation("control-plane STAND-IN (not the real service), data {Data}", dataPath);
app.Run();

// Session token and account id, after the calling device was recorded under the account's limit.
IResult SignedIn(HttpContext ctx, Account acc, string? label)
{
    var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    S.Sessions[token] = new Session(acc.Id, State.Now);
    S.Touch(ctx, acc, label, register: S.DeviceCount(acc) < S.MaxDevicesOf(acc));
    return Results.Json(new { session_token = token, account_id = acc.Id });
}

static IResult Err(int status, string code) => Results.Json(new { error = code }, statusCode: status);

static string? Str(JsonNode? body, string name)
    => body is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static async Task<JsonNode?> ReadJson(HttpContext ctx)
{
    var raw = await ReadBody(ctx);
    try { return raw == null ? null : JsonNode.Parse(raw); }
    catch (JsonException) { return null; }
}

// The body; null past 512 KiB.
static async Task<byte[]?> ReadBody(HttpContext ctx)
{
    const int Max = 512 * 1024;
    var input = ctx.Request.Body;
    var buffer = new MemoryStream();
    var chunk = new byte[16 * 1024];
    int n;
    while ((n = await input.ReadAsync(chunk)) > 0)
    {
        buffer.Write(chunk, 0, n);
        if (buffer.Length > Max) return null;
    }
    return buffer.ToArray();
}

namespace ControlPlaneStandIn
{
    sealed class Account
    {
        public long Id;
        public string Email = "";
        public string PasswordHash = "";
        public string UserUuid = Guid.NewGuid().ToString();
        public string Hy2KeyWrapped = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(48));
        public bool Disabled;
        public bool Trial7Used;
        public bool FreeClaimed;
        public Sub? Sub;
    }

    sealed record Sub(string PlanType, long ExpiresAt, long GraceUntil, int MaxDevices, bool IsFree);

    sealed record Session(long AccountId, long CreatedAt);

    sealed class Device
    {
        public long Id, AccountId, FirstSeen, LastSeen;
        public string Fingerprint = "";
        public string? Ua, Label;
    }

    sealed record Order(string Code, long AccountId, string Plan)
    {
        public bool Paid;
    }

    sealed class RedeemCodeEntry
    {
        public string Code = "", PlanType = "";
        public int Days;
        public bool Trial;
        public long? ExpiresAt;
        public long? UsedBy;
    }

    /// <summary>Everything the stand-in knows. Callers hold <see cref="Gate"/> around every use.</summary>
    sealed class State
    {
        public readonly object Gate = new();
        public readonly JsonObject Data;
        public readonly JsonArray Servers, Plans;
        public readonly int GraceDays, MaxDevices, LoginFailuresPerMinute, FreeDays, FreeMaxDevices;
        public readonly long SessionTtlSecs;
        public readonly bool FreeEnabled;
        public readonly string PayPage;
        public readonly List<RedeemCodeEntry> Codes;
        public readonly Dictionary<long, Account> Accounts = new();
        public readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
        public readonly List<Device> Devices = new();
        public readonly Dictionary<string, Order> Orders = new(StringComparer.Ordinal);
        public readonly List<JsonObject> Telemetry = new();
        private readonly Dictionary<string, List<long>> _loginFailures = new();
        private long _nextAccountId = 1001, _nextDeviceId = 1;

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public State(JsonObject data)
        {
            Data = data;
            Servers = data["servers"]!.AsArray();
            Plans = data["plans"]!.AsArray();
            GraceDays = (int)data["grace_days"]!;
            MaxDevices = (int)data["max_devices"]!;
            SessionTtlSecs = (long)data["session_ttl_secs"]!;
            LoginFailuresPerMinute = (int)data["login_failures_per_minute"]!;
            FreeEnabled = (bool)data["free_tier"]!["enabled"]!;
            FreeDays = (int)data["free_tier"]!["days"]!;
            FreeMaxDevices = (int)data["free_tier"]!["max_devices"]!;
            PayPage = (string)data["pay_page"]!;
            Codes = data["redeem_codes"]!.AsArray().Select(c => new RedeemCodeEntry
            {
                Code = (string)c!["code"]!,
                PlanType = (string)c["plan_type"]!,
                Days = (int)c["days"]!,
                Trial = (bool?)c["trial"] ?? false,
                ExpiresAt = (long?)c["expires_at"],
            }).ToList();
            foreach (var a in data["accounts"]?.AsArray() ?? [])
                AddAccount((string)a!["email"]!, (string)a["password"]!, (bool?)a["disabled"] ?? false);
        }

        public Account AddAccount(string email, string password, bool disabled)
        {
            var acc = new Account { Id = _nextAccountId++, Email = email, PasswordHash = HashPassword(password), Disabled = disabled };
            Accounts[acc.Id] = acc;
            return acc;
        }

        // PBKDF2-SHA256, stored as "salt:hash" in base64.
        public static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool VerifyPassword(string password, string stored)
        {
            var parts = stored.Split(':');
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100_000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
        }

        /// <summary>Failed logins from one address over the last minute reached the limit.</summary>
        public bool TooManyFailures(string ip)
        {
            if (!_loginFailures.TryGetValue(ip, out var list)) return false;
            list.RemoveAll(t => t <= Now - 60);
            return list.Count >= LoginFailuresPerMinute;
        }

        public void RecordFailure(string ip)
        {
            if (!_loginFailures.TryGetValue(ip, out var list)) _loginFailures[ip] = list = new();
            list.Add(Now);
        }

        public static string? Bearer(HttpContext ctx)
        {
            var h = ctx.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.Ordinal) && h.Length > 7 ? h[7..] : null;
        }

        /// <summary>The signed-in account, or null with the 401/403 to answer. Records the calling
        /// device's last_seen when the device is already known.</summary>
        public Account? Auth(HttpContext ctx, out IResult? fail)
        {
            fail = null;
            var token = Bearer(ctx);
            if (token == null || !Sessions.TryGetValue(token, out var session) || !Accounts.TryGetValue(session.AccountId, out var acc))
            {
                fail = Results.Json(new { error = token == null ? "unauthorized" : "invalid_session" }, statusCode: 401);
                return null;
            }
            if (Now - session.CreatedAt >= SessionTtlSecs)
            {
                Sessions.Remove(token);
                fail = Results.Json(new { error = "session_expired" }, statusCode: 401);
                return null;
            }
            if (acc.Disabled)
            {
                fail = Results.Json(new { error = "account_disabled" }, statusCode: 403);
                return null;
            }
            Touch(ctx, acc, null, register: false);
            return acc;
        }

        /// <summary>Account id of a valid bearer, if any; telemetry takes both.</summary>
        public long? AccountOf(HttpContext ctx)
            => Bearer(ctx) is { } t && Sessions.TryGetValue(t, out var s) ? s.AccountId : null;

        /// <summary>The client sends X-NS-Device-Id only for a well-formed id.</summary>
        public static string Fingerprint(HttpContext ctx)
            => ctx.Request.Headers["X-NS-Device-Id"].ToString() is { Length: > 0 } id ? id : "windows-unknown";

        /// <summary>Updates a known device; adds an unknown one only when asked to.</summary>
        public Device? Touch(HttpContext ctx, Account acc, string? label, bool register)
        {
            var fp = Fingerprint(ctx);
            var dev = Devices.FirstOrDefault(x => x.AccountId == acc.Id && x.Fingerprint == fp);
            if (dev == null)
            {
                if (!register) return null;
                dev = new Device { Id = _nextDeviceId++, AccountId = acc.Id, Fingerprint = fp, FirstSeen = Now };
                Devices.Add(dev);
            }
            dev.LastSeen = Now;
            dev.Ua = ctx.Request.Headers.UserAgent.ToString();
            if (label != null) dev.Label = label;
            return dev;
        }

        public int DeviceCount(Account acc) => Devices.Count(x => x.AccountId == acc.Id);

        public int MaxDevicesOf(Account acc) => Entitled(acc) ? acc.Sub!.MaxDevices : MaxDevices;

        /// <summary>Registers the calling device, or the 403 when it is new and the account is full.</summary>
        public IResult? DeviceLimit(HttpContext ctx, Account acc)
        {
            int used = DeviceCount(acc), max = MaxDevicesOf(acc);
            if (Touch(ctx, acc, null, register: used < max) != null) return null;
            return Results.Json(new { error = "device_limit_exceeded", used, max }, statusCode: 403);
        }

        public static string StateOf(Sub s) =>
            Now < s.ExpiresAt ? "active" : Now < s.GraceUntil ? "grace" : "expired";

        public bool Entitled(Account acc) => acc.Sub is { } s && StateOf(s) != "expired";

        /// <summary>The GET me answer: the account's trial flag and its plan, if any.</summary>
        public JsonObject MeJson(Account acc) => new()
        {
            ["account"] = new JsonObject { ["trial7_used"] = acc.Trial7Used },
            ["subscription"] = InfoJson(acc),
        };

        public JsonObject? InfoJson(Account acc) => acc.Sub is not { } s ? null : new JsonObject
        {
            ["state"] = StateOf(s),
            ["plan_type"] = s.PlanType,
            ["expires_at"] = s.ExpiresAt,
            ["grace_until"] = s.GraceUntil,
            ["is_free"] = s.IsFree,
            ["free_tier"] = s.IsFree ? new JsonObject { ["throttled"] = false } : null,
        };

        /// <summary>The strict SubscriptionPayload. X-NS-Client-Caps decides whether hy2 servers and
        /// the wrapped hy2 key are delivered.</summary>
        public JsonObject SubJson(HttpContext ctx, Account acc)
        {
            var caps = ctx.Request.Headers["X-NS-Client-Caps"].ToString().Split(',', StringSplitOptions.TrimEntries);
            var servers = Servers.Where(x => caps.Contains("hy2") || (string?)x!["protocol"] != "hysteria2")
                .Select(x => x!.DeepClone()).ToArray();
            var sub = new JsonObject
            {
                ["expires_at"] = acc.Sub!.ExpiresAt,
                ["plan_type"] = acc.Sub.PlanType,
                ["user_uuid"] = acc.UserUuid,
                ["max_devices"] = acc.Sub.MaxDevices,
                ["servers"] = new JsonArray(servers),
            };
            if (caps.Contains("hy2sig1")) sub["hy2_key_wrapped"] = acc.Hy2KeyWrapped;
            return sub;
        }

        /// <summary>Paid time stacks on a running paid plan; otherwise it starts now and replaces
        /// the free tier or an expired plan.</summary>
        public void ApplyPlan(Account acc, string planType, int days)
        {
            var start = acc.Sub is { IsFree: false } cur && StateOf(cur) != "expired" ? Math.Max(Now, cur.ExpiresAt) : Now;
            var expires = start + days * 86400L;
            acc.Sub = new Sub(planType, expires, expires + GraceDays * 86400L, MaxDevices, IsFree: false);
        }

        public int? PlanDays(string? id)
            => Plans.FirstOrDefault(p => (string?)p!["id"] == id) is { } p ? (int)p["days"]! : null;

        /// <summary>An event is an object with a string event_type and no top-level nulls, at most 64 KiB.</summary>
        public static bool ValidEvent(JsonNode? e)
            => e is JsonObject o && o["event_type"] is JsonValue v && v.TryGetValue<string>(out _)
               && o.All(kv => kv.Value != null) && System.Text.Encoding.UTF8.GetByteCount(o.ToJsonString()) <= 64 * 1024;
    }
}
