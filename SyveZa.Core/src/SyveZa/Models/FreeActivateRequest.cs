namespace SyveZa.Models;

/// <summary>The free/activate body, {"confirm":true} under the client's snake_case options.</summary>
public record FreeActivateRequest(
    bool Confirm
);
