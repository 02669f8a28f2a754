using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using SyveZa.Services;

namespace SyveZa;

public partial class App : Application
{
    private Window? _window;

    // Single-instance lock: created here, held for the whole process, so a second copy
    // (same account) opened while this one runs shows a message instead of duplicating
    // the UI. The OS frees it when the process exits, even on a crash.
    private static Mutex? s_singleInstance;

    internal const string AlreadyRunningText =
        "Nono VPN 已经在运行，请从任务栏切换到它的窗口。\n" +
        "Nono VPN is already running. Switch to its window from the taskbar.";

    public FrameworkElement? RootElement => _window?.Content as FrameworkElement;

    /// <summary>Take the per-account lock. <c>false</c> means another copy already holds it.</summary>
    internal static bool TryAcquireSingleInstance()
    {
        SingleInstanceOpen open;
        string? detail = null;
        try
        {
            // Requests initial ownership. The "Local\" prefix scopes the name to the current
            // session. The handle is kept even when the mutex already existed.
            s_singleInstance = new Mutex(true, "Local\\SyveZaVPN.SingleInstance", out var createdNew);
            open = createdNew ? SingleInstanceOpen.NewlyCreated : SingleInstanceOpen.ExistingFound;
        }
        catch (UnauthorizedAccessException)
        {
            open = SingleInstanceOpen.AccessDenied;
        }
        catch (Exception ex)
        {
            open = SingleInstanceOpen.Failed;
            detail = ex.GetType().Name;
        }

        // InstanceCheck decides whether startup goes on when the lock could not be checked. The
        // log line below records that case.
        var verdict = InstanceCheck.ShouldContinue(open);
        HoldsSingleInstance = InstanceCheck.HoldsInstance(open);
        if (verdict.Note)
        {
            AppLog.Info($"app start: single instance check failed ({detail}), starting without it");
        }

        return verdict.Continue;
    }

    // Whether a copy holding the legacy global lock was running when this one
    // started. Recorded once, at startup.
    internal static bool LegacyAtStart { get; private set; }

    // Whether this process holds the per-account single-instance lock.
    internal static bool HoldsSingleInstance { get; private set; }

    // One non-blocking open-and-close of the legacy global instance mutex. A
    // successful open means an older copy is already running.
    internal static bool ProbeLegacy()
    {
        LegacyMutexProbe probe;
        string? detail = null;
        try
        {
            // Non-blocking. The handle is disposed at once, so this process never keeps the legacy
            // mutex alive.
            if (Mutex.TryOpenExisting("Global\\SyveZaVPN.SingleInstance", out var mutex))
            {
                mutex.Dispose();
                probe = LegacyMutexProbe.Opened;
            }
            else
            {
                probe = LegacyMutexProbe.NotFound;
            }
        }
        catch (UnauthorizedAccessException)
        {
            probe = LegacyMutexProbe.AccessDenied;
        }
        catch (Exception ex)
        {
            probe = LegacyMutexProbe.Failed;
            detail = ex.GetType().Name;
        }

        var verdict = InstanceCheck.LegacyRunning(probe);
        if (verdict.Note)
        {
            AppLog.Info($"app: legacy probe failed ({detail})");
        }

        return verdict.Running;
    }

    // Shown when a second copy is started.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    internal static int ShowAlreadyRunning()
    {
        AppLog.Info("app start: another instance is already running, exiting");
        // 0x40 is MB_ICONINFORMATION. With no owner window, the box stands alone.
        MessageBoxW(nint.Zero, AlreadyRunningText, "Nono VPN", 0x40);
        return 0;
    }

    public App()
    {
        // Probed before the startup log line, which reports the result.
        LegacyAtStart = ProbeLegacy();
        AppLog.Info($"app start: Nono VPN {typeof(App).Assembly.GetName().Version?.ToString(3) ?? "?"} " +
                    $"build {BuildId()} " +
                    $"(process {RuntimeInformation.ProcessArchitecture}, os {RuntimeInformation.OSArchitecture}), " +
                    $"Windows {Environment.OSVersion.Version}, " +
                    $"elevated {Environment.IsPrivilegedProcess}, offline_smoke {AppPaths.OfflineSmoke}, " +
                    $"host_form {(HostFormChoice.IsService ? "service" : "child")}, legacy {LegacyAtStart}, " +
                    $"location {AppLog.DescribeLocation(AppContext.BaseDirectory)}");
        if (AppPaths.DataDirNote.Length > 0) AppLog.Info(AppPaths.DataDirNote);

        // Registered before InitializeComponent and StartHost, so failures in those steps are
        // logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Error($"unhandled exception, terminating {e.IsTerminating}", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("unobserved task exception", e.Exception);
        };

        InitializeComponent();
        SmokeScreenMode.LogDecision();
        // The tunnel host is started only outside smoke-screen mode.
        if (SmokeScreenMode.Active is null) TunnelManager.Instance.StartHost();
        UnhandledException += (_, e) => AppLog.Error("xaml unhandled exception", e.Exception);

        // Feed the app language to WinUI's resource resolver so {x:Uid} resources
        // resolve for the in-app choice.
        try
        {
            // An empty code leaves the system default language in place. Any failure is swallowed
            // so startup continues.
            var code = Localization.Instance.CodeForCurrent;
            if (!string.IsNullOrEmpty(code))
                Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = code;
        }
        catch { }

        // Bind the shared API client and the telemetry recorder to the signed-in account.
        var auth = AuthStore.Instance;
        // Bound before CrashReporter starts and before the "app.launch" event is logged.
        APIClient.Instance.AuthStore = auth;
        Telemetry.Instance.AuthStore = auth;

        // Takes the queue of the thread running this constructor, which is the UI thread.
        SessionCleanup.Attach(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());

        AppLog.Info($"app: language {Localization.Instance.CodeForCurrent}, " +
                    $"share_diagnostics {DiagnosticsPreference.Enabled}, signed_in {auth.IsSignedIn}");
        CrashReporter.Start();

        Telemetry.Instance.Log("app.launch");
    }

    // "+abc1234": the first seven chars after '+' must be lowercase hex.
    internal static string BuildIdFrom(string? informationalVersion)
    {
        if (string.IsNullOrEmpty(informationalVersion))
            return "?";
        var plus = informationalVersion.IndexOf('+');
        // At least seven chars must follow '+'. "1.0+abc12" gives "?", and "1.2.0+abc1234def"
        // gives "abc1234".
        if (plus < 0 || informationalVersion.Length - (plus + 1) < 7)
            return "?";
        var candidate = informationalVersion.Substring(plus + 1, 7);
        foreach (var c in candidate)
        {
            // 'and' binds tighter than 'or', so this rejects anything outside 0-9 and a-f.
            // Uppercase hex like "ABC1234" falls between '9' and 'a' and yields "?".
            if (c is < '0' or > '9' and < 'a' or > 'f')
                return "?";
        }
        return candidate;
    }

    internal static string BuildId()
    {
        try
        {
            // Any reflection failure becomes "?", so the startup log line never throws here.
            var attr = System.Attribute.GetCustomAttribute(
                typeof(App).Assembly,
                typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                as System.Reflection.AssemblyInformationalVersionAttribute;
            return BuildIdFrom(attr?.InformationalVersion);
        }
        catch
        {
            return "?";
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        // The theme is set before Activate, so the first shown frame already uses it.
        if (_window.Content is FrameworkElement root)
            root.RequestedTheme = ThemePrefs.Instance.AsElementTheme;
        _window.Activate();
        AppLog.Info("app: main window activated");
        // Smoke-screen mode: give the screenshot a full-size window.
        if (SmokeScreenMode.Active is not null)
        {
            // The cast yields null for other presenter kinds, making this a no-op. A failure only
            // logs a warning.
            try { (_window.AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Maximize(); }
            catch (Exception ex) { AppLog.Warn($"smoke: window not maximized ({ex.GetType().Name})"); }
        }
    }
}
