/*
 * One contract turns one program file's control lines into sourced action entries, using the given
 * session, progress and cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using Hi.MachiningProcs;

namespace DrameLio;

public interface IControlRunner
{
    IEnumerable<SourcedActEntry> RunControlLines( string relFilePath, IEnumerable<string> lines,
        MachiningSession machiningSession, SessionProgress progress, CancellationToken cancellationToken );
}
