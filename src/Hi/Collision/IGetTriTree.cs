/*
 * Declares one accessor that returns a TriTree, the box tree that collision checks run on.
 */
namespace Hi.Collision
{
    public interface IGetTriTree
    {
        TriTree GetTriTree();
    }
}
