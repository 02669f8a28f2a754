/*
 * Two model enums, line kinds and regions, numbered from zero.
 */
namespace SyveZa.Models;

public enum LineKind
{
    Naive, Hy2, Cdn, Reality
}

public enum Region
{
    Asia, UnitedStates, Other
}
