/*
 * Starts the app: it sets up WinRT COM wrappers, and the smoke self-test or the single-instance
 * check can end the process early with an exit code. It then settles the data directory and starts
 * XAML.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace SyveZa;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        if (SyveZa.Services.SmokeSelfTest.RunIfRequested() is { } smokeExitCode)
            return smokeExitCode;
        if (!App.TryAcquireSingleInstance())
            return App.ShowAlreadyRunning();
        SyveZa.Services.AppPaths.SettleDataDir(
            App.HoldsSingleInstance,
            App.ProbeLegacy());
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            // Async continuations started inside the app resume on this dispatcher queue.
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
        return Environment.ExitCode;
    }
}
