/*
 * Takes a SoftNcComment from NC text passed by ref, so implementations may rewrite that text.
 */
using Hi.NcParsers;

namespace DrameLio.SoftParsers
{
    public interface ICommentGrabber
    {
        SoftNcComment GrabComment(ref string ncText);
    }
}
