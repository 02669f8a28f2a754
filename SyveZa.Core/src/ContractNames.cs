/*
 * Turns a sample-style spelling into the transport name the runner requests by replacing every
 * hyphen with a dot; an input that already contains a dot throws ArgumentException.
 */
namespace SyveZa.Core;

/// runner 命名契约：样例把连字符写在名称里，runner 请求的 transport 带点号，由此一个规则得出两边。违反契约抛 ArgumentException，读者负责把异常化为自身的失败通知。纯判定，不持状态。
public static class ContractNames
{
    /// 样例写法 → runner 请求的 transport。唯一入口。
    public static string FromVectorSpelling(string vectorSpelling)
    {
        // Example: "a-b-c" becomes "a.b.c"; a name with no hyphen comes back unchanged.
        return RequireNoDot(vectorSpelling).Replace('-', '.');
    }

    /// 样例写法里出现点号即违反契约。
    private static string RequireNoDot(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Contains('.', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"VECTOR_NAME_MISMATCH input=\"{value}\" 样例写法里不该有点号", nameof(value));
        }

        return value;
    }
}
