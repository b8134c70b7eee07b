/*
 * Declares a runner that takes the lines of one NC file, given by relative path, within a
 * machining session and yields sourced act entries, with two diagnostic progress objects and a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using Hi.MachiningProcs;
using Hi.NcParsers;

namespace DrameLio
{
    /// <summary>
    /// NC 程序行的执行器
    /// </summary>
    public interface INcRunner
    {
        IEnumerable<SourcedActEntry> RunNcLines(
            string relFilePath,
            IEnumerable<string> lines,
            MachiningSession machiningSession,
            StepDiagnosticProgress stepDiagnosticProgress,
            NcDiagnosticProgress ncDiagnosticProgress,
            CancellationToken cancellationToken);
    }
}
