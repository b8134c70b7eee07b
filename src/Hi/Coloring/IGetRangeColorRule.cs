/*
 * Declares one accessor that returns a RangeColorRule, which colours values blue to red.
 */
namespace Hi.Coloring
{
    public interface IGetRangeColorRule
    {
        RangeColorRule GetRangeColorRule();
    }
}
