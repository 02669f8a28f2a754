namespace SyveZa.Models;

/// <summary>
/// The paylink body, {"plan":…,"lang":…} under the client's snake_case options; a null Lang is
/// left out.
/// </summary>
public record PaylinkRequest(
    string Plan,
    string? Lang
);

/// <summary>The paylink answer: the order page to open in the browser.</summary>
public record PaylinkResponse(
    string Url
);
