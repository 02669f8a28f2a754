namespace SyveZa.Services;

/// <summary>
/// How the last request to one API path went on the wire: the index of the pool host that ended
/// it, the HTTP status when one came back, or else the URL error code of the transport failure,
/// and the time spent over all attempts.
/// </summary>
public sealed record ApiTransportInfo(int HostIdx, int? Http, int? UrlError, long ElapsedMs);
