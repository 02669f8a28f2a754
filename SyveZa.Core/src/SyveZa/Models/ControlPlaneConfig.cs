/*
 * Holds a versioned domain list with optional signing time, key id and signature.
 */
namespace SyveZa.Models;

public class ControlPlaneConfig
{
    public int Version { get; set; } = 1;
    public List<string> Domains { get; set; } = new();
    public long? SignedAt { get; set; }
    public string? KeyId { get; set; }
    public string? Sig { get; set; }
}
