namespace Hi.Common;

/// <summary>
/// A closed range from <see cref="Min"/> to <see cref="Max"/>.
/// </summary>
public class Range<T>
{
    public T min, max;

    public Range() { }

    public Range(T min, T max)
    {
        this.min = min;
        this.max = max;
    }

    public T Min { get => min; set => min = value; }
    public T Max { get => max; set => max = value; }

    public override string ToString() => $"[{min}, {max}]";
}
