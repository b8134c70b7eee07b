/*
 * Lets an object give the indexed source line it refers to.
 */
namespace Hi.Common.FileLines
{
    public interface IGetIndexedFileLine
    {
        IIndexedFileLine GetIndexedFileLine();
    }
}
