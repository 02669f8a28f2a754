namespace SyveZa.Core;

/// <summary>
/// The exact reasons returned when the user-elevation gate declines a
/// request.
/// </summary>
public static class GateRejection
{
    /// <summary>
    /// Classify compares these ordinally, so "Busy" with a capital B, null, NotOurUi and
    /// UntrustedDir all land in UntrustedUi.
    /// </summary>
    public const string NotConsoleSession = "not_console_session";
    public const string NotSessionUser = "not_session_user";
    public const string NotOurUi = "not_our_ui";
    public const string UntrustedDir = "untrusted_dir";
    public const string Busy = "busy";

    /// Where a gate rejection lands in the UI: console ownership moving
    /// to another session is a class of its own, and every reason that is
    /// not recognised reads as an untrusted UI.
    public static GateRejectionClass Classify(string? reason) => reason switch
    {
        Busy => GateRejectionClass.Busy,
        NotConsoleSession or NotSessionUser => GateRejectionClass.OtherSession,
        _ => GateRejectionClass.UntrustedUi,
    };
}
