/*
 * A named dial candidate with its protocol and the host and port used to probe it.
 */
namespace SyveZa.Core;

public sealed record DialCandidate(string Name, string Protocol, string ProbeHost, int ProbePort);
