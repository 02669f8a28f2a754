/*
 * Runs a fixed battery of checks against the app's own log redaction, link filtering, settings
 * storage, log rotation, localized strings, plan wording, data-folder renaming, window sizing and
 * host-process startup, then writes a plain-text report. RunIfRequested gates everything on the
 * offline-smoke flag and an environment variable. Every check goes through the local Case helper,
 * which runs a delegate, compares its string ordinally with the expected string, appends a PASS or
 * FAIL block to one shared StringBuilder and counts into shared pass and fail counters. Cases that
 * touch disk get folders from NewTemp under one lazily made temp root, which is deleted after all
 * cases. The static helpers below the method turn files, protected data and window rectangles into
 * the comparable strings the cases expect.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AppLanguage = SyveZa.Localization.AppLanguage;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services
{
    /// <summary>
    /// Developer self-test: runs a fixed suite of redaction, link, settings, log, text,
    /// window-sizing and host-process cases. It only runs in a build that already opted
    /// into offline smoke (AppPaths.OfflineSmoke), only when JALNEZA_SELFTEST=1, and
    /// writes its result to selftest.txt in the data folder.
    /// </summary>
    internal static class SmokeSelfTest
    {
        /// <summary>
        /// Returned only when no case failed and at least one case passed; see the final return.
        /// </summary>
        public const int ExitPass = 0;
        /// <summary>
        /// Returned for any failed case, for an exception that escapes the cases, for a run with no
        /// passes, and when the report cannot be written.
        /// </summary>
        public const int ExitFail = 3;

        /// <summary>Where the result is written.</summary>
        public static string ResultFile =>
            Path.Combine(AppPaths.DataDir, "selftest.txt");

        /// <summary>
        /// Runs the suite and returns an exit code to finish with, or null to start normally.
        /// Any unexpected harness failure is reported as a failure rather than thrown out.
        /// </summary>
        public static int? RunIfRequested()
        {
            // Both conditions must hold, and the variable must equal "1" exactly, so a value such
            // as "true" or " 1" lets the app start normally with null.
            if (!AppPaths.OfflineSmoke
                || Environment.GetEnvironmentVariable("JALNEZA_SELFTEST") != "1")
            {
                return null;
            }

            // Chooses the host group near the end: the service-pipe cases when this variable is
            // exactly "1", otherwise the stdio and cleanup cases; the two groups never both run.
            bool startService = Environment.GetEnvironmentVariable("JALNEZA_SELFTEST_SERVICE") == "1";
            var sb = new StringBuilder();
            // Captured and updated by the local helpers below; together they decide the exit code.
            int pass = 0, fail = 0;
            // Stays null until a case first calls NewTemp, so a run that never makes a temp folder
            // has nothing to delete at the end.
            string? tempRoot = null;
            // Set inside the try block; cases such as user-05, loc-03 and appdir-02 build their
            // inputs from it and expect it masked or classed as the current profile.
            string profile = "";

            // Records one case. A case whose code throws is a failure.
            void Case(string id, string kind, string input, string want, Func<string> run)
            {
                string got;
                // The delegate's result, or on a throw a marker with the exception type name and
                // message, so a throwing case fails unless its expected string spells that exact
                // marker.
                try { got = run(); }
                catch (Exception ex) { got = "<exception " + ex.GetType().Name + ": " + ex.Message + ">"; }

                // Ordinal comparison: case, culture and character width all count, so a full-width
                // colon against a half-width one is a mismatch.
                bool ok = string.Equals(got, want, StringComparison.Ordinal);
                if (ok) pass++; else fail++;
                // Each case writes a status line with id and kind, then the input, wanted and
                // actual strings indented beneath it, so a failure shows both sides together.
                sb.Append(ok ? "PASS " : "FAIL ").Append(id).Append(" [").Append(kind).Append("]\n")
                  .Append("  in:   ").Append(input).Append('\n')
                  .Append("  want: ").Append(want).Append('\n')
                  .Append("  got:  ").Append(got).Append('\n');
            }

            // True selects host-log redaction, which also masks host names; false is the app mode,
            // which the app-01 and app-02 cases expect to leave service URLs readable while still
            // masking addresses, user folders, emails, UUIDs and long tokens.
            void RedactCase(string id, bool maskHosts, string input, string want)
                => Case(id, maskHosts ? "redact host" : "redact app", input, want,
                    () => AppLog.Redact(input, maskHosts));

            // DescribeLocation is expected to reduce a folder to a coarse label such as other,
            // user-profile or program-files, never the path itself.
            void LocationCase(string id, string dir, string want)
                => Case(id, "location", dir, want, () => AppLog.DescribeLocation(dir));

            // The boolean is turned into "True" or "False" so it fits the string-comparing Case.
            void LinkCase(string id, string url, bool want)
                => Case(id, "link", url, want ? "True" : "False",
                    () => ExternalLinks.IsAllowed(url) ? "True" : "False");

            // RedactAssumingAppDir is handed a chosen app folder in place of the real one; false
            // is the app mode, as in RedactCase.
            void AppDirCase(string id, string appDir, string input, string want)
                => Case(id, "redact app, app dir " + appDir, input, want,
                    () => AppLog.RedactAssumingAppDir(input, false, appDir));

            // Passes the exception to TelemetryMessage with a redactor bound to the given app
            // folder, so the result is what a telemetry report would carry for that install
            // location.
            void TelemetryCase(string id, string appDir, Exception ex, string want)
                => Case(id, "telemetry message, app dir " + appDir, ex.GetType().Name + ": " + ex.Message, want,
                    () => TunnelManager.TelemetryMessage(ex, s => AppLog.RedactAssumingAppDir(s, false, appDir)));

            // Arguments after the id are the event type, the offline-smoke flag and the
            // diagnostics-sharing flag, in the order ShouldSend takes them.
            void GateCase(string id, string type, bool smoke, bool diag, bool want)
                => Case(id, "telemetry gate", $"type {type}, offline_smoke {smoke}, share_diagnostics {diag}",
                    want ? "True" : "False", () => Telemetry.ShouldSend(type, smoke, diag) ? "True" : "False");

            // A fresh folder per case, all under one temp root removed at the end.
            string NewTemp(string tag)
            {
                // One random root per run, made on first use; its name prefix is checked again
                // before the recursive delete at the end.
                tempRoot ??= Path.Combine(Path.GetTempPath(), "jalneza-selftest-" + Guid.NewGuid().ToString("N"));
                // The tag names the subfolder, so two cases with the same tag would share files;
                // every case here passes its own tag.
                string dir = Path.Combine(tempRoot, tag);
                Directory.CreateDirectory(dir);
                return dir;
            }

            // The sizing is pure, so every case runs the same arithmetic the window
            // does on its own screen, at the DPI that screen reports.
            void Win(string id, string kind, uint dpiIn, WindowSizing.Rect workIn, string want)
                => Case(id, "default window, " + kind, FormattableString.Invariant($"dpi {dpiIn}, work area {workIn}"),
                    want, () => Sizing(dpiIn, workIn));

            // An exception that escapes Case, for example from setup code outside a delegate,
            // lands in the catch below as one harness failure; the remaining cases are then
            // skipped, but the report is still written.
            try
            {
                // Read first because several inputs and expected outputs are built from the real
                // profile path of the account running the test.
                profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string programFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string tempDir = Path.GetTempPath();
                // The environment line heads the report, so a reader can see which folders the
                // path-dependent cases were built from.
                sb.Append("env: UserProfile=").Append(profile)
                  .Append(", ProgramFiles=").Append(programFilesDir)
                  .Append(", Temp=").Append(tempDir).Append('\n');

                // --- redaction of hosts and addresses ---
                RedactCase("r1-01", true, "exchange failed for www.google.com. IN A", "exchange failed for <host>. IN A");
                // Punycode labels, here and in upper case in sb-08, are expected to be masked like
                // plain ASCII names.
                RedactCase("r1-02", true, "exchange failed for xn--fiqs8s.xn--fiqs8s. IN A", "exchange failed for <host>. IN A");
                RedactCase("r1-03", true, "lookup failed for xn--80ak6aa92e.xn--p1ai", "lookup failed for <host>");
                RedactCase("r1-04", true, "lookup failed for www.gov.xn--fiqs8s", "lookup failed for <host>");
                RedactCase("r1-05", true, "exchange failed for some-site.zip. IN A", "exchange failed for <host>. IN A");
                RedactCase("r1-06", true, "exchange failed for corp-fileserver. IN A", "exchange failed for <host>. IN A");
                // Only the address itself becomes <ip>; the brackets and the :443 port around it
                // stay.
                RedactCase("r1-07", true, "open connection to [142.250.72.4] ... dial tcp 203.0.113.9:443", "open connection to [<ip>] ... dial tcp <ip>:443");

                // --- redaction of full log lines ---
                RedactCase("sb-01", true, "ERROR [101 5.0s] dns: exchange failed for www.google.com. IN A: context deadline exceeded",
                    "ERROR [101 5.0s] dns: exchange failed for <host>. IN A: context deadline exceeded");
                // Full log lines: the level, counter and elapsed-time prefix and the outbound tag
                // must survive while the target inside is masked.
                RedactCase("sb-02", true,
                    "ERROR [102 1.2s] connection: open connection to 142.250.72.4:443 using outbound/vless[proxy]: dial tcp 203.0.113.9:443: i/o timeout",
                    "ERROR [102 1.2s] connection: open connection to <ip>:443 using outbound/vless[proxy]: dial tcp <ip>:443: i/o timeout");
                RedactCase("sb-03", true,
                    "ERROR [103 1.2s] connection: open connection to [2404:6800:4004:80a::200e]:443 using outbound/vless[proxy]: EOF",
                    "ERROR [103 1.2s] connection: open connection to [<ip>]:443 using outbound/vless[proxy]: EOF");
                RedactCase("sb-04", true,
                    "ERROR [104 1.0s] connection: open connection to cdn-edge.example.net:443 using outbound/vless[proxy]: websocket handshake: unexpected HTTP response status: 403",
                    "ERROR [104 1.0s] connection: open connection to <host>:443 using outbound/vless[proxy]: websocket handshake: unexpected HTTP response status: 403");
                // A reverse-lookup name counts as a host name and is masked whole, not as an
                // address.
                RedactCase("sb-05", true,
                    "ERROR [105 8.0s] dns: exchange failed for 4.72.250.142.in-addr.arpa. IN PTR: context deadline exceeded",
                    "ERROR [105 8.0s] dns: exchange failed for <host>. IN PTR: context deadline exceeded");
                // A time-zone offset and timestamp at the line start are expected to pass through
                // untouched.
                RedactCase("sb-06", true,
                    "+0800 2026-10-25 13:00:00 ERROR [106 8.0s] dns: lookup failed for corp-nas: context deadline exceeded",
                    "+0800 2026-10-25 13:00:00 ERROR [106 8.0s] dns: lookup failed for <host>: context deadline exceeded");
                RedactCase("sb-07", true,
                    "ERROR [107 1.0s] connection: open connection to xn--80ak6aa92e.xn--p1ai:443 using outbound/vless[proxy]: EOF",
                    "ERROR [107 1.0s] connection: open connection to <host>:443 using outbound/vless[proxy]: EOF");
                RedactCase("sb-08", true,
                    "ERROR [108 1.0s] connection: open connection to WWW.GOV.XN--FIQS8S:443 using outbound/vless[proxy]: EOF",
                    "ERROR [108 1.0s] connection: open connection to <host>:443 using outbound/vless[proxy]: EOF");
                RedactCase("sb-09", true,
                    "ERROR [109 1.0s] connection: open connection to some-site.zip:443 using outbound/vless[proxy]: EOF",
                    "ERROR [109 1.0s] connection: open connection to <host>:443 using outbound/vless[proxy]: EOF");
                // A host under the app's own service domain is expected to stay readable even in
                // host mode.
                RedactCase("sb-10", true,
                    "ERROR [110 1.0s] connection: open connection to sub.jalneza.net:443 using outbound/vless[proxy]: EOF",
                    "ERROR [110 1.0s] connection: open connection to sub.jalneza.net:443 using outbound/vless[proxy]: EOF");
                // The <empty query> placeholder and a local path ending in a .dll name are
                // expected unchanged.
                RedactCase("sb-11", true, "ERROR [111 0.0s] dns: exchange failed for <empty query>: EOF", "ERROR [111 0.0s] dns: exchange failed for <empty query>: EOF");
                RedactCase("sb-12", true, @"FATAL[0000] decode config at D:\JalneZa\SyveZa\Resources\wintun.dll: unexpected EOF",
                    @"FATAL[0000] decode config at D:\JalneZa\SyveZa\Resources\wintun.dll: unexpected EOF");
                // A name that embeds an address is masked as one <host>, not as an <ip> inside a
                // host name.
                RedactCase("sb-13", true, "ERROR [113 5.0s] dns: lookup failed for 203.0.113.9.nip.io: context deadline exceeded",
                    "ERROR [113 5.0s] dns: lookup failed for <host>: context deadline exceeded");
                // A long hex label in front of a domain goes with the rest of the name.
                RedactCase("sb-14", true,
                    "ERROR [114 5.0s] dns: exchange failed for 0f1e2d3c4b5a69788796a5b4c3d2e1f0.safeframe.googlesyndication.com. IN AAAA: EOF",
                    "ERROR [114 5.0s] dns: exchange failed for <host>. IN AAAA: EOF");

                // --- host log lines ---
                const string servedHost = "edge.example.com";
                const string sourcePath = "src/app.rs";
                // Host-process lines use relative-time prefixes; the same masking rules must apply
                // to that format.
                RedactCase("hs-01", true, "+12ms warn  dial 203.0.113.7:443 via " + servedHost + " failed", "+12ms warn  dial <ip>:443 via <host> failed");
                RedactCase("hs-02", true, "+30ms error connect [2001:db8::7]:8443 refused", "+30ms error connect [<ip>]:8443 refused");
                RedactCase("hs-03", true, "nsproto 入站守卫: dropped frame from 203.0.113.9", "nsproto 入站守卫: dropped frame from <ip>");
                RedactCase("hs-04", true, "[1] +5ms info  HOST_PREV_PANIC count=2 at=" + sourcePath + ":123",
                    "[1] +5ms info  HOST_PREV_PANIC count=2 at=" + sourcePath + ":123");
                // Unlike hs-04, this case expects example.rs and the app.rs part of the source
                // path both to become <host>.
                RedactCase("hs-05", true, "+3ms warn  lookup example.rs failed at=" + sourcePath + ":5",
                    "+3ms warn  lookup <host> failed at=src/<host>:5");
                // Executable and library names are not taken for host names.
                RedactCase("hs-06", true, "+8ms info  loaded wintun.dll next to pellaria-windows-host.exe", "+8ms info  loaded wintun.dll next to pellaria-windows-host.exe");
                // A cleanup report made of key=value fields is expected unchanged.
                RedactCase("hs-07", true, "[cleanup] [info] cleanup: WFP_RESIDUE filters=0 removed=0 sublayer=already_gone provider=already_gone failed=- ms=3",
                    "[cleanup] [info] cleanup: WFP_RESIDUE filters=0 removed=0 sublayer=already_gone provider=already_gone failed=- ms=3");
                // A private-range gateway is left readable, as in ip-04, and a Rust-style path is
                // not a host.
                RedactCase("hs-08", true, "+11ms info  lan gateway 192.168.1.1 reachable, hy2::client ok", "+11ms info  lan gateway 192.168.1.1 reachable, hy2::client ok");

                // --- app log lines ---
                RedactCase("app-01", false, "control-plane: warm-up ok, first host now https://sub.jalneza.net", "control-plane: warm-up ok, first host now https://sub.jalneza.net");
                // Service URLs stay readable in app mode so the log shows which host was tried.
                RedactCase("app-02", false, "api: GET config via https://sub.syveza.org transport error, trying next host: no answer within 8 s",
                    "api: GET config via https://sub.syveza.org transport error, trying next host: no answer within 8 s");
                // An email, a UUID and a 64-hex-digit token each get their own placeholder.
                RedactCase("app-03", false, "xaml unhandled exception: System.Exception: user friend@example.com uuid 3f2504e0-4f89-11d3-9a0c-0305e82c3301 token 0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef",
                    "xaml unhandled exception: System.Exception: user <email> uuid <uuid> token <redacted>");
                RedactCase("app-04", false, "control-plane: warm-up reached a host but /config was not usable (JsonException)",
                    "control-plane: warm-up reached a host but /config was not usable (JsonException)");

                // --- redaction of user paths ---
                RedactCase("user-01", false,
                    @"settings: save failed (UnauthorizedAccessException: Access to the path 'C:\Users\LiSi\AppData\Local\SyveZa\settings.json.tmp' is denied.)",
                    @"settings: save failed (UnauthorizedAccessException: Access to the path 'C:\Users\<user>\AppData\Local\SyveZa\settings.json.tmp' is denied.)");
                // User-folder masking is expected for any drive letter, non-ASCII names, forward
                // slashes with a lower-case users folder, names with spaces, and JSON-escaped
                // double backslashes.
                RedactCase("user-02", false, @"D:\Users\张三\Desktop\JalneZa\", @"D:\Users\<user>\Desktop\JalneZa\");
                RedactCase("user-03", false, "c:/users/Li Si/Downloads/JalneZa", "c:/users/<user>/Downloads/JalneZa");
                RedactCase("user-04", false, @"{""dir"":""C:\\Users\\LiSi\\AppData""}", @"{""dir"":""C:\\Users\\<user>\\AppData""}");
                // When the path is the running account's own profile, the whole prefix becomes
                // %USERPROFILE% instead of just masking the user name.
                RedactCase("user-05", false, profile + @"\Downloads\JalneZa-1.1.0-beta\JalneZa.exe", @"%USERPROFILE%\Downloads\JalneZa-1.1.0-beta\JalneZa.exe");
                // Host mode must still mask the user folder without taking the .exe name for a
                // host.
                RedactCase("user-06", true,
                    @"FATAL[0000] decode config at C:\Users\LiSi\AppData\Local\SyveZa\Resources\pellaria-windows-host.exe: unexpected EOF",
                    @"FATAL[0000] decode config at C:\Users\<user>\AppData\Local\SyveZa\Resources\pellaria-windows-host.exe: unexpected EOF");

                // --- where the location may be named in a report ---
                LocationCase("loc-01", @"D:\张三的资料\JalneZa-1.1.0-beta\", "other");
                // Classed by whether the folder lies under some other profile, under the current
                // profile, or under Program Files; loc-05 adds "(temp)" for an archive extracted
                // below the profile's Temp folder.
                LocationCase("loc-02", @"C:\Users\LiSi\Downloads\JalneZa-1.1.0-beta\", "other-user-profile");
                LocationCase("loc-03", Path.Combine(profile, "Downloads", "JalneZa-1.1.0-beta") + @"\", "user-profile");
                // Built from the real Program Files folder so the expectation holds on any Windows
                // setup.
                LocationCase("loc-04", Path.Combine(programFilesDir, "JalneZa") + @"\", "program-files");
                LocationCase("loc-05", Path.Combine(profile, "AppData", "Local", "Temp", "Temp1_JalneZa-1.1.0-beta-win-x64.zip", "JalneZa-1.1.0-beta") + @"\",
                    "user-profile (temp)");

                // --- which links may be opened from an external page ---
                LinkCase("link-01", "https://jalneza.net/privacy.html", true);
                LinkCase("link-02", "https://jalneza.net/terms.html", true);
                LinkCase("link-03", "https://jalneza.net/account.html", true);
                // Percent-escaped query text and a fragment do not stop an otherwise matching
                // link.
                LinkCase("link-04", "https://jalneza.net/login.html?email=a%2Bb%40example.com#forgot", true);
                // The rejected links cover plain http, a host that only starts with the allowed
                // name, the allowed name inside a query, user info, a non-default port, a file
                // URL, a www subdomain and a scheme-less string, so the host has to match exactly
                // over https.
                LinkCase("link-05", "http://jalneza.net/privacy.html", false);
                LinkCase("link-06", "https://jalneza.net.evil.example/privacy.html", false);
                LinkCase("link-07", "https://evil.example/?next=https://jalneza.net/", false);
                LinkCase("link-08", "https://user@jalneza.net/privacy.html", false);
                LinkCase("link-09", "https://jalneza.net:8443/privacy.html", false);
                LinkCase("link-10", "file:///C:/Windows/System32/calc.exe", false);
                LinkCase("link-11", "https://www.jalneza.net/privacy.html", false);
                LinkCase("link-12", "jalneza.net/privacy.html", false);
                // An order link is allowed on the app's own host, and the same path and query on
                // any other host is refused.
                LinkCase("link-13", "https://jalneza.net/order.html?code=Ab3dEf9hJk", true);
                LinkCase("link-14", "https://pay.dordaro.com/order.html?code=Ab3dEf9hJk", false);

                // --- redaction of bare addresses ---
                RedactCase("ip-01", false, "connect: timeout to 203.0.113.9.", "connect: timeout to <ip>.");
                // Several addresses in one line are each masked, and trailing punctuation stays.
                RedactCase("ip-02", false, "nodes 203.0.113.9, 198.51.100.7.", "nodes <ip>, <ip>.");
                // A version number that merely resembles an address is left alone.
                RedactCase("ip-03", false, "version 1.2.3.4.5 stays", "version 1.2.3.4.5 stays");
                // A private-range address is expected unchanged, unlike the other addresses above.
                RedactCase("ip-04", false, "gateway 192.168.1.1.", "gateway 192.168.1.1.");

                // --- redaction of application-folder names ---
                AppDirCase("appdir-01", @"D:\张三的资料\JalneZa-1.1.0-beta\",
                    @"An error occurred trying to start process 'D:\张三的资料\JalneZa-1.1.0-beta\Resources\pellaria-windows-host.exe' with working directory 'C:\Users\LiSi\AppData\Local\SyveZa'. Access is denied.",
                    @"An error occurred trying to start process '<app>\Resources\pellaria-windows-host.exe' with working directory 'C:\Users\<user>\AppData\Local\SyveZa'. Access is denied.");
                // Built under the real profile, so the expected text also checks that the app
                // folder is replaced first and the rest of the profile path becomes %USERPROFILE%.
                string oneDriveAppDir = Path.Combine(profile, "OneDrive - Contoso", "Desktop", "JalneZa") + @"\";
                AppDirCase("appdir-02", oneDriveAppDir,
                    "An error occurred trying to start process '" + oneDriveAppDir + @"Resources\pellaria-windows-host.exe' with working directory '" + profile + @"\AppData\Local\SyveZa'. Access is denied.",
                    @"An error occurred trying to start process '<app>\Resources\pellaria-windows-host.exe' with working directory '%USERPROFILE%\AppData\Local\SyveZa'. Access is denied.");
                // The app folder is matched case-insensitively. A sibling folder that only shares
                // the prefix ("JalneZa-old") is not matched: the match must end at a separator or
                // the end of the path.
                AppDirCase("appdir-03", @"D:\Apps\JalneZa\",
                    @"loading d:\apps\jalneza\Resources\wintun.dll failed, old copy at D:\Apps\JalneZa-old\JalneZa.exe",
                    @"loading <app>\Resources\wintun.dll failed, old copy at D:\Apps\JalneZa-old\JalneZa.exe");
                // Inside JSON the folder appears with doubled backslashes and is still replaced; a
                // trailing period after the bare folder counts as its end.
                AppDirCase("appdir-04", @"D:\Apps\JalneZa\",
                    @"{""dir"":""D:\\Apps\\JalneZa\\Resources"",""cwd"":""D:\\Apps\\JalneZa""} installed in D:\Apps\JalneZa.",
                    @"{""dir"":""<app>\\Resources"",""cwd"":""<app>""} installed in <app>.");
                // A folder left at a drive root is never spliced around.
                AppDirCase("appdir-05", @"D:\", @"started from D:\JalneZa.exe", @"started from D:\JalneZa.exe");

                // --- telemetry report messages ---
                TelemetryCase("tm-01", @"D:\张三的资料\JalneZa\",
                    new Win32Exception(5, @"An error occurred trying to start process 'D:\张三的资料\JalneZa\Resources\pellaria-windows-host.exe' with working directory 'C:\Users\LiSi\AppData\Local\SyveZa'. Access is denied."),
                    "Win32Exception (native error 5)");
                // Unlike tm-01, where a Win32Exception is expected to shrink to its type and
                // native error code, other exception types keep their redacted message.
                TelemetryCase("tm-02", @"D:\张三的资料\JalneZa\",
                    new IOException(@"Access to the path 'C:\Users\LiSi\AppData\Local\SyveZa\settings.json' is denied."),
                    @"Access to the path 'C:\Users\<user>\AppData\Local\SyveZa\settings.json' is denied.");
                // App-folder masking and email masking both apply to the same message.
                TelemetryCase("tm-03", @"D:\张三的资料\JalneZa\",
                    new FileNotFoundException(@"could not load D:\张三的资料\JalneZa\Resources\wintun.dll for friend@example.com"),
                    @"could not load <app>\Resources\wintun.dll for <email>");
                // A message with nothing to mask is expected verbatim.
                TelemetryCase("tm-04", @"D:\Apps\JalneZa\",
                    new Exception("the host failed to start (exited immediately)"),
                    "the host failed to start (exited immediately)");

                // --- settings file: reading while locked, read-modify-write, corruption ---
                Case("set-01", "settings unreadable then readable",
                    "settings.json {a:1,b:2} held exclusively while the app reads it",
                    "start=<null>; after-unlock=a=1,b=2; after-merge=a=1,b=2,c=3,d=4; get-a=1", () =>
                {
                    // Values are written as JSON strings so Dump prints them without quotes.
                    string dir = NewTemp("set-01");
                    string path = Path.Combine(dir, "settings.json");
                    File.WriteAllText(path, "{\"a\":\"1\",\"b\":\"2\"}");
                    var store = new SettingsFile(path, false);
                    string start, afterUnlock;
                    // An exclusive handle makes the read fail like a file in use.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // While the file is locked the read is expected to give null rather than
                        // throw, and the write of c is expected not to reach the file yet.
                        start = store.GetString("a") ?? "<null>";
                        store.SetString("c", "3");
                    }
                    // Read once the lock is released; the expected a=1,b=2 shows the write made
                    // under the lock did not replace the file.
                    afterUnlock = Dump(path);
                    // The next successful write is expected to merge the remembered c with the new
                    // d and the existing a and b, so nothing set during the lock is lost.
                    store.SetString("d", "4");
                    return "start=" + start + "; after-unlock=" + afterUnlock + "; after-merge=" + Dump(path)
                        + "; get-a=" + (store.GetString("a") ?? "<null>");
                });
                Case("set-02", "settings corrupted", "settings.json = this is not json {{{", "start=<null>; after=x=1", () =>
                {
                    string dir = NewTemp("set-02");
                    string path = Path.Combine(dir, "settings.json");
                    File.WriteAllText(path, "this is not json {{{");
                    var store = new SettingsFile(path, false);
                    // Unparsable content is expected to read as missing, not to throw.
                    string start = store.GetString("a") ?? "<null>";
                    // The expected x=1 means the write starts a fresh object; Dump parses the
                    // file, so leftover garbage would show up as an exception result.
                    store.SetString("x", "1");
                    return "start=" + start + "; after=" + Dump(path);
                });

                // --- log files: rollover and cleanup ---
                DateTimeOffset nowT = DateTimeOffset.Now;
                // With a 100-byte limit the third line triggers a rollover: the first two lines
                // move to app.1.log and app.log restarts with line-3.
                Case("log-01", "log size rollover", "max 100 bytes, three lines", "app.log=[line-3]; app.1.log=[line-1,line-2]", () =>
                {
                    // The second argument is the folder-wide size cap that log-05 exercises;
                    // 16777216 bytes is 16 MiB, far above what these cases write.
                    var logs = new LogFiles(NewTemp("log-01"), 16777216L);
                    logs.Append("app", 100, Line(nowT, "line-1"), nowT);
                    logs.Append("app", 100, Line(nowT, "line-2"), nowT);
                    logs.Append("app", 100, Line(nowT, "line-3"), nowT);
                    return "app.log=" + One(logs.PathOf("app", 0)) + "; app.1.log=" + One(logs.PathOf("app", 1));
                });
                // If the file cannot be renamed, it keeps its name and keeps growing.
                Case("log-02", "log rename blocked", "app.log held open with FileShare.ReadWrite (no Delete) during a rollover",
                    "app.log=[<note>,line-3]; app.1.log=<missing>", () =>
                {
                    var logs = new LogFiles(NewTemp("log-02"), 16777216L);
                    logs.Append("app", 100, Line(nowT, "line-1"), nowT);
                    logs.Append("app", 100, Line(nowT, "line-2"), nowT);
                    // FileShare.ReadWrite without Delete still lets the logger append but makes
                    // the rename fail; the expected result is a note and line-3 in the same
                    // app.log and no app.1.log.
                    using (new FileStream(logs.PathOf("app", 0), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        logs.Append("app", 100, Line(nowT, "line-3"), nowT);
                    }
                    return "app.log=" + One(logs.PathOf("app", 0)) + "; app.1.log=" + One(logs.PathOf("app", 1));
                });
                Case("log-03", "log time rollover", "app.log whose first line is 8 days old, then the first write of a new process",
                    "app.log=[new-1]; app.1.log=[old-1]", () =>
                {
                    string dir = NewTemp("log-03");
                    // Written before any LogFiles instance exists, so the first append meets a
                    // file from an earlier process; with a 1 MiB limit only the 8-day-old first
                    // line can cause the expected rollover.
                    File.WriteAllBytes(Path.Combine(dir, "app.log"), Line(nowT.AddDays(-8), "old-1"));
                    var logs = new LogFiles(dir, 16777216L);
                    logs.Append("app", 1024 * 1024, Line(nowT, "new-1"), nowT);
                    return "app.log=" + One(logs.PathOf("app", 0)) + "; app.1.log=" + One(logs.PathOf("app", 1));
                });
                // Expected: the 8-day-old app.1.log is deleted and the 1-day-old app.2.log kept;
                // host.log, old by its first line, rolls into host.1.log, and the 10-day-old
                // host.1.log is deleted, so host.2.log never appears.
                Case("log-04", "log age cleanup",
                    "app.1.log written 8 days ago, app.2.log 1 day ago, host.log first line 9 days ago and last written 1 day ago, host.1.log 10 days ago",
                    "app.1.log=<missing>; app.2.log=[a2]; host.log=<missing>; host.1.log=[host-old]; host.2.log=<missing>", () =>
                {
                    string dir = NewTemp("log-04");
                    // Each file gets a first-line time and a separate last-write time, because the
                    // expectations depend on which of the two each step looks at.
                    void Write(string file, DateTimeOffset firstLine, string text, int lastWriteDaysAgo)
                    {
                        string path = Path.Combine(dir, file);
                        File.WriteAllBytes(path, Line(firstLine, text));
                        File.SetLastWriteTimeUtc(path, nowT.UtcDateTime.AddDays(-lastWriteDaysAgo));
                    }
                    Write("app.1.log", nowT.AddDays(-8), "a1", 8);
                    Write("app.2.log", nowT.AddDays(-1), "a2", 1);
                    Write("host.log", nowT.AddDays(-9), "host-old", 1);
                    Write("host.1.log", nowT.AddDays(-10), "host1", 10);
                    // The expectations require one append to the app log to be enough to clean up
                    // and roll over the host files as well.
                    var logs = new LogFiles(dir, 16777216L);
                    logs.Append("app", 1024 * 1024, Line(nowT, "x"), nowT);
                    return "app.1.log=" + One(logs.PathOf("app", 1)) + "; app.2.log=" + One(logs.PathOf("app", 2))
                        + "; host.log=" + One(logs.PathOf("host", 0)) + "; host.1.log=" + One(logs.PathOf("host", 1))
                        + "; host.2.log=" + One(logs.PathOf("host", 2));
                });
                Case("log-05", "log dir cap after rollover", "dir cap 150 bytes, host.1.log about 100 bytes from yesterday, app.log rolls over",
                    "host.1.log=<missing>; app.1.log=[line-1,line-2]; app.log=[line-3]", () =>
                {
                    string dir = NewTemp("log-05");
                    string hostOld = Path.Combine(dir, "host.1.log");
                    // One line padded to roughly 100 bytes and dated yesterday, so age cleanup
                    // keeps it and only the 150-byte folder cap can remove it.
                    File.WriteAllBytes(hostOld, Line(nowT.AddDays(-1), "padding-" + new string('x', 55)));
                    File.SetLastWriteTimeUtc(hostOld, nowT.UtcDateTime.AddDays(-1));
                    // Once app.log rolls over, the old host file plus the new app files are
                    // expected to pass the 150-byte cap, and the older host file is what goes.
                    var logs = new LogFiles(dir, 150L);
                    logs.Append("app", 100, Line(nowT, "line-1"), nowT);
                    logs.Append("app", 100, Line(nowT, "line-2"), nowT);
                    logs.Append("app", 100, Line(nowT, "line-3"), nowT);
                    return "host.1.log=" + One(hostOld) + "; app.1.log=" + One(logs.PathOf("app", 1)) + "; app.log=" + One(logs.PathOf("app", 0));
                });

                // --- diagnostics switch and telemetry gate ---
                Case("diag-01", "diagnostics setting", "stored value: (none), false, true, ' FALSE ', 0", "True,False,True,False,True", () =>
                    string.Join(",", new string?[] { null, "false", "true", " FALSE ", "0" }
                        .Select(v => DiagnosticsPreference.Parse(v) ? "True" : "False")));
                // diag-01 above expects a missing value and "0" to mean on, and both "false" and a
                // padded upper-case FALSE to mean off.
                GateCase("diag-02", "vpn.connect.fail", false, true, true);
                GateCase("diag-03", "vpn.connect.fail", false, false, false);
                GateCase("diag-04", "app.launch", false, true, true);
                // Consent acceptance is expected to be sent even with sharing off.
                GateCase("diag-05", "consent.accepted", false, false, true);
                // In an offline-smoke build nothing is expected to be sent, even consent with
                // sharing on.
                GateCase("diag-06", "consent.accepted", true, true, false);

                // --- settings section titles in both languages ---
                Case("sect-01", "settings section title vs iOS", "key settings.section.advanced in Strings.En and Strings.ZhHans",
                    "key=settings.section.advanced; languages=2; en=" + "Advanced".ToUpperInvariant() + "; zh-Hans=高级", () =>
                {
                    const string key = "settings.section.advanced";
                    // A whitespace-only value counts as missing too.
                    string form(Dictionary<string, string> table)
                        => table.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v) ? v : "<missing>";
                    // languages=2 pins the number of AppLanguage members, so adding a language
                    // fails this case until its expected text changes.
                    return "key=" + key + "; languages=" + Enum.GetValues<AppLanguage>().Length.ToString()
                        + "; en=" + form(Strings.En) + "; zh-Hans=" + form(Strings.ZhHans);
                });
                // Each row lists the key suffix, the English title before upper-casing, and the
                // Chinese title.
                Case("sect-02", "settings section titles vs iOS", "account, redeem, theme, language, about",
                    "account=ok; redeem=ok; theme=ok; language=ok; about=ok", () =>
                    string.Join("; ",
                        new (string key, string en, string zh)[]
                        {
                            ("account", "Account", "账号"),
                            ("redeem", "Redeem code", "兑换码"),
                            ("theme", "Appearance", "外观"),
                            ("language", "Language", "语言"),
                            ("about", "About", "关于")
                        }
                        .Select(row =>
                        {
                            string k = "settings.section." + row.key;
                            string en = Strings.En.TryGetValue(k, out string? ev) ? ev : "<missing>";
                            string zh = Strings.ZhHans.TryGetValue(k, out string? zv) ? zv : "<missing>";
                            // English titles are stored upper-cased, so the expected English is
                            // upper-cased with the invariant culture before comparing; Chinese is
                            // compared as is. A mismatch prints both stored values.
                            string ok = en == row.en.ToUpperInvariant() && zh == row.zh ? "ok" : "en " + en + ", zh " + zh;
                            return row.key + "=" + ok;
                        })));

                // --- zh-Hans punctuation is full width wherever it borders a Chinese character ---
                Case("zhp-01", "zh-Hans UI punctuation", "Strings.ZhHans (" + Strings.ZhHans.Count + " values) + App.AlreadyRunningText", "hits=0", () =>
                {
                    var found = new List<string>();
                    // Keys are sorted ordinally so the list of offending keys comes out in the
                    // same order every run.
                    foreach (var pair in Strings.ZhHans.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    {
                        var hits = new List<string>();
                        if (HalfWidthNearCjk(pair.Value, hits) > 0) found.Add(pair.Key + " [" + string.Join(" | ", hits) + "]");
                    }
                    var own = new List<string>();
                    // A string kept outside the tables is scanned as well.
                    if (HalfWidthNearCjk(App.AlreadyRunningText, own) > 0) found.Add("App.AlreadyRunningText [" + string.Join(" | ", own) + "]");
                    // Zero hits is the pass; otherwise each offending key is listed with the text
                    // around every hit.
                    return "hits=" + found.Count + (found.Count > 0 ? ": " + string.Join("; ", found) : "");
                });
                // Checks the scanner on samples with known answers: in "(已用 {0} 台，上限 {1} 台)" the
                // opening bracket before 已 and the closing one after 台 give 2, while the
                // full-width comma is not a listed mark; the English samples give 0.
                Case("zhp-02", "zh-Hans punctuation scanner", "known samples", "忘记密码?=1; 错误: {0}=1; JalneZa 已经在运行, 请使用已打开的窗口。=1; 点\"更多信息\", 再点=1; Error: {0}=0; (已用 {0} 台，上限 {1} 台)=2; 需填写邮箱和密码(≥8位)=2; Email + password (≥8 chars) required=0", () =>
                    string.Join("; ", new[] { "忘记密码?", "错误: {0}", "JalneZa 已经在运行, 请使用已打开的窗口。", "点\"更多信息\", 再点", "Error: {0}", "(已用 {0} 台，上限 {1} 台)", "需填写邮箱和密码(≥8位)", "Email + password (≥8 chars) required" }
                        .Select(sample => sample + "=" + HalfWidthNearCjk(sample))));

                // --- the two languages carry the same keys ---
                Case("str-01", "string tables", $"Strings.En ({Strings.En.Count} keys) vs Strings.ZhHans ({Strings.ZhHans.Count} keys)",
                    "only-en=; only-zh=", () =>
                    "only-en=" + string.Join(",", Strings.En.Keys.Where(k => !Strings.ZhHans.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal))
                        + "; only-zh=" + string.Join(",", Strings.ZhHans.Keys.Where(k => !Strings.En.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal)));

                // --- the reviewed English copy ---
                Case("rev-01", "English copy vs review rounds 5 to 8", "20 keys: 17 changed or added in rounds 5 to 8, 3 added for diagnostics export",
                    "settings.restart_required=ok; settings.diagnostics.sub=ok; settings.logs.hint=ok; error.fleet_empty=ok; error.upgrade_required=ok; error.unexpected=ok; error.unexpected.signin=ok; error.account_disabled.windows=ok; connect.err.stopped=ok; connect.err.start_failed=ok; settings.plan.expires=ok; settings.plan.expires_only=ok; settings.plan.expired=ok; settings.plan.expired_only=ok; settings.logs.open_failed=ok; login.validation.required=ok; plans.code.hint=ok; settings.diag_export.windows=ok; settings.diag_export.saved.windows=ok; settings.diag_export.failed.windows=ok", () =>
                    string.Join("; ", new (string key, string en)[]
                    {
                        ("settings.restart_required", "Restart the app to apply the new language."),
                        ("settings.diagnostics.sub", "Sends us crash reports, connection diagnostics, and a small set of app usage events (such as app launches and failed sign-ins) so we can fix problems and improve the app. Never includes the sites you visit or the content of your traffic."),
                        ("settings.logs.hint", "If something goes wrong, zip this folder and send it to us. Logs stay on this computer unless you send them, and only the last two weeks are kept. Older logs are deleted the next time the app starts. Passwords, sign-in tokens, and the sites you visit are kept out of the logs."),
                        ("error.fleet_empty", "All servers are being serviced right now. Please try again in a few minutes."),
                        ("error.upgrade_required", "This version of JalneZa is too old to connect. Please update to the latest version."),
                        ("error.unexpected", "Something went wrong. Details were saved to the log (Settings > Advanced > Open log folder)."),
                        ("error.unexpected.signin", "Something went wrong. Please try again. Details were saved to the log."),
                        ("error.account_disabled.windows", "This account has been disabled. Please contact us at hello@jalneza.net."),
                        ("connect.err.stopped", "The VPN stopped unexpectedly. Details were saved to the log."),
                        ("connect.err.start_failed", "The VPN couldn't start. Details were saved to the log."),
                        ("settings.plan.expires", "{0} · expires {1}"),
                        ("settings.plan.expires_only", "Expires {0}"),
                        ("settings.plan.expired", "{0} · expired {1}"),
                        ("settings.plan.expired_only", "Expired {0}"),
                        ("settings.logs.open_failed", "Couldn't open the folder. To open it yourself, paste this path into the File Explorer address bar: {0}"),
                        ("login.validation.required", "Enter a valid email address and a password of at least 8 characters."),
                        ("plans.code.hint", "Have a redemption code? Go to Settings → Redeem code."),
                        ("settings.diag_export.windows", "Export diagnostics…"),
                        ("settings.diag_export.saved.windows", "Saved: {0}"),
                        ("settings.diag_export.failed.windows", "Couldn't save the diagnostics file. Try another folder.")
                    }.Select(row => row.key + "=" + (Strings.En.TryGetValue(row.key, out string? value) ? value == row.en ? "ok" : value : "<missing>"))));

                // --- the plan lines the settings page renders, in both languages ---
                DateTime planDate = new DateTime(2027, 1, 5, 23, 30, 0);
                // Covers canonical names, short aliases, an unknown value, empty, null and a
                // differently spelled half-year; plan-01 expects the unknown value to read as
                // weekly and the empty, null and Half-year inputs to fall back to the date alone.
                string?[] planInputs = new[] { "weekly", "week", "monthly", "month", "quarterly", "quarter",
                    "halfyear", "yearly", "year", "lifetime", "free", "trial", "trial7", "unknown_22", "", null, "Half-year" };
                // These are rendered with the third argument true, which plan-01 and plan-02
                // expect to switch the wording to expired; lifetime and free carry no date in
                // either mode.
                string?[] graceInputs = new[] { "monthly", "unknown_22", null, "lifetime", "free" };
                // Sample spells null and empty as visible markers so they stay distinguishable in
                // the joined string.
                string PlanDump(AppLanguage lang)
                    => string.Join(" | ", planInputs.Select(p => Sample(p) + "=" + PlanRowText.Line(p, planDate, false, lang)))
                        + " || grace: " + string.Join(" | ", graceInputs.Select(p => Sample(p) + "=" + PlanRowText.Line(p, planDate, true, lang)));
                Case("plan-01", "settings plan line, en", "plan_type list, expires 2027-01-05 23:30 local; then in grace",
                    "weekly=Weekly · expires Jan 5, 2027 | week=Weekly · expires Jan 5, 2027 | monthly=Monthly · expires Jan 5, 2027 | month=Monthly · expires Jan 5, 2027 | quarterly=Quarterly · expires Jan 5, 2027 | quarter=Quarterly · expires Jan 5, 2027 | halfyear=Half Year · expires Jan 5, 2027 | yearly=Yearly · expires Jan 5, 2027 | year=Yearly · expires Jan 5, 2027 | lifetime=Lifetime | free=Free | trial=7-Day Pass · expires Jan 5, 2027 | trial7=7-Day Pass · expires Jan 5, 2027 | unknown_22=Weekly · expires Jan 5, 2027 | <empty>=Expires Jan 5, 2027 | <null>=Expires Jan 5, 2027 | Half-year=Expires Jan 5, 2027 || grace: monthly=Monthly · expired Jan 5, 2027 | unknown_22=Weekly · expired Jan 5, 2027 | <null>=Expired Jan 5, 2027 | lifetime=Lifetime | free=Free",
                    () => PlanDump(AppLanguage.En));
                // The Chinese lines are expected with the date placed directly before 到期 and, in
                // grace, 已于 in front of the date.
                Case("plan-02", "settings plan line, zh-Hans", "same plan_type lists and date as plan-01",
                    "weekly=周付 · 2027年1月5日到期 | week=周付 · 2027年1月5日到期 | monthly=月付 · 2027年1月5日到期 | month=月付 · 2027年1月5日到期 | quarterly=季付 · 2027年1月5日到期 | quarter=季付 · 2027年1月5日到期 | halfyear=半年 · 2027年1月5日到期 | yearly=年付 · 2027年1月5日到期 | year=年付 · 2027年1月5日到期 | lifetime=终身 | free=免费版 | trial=7 天体验 · 2027年1月5日到期 | trial7=7 天体验 · 2027年1月5日到期 | unknown_22=周付 · 2027年1月5日到期 | <empty>=2027年1月5日到期 | <null>=2027年1月5日到期 | Half-year=2027年1月5日到期 || grace: monthly=月付 · 已于 2027年1月5日到期 | unknown_22=周付 · 已于 2027年1月5日到期 | <null>=已于 2027年1月5日到期 | lifetime=终身 | free=免费版",
                    () => PlanDump(AppLanguage.ZhHans));
                Case("plan-03", "plan names vs iOS", "weekly, monthly, quarterly, half_year, yearly, lifetime, free, trial7.title",
                    "weekly=ok; monthly=ok; quarterly=ok; half_year=ok; yearly=ok; lifetime=ok; free=ok; trial7.title=ok", () =>
                    string.Join("; ",
                        new (string key, string en, string zh)[]
                        {
                            ("weekly", "Weekly", "周付"),
                            ("monthly", "Monthly", "月付"),
                            ("quarterly", "Quarterly", "季付"),
                            ("half_year", "Half Year", "半年"),
                            ("yearly", "Yearly", "年付"),
                            ("lifetime", "Lifetime", "终身"),
                            ("free", "Free", "免费版"),
                            ("trial7.title", "7-Day Pass", "7 天体验")
                        }
                        .Select(row =>
                        {
                            string k = "plans." + row.key;
                            string en = Strings.En.TryGetValue(k, out string? ev) ? ev : "<missing>";
                            string zh = Strings.ZhHans.TryGetValue(k, out string? zv) ? zv : "<missing>";
                            // Plan names are compared exactly, unlike the upper-cased section
                            // titles.
                            string ok = en == row.en && zh == row.zh ? "ok" : "en " + en + ", zh " + zh;
                            return row.key + "=" + ok;
                        })));

                // Taken once so all four rows are offsets from one instant: 86400 s is a day, 3600
                // s an hour, 2592000 s thirty days.
                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expected: a plan that ended even a minute ago is in grace and not active, and
                // one ending an hour or more later is active and not in grace.
                Case("plan-04", "subscription grace flag", "expires_at = now - 1 day, now - 60 s, now + 1 h, now + 30 days",
                    "-1d: grace=True active=False | -60s: grace=True active=False | +1h: grace=False active=True | +30d: grace=False active=True", () =>
                    string.Join(" | ", new (string label, long expiresAt)[]
                    {
                        ("-1d", nowUnix - 86400),
                        ("-60s", nowUnix - 60),
                        ("+1h", nowUnix + 3600),
                        ("+30d", nowUnix + 2592000)
                    }.Select(row =>
                    {
                        var payload = new SubscriptionPayload { PlanType = "monthly", ExpiresAt = row.expiresAt };
                        return row.label + ": grace=" + payload.IsGrace + " active=" + payload.IsActive;
                    })));

                // --- connection status wording ---
                Case("tun-01", "connect status error text, en", "exited immediately, Win32Exception with full path, no tunnel",
                    "The VPN couldn't start. Details were saved to the log. | The VPN couldn't start. Details were saved to the log. | No traffic is getting through this node. It may be down or blocked. Try another node. | stopped=The VPN stopped unexpectedly. Details were saved to the log.",
                    () => TunnelWording(Strings.En));
                // The Chinese texts are expected with full-width comma and full stop.
                Case("tun-02", "connect status error text, zh-Hans", "same as tun-01",
                    "VPN 没能启动，详情已写入日志。 | VPN 没能启动，详情已写入日志。 | 这个节点暂时连不上，可能已离线或被封锁，请换一个节点试试。 | stopped=VPN 意外停止，详情已写入日志。",
                    () => TunnelWording(Strings.ZhHans));

                // Both server codes are expected to map to the same string key and HTTP 403.
                Case("acct-01", "account disabled message", "APIException.AccountDisabled(account_disabled / account_suspended)",
                    "account_disabled: key=error.account_disabled.windows, http=403 | account_suspended: key=error.account_disabled.windows, http=403 | en=This account has been disabled. Please contact us at hello@jalneza.net. | zh=账号已被停用，请发邮件到 hello@jalneza.net 联系我们。", () =>
                {
                    var codes = new[] { "account_disabled", "account_suspended" }.Select(code =>
                    {
                        APIException error = APIException.AccountDisabled(code);
                        return code + ": key=" + error.ErrorKey + ", http=" + error.StatusCode;
                    });
                    // The key comes from a fresh exception rather than a repeated literal, so the
                    // text lookups follow whatever key AccountDisabled returns.
                    string key = APIException.AccountDisabled("account_disabled").ErrorKey;
                    return string.Join(" | ", codes)
                        + " | en=" + (Strings.En.TryGetValue(key, out string? en) ? en : "<missing>")
                        + " | zh=" + (Strings.ZhHans.TryGetValue(key, out string? zh) ? zh : "<missing>");
                });

                // --- the reviewed Chinese copy ---
                Case("zhtxt-01", "zh-Hans copy vs fix lists rounds 6 and 7", "19 keys: 16 changed or added in rounds 6 and 7, 3 added for diagnostics export",
                    "login.validation.required=ok; settings.diagnostics.sub=ok; settings.plan.expired=ok; settings.plan.expired_only=ok; settings.restart_required=ok; login.validation.mismatch=ok; connect.err.no_tunnel=ok; plans.code.hint=ok; settings.plan.expires=ok; settings.plan.expires_only=ok; settings.logs.hint=ok; settings.logs.open_failed=ok; error.upgrade_required=ok; error.unexpected=ok; update.required=ok; update.install=ok; settings.diag_export.windows=ok; settings.diag_export.saved.windows=ok; settings.diag_export.failed.windows=ok", () =>
                    string.Join("; ", new (string key, string zh)[]
                    {
                        ("login.validation.required", "请输入有效的邮箱和至少 8 位的密码"),
                        ("settings.diagnostics.sub", "崩溃报告、连接诊断和少量 App 使用事件（如启动 App、登录失败），帮我们修故障、改进 App。不含你访问的网站和任何流量内容。"),
                        ("settings.plan.expired", "{0} · 已于 {1}到期"),
                        ("settings.plan.expired_only", "已于 {0}到期"),
                        ("settings.restart_required", "重启 App 后语言切换生效"),
                        ("login.validation.mismatch", "两次输入的密码不一致"),
                        ("connect.err.no_tunnel", "这个节点暂时连不上，可能已离线或被封锁，请换一个节点试试。"),
                        ("plans.code.hint", "有兑换码？前往「设置 → 兑换码」"),
                        ("settings.plan.expires", "{0} · {1}到期"),
                        ("settings.plan.expires_only", "{0}到期"),
                        ("settings.logs.hint", "遇到问题时，把这个文件夹压缩后发给我们。日志只存在这台电脑上，不会自动上传。最多保留最近两周，更早的会在下次打开 App 时删除。日志里不含密码、登录凭据和你访问的网站。"),
                        ("settings.logs.open_failed", "没能打开文件夹，请复制这个位置，粘贴到文件资源管理器的地址栏后按回车：{0}"),
                        ("error.upgrade_required", "当前版本过旧，已无法连接，请更新到最新版本"),
                        ("error.unexpected", "出了点问题，详情已写入日志（设置 → 高级 → 打开日志文件夹）"),
                        ("update.required", "需要更新到版本 {0}。"),
                        ("update.install", "去更新"),
                        ("settings.diag_export.windows", "导出诊断文件…"),
                        ("settings.diag_export.saved.windows", "已保存：{0}"),
                        ("settings.diag_export.failed.windows", "没能保存诊断文件，换个位置再试试。")
                    }.Select(row => row.key + "=" + (Strings.ZhHans.TryGetValue(row.key, out string? value) ? value == row.zh ? "ok" : value : "<missing>"))));

                // --- build id, log folder display, data folder rename ---
                Case("build-01", "build id from informational version",
                    "1.1.0+<40 hex>, upper-case hex, no '+', 3 chars after '+', not hex, empty, null (this exe: " + App.BuildId() + ")",
                    "7dfa1f7 | ? | ? | ? | ? | ? | ?", () =>
                    string.Join(" | ", new string?[]
                    {
                        "1.1.0+7dfa1f737b3d5357de2b03c0eadb7c33a8177f66",
                        "1.1.0+7DFA1F737B3D5357DE2B03C0EADB7C33A8177F66",
                        "1.1.0",
                        "1.1.0+abc",
                        "1.1.0+zzzzzzz0123456",
                        "",
                        null
                    }.Select(v => App.BuildIdFrom(v))));
                // Passes when the display form expands to the real logs folder (ignoring case and
                // a trailing backslash) and does not contain the profile path; the length check
                // keeps an empty profile from matching, since IndexOf of an empty string returns
                // 0.
                Case("logdir-01", "log folder named in the open-failed message", "AppPaths.LogsDirDisplay vs AppPaths.LogsDir",
                    @"display=%LOCALAPPDATA%\JalneZa\logs; expands to the logs folder=True; contains the user profile folder=False", () =>
                    "display=" + AppPaths.LogsDirDisplay
                        + "; expands to the logs folder=" + string.Equals(
                            Path.GetFullPath(Environment.ExpandEnvironmentVariables(AppPaths.LogsDirDisplay)).TrimEnd('\\'),
                            Path.GetFullPath(AppPaths.LogsDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        + "; contains the user profile folder=" + (profile.Length > 0 && AppPaths.LogsDirDisplay.IndexOf(profile, StringComparison.OrdinalIgnoreCase) >= 0));
                Case("dpapi-01", "data folder rename keeps DPAPI files readable",
                    "auth.dat and a snapshot file under the old name, empty new folder, Settle retrying 20 times 100 ms apart",
                    "inplace=same moved=renamed auth=same snapshot=same old_left=False", () =>
                {
                    // The old and new names are siblings under one temp root, the layout
                    // DataDirSlot is given below.
                    string root = NewTemp("dpapi");
                    string oldDir = Path.Combine(root, "SyveZa");
                    string newDir = Path.Combine(root, "JalneZa");
                    string inPlace;
                    try
                    {
                        Directory.CreateDirectory(oldDir);
                        new DpapiCredentialVault(Path.Combine(oldDir, "auth.dat")).Write(Encoding.UTF8.GetBytes("dpapi-01 credential"));
                        // The snapshot is protected directly with ProtectedData, CurrentUser scope
                        // and the store's entropy, so the later read shows the bytes still decrypt
                        // after the folder moves.
                        File.WriteAllBytes(Path.Combine(oldDir, "ns-sub-cache.dat"), System.Security.Cryptography.ProtectedData.Protect(
                            Encoding.UTF8.GetBytes("dpapi-01 snapshot"), SubSnapshotStore.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                        // Checked before the move; if the files cannot be read back in place a
                        // move result would prove nothing, so the case stops here with the stage
                        // named.
                        inPlace = CredentialInFolder(oldDir) == "same" && SnapshotInFolder(oldDir) == "same" ? "same" : "differs";
                    }
                    catch (Exception ex)
                    {
                        inPlace = VaultErrorText(ex);
                    }
                    if (inPlace != "same") return "inplace=" + inPlace;

                    // The new folder exists but is empty, so the slot has to handle a target that
                    // is already there.
                    Directory.CreateDirectory(newDir);
                    string moved;
                    try
                    {
                        // Twenty waits of 100 ms, as the case input describes; RealDataDirFs
                        // performs the real file-system operations.
                        var slot = new DataDirSlot(root, "JalneZa", "SyveZa", new RealDataDirFs(), Enumerable.Repeat(100, 20).ToArray());
                        slot.Settle(true, false);
                        // Counted as renamed only when the slot reports the new folder and the old
                        // one no longer exists.
                        moved = string.Equals(slot.Get(), newDir, StringComparison.Ordinal) && !Directory.Exists(oldDir) ? "renamed" : "move_blocked";
                    }
                    catch (Exception ex)
                    {
                        moved = VaultErrorText(ex);
                    }
                    // old_left shows whether the old folder survived a failed move.
                    if (moved != "renamed") return "inplace=same moved=" + moved + " old_left=" + Directory.Exists(oldDir);

                    string auth;
                    try { auth = CredentialInFolder(newDir); }
                    catch (Exception ex) { auth = VaultErrorText(ex); }
                    string snapshot;
                    try { snapshot = SnapshotInFolder(newDir); }
                    catch (Exception ex) { snapshot = VaultErrorText(ex); }
                    // auth and snapshot are read from the new folder, so "same" means the
                    // protected files still decrypt under the new path.
                    return "inplace=same moved=renamed auth=" + auth + " snapshot=" + snapshot + " old_left=" + Directory.Exists(oldDir);
                });

                // --- windows: the size the main window asks for, per screen ---
                // "dpi 0" is an answer nothing real gives, so it exercises the unreadable-DPI fallback.
                Win("win-01", "100%", 96, new WindowSizing.Rect(0, 0, 1920, 1040),
                    "320,120 1280x800 | inside True | client about 1264x760 effective | fits 690x545 True");
                // Worked: effective width 1766*96/144 = 1177 with integer division, minus 16 gives
                // 1161; height 949*96/144 = 632, minus 40 gives 592.
                Win("win-02", "150%, 1080p laptop", 144, new WindowSizing.Rect(0, 0, 1920, 1032),
                    "77,41 1766x949 | inside True | client about 1161x592 effective | fits 690x545 True");
                Win("win-03", "100%, 1366x768 screen", 96, new WindowSizing.Rect(0, 0, 1366, 728),
                    "55,29 1256x669 | inside True | client about 1240x629 effective | fits 690x545 True");
                Win("win-04", "200%, 4K screen", 192, new WindowSizing.Rect(0, 0, 3840, 2080),
                    "640,240 2560x1600 | inside True | client about 1264x760 effective | fits 690x545 True");
                // Expected to match win-01 exactly, which shows dpi 0 is treated as 96.
                Win("win-05", "dpi unreadable, taken as 96", 0, new WindowSizing.Rect(0, 0, 1920, 1040),
                    "320,120 1280x800 | inside True | client about 1264x760 effective | fits 690x545 True");
                // The same screen shifted right by 1920 moves the window by the same amount and
                // changes nothing else.
                Win("win-06", "second screen on the right", 96, new WindowSizing.Rect(1920, 0, 1920, 1040),
                    "2240,120 1280x800 | inside True | client about 1264x760 effective | fits 690x545 True");
                // A negative X and a work area starting below a top taskbar must still give a
                // window inside the work area.
                Win("win-07", "screen on the left, taskbar at the top", 96, new WindowSizing.Rect(-1366, 40, 1366, 728),
                    "-1311,69 1256x669 | inside True | client about 1240x629 effective | fits 690x545 True");
                // An empty work area must leave the window where it is.
                Case("win-08", "default window, empty work area", "work area 0,0 0x0, then 1920,0 1920x0",
                    "none | none",
                    () => Sizing(96, new WindowSizing.Rect(0, 0, 0, 0)) + " | " + Sizing(96, new WindowSizing.Rect(1920, 0, 1920, 0)));
                // The line the window writes down must pass through redaction unchanged.
                Case("win-09", "window log line",
                    "runner work area 0,0 1024x720 at dpi 96 and 0; empty work area",
                    "window: dpi 96, scale 100%, work area 0,0 1024x720, wanted 1280x800, set 41,29 942x662, now 41,29 942x662 | window: dpi 0 (unreadable, using 96), scale 100%, work area 0,0 1024x720, wanted 1280x800, set 41,29 942x662, now 41,29 942x662 | window: dpi 96, scale 100%, work area 0,0 0x0, wanted 1280x800, not moved (empty work area), now 26,26 1280x800 | unchanged by redaction True",
                    () =>
                    {
                        // A work area smaller than the requested 1280x800, so the set size differs
                        // from the wanted size in the log line.
                        var work = new WindowSizing.Rect(0, 0, 1024, 720);
                        var empty = new WindowSizing.Rect(0, 0, 0, 0);
                        // Each LogLine gets a fixed current rectangle instead of a real window, so
                        // the text is the same on every machine.
                        var placements = new[]
                        {
                            WindowSizing.LogLine(96, work, WindowSizing.Compute(96, work, 1280, 800), new WindowSizing.Rect(41, 29, 942, 662)),
                            WindowSizing.LogLine(0, work, WindowSizing.Compute(0, work, 1280, 800), new WindowSizing.Rect(41, 29, 942, 662)),
                            WindowSizing.LogLine(96, empty, WindowSizing.Compute(96, empty, 1280, 800), new WindowSizing.Rect(26, 26, 1280, 800))
                        };
                        // The lines are full of numbers and rectangles that address masking could
                        // mistake; every one must come back unchanged from app-mode redaction.
                        return string.Join(" | ", placements)
                            + " | unchanged by redaction " + placements.All(line => AppLog.Redact(line, false) == line);
                    });

                // Expects the service form regardless of which host group runs below.
                Case("form-01", "host form", "HostFormChoice.IsService", "service",
                    () => HostFormChoice.IsService ? "service" : "child");

                // --- host process: hello over the service pipe or over stdio ---
                if (startService)
                {
                    // QuietHostLog drops host output, so only the hello result reaches the report.
                    var serviceLauncher = new ServiceHostLauncher(new PipeNative(), new QuietHostLog(), null, null);
                    // Task.Run runs the async call on the thread pool and blocks on it, so its
                    // continuations never need to resume on the calling thread.
                    Case("svc-01", "service pipe hello", "service pipe, hello v=1, service not started by the self-test", "hello_ok v=1", () =>
                        Task.Run(() => HostSmoke.RunServiceHelloAsync(serviceLauncher, Telemetry.AppVersion, Environment.ProcessId, HostTimeouts.HelloService, CancellationToken.None)).GetAwaiter().GetResult());
                    // The app process itself is expected not to run elevated.
                    Case("svc-02", "not elevated", "Environment.IsPrivilegedProcess", "False", () => Environment.IsPrivilegedProcess ? "True" : "False");
                    // "unset" when the switch is absent; the expected "off" needs the switch
                    // present and false.
                    Case("svc-03", "startup hooks off", "AppContext switch System.StartupHookProvider.IsSupported", "off", () =>
                        AppContext.TryGetSwitch("System.StartupHookProvider.IsSupported", out bool on) ? (on ? "on" : "off") : "unset");
                }
                else
                {
                    // The host executable is found relative to the app's base folder.
                    string hostPath = Path.Combine(AppContext.BaseDirectory, TunnelManager.HostExeRelativePath);
                    // The host's own folder is the working directory, falling back to the base
                    // folder if GetDirectoryName returns null.
                    var host = new HostProcessLauncher(hostPath, Path.GetDirectoryName(hostPath) ?? AppContext.BaseDirectory, new QuietHostLog(), null);
                    HostSmoke.StdioResult? stdio = null;
                    // One hello/exit exchange for the two stdio cases below: the same process
                    // must not be started twice.
                    HostSmoke.StdioResult GetStdio() => stdio ??= Task.Run(() => HostSmoke.RunStdioAsync(
                        host, Telemetry.AppVersion, Environment.ProcessId, HostTimeouts.HelloFirstInstall, HostTimeouts.CloseInputWait, CancellationToken.None)).GetAwaiter().GetResult();
                    // The first call to GetStdio starts the host and performs the hello.
                    Case("host-01", "host stdio hello", TunnelManager.HostExeRelativePath + " --stdio, hello v=1", "hello_ok v=1",
                        () => GetStdio().Hello);
                    // Reads the exit outcome of the same run, so this case starts no second
                    // process.
                    Case("host-02", "host exit after stdin closed", "close stdin after hello_ok", "exit 0",
                        () => GetStdio().Exit);
                    Task<string> CleanupCheckAsync()
                        => HostSmoke.RunCleanupAsync(host, CancellationToken.None);
                    // The cleanup check is a separate invocation of the host, not part of the
                    // stdio exchange.
                    Case("host-03", "host --cleanup", TunnelManager.HostExeRelativePath + " --cleanup", "cleanup exit 0 report ok",
                        () => Task.Run(CleanupCheckAsync).GetAwaiter().GetResult());
                }
            }
            catch (Exception ex)
            {
                // Counted as a failure so the run can never end with ExitPass after a harness
                // exception.
                fail++;
                sb.Append("FAIL harness [exception]\n  ").Append(ex.GetType().FullName).Append(": ")
                  .Append(ex.Message).Append('\n');
            }

            // Best effort: a locked or vanished temp folder must not hide the results.
            try
            {
                // The name prefix is checked again so only a folder this run created is deleted
                // recursively.
                if (tempRoot != null && Path.GetFileName(tempRoot).StartsWith("jalneza-selftest-", StringComparison.Ordinal)
                    && Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
            }
            catch { }

            // The totals line comes last, after any harness failure.
            sb.Append("SELFTEST: ").Append(pass).Append(" passed, ").Append(fail).Append(" failed\n");
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                // UTF-8 without a byte-order mark.
                File.WriteAllText(ResultFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch
            {
                // A report that cannot be written fails the run even when every case passed.
                return ExitFail;
            }
            // Zero passes also fails, so a run that recorded nothing cannot look successful.
            return fail == 0 && pass > 0 ? ExitPass : ExitFail;
        }

        // A host log that writes nothing; the hello and exit outcomes are what is tested.
        private sealed class QuietHostLog : IHostLogSink
        {
            /// <summary>
            /// The instance number and the line are ignored.
            /// </summary>
            public void HostStderr(long instance, string line)
            {
            }
            public void Note(string line)
            {
            }
        }

        /// <summary>Counts half-width , : ? ! ; ( ) marks that border a CJK character on
        /// either side, or through a single space after them, and collects the surroundings
        /// of each hit.</summary>
        internal static int HalfWidthNearCjk(string s, List<string>? hits = null)
        {
            // Only half-width marks are listed; their full-width counterparts never count as hits.
            const string marks = ",:?!;()";
            // Covers CJK Unified Ideographs, Extension A, Compatibility Ideographs, CJK Symbols
            // and Punctuation, and Halfwidth and Fullwidth Forms, so a half-width mark beside a
            // full-width one also counts.
            bool Cjk(char ch) => ch is >= '\u4e00' and <= '\u9fff' or >= '\u3400' and <= '\u4dbf'
               or >= '\uf900' and <= '\ufaff' or >= '\u3000' and <= '\u303f' or >= '\uff00' and <= '\uffef';
            int count = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (!marks.Contains(s[i])) continue;
                // A space is allowed only after the mark, not before it: in "错误 :" the colon is
                // preceded by a space and does not count that way.
                bool before = i > 0 && Cjk(s[i - 1]);
                // The i + 2 bound check keeps the single-space lookahead inside the string.
                bool after = i + 1 < s.Length && (Cjk(s[i + 1]) || (i + 2 < s.Length && s[i + 1] == ' ' && Cjk(s[i + 2])));
                if (!before && !after) continue;
                count++;
                // Six characters either side of the mark, clamped to the string ends; "to" is
                // exclusive, so the slice is at most 13 characters.
                int from = Math.Max(0, i - 6), to = Math.Min(s.Length, i + 7);
                // Hits are collected only when the caller passes a list.
                hits?.Add(s[from..to]);
            }
            // The count is the same whether or not a list was given.
            return count;
        }

        /// <summary>One log record for the given time and text, formatted the way the app writes one.</summary>
        internal static byte[] Line(DateTimeOffset t, string text)
            => Encoding.UTF8.GetBytes(AppLog.FormatLine(t, "INFO ", text));

        /// <summary>Reads a log file sharing with its writer, and lists the record texts
        /// without their time prefix.</summary>
        internal static string One(string path)
        {
            if (!File.Exists(path)) return "<missing>";
            string text;
            // Sharing Read, Write and Delete keeps the open from failing while the logger still
            // holds the file or has a rename pending.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            // Both line endings are split and empty entries dropped; the first 37 characters are
            // cut off as the time prefix, and shorter lines are kept whole.
            var texts = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Length > 37 ? l.Substring(37) : l)
                // The note a blocked rename leaves in the file.
                .Select(t => t.StartsWith("log: could not rename", StringComparison.Ordinal) ? "<note>" : t);
            // Record texts are joined in file order, so "[line-1,line-2]" means line-1 was written
            // first.
            return "[" + string.Join(",", texts) + "]";
        }

        /// <summary>One settings file on disk as sorted key=value pairs.</summary>
        internal static string Dump(string path)
        {
            if (!File.Exists(path)) return "<missing>";
            // Throws on invalid JSON; a case calling Dump then records an exception result.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // String values are printed without quotes and other values as raw JSON; pairs are
            // sorted ordinally, so "a=1,b=2" does not depend on key order in the file.
            return string.Join(",", doc.RootElement.EnumerateObject()
                .Select(p => p.Name + "=" + (p.Value.ValueKind == JsonValueKind.String
                    ? p.Value.GetString() : p.Value.GetRawText()))
                .OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// null gives "&lt;null&gt;", "" gives "&lt;empty&gt;", anything else is returned
        /// unchanged.
        /// </summary>
        internal static string Sample(string? p) => p is null ? "<null>" : p.Length == 0 ? "<empty>" : p;

        /// <summary>
        /// Three failure kinds go through StatusErrorFor with lookups into the given table; a
        /// missing key throws KeyNotFoundException, which Case records as an exception result.
        /// </summary>
        internal static string TunnelWording(Dictionary<string, string> table)
            => string.Join(" | ", new Exception[]
                {
                    new Exception("the host failed to start (exited immediately)"),
                    new Win32Exception(5, @"An error occurred trying to start process 'D:\张三的资料\JalneZa\Resources\pellaria-windows-host.exe' with working directory 'C:\Users\LiSi\AppData\Local\SyveZa'. Access is denied."),
                    new Exception(table["connect.err.no_tunnel"])
                }.Select(ex => TunnelManager.StatusErrorFor(ex, key => table[key])))
              + " | stopped=" + table["connect.err.stopped"];

        // A vault failure is named by its kind, any other failure by its exception type.
        internal static string VaultErrorText(Exception ex)
            => "error:" + (ex is CredentialVaultException cve ? cve.Kind : ex.GetType().Name);

        /// <summary>
        /// A null result counts as "differs", never as a match.
        /// </summary>
        internal static string SameOrDiffers(byte[]? data, string expected)
            => data != null && string.Equals(Encoding.UTF8.GetString(data), expected, StringComparison.Ordinal) ? "same" : "differs";

        /// <summary>
        /// Reads auth.dat through the vault; a vault failure propagates to the caller, which names
        /// it with VaultErrorText.
        /// </summary>
        internal static string CredentialInFolder(string dir)
            => SameOrDiffers(new DpapiCredentialVault(Path.Combine(dir, "auth.dat")).Read(), "dpapi-01 credential");

        /// <summary>
        /// Unprotect throws when the bytes cannot be decrypted; the dpapi-01 caller catches that
        /// and reports the exception type.
        /// </summary>
        internal static string SnapshotInFolder(string dir)
            => SameOrDiffers(System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(Path.Combine(dir, "ns-sub-cache.dat")),
                    SubSnapshotStore.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser), "dpapi-01 snapshot");

        /// <summary>What the window asks for on one screen: the rectangle, whether it fits its
        /// work area, and the client area in effective pixels against the minimum size.</summary>
        internal static string Sizing(uint dpiIn, WindowSizing.Rect workIn)
        {
            // 1280x800 is the size the window asks for, the same request win-09 logs as "wanted".
            WindowSizing.Rect? r = WindowSizing.Compute(dpiIn, workIn, 1280, 800);
            // No rectangle means the window is left where it is, as win-08 expects for an empty
            // work area.
            if (r is not { } win) return "none";
            // The right and bottom edges are summed in long so that large coordinates cannot
            // overflow int.
            bool inside = win.X >= workIn.X && win.Y >= workIn.Y
                && (long)win.X + win.Width <= (long)workIn.X + workIn.Width
                && (long)win.Y + win.Height <= (long)workIn.Y + workIn.Height;
            long effective = WindowSizing.EffectiveDpi(dpiIn);
            // Worked for win-01: 1280*96/96 = 1280, minus 16 gives 1264, and 800 minus 40 gives
            // 760.
            long clientW = win.Width * 96L / effective - 16;
            long clientH = win.Height * 96L / effective - 40;
            // Invariant formatting keeps the digits and True/False wording independent of the
            // machine's culture.
            return FormattableString.Invariant($"{win} | inside {inside} | client about {clientW}x{clientH} effective | fits 690x545 {clientW >= 690 && clientH >= 545}");
        }
    }
}
