/*
 * Pure decision tables for a service start sequence. ToReading turns a query error and a state
 * code into an ScmReading. Decide maps that reading, plus the caller's flags, to the next ScmStep.
 * AfterStartService maps the error from a start call to the next step.
 */
namespace SyveZa.Core;

public static class ServiceScmTable
{
    public const uint StateStopped = 1;
    public const uint StateStartPending = 2;
    public const uint StateStopPending = 3;
    public const uint StateRunning = 4;

    /// <summary>
    /// Stopped means different things by phase. Before waiting, mayStart picks CallStartService or
    /// StoppedNoStart. While waiting it stays WaitRunning until startCalled is true, then gives
    /// CannotStart. StopPending and Unreadable fall to ScmUnavailable.
    /// </summary>
    public static ScmStep Decide(
        ScmReading reading, bool mayStart, bool waiting, bool startCalled)
    {
        return reading switch
        {
            ScmReading.NotInstalled => ScmStep.NotInstalled,
            ScmReading.Running => ScmStep.ConnectPipe,
            ScmReading.StartPending => ScmStep.WaitRunning,
            ScmReading.DeadlineReached => ScmStep.CannotStart,
            ScmReading.Stopped when !waiting => mayStart ? ScmStep.CallStartService : ScmStep.StoppedNoStart,
            ScmReading.Stopped => startCalled ? ScmStep.CannotStart : ScmStep.WaitRunning,
            _ => ScmStep.ScmUnavailable,
        };
    }

    /// <summary>
    /// Error 0 and already-running both lead to WaitRunning; any other code, for example 5, gives
    /// CannotStart.
    /// </summary>
    public static ScmStep AfterStartService(int error)
    {
        // 1056: ERROR_SERVICE_ALREADY_RUNNING
        if (error != 0 && error != Win32Errors.ServiceAlreadyRunning)
            return ScmStep.CannotStart;

        return ScmStep.WaitRunning;
    }

    public static ScmReading ToReading(int error, uint state)
    {
        // 1060: ERROR_SERVICE_DOES_NOT_EXIST
        if (error == Win32Errors.ServiceDoesNotExist)
            return ScmReading.NotInstalled;
        if (error != 0)
            return ScmReading.Unreadable;
        // A state outside 1 to 4, for example 7, reads as Unreadable.
        return state switch
        {
            StateStopped => ScmReading.Stopped,
            StateStartPending => ScmReading.StartPending,
            StateStopPending => ScmReading.StopPending,
            StateRunning => ScmReading.Running,
            _ => ScmReading.Unreadable,
        };
    }
}
