/*
 * Checks the shell's pure decision helpers with fixed inputs and exact expected outputs: window
 * sizing and its log line, the plan row text, and the close policy. The last test calls the two
 * process-wide exit tasks and waits for the quick one to finish.
 */
using SyveZa.Services;
using AppLanguage = SyveZa.Localization.AppLanguage;

namespace SyveZa.Tests;

public class ShellTests
{
    [Fact]
    public void DefaultWindowScalesWithDpiCapsToTheWorkAreaAndCentres()
    {
        // 150% on a 1080p laptop: 1920x1200 wanted, capped to 92% of 1920x1032.
        Assert.Equal(new WindowSizing.Rect(77, 41, 1766, 949),
            WindowSizing.Compute(144, new WindowSizing.Rect(0, 0, 1920, 1032), 1280, 800));
        // A second screen's origin carries through.
        Assert.Equal(new WindowSizing.Rect(2240, 120, 1280, 800),
            WindowSizing.Compute(96, new WindowSizing.Rect(1920, 0, 1920, 1040), 1280, 800));
        // A zero-height work area yields no rectangle at all rather than a clamped one.
        Assert.Null(WindowSizing.Compute(96, new WindowSizing.Rect(1920, 0, 1920, 0), 1280, 800));
    }

    [Fact]
    public void WindowLogLineNamesAnUnreadableDpiAndAnUnmovedWindow()
    {
        var work = new WindowSizing.Rect(0, 0, 1024, 720);
        // A dpi of 0 is reported and then sized as 96. Against 1024x720, the 92% cap gives
        // 942x662, centred at 41,29.
        Assert.Equal("window: dpi 0 (unreadable, using 96), scale 100%, work area 0,0 1024x720, wanted 1280x800, set 41,29 942x662, now 41,29 942x662",
            WindowSizing.LogLine(0, work, WindowSizing.Compute(0, work, 1280, 800), new WindowSizing.Rect(41, 29, 942, 662)));
        var empty = new WindowSizing.Rect(0, 0, 0, 0);
        // When Compute returns null, the line reports the window as not moved. It still prints the
        // "now" rectangle that was passed in.
        Assert.Equal("window: dpi 96, scale 100%, work area 0,0 0x0, wanted 1280x800, not moved (empty work area), now 26,26 1280x800",
            WindowSizing.LogLine(96, empty, WindowSizing.Compute(96, empty, 1280, 800), new WindowSizing.Rect(26, 26, 1280, 800)));
    }

    /// <summary>The plan and its expiry, the date alone, and no date for lifetime and free plans
    /// even in grace.</summary>
    [Theory]
    [InlineData("unknown_22", false, AppLanguage.En, "Weekly · expires Jan 5, 2027")]
    [InlineData("Half-year", true, AppLanguage.En, "Expired Jan 5, 2027")]
    [InlineData("monthly", true, AppLanguage.ZhHans, "月付 · 已于 2027年1月5日到期")]
    [InlineData("lifetime", true, AppLanguage.En, "Lifetime")]
    [InlineData("free", false, AppLanguage.ZhHans, "免费版")]
    public void PlanLineNamesThePlanWithItsExpiryWhereItHasOne(string planType, bool grace, AppLanguage language, string line)
    {
        // The expiry carries a time of 23:30, but only the calendar date appears in the expected
        // lines.
        Assert.Equal(line, PlanRowText.Line(planType, new DateTime(2027, 1, 5, 23, 30, 0), grace, language));
    }

    [Fact]
    public void UserCloseStartsTheSlowExitAndIsAllowedOnceExiting()
    {
        // Under the Exit setting, a first user close is turned into the slow exit. Once exiting is
        // set, the same close is let through, so the window can finally shut.
        Assert.Equal(CloseAction.SlowExit, CloseRequestPolicy.Decide(CloseTrigger.UserClose, CloseWindowSetting.Exit, exiting: false));
        Assert.Equal(CloseAction.AllowClose, CloseRequestPolicy.Decide(CloseTrigger.UserClose, CloseWindowSetting.Exit, exiting: true));
    }

    [Fact]
    public async Task SystemExitDuringASlowExitRunsItsQuickTeardownOnce()
    {
        var slow = SessionCleanup.ExitAsync();
        var system = SessionCleanup.SystemExitAsync();
        // The slow exit and the system exit are separate tasks that can both be running in one
        // process.
        Assert.NotSame(slow, system);
        // Still one of each per process: later calls join the running ones.
        Assert.Same(system, SessionCleanup.SystemExitAsync());
        Assert.Same(slow, SessionCleanup.ExitAsync());
        // The test fails if the quick teardown has not completed within five seconds.
        await system.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
