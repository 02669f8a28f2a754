/*
 * Signup and login request records, plus the auth response that carries a session token and an
 * account id.
 */
using System.Text.Json.Serialization;

namespace SyveZa.Models;

/// <summary>
/// The property: target puts the attribute on the generated property, so the key is device_label
/// whatever naming policy is in use.
/// </summary>
public record SignupRequest(
    string Email,
    string Password,
    [property: JsonPropertyName("device_label")] string DeviceLabel
);

public record LoginRequest(
    string Email,
    string Password,
    [property: JsonPropertyName("device_label")] string DeviceLabel
);

public record AuthResponse(
    [property: JsonPropertyName("session_token")] string SessionToken,
    [property: JsonPropertyName("account_id")] long AccountId
);
