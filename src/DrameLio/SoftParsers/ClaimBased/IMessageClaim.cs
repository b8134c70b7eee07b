/*
 * Declares a claim that carries one settable MultiTagMessage, which callers may replace.
 */
using Hi.Common.Messages;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IMessageClaim : IClaim
    {
        MultiTagMessage MultiTagMessage { get; set; }
    }
}
