using System.Runtime.InteropServices;

namespace SyveZa.Core;

/// <summary>
/// Which asset to pick from a release, by this process's own architecture.
/// Values from the <c>IMAGE_FILE_MACHINE_*</c> constants in winnt.h: 332/0x14C (I386),
/// 34404/0x8664 (AMD64), 43620/0xAA64 (ARM64).
/// </summary>
public static class UpdateArch
{
    /// <summary>
    /// Pick never matches MachineI386; the constant affects MachineName alone.
    /// </summary>
    public const ushort MachineI386 = 332;
    public const ushort MachineAmd64 = unchecked((ushort)0x8664);
    public const ushort MachineArm64 = unchecked((ushort)0xAA64);

    // IMAGE_FILE_MACHINE_UNKNOWN, kept as a named constant instead of a bare 0.
    private const ushort MachineUnknown = 0;

    /// <summary>
    /// The native machine decides when it is known. <see cref="RuntimeInformation.ProcessArchitecture"/>
    /// alone is not enough: under x64 emulation on ARM64 it is <see cref="Architecture.X64"/>, so
    /// the arm64 package would never be delivered.
    /// </summary>
    /// <remarks>
    /// An unknown native machine falls through to the process architecture instead of resolving
    /// to nothing.
    /// </remarks>
    public static UpdatePackageArch Pick(ushort? nativeMachine, Architecture processArch) => nativeMachine switch
    {
        MachineAmd64 => UpdatePackageArch.X64,
        MachineArm64 => UpdatePackageArch.Arm64,
        _ => FromProcess(processArch),
    };

    /// <summary>
    /// The backend platform key for the picked package: x64 -> "windows", arm64 -> "windows-arm64",
    /// an undetermined pick in an x86 process -> "windows-x86".
    /// </summary>
    public static string? PlatformId(UpdatePackageArch pick, Architecture processArch) => pick switch
    {
        UpdatePackageArch.X64 => "windows",
        UpdatePackageArch.Arm64 => "windows-arm64",
        // Architecture.Arm is the 32-bit ARM process on ARM64 Windows; it has no asset and is
        // not this project's arm64.
        _ => processArch == Architecture.X86 ? "windows-x86" : null,
    };

    /// <summary>The report's machine field: none / x64 / arm64 / x86 / other.</summary>
    public static string MachineName(ushort? nativeMachine) => nativeMachine switch
    {
        null or MachineUnknown => "none",
        MachineAmd64 => "x64",
        MachineArm64 => "arm64",
        MachineI386 => "x86",
        _ => "other",
    };

    /// <summary>
    /// Undetermined is named "undetermined" even in an x86 process where PlatformId yields
    /// "windows-x86".
    /// </summary>
    public static string Name(UpdatePackageArch pick) => pick switch
    {
        UpdatePackageArch.X64 => "x64",
        UpdatePackageArch.Arm64 => "arm64",
        _ => "undetermined",
    };

    /// <summary>
    /// Only x64 and arm64 processes resolve; x86 and 32-bit Arm give Undetermined. Pick(0xAA64,
    /// X64) gives Arm64, Pick(0x14C, X64) gives X64 because I386 falls through, and Pick(null, X86)
    /// gives Undetermined.
    /// </summary>
    private static UpdatePackageArch FromProcess(Architecture processArch) => processArch switch
    {
        Architecture.X64 => UpdatePackageArch.X64,
        Architecture.Arm64 => UpdatePackageArch.Arm64,
        _ => UpdatePackageArch.Undetermined,
    };
}
