/*
 * Runs ServiceHostLauncher.ConnectAsync against a fake native layer. In that layer the service
 * reports running and the pipe opens, but the pipe owner cannot be read. In that state the
 * launcher reads whatever the pipe already holds. A gate_rejected line anywhere in the buffer,
 * including an unterminated last line, is reported as GateRejected with its reason. With no such
 * line, the failed owner check is reported as ScmUnavailable. A separate check confirms the SCM
 * table will not dial a stopped service that may not be started.
 */
using Microsoft.Win32.SafeHandles;
using SyveZa.Core;
using Xunit;

namespace SyveZa.Core.Tests;

public class ServiceGateReasonTests
{
    private sealed class QuietLog : IHostLogSink
    {
        public void Note(string line) { }
        public void HostStderr(long instance, string line) { }
    }

    /// <summary>A running service whose pipe opens but whose owner cannot be read; the pipe holds <c>buffered</c>.</summary>
    private sealed class UnreadablePipe(byte[] buffered) : IPipeNative
    {
        public ServiceQuery QueryService(string serviceName) => new(0, ServiceScmTable.StateRunning, 1234, 0);
        public int StartService(string serviceName) => 0;
        /// <summary>
        /// The handle is zero and not owned, so disposing it releases nothing.
        /// </summary>
        public PipeOpen OpenPipe(string pipeName, uint desiredAccess) => new(new SafePipeHandle(IntPtr.Zero, false), 0);
        public int WaitPipe(string pipeName, uint timeoutMs) => 0;
        public PipeIdentity ReadPipeIdentity(SafePipeHandle pipe) => new(109, null, 0);
        /// <summary>
        /// Each wrap gives a fresh stream over the same buffered bytes, which then end, like a pipe
        /// the host stopped writing to.
        /// </summary>
        public Stream WrapPipe(SafePipeHandle pipe) => new MemoryStream(buffered);
    }

    private static Task<ServiceConnectResult> Connect(string buffered) =>
        new ServiceHostLauncher(new UnreadablePipe(System.Text.Encoding.UTF8.GetBytes(buffered)), new QuietLog())
            .ConnectAsync(1, false, CancellationToken.None);

    [Fact]
    public void AStoppedServiceThatMayNotStartIsNotDialled()
    {
        Assert.Equal(ScmStep.StoppedNoStart, ServiceScmTable.Decide(ScmReading.Stopped, mayStart: false, waiting: false, startCalled: false));
    }

    [Fact]
    public async Task BufferedGateRejectionIsReportedAsSuch()
    {
        // The rejection is the unterminated last line, after an unrelated one.
        var result = await Connect("{\"type\":\"log\",\"level\":\"info\",\"msg\":\"x\"}\n{\"type\":\"gate_rejected\",\"reason\":\"not_our_ui\"}");

        Assert.Equal(new ServiceConnectResult.GateRejected("not_our_ui"), result);
    }

    [Fact]
    public async Task WithoutRejectionTheFailedCheckIsScmUnavailable()
    {
        // An empty buffer holds no rejection, so the owner-read failure alone decides the result.
        Assert.IsType<ServiceConnectResult.ScmUnavailable>(await Connect(""));
    }
}
