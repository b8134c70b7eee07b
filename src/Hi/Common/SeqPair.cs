namespace Hi.Common;

/// <summary>
/// Two successive values: the previous one and the current one.
/// </summary>
public class SeqPair<T>
{
    public T pre, cur;

    public SeqPair(T pre, T cur)
    {
        this.pre = pre;
        this.cur = cur;
    }

    public override string ToString() => $"{pre} -> {cur}";
}
