namespace SyveZa.Services;

/// <summary>Which of the two data folder names a run uses.</summary>
public enum DataDirSide
{
    New,
    Old,
}

/// <summary>What keeps the old data folder from being renamed.</summary>
public enum DataDirBlock
{
    None,
    NoLocalAppData,
    SingleInstance,
    OldVersion,
}
