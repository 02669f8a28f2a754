namespace SyveZa.Core;

/// <summary>The connect to repeat on retry.</summary>
public sealed record RetryTarget(string ServerId, ChainIntent Intent);
