/*
 * Builds a ProcessStartInfo for the host executable and starts it in one of two modes.
 * RunCleanupAsync passes a cleanup-mode start info to CleanupRunner together with the cleanup
 * timeout. StartStdio starts a stdio-mode process and wraps it in a StdioHostChannel, which then
 * owns the process. Both paths use the executable path, working directory and optional environment
 * given at construction, and both turn start failures into result values, with NativeErrorOf
 * pulling out any native error code.
 */
using System.Diagnostics;
using System.Text;

namespace SyveZa.Core;

/// <summary>
/// 宿主进程的启动器: --cleanup 是短生命周期的无窗口指令, --stdio 是常驻的 JSONL 管道。
///
/// ProcessStartInfo.ArgumentList 以结构化数组向宿主传指令模式, 不拼接命令行字符串。
/// 额外的环境变量走 ProcessStartInfo.Environment。
/// 子进程不占用控制台: RedirectStandardInput/Output/Error 全置 true, CreateNoWindow 置 true。
/// WorkingDirectory 固定到给定目录, 不继承当前目录。
/// </summary>
public sealed class HostProcessLauncher : IHostLauncher
{
    public const string ModeStdio = "--stdio";
    public const string ModeCleanup = "--cleanup";

    private readonly string hostExePath;
    private readonly string workingDirectory;
    private readonly IHostLogSink log;

    /// <summary>注入宿主进程的环境变量。为 null 时什么也不加, 子进程继承父进程的环境块</summary>
    private readonly IReadOnlyDictionary<string, string>? environment;

    /// <summary>
    /// hostExePath, workingDirectory and log are required; environment may be null.
    /// </summary>
    public HostProcessLauncher(string hostExePath, string workingDirectory, IHostLogSink log,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        this.hostExePath = hostExePath ?? throw new ArgumentNullException(nameof(hostExePath));
        this.workingDirectory = workingDirectory ?? throw new ArgumentNullException(nameof(workingDirectory));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.environment = environment;
    }

    /// <summary>
    /// Only mode is null-checked here; FileName and WorkingDirectory take whatever values are
    /// passed in.
    /// </summary>
    public static ProcessStartInfo BuildStartInfo(string hostExePath, string workingDirectory, string mode,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        ArgumentNullException.ThrowIfNull(mode);

        var psi = new ProcessStartInfo
        {
            FileName = hostExePath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            /* 三条流统一用不带 BOM 的 UTF-8, 不依赖区域平台编码 */
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardOutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardErrorEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };

        // ArgumentList 逐项转义引号与反斜杠; 整幅命令行只由下面这一个模式参数构成
        psi.ArgumentList.Add(mode);

        if (environment != null)
        {
            foreach (var kv in environment)
            {
                // Indexer assignment adds or replaces, so an entry overrides an inherited variable
                // of the same name.
                psi.Environment[kv.Key] = kv.Value;
            }
        }

        return psi;
    }

    public Task<CleanupOutcome> RunCleanupAsync(CancellationToken ct)
        => CleanupRunner.RunAsync(BuildStartInfo(hostExePath, workingDirectory, ModeCleanup, environment), HostTimeouts.CleanupWait, log, ct);

    /// <summary>
    /// instance is only passed on to the channel, which tags its stderr log lines with it.
    /// </summary>
    public HostStartResult StartStdio(long instance)
    {
        var psi = BuildStartInfo(hostExePath, workingDirectory, ModeStdio, environment);
        System.Diagnostics.Process? process = null;
        try
        {
            process = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
            if (!process.Start())
            {
                process.Dispose();
                return new HostStartResult.Failed("Process.Start 回 false", null);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // process can still be null here if the Process constructor itself threw.
            process?.Dispose();
            return new HostStartResult.Failed($"{ex.GetType().Name} {ex.Message}", NativeErrorOf(ex));
        }

        var channel = new StdioHostChannel(instance, process, log);
        // The same channel object serves as both the channel and the process control in the
        // result.
        return new HostStartResult.Started(channel, channel);
    }

    /// <summary>
    /// 从异常里按属性名 NativeErrorCode 取 Win32 错误码。取不到时返回 null, 调用方按"未知"处理
    /// </summary>
    internal static int? NativeErrorOf(Exception ex)
        => ex.GetType().GetProperty("NativeErrorCode")?.GetValue(ex) is int code ? code : null;
}
