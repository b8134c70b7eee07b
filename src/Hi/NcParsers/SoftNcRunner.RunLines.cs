/*
 * Runs one NC source through a lazy, layered pipeline and yields sourced act entries as the caller
 * enumerates them. On a session's first call it builds the dependency list, composition, syntax
 * layers and resets on the session's runner state; later calls reuse that state, but a call from a
 * different runner reports an error and yields nothing. File lines are segmented into layer 0,
 * each later layer applies one syntax to the layer before it, and the last layer feeds semantic
 * building. Marks taken before appending limit each call to pieces new to that call.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using DrameLio;
using Hi.MachiningProcs;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;

using System.Linq;
using System.Threading;

namespace Hi.NcParsers;

/// <summary>
/// Drives software simulation of NC programs. Implements <see cref="INcRunner"/>
/// for <see cref="MachiningProcs.MachiningSession"/> integration.
/// </summary>
public partial class SoftNcRunner : INcRunner, IMakeXmlSource
{
  /// <inheritdoc/>
  public IEnumerable<SourcedActEntry> RunNcLines(string relFilePath, IEnumerable<string> lines, MachiningSession machiningSession,
    StepDiagnosticProgress stepDiagnosticProgress, NcDiagnosticProgress ncDiagnosticProgress, CancellationToken cancellationToken)
    => RunSoftNcs(relFilePath, lines, machiningSession, ncDiagnosticProgress, cancellationToken);

  /// <inheritdoc/>
  public IEnumerable<SourcedActEntry> RunSoftNcs(
    string ncFileText,
    IEnumerable<string> ncFileTextLines,
    MachiningSession machiningSession,
    NcDiagnosticProgress ncDiagnosticProgress,
    CancellationToken cancellationToken)
  {
    var nrss = machiningSession.NcRunnerSessionState;
    if (!nrss.IsInitialized)
    {
      // Runs only once per session state; later calls reuse this list, the syntax layers and the
      // segmenter.
      nrss.EffectiveNcDependencyList = GetEffectiveNcDependencyList();

      // A null list is skipped. Otherwise a cancellation dependency is added if missing, so the
      // per-call token can be swapped in below.
      if (nrss.EffectiveNcDependencyList != null
        && !nrss.EffectiveNcDependencyList
          .OfType<CancellationTokenDependency>().Any())
      {
        nrss.EffectiveNcDependencyList.Add(new CancellationTokenDependency());
      }

      NcCompositionGate.ApplyComposition(this, nrss, ncDiagnosticProgress);

      // One layer for the segmenter output plus one per syntax. For example, three syntaxes give
      // four layers: layer 0 holds raw pieces and layer 3 holds pieces that passed all syntaxes.
      nrss.SyntaxPieceLayers = Enumerable.Range(0, nrss.EffectiveNcSyntaxList.Count + 1)
        .Select(_ => new LazyLinkedList<SyntaxPiece>()).ToList();

      // Reset hooks fire only during this first-time setup, not on later calls.
      foreach (var dep in (nrss.EffectiveNcDependencyList ?? []).OfType<ISessionResettable>())
      {
        dep.OnSessionReset();
      }
      foreach (var syntax in (nrss.EffectiveNcSyntaxList ?? []).OfType<ISessionResettable>())
      {
        syntax.OnSessionReset();
      }

      // Recorded so a later call from another runner is caught by the check below.
      nrss.InitializedByNcRunner = this;
    }
    else if (!ReferenceEquals(nrss.InitializedByNcRunner, this))
    {
      MessageUtil.SystemErrorFmt(
        machiningSession.ShellProgress,
        MessageKey.filterGuardAlienRunnerReentryAborted_EN_JP(),
        $"Aborting simulation for NC source '{ncFileText}' due to alien-runner re-entry filter guard.");
      yield break;
    }

    var ncDiagnosticProgressT = ncDiagnosticProgress;
    var syntaxPieceLayers = nrss.SyntaxPieceLayers;
    var dependencyList = nrss.EffectiveNcDependencyList;
    // Only an in-memory string array is registered; other enumerables are passed on without
    // registration.
    if (ncFileTextLines is string[] memoryLines) dependencyList?.OfType<NcLineSourceDependency>().FirstOrDefault()?.Register(ncFileText, memoryLines);

    var fileIndexCounterDependency = dependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();
    var segmenterDependency = dependencyList?.OfType<SegmenterDependency>().FirstOrDefault();
    segmenterDependency?.A(() => nrss.EffectiveSegmenter);
    var syntaxPieceLayerDependency = dependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault();
    syntaxPieceLayerDependency?.A(() => nrss.SyntaxPieceLayers);

    // Without a counter, every file gets index 0.
    var fileIndex = fileIndexCounterDependency != null ? fileIndexCounterDependency.Allocate() : 0;
    var fileLines = new LazyLinkedList<IndexedFileLine>(
      IndexFileLines(ncFileText, ncFileTextLines, fileIndex, ncDiagnosticProgressT));

    // The value is discarded. The read is kept for its effect on the last layer before the resume
    // check and the marks below.
    _ = syntaxPieceLayers[^1].ExhaustedLast;

    // Cleared at once so a resume request applies to exactly one call.
    NcRunnerSessionState.ResumeRequest? resume = nrss.Resume;
    nrss.Resume = null;

    if (resume is not null && resume.ResetPending)
    {
      // A resume piece is built only when earlier pieces exist. The same piece is appended to
      // every layer, so the marks taken next already include it and no stage processes it again.
      if (syntaxPieceLayers[^1].Last is not null)
      {
        var resumeSentenceIndexCounterDependency = dependencyList?.OfType<SentenceIndexCounterDependency>().FirstOrDefault();
        var resumePiece = BuildLastPreludeSyntaxPiece(
          resume,
          syntaxPieceLayers,
          resumeSentenceIndexCounterDependency != null ? resumeSentenceIndexCounterDependency.Allocate() : syntaxPieceLayers[0].Count,
          dependencyList);
        foreach (var layer in syntaxPieceLayers)
          layer.AddLast(resumePiece);
        machiningSession.NoteResumeConsumed();
      }
    }

    // Each mark is a layer's last node before this call. A null mark means the layer was empty, so
    // processing starts from First.
    var syntaxMarkList = syntaxPieceLayers.Select(layer => layer.ExhaustedLast).ToList();

    var cancellationTokenDependency =
      dependencyList?.OfType<CancellationTokenDependency>().FirstOrDefault();
    // The previous token is saved so the finally block can restore it after this call's token has
    // been used.
    var savedCancellationToken =
      cancellationTokenDependency != null ? cancellationTokenDependency.Token : default(CancellationToken);
    if (cancellationTokenDependency != null)
      cancellationTokenDependency.Token = cancellationToken;

    var actLineTracker = new ActLineTracker();
    try
    {
      var sentenceIndexCounterDependency = dependencyList?.OfType<SentenceIndexCounterDependency>().FirstOrDefault();
      // Numbering continues from the pieces already in layer 0 when no counter dependency exists.
      var sentenceIndex = syntaxPieceLayers[0].Count;
      SyntaxPiece? initializationSentence = null;
      // An initialization sentence is built only when layer 0 was empty before this call.
      if (syntaxMarkList[0] is null)
      {
        var initSentenceIndex = sentenceIndexCounterDependency != null
          ? sentenceIndexCounterDependency.Allocate()
          : sentenceIndex++;
        initializationSentence = GetExecutableStep(
          nrss.EffectiveNcInitializationList,
          ncDiagnosticProgressT,
          initSentenceIndex,
          dependencyList);
        if (resume is not null)
        {
          // Axis state is written into the initialization sentence only for a pending reset that
          // carries axis values. Any resume is still marked consumed.
          if (resume.ResetPending && resume.McByAxis is not null)
          {
            SettleWordTurnsToFacts(initializationSentence.JsonObject, resume, dependencyList);
            WriteMachineState(initializationSentence.JsonObject, resume.McByAxis);
          }
          machiningSession.NoteResumeConsumed();
        }
      }

      // Nothing is segmented yet; the sequence runs only as later layers pull from it.
      var body = EnumeratePieces(SegmentSyntaxPieces(
        nrss.EffectiveSegmenter,
        dependencyList,
        fileLines,
        sentenceIndex,
        ncDiagnosticProgressT,
        cancellationToken));
      if (initializationSentence is not null)
      {
        body = new[] { initializationSentence }.Concat(body);
      }

      syntaxPieceLayers[0].AppendSource(body);
      // Layer i pulls from layer i-1, starting after that layer's mark, through syntax i-1.
      for (int i = 1; i < syntaxPieceLayers.Count; i++)
      {
        var fromIndex = i;
        var syntaxMark = syntaxMarkList[fromIndex - 1];
        var startNode = syntaxMark is null
          ? syntaxPieceLayers[fromIndex - 1].First
          : syntaxMark.Next;
        syntaxPieceLayers[fromIndex].AppendSource(ApplySyntaxPieces(
          nrss.EffectiveNcSyntaxList[fromIndex - 1],
          startNode,
          ncDiagnosticProgressT,
          dependencyList,
          cancellationToken));
      }

      // Semantic building starts after the last layer's mark, so entries from earlier calls are
      // not yielded again.
      var tailMark = syntaxMarkList[^1];
      var initialSyntaxMark = tailMark is null
        ? syntaxPieceLayers[^1].First
        : tailMark.Next;
      foreach (var syc in BuildSourcedEntries(
        nrss.EffectiveNcSemanticList,
        initialSyntaxMark,
        ncDiagnosticProgressT,
        dependencyList,
        cancellationToken,
        actLineTracker))
        yield return syc;
    }
    finally
    {
      // Runs even if the caller stops enumerating early, so the session's token never stays bound
      // to this call.
      if (cancellationTokenDependency != null)
        cancellationTokenDependency.Token = savedCancellationToken;
      try
      {
        // The nested finally still disposes the file lines if truncation throws.
        TruncateSourcesAfterMark(syntaxPieceLayers, syntaxMarkList, actLineTracker);
      }
      finally
      {
        fileLines.Dispose();
      }
    }
  }
}
