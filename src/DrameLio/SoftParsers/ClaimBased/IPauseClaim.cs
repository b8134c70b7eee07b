/*
 * Declares a claim that exposes a read-only pause length as a TimeSpan.
 */
using System;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IPauseClaim : IClaim
    {
        TimeSpan PauseDuration { get; }
    }
}
