namespace SyveZa.Services;

/// <summary>Where a request to close the window came from.</summary>
public enum CloseTrigger
{
    UserClose,
    TrayExit,
    SystemQuery,
    SystemConfirm,
    SystemCancel,
    Unrelated,
}

/// <summary>Why the system is ending the session.</summary>
public enum SystemCloseKind
{
    None,
    CloseApp,
    Logoff,
    Shutdown,
}

/// <summary>What the window's close button does.</summary>
public enum CloseWindowSetting
{
    Exit,
    Tray,
}

/// <summary>What the shell does with one close request.</summary>
public enum CloseAction
{
    AllowClose,
    HideToTray,
    ConfirmExit,
    SlowExit,
    AgreeOnly,
    FastExitAndAgree,
    CompleteSystemExit,
    ExitForSystem,
    Ignore,
    NotHandled,
}
