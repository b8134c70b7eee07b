/*
 * Lets an object give the file and line index it refers to.
 */
namespace Hi.Common.FileLines
{
    public interface IGetFileLineIndex
    {
        FileLineIndex GetFileLineIndex();
    }
}
