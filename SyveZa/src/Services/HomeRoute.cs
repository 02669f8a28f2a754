namespace SyveZa.Services;

/// <summary>A section of the home family a nav host can jump to.</summary>
public enum HomeRoute
{
    Plans,
}
