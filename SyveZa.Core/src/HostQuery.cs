/*
 * Models queries sent to the host as immutable records. Each concrete subtype fixes its own Kind,
 * so a receiver can switch on Kind before casting to the matching record.
 */
namespace SyveZa.Core;

/// <summary>发给宿主的查询，按 <see cref="Kind"/> 区分种类。</summary>
public abstract record HostQuery
{
    /// <summary>
    /// Private protected means only types in this assembly can derive, which keeps the set of query
    /// kinds closed.
    /// </summary>
    private protected HostQuery() { }

    public abstract HostQueryKind Kind { get; }
}

/// <summary>一条探测的目标：给出唯一标识、主机、TCP 端口。</summary>
public sealed record ProbeTarget(string Id, string Host, int Port);

/// <summary>一次探测查询：测一组目标各自的可达性与延迟。</summary>
public sealed record ProbeQuery(
    IReadOnlyList<ProbeTarget> Targets,
    int Samples,
    int TimeoutMs
) : HostQuery
{
    public override HostQueryKind Kind => HostQueryKind.Probe;
}

/// <summary>一次基准查询：对一组主机执行基准抓取。</summary>
public sealed record BaselineQuery(IReadOnlyList<string> Hosts, int TimeoutMs) : HostQuery
{
    public override HostQueryKind Kind => HostQueryKind.Baseline;
}
