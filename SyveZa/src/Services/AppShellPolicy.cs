/*
 * Turns Windows session-end messages into a CloseRequest. It also maps each close trigger to one
 * CloseAction, using the user's close-window setting and whether exit has already begun. Classify
 * reads a message and its parameters. Decide is a pure function with no shared state, so callers
 * must track the exiting flag themselves and pass it in.
 */
namespace SyveZa.Services;

/// <summary>一次关闭请求：来源与系统关闭原因。</summary>
public readonly record struct CloseRequest(CloseTrigger Trigger, SystemCloseKind Kind);

/// <summary>
/// 应用壳生命周期：WndProc 消息分类 + 纯关闭决策。
/// </summary>
public static class CloseRequestPolicy
{
    // Win32 消息与 lParam 原因码（与 WinUser.h 对齐）
    private const uint QueryEndSession = 0x0011; // WM_QUERYENDSESSION
    private const uint EndSession = 0x0016; // WM_ENDSESSION
    private const uint EndSessionCloseApp = 0x00000001; // ENDSESSION_CLOSEAPP
    private const uint EndSessionLogoff = unchecked((uint)0x80000000); // ENDSESSION_LOGOFF

    /// <summary>
    /// 把系统会话消息归类并读出原因码。
    /// wParam 语义：WM_QUERYENDSESSION 中无意义；WM_ENDSESSION 中 TRUE 为确认关闭，
    /// FALSE 为系统已取消。
    /// </summary>
    public static CloseRequest Classify(uint message, ulong wParam, long lParam)
    {
        // For WM_ENDSESSION, wParam chooses between confirm and cancel. Any other message is
        // Unrelated and returns just below with kind None, without looking at lParam.
        var trigger = message switch
        {
            QueryEndSession => CloseTrigger.SystemQuery,
            EndSession => wParam != 0 ? CloseTrigger.SystemConfirm : CloseTrigger.SystemCancel,
            _ => CloseTrigger.Unrelated,
        };
        if (trigger == CloseTrigger.Unrelated) return new CloseRequest(trigger, SystemCloseKind.None);

        // Only the low 32 bits of lParam carry the reason flags. CloseApp is tested before Logoff,
        // so a value with both bits set counts as CloseApp. A value with neither bit set counts as
        // Shutdown.
        var flags = unchecked((uint)lParam);
        var kind = (flags & EndSessionCloseApp) != 0 ? SystemCloseKind.CloseApp
                 : (flags & EndSessionLogoff) != 0 ? SystemCloseKind.Logoff
                 : SystemCloseKind.Shutdown;
        return new CloseRequest(trigger, kind);
    }

    /// <summary>
    /// <paramref name="exiting"/>：关闭流程是否已开始。
    /// </summary>
    public static CloseAction Decide(CloseTrigger trigger, CloseWindowSetting setting, bool exiting)
    {
        // Once exiting is true, a repeated user or tray close just lets the window close and a
        // second system query only agrees, so the exit sequence is not started twice. SystemCancel
        // is ignored whether or not exiting is set.
        return trigger switch
        {
            CloseTrigger.UserClose => exiting ? CloseAction.AllowClose
                : (setting == CloseWindowSetting.Tray ? CloseAction.HideToTray : CloseAction.SlowExit),
            CloseTrigger.TrayExit => exiting ? CloseAction.AllowClose : CloseAction.ConfirmExit,
            CloseTrigger.SystemQuery => exiting ? CloseAction.AgreeOnly : CloseAction.FastExitAndAgree,
            CloseTrigger.SystemConfirm => exiting ? CloseAction.CompleteSystemExit : CloseAction.ExitForSystem,
            CloseTrigger.SystemCancel => CloseAction.Ignore,
            _ => CloseAction.NotHandled,
        };
    }
}
