/*
 * A selection is either automatic or a manual pick by server id; the private constructor keeps
 * subclasses to these two.
 */
namespace SyveZa.Core;

public abstract record ServerSelection
{
    private ServerSelection() { }

    public sealed record Auto : ServerSelection;

    public sealed record Manual(string ServerId) : ServerSelection;
}
