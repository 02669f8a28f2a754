/*
 * Checks how AppLog strips personal data from log text. Redact masks other users' profile folders,
 * emails, UUIDs and long tokens. It turns the running user's own profile into %USERPROFILE%. With
 * its flag set, for host lines, it also masks host names and public IP addresses.
 * RedactAssumingAppDir takes the app folder explicitly and replaces it with <app> before the
 * profile rule runs. DescribeLocation names only the kind of folder. Expected texts are built from
 * the current account's profile path, so they hold for any user running them.
 */
using SyveZa.Services;

namespace SyveZa.Tests;

// Inputs and expected texts are SmokeSelfTest's cases (ids in the test names).
public class AppLogTests
{
    private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [Fact]
    public void OtherUsersNameInAPathIsMasked_user01()
    {
        // Only the other user's folder name is masked; the rest of the path and the message stay
        // intact.
        Assert.Equal(
            @"settings: save failed (UnauthorizedAccessException: Access to the path 'C:\Users\<user>\AppData\Local\SyveZa\settings.json.tmp' is denied.)",
            AppLog.Redact(@"settings: save failed (UnauthorizedAccessException: Access to the path 'C:\Users\LiSi\AppData\Local\SyveZa\settings.json.tmp' is denied.)", false));
    }

    [Fact]
    public void OwnProfileBecomesTheVariable_user05()
    {
        Assert.Equal(@"%USERPROFILE%\Downloads\JalneZa-1.1.0-beta\JalneZa.exe",
            AppLog.Redact(Profile + @"\Downloads\JalneZa-1.1.0-beta\JalneZa.exe", false));
    }

    [Fact]
    public void EmailUuidAndTokenAreMasked_app03()
    {
        // An email, a UUID and a 64-character hex token are each masked in one pass with their own
        // placeholder.
        Assert.Equal("xaml unhandled exception: System.Exception: user <email> uuid <uuid> token <redacted>",
            AppLog.Redact("xaml unhandled exception: System.Exception: user friend@example.com uuid 3f2504e0-4f89-11d3-9a0c-0305e82c3301 token 0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", false));
    }

    [Fact]
    public void HostsAndPublicAddressesAreMaskedInHostLines_hs01_sb06()
    {
        // With the host-line flag set, the public address and the domain are masked but the port
        // is kept.
        Assert.Equal("+12ms warn  dial <ip>:443 via <host> failed",
            AppLog.Redact("+12ms warn  dial 203.0.113.7:443 via edge.example.com failed", true));
        // A single-label name after a lookup is a host too.
        Assert.Equal("+0800 2026-10-25 13:00:00 ERROR [106 8.0s] dns: lookup failed for <host>: context deadline exceeded",
            AppLog.Redact("+0800 2026-10-25 13:00:00 ERROR [106 8.0s] dns: lookup failed for corp-nas: context deadline exceeded", true));
    }

    [Fact]
    public void AccountSitePrivateAddressesAndFileNamesAreKept_sb10_hs08_hs06()
    {
        // These survive: the account site's domain, a private 192.168 address, the hy2::client
        // text, and dotted file names such as .dll and .exe, none of which may be taken for a host
        // or an address.
        string[] kept =
        [
            "ERROR [110 1.0s] connection: open connection to sub.jalneza.net:443 using outbound/vless[proxy]: EOF",
            "+11ms info  lan gateway 192.168.1.1 reachable, hy2::client ok",
            "+8ms info  loaded wintun.dll next to pellaria-windows-host.exe",
        ];
        foreach (var line in kept) Assert.Equal(line, AppLog.Redact(line, true));
    }

    [Fact]
    public void AppFolderIsMatchedBeforeTheProfile_appdir02()
    {
        // The app folder lies inside the profile, so it must be replaced first to come out as
        // <app> rather than as a %USERPROFILE% path.
        string appDir = Path.Combine(Profile, "OneDrive - Contoso", "Desktop", "JalneZa") + @"\";
        Assert.Equal(
            @"An error occurred trying to start process '<app>\Resources\pellaria-windows-host.exe' with working directory '%USERPROFILE%\AppData\Local\SyveZa'. Access is denied.",
            AppLog.RedactAssumingAppDir("An error occurred trying to start process '" + appDir + @"Resources\pellaria-windows-host.exe' with working directory '" + Profile + @"\AppData\Local\SyveZa'. Access is denied.", false, appDir));
    }

    [Fact]
    public void AppFolderMatchEndsAtASeparator_appdir03_appdir04()
    {
        // The match ignores case, but D:\Apps\JalneZa-old is not masked because the prefix there
        // is followed by '-' rather than a separator.
        Assert.Equal(@"loading <app>\Resources\wintun.dll failed, old copy at D:\Apps\JalneZa-old\JalneZa.exe",
            AppLog.RedactAssumingAppDir(@"loading d:\apps\jalneza\Resources\wintun.dll failed, old copy at D:\Apps\JalneZa-old\JalneZa.exe", false, @"D:\Apps\JalneZa\"));
        // JSON-escaped doubled backslashes are matched too, as is the folder without its trailing
        // separator when it ends at a quote or a full stop.
        Assert.Equal(@"{""dir"":""<app>\\Resources"",""cwd"":""<app>""} installed in <app>.",
            AppLog.RedactAssumingAppDir(@"{""dir"":""D:\\Apps\\JalneZa\\Resources"",""cwd"":""D:\\Apps\\JalneZa""} installed in D:\Apps\JalneZa.", false, @"D:\Apps\JalneZa\"));
    }

    [Fact]
    public void LocationIsNamedWithoutTheFolder_loc01_loc02_loc03()
    {
        // Only a category is returned: another user's profile, the own profile, or other, never
        // the folder text.
        Assert.Equal("other", AppLog.DescribeLocation(@"D:\张三的资料\JalneZa-1.1.0-beta\"));
        Assert.Equal("other-user-profile", AppLog.DescribeLocation(@"C:\Users\LiSi\Downloads\JalneZa-1.1.0-beta\"));
        Assert.Equal("user-profile", AppLog.DescribeLocation(Path.Combine(Profile, "Downloads", "JalneZa-1.1.0-beta") + @"\"));
    }
}
