using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Hi.Common.FileLines;
using Hi.Common.PathUtils;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.Parallels;

namespace DrameLio.StepSelectionUtils;

/// <summary>
/// Selects the <see cref="FeatureSegment"/> of the <see cref="MachiningStep"/>s of a
/// <see cref="ClStrip"/> around a given step.
/// </summary>
public static class FeatureSegmentSelector
{
  /// <summary>
  /// The attempt from which the source files are loaded at once instead of being deferred.
  /// </summary>
  private const int RetryMissingFilesAttempt = 8;

  /// <summary>
  /// Invoked with the path of each source file before it is loaded.
  /// </summary>
  internal static Action<string>? FileLoadedHandler;

  /// <summary>
  /// A <see cref="SourceFileCache"/> keeps a hash per line of a source file, so that the
  /// lines of the sentences can be compared with the file on disk.
  /// </summary>
  private sealed class SourceFileCache
  {
    /// <summary>
    /// The most recently loaded source files, newest first.
    /// </summary>
    private static readonly SourceFileCache[] Recents = new SourceFileCache[4];

    /// <summary>
    /// The lock object protecting <see cref="Recents"/>.
    /// </summary>
    private static readonly object CacheLock = new();

    private readonly string _filePath;

    private readonly long _fileLength;

    private readonly DateTime _fileLastWriteTimeUtc;

    private readonly int[] _blockHashes;

    private readonly int[]? _latin1BlockHashes;

    private readonly int[] _otherBlockLine;

    private SourceFileCache(string filePath, long fileLength, DateTime fileLastWriteTimeUtc,
      int[] blockHashes, int[]? latin1BlockHashes, int[] otherBlockLine)
    {
      _filePath = filePath;
      _fileLength = fileLength;
      _fileLastWriteTimeUtc = fileLastWriteTimeUtc;
      _blockHashes = blockHashes;
      _latin1BlockHashes = latin1BlockHashes;
      _otherBlockLine = otherBlockLine;
    }

    /// <summary>
    /// Gets a value indicating whether the 0 origin <paramref name="lineIndex"/> is the same
    /// line as <paramref name="block"/>.
    /// </summary>
    public bool MatchesLine(int lineIndex, string block)
    {
      if ((uint)lineIndex >= (uint)_blockHashes.Length) return false;
      var hash = block.GetHashCode();
      return _blockHashes[lineIndex] == hash
        || _latin1BlockHashes != null && _latin1BlockHashes[lineIndex] == hash;
    }

    /// <summary>
    /// Gets a value indicating whether some line between the 0 origin <paramref name="after"/>
    /// and the 0 origin <paramref name="before"/>, both exclusive, matches <see cref="CommentRegex"/>.
    /// </summary>
    public bool HasMatchInRange(int after, int before)
    {
      var i = Array.BinarySearch(_otherBlockLine, after + 1);
      if (i < 0) i = ~i;
      return i < _otherBlockLine.Length && _otherBlockLine[i] < before;
    }

    /// <summary>
    /// Gets the source file cache for the <paramref name="filePath"/>, loading it at first.
    /// A null value is returned when the file cannot be read.
    /// </summary>
    public static SourceFileCache? Load(string filePath)
    {
      FileLoadedHandler?.Invoke(filePath);
      try
      {
        if (!PathPolicy.Current.TryResolve(null, filePath, PathAccess.Read, out var fullPath, out _)) return null;
        var info = new FileInfo(fullPath);
        if (!info.Exists) return null;
        var length = info.Length;
        var lastWriteTimeUtc = info.LastWriteTimeUtc;
        var memorized = Lookup(filePath, length, lastWriteTimeUtc);
        if (memorized != null) return memorized;
        var encoding = FileUtil.DetectRoundTripEncoding(fullPath);
        var replacesInLatin1 = encoding.CodePage == Encoding.Latin1.CodePage;
        var blockHashes = new List<int>();
        var latin1BlockHashes = replacesInLatin1 ? new List<int>() : null;
        var otherBlockLine = new List<int>();
        using (var reader = new StreamReader(new FileStream(fullPath, FileMode.Open,
          FileAccess.Read, FileShare.ReadWrite), encoding))
        {
          while (reader.ReadLine() is { } line)
          {
            if (CommentRegex.IsMatch(line)) otherBlockLine.Add(blockHashes.Count);
            blockHashes.Add(line.GetHashCode());
            latin1BlockHashes?.Add(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(line)).GetHashCode());
          }
        }

        var created = new SourceFileCache(filePath, length, lastWriteTimeUtc,
          blockHashes.ToArray(), latin1BlockHashes?.ToArray(), otherBlockLine.ToArray());
        Remember(created);
        return created;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
        or NotSupportedException or System.Security.SecurityException)
      {
        return null;
      }
    }

    /// <summary>
    /// Gets the memorized source file having the same state, newest first.
    /// </summary>
    private static SourceFileCache? Lookup(string filePath, long length, DateTime lastWriteTimeUtc)
    {
      lock (CacheLock)
      {
        for (var i = 0; i < Recents.Length; i++)
        {
          var source = Recents[i];
          if (source != null && source._fileLength == length
            && source._fileLastWriteTimeUtc == lastWriteTimeUtc
            && string.Equals(source._filePath, filePath, StringComparison.Ordinal))
          {
            Array.Copy(Recents, 0, Recents, 1, i);
            Recents[0] = source;
            return source;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Remembers <paramref name="created"/> as the newest source file, replacing an older
    /// entry of the same path or else the oldest entry.
    /// </summary>
    private static void Remember(SourceFileCache created)
    {
      lock (CacheLock)
      {
        var index = 0;
        while (index < Recents.Length - 1)
        {
          var source = Recents[index];
          if (source != null && string.Equals(source._filePath, created._filePath, StringComparison.Ordinal)) break;
          index++;
        }

        Array.Copy(Recents, 0, Recents, 1, index);
        Recents[0] = created;
      }
    }
  }

  /// <summary>
  /// The context used for one segmentation call.
  /// Holds the strip and the options, the source files shared by the calls of one
  /// segmentation, and the memorized results of the last evaluations.
  /// </summary>
  private sealed class SelectionContext(
    ClStrip clStrip, FeatureSegmentOptions options, Dictionary<string, SourceFileCache?> sourceCache, bool retryMissingFiles)
  {
    /// <summary>
    /// The tolerance of the rotary axis values below which no rotary move is detected.
    /// </summary>
    private const double RotaryMoveTolerance = 1e-06;

    /// <summary>
    /// The strip to be evaluated.
    /// </summary>
    private readonly ClStrip _clStrip = clStrip;

    /// <summary>
    /// Gets the options to be applied.
    /// </summary>
    public FeatureSegmentOptions Options { get; } = options;

    /// <summary>
    /// Gets the number of strip poses.
    /// </summary>
    public int StripCount { get; } = clStrip.StripPoses.Count;

    /// <summary>
    /// The source files memorized by the enclosing loop. A null value means a file that was
    /// unreadable.
    /// </summary>
    private readonly Dictionary<string, SourceFileCache?> _sourceCache = sourceCache;

    /// <summary>
    /// Whether a missing source file is loaded at once instead of being deferred.
    /// </summary>
    private readonly bool _retryMissingFiles = retryMissingFiles;

    /// <summary>
    /// The rotary indexing tolerance of the options, converted to radians.
    /// </summary>
    private readonly double _rotaryIndexingTolerance_rad = ToleranceRadian(options.RotaryIndexingTolerance_deg);

    /// <summary>
    /// The sentence whose work coordinate code was retrieved last, and its code.
    /// </summary>
    private ISentenceCarrier? _lastSentence;

    private string? _lastCode;

    /// <summary>
    /// The sentence whose work coordinate code was retrieved before the last one, and its code.
    /// </summary>
    private ISentenceCarrier? _previousSentence;

    private string? _previousCode;

    /// <summary>
    /// The range of the continuation of which the last result was memorized.
    /// </summary>
    private int LastComputedFrom = -1;

    private int LastComputedUntil = -1;

    private int LastComputedResult = -1;

    /// <summary>
    /// Gets the source files whose load was deferred, or null if no load was deferred.
    /// </summary>
    public HashSet<string>? PendingFiles { get; private set; }

    /// <summary>
    /// Gets the machining step at the given <paramref name="index"/>.
    /// </summary>
    public MachiningStep? GetStep(int index) => _clStrip.StripPoses[index]?.MachiningStep;

    /// <summary>
    /// Gets the distance in millimeters between the positions of the strip pose at
    /// the given <paramref name="index"/> and the preceding strip pose.
    /// </summary>
    public double GetStepDistance(int index)
    {
      if (index <= 0) return 0;
      var current = GetStep(index)?.MachineMotionStep?.SeqOnWorkpieceGeomCoordinate;
      if (current == null) return 0;
      var previous = GetStep(index - 1)?.MachineMotionStep?.SeqOnWorkpieceGeomCoordinate;
      if (previous == null) return 0;
      return (current.cur.Pn.Point - previous.cur.Pn.Point).Length;
    }

    /// <summary>
    /// Gets the feature marks that change from <paramref name="current"/> to
    /// <paramref name="next"/>, limited to <paramref name="marks"/>.
    /// </summary>
    public FeatureMark CompareMarks(MachiningStep current, MachiningStep next, FeatureMark marks,
      ComparisonMode mode = ComparisonMode.Strict)
    {
      var result = FeatureMark.None;
      if (marks == FeatureMark.None) return result;
      var currentMms = current.MachineMotionStep;
      var nextMms = next.MachineMotionStep;
      if ((marks & FeatureMark.ToolChange) != 0
        && currentMms != null && nextMms != null && currentMms.ToolId != nextMms.ToolId)
      {
        result |= FeatureMark.ToolChange;
      }

      if ((marks & FeatureMark.WorkOffsetChange) != 0)
      {
        var currentWorkOffsetCode = WorkCoordinateCodeOf(current);
        var nextWorkOffsetCode = WorkCoordinateCodeOf(next);
        if (currentWorkOffsetCode != null && nextWorkOffsetCode != null
          && !string.Equals(currentWorkOffsetCode, nextWorkOffsetCode, StringComparison.Ordinal))
        {
          result |= FeatureMark.WorkOffsetChange;
        }
      }

      if (result == FeatureMark.None
        && (marks & FeatureMark.SequenceNumber) != 0
        && next.SourceCommand != null
        && !ReferenceEquals(current.SourceCommand, next.SourceCommand))
      {
        var currentText = current.LineText;
        if (currentText == null || !CommentRegex.IsMatch(currentText))
        {
          var nextText = next.LineText;
          if (nextText != null && CommentRegex.IsMatch(nextText)
            || mode != ComparisonMode.Skip && IsSewingUpPair(current, next, mode == ComparisonMode.Strict))
          {
            result |= FeatureMark.SequenceNumber;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Gets a value indicating whether the sentences of <paramref name="current"/> and
    /// <paramref name="next"/> lie in the same source file at least two lines apart with a
    /// sequence comment line between them. When the source file is deferred,
    /// <paramref name="allowTextContinuity"/> is returned.
    /// </summary>
    private bool IsSewingUpPair(MachiningStep current, MachiningStep next, bool allowTextContinuity)
    {
      var firstSentence = current.GetSentence();
      var secondSentence = next.GetSentence();
      var firstInCharIndex = firstSentence?.CharIndexSegment?.Begin;
      var secondInCharIndex = secondSentence?.CharIndexSegment?.Begin;
      var filePath = secondSentence?.FilePath;
      if (firstInCharIndex == null || secondInCharIndex == null || filePath == null
        || firstSentence!.BlockText == null || secondSentence!.BlockText == null
        || !string.Equals(firstSentence.FilePath, filePath, StringComparison.Ordinal)
        || firstInCharIndex.FileIndex != secondInCharIndex.FileIndex) return false;
      var firstLineIndex = firstInCharIndex.LineIndex;
      var secondLineIndex = secondInCharIndex.LineIndex;
      if (secondLineIndex - firstLineIndex < 2) return false;
      if (!TryGetSource(ResolvePath(filePath, next.Host?.BaseDirectory), out var source))
        return allowTextContinuity;

      return source != null && source.MatchesLine(firstLineIndex, firstSentence.BlockText)
        && source.MatchesLine(secondLineIndex, secondSentence.BlockText)
        && source.HasMatchInRange(firstLineIndex, secondLineIndex);
    }

    /// <summary>
    /// Resolves <paramref name="filePath"/> against <paramref name="baseDirectory"/>; null if
    /// the path is empty or relative without a base directory.
    /// </summary>
    private static string? ResolvePath(string? filePath, string? baseDirectory)
    {
      if (string.IsNullOrEmpty(filePath)) return null;
      if (Path.IsPathRooted(filePath)) return filePath;
      if (!string.IsNullOrEmpty(baseDirectory)) return Path.Combine(baseDirectory, filePath);
      return null;
    }

    /// <summary>
    /// Gets the memorized source file having the <paramref name="filePath"/>. Returns false
    /// when the load is deferred to the next attempt.
    /// </summary>
    private bool TryGetSource(string? filePath, out SourceFileCache? source)
    {
      source = null;
      if (filePath == null || _sourceCache.TryGetValue(filePath, out source)) return true;
      if (!_retryMissingFiles)
      {
        var filePaths = PendingFiles ?? (PendingFiles = new(StringComparer.Ordinal));
        filePaths.Add(filePath);
        return false;
      }

      _sourceCache[filePath] = source = SourceFileCache.Load(filePath);
      return true;
    }

    /// <summary>
    /// Gets a value indicating whether the rotary axis values of <paramref name="a"/> and
    /// <paramref name="b"/> differ by more than the rotary indexing tolerance.
    /// </summary>
    public bool HasAxisMotionChange(MachiningStep? a, MachiningStep? b)
    {
      return ExceedsRotaryTolerance(a?.MachineMotionStep?.McValues, b?.MachineMotionStep?.McValues);
    }

    /// <summary>
    /// Gets a value indicating whether a rotary indexing lies across the steps at
    /// <paramref name="first"/> and <paramref name="second"/>.
    /// </summary>
    public bool IsChangeAcrossSteps(int first, MachiningStep firstStep, int second, MachiningStep secondStep,
      FeatureMark marks)
    {
      if (!secondStep.IsTouched)
      {
        return FindAnchorIndex(second, marks) == second;
      }

      return !firstStep.IsTouched && FindAnchorIndex(first, marks) == second;
    }

    /// <summary>
    /// Gets the index of the step within the run of untouched steps around
    /// <paramref name="index"/> at which the rotary indexing takes place, or a negative
    /// value if none. The result is memorized for the run.
    /// </summary>
    public int FindAnchorIndex(int index, FeatureMark marks)
    {
      if (LastComputedFrom <= index && index < LastComputedUntil) return LastComputedResult;

      var rootStart = index;
      while (rootStart > 0 && GetStep(rootStart - 1) is { IsTouched: false })
        rootStart--;
      var rootEnd = index + 1;
      while (rootEnd < StripCount && GetStep(rootEnd) is { IsTouched: false })
        rootEnd++;
      LastComputedFrom = rootStart;
      LastComputedUntil = rootEnd;
      LastComputedResult = -1;

      if (rootStart == 0) return LastComputedResult;
      var firstNext = GetStep(rootStart - 1);
      MachiningStep? lastStep = rootEnd < StripCount ? GetStep(rootEnd) : null;
      if (lastStep == null) lastStep = GetStep(rootEnd - 1);
      var secondCurrent = lastStep;
      if (firstNext == null || !HasAxisMotionChange(firstNext, secondCurrent)) return LastComputedResult;

      if (marks != FeatureMark.None)
      {
        if (HasMarkInRange(firstNext, rootStart, rootEnd, marks, ComparisonMode.Skip)
          || ((marks & FeatureMark.SequenceNumber) != 0
            && HasMarkInRange(firstNext, rootStart, rootEnd, FeatureMark.SequenceNumber, ComparisonMode.Relaxed)))
        {
          return LastComputedResult;
        }
      }

      for (var i = rootStart; i < rootEnd; i++)
      {
        if (!HasRotaryMove(firstNext, GetStep(i))) continue;
        LastComputedResult = i;
        break;
      }

      if (LastComputedResult < 0 && rootEnd < StripCount && GetStep(rootEnd) != null)
        LastComputedResult = rootEnd;
      return LastComputedResult;
    }

    /// <summary>
    /// Gets a value indicating whether any of the <paramref name="marks"/> changes along the
    /// steps from <paramref name="from"/> to <paramref name="to"/>, both inclusive, starting
    /// from <paramref name="start"/>.
    /// </summary>
    private bool HasMarkInRange(MachiningStep start, int from, int to, FeatureMark marks, ComparisonMode mode)
    {
      var previous = start;
      for (var i = from; i <= to && i < StripCount; i++)
      {
        var step = GetStep(i);
        if (step == null) break;
        if (CompareMarks(previous, step, marks, mode) != FeatureMark.None) return true;
        previous = step;
      }

      return false;
    }

    /// <summary>
    /// Gets a value indicating whether the rotary axis values of <paramref name="a"/> and
    /// <paramref name="b"/> differ at all.
    /// </summary>
    private static bool HasRotaryMove(MachiningStep? a, MachiningStep? b)
    {
      var aValues = a?.MachineMotionStep?.McValues;
      var bValues = b?.MachineMotionStep?.McValues;
      if (aValues == null || bValues == null) return false;
      var count = Math.Min(aValues.Length, bValues.Length);
      for (var i = 3; i < count; i++)
      {
        if (Math.Abs(aValues[i] - bValues[i]) > RotaryMoveTolerance) return true;
      }

      return false;
    }

    /// <summary>
    /// Gets a value indicating whether the rotary axis values differ by more than the
    /// rotary indexing tolerance.
    /// </summary>
    private bool ExceedsRotaryTolerance(double[]? aValues, double[]? bValues)
    {
      if (aValues == null || bValues == null) return false;
      var count = Math.Min(aValues.Length, bValues.Length);
      for (var i = 3; i < count; i++)
      {
        if (Math.Abs(aValues[i] - bValues[i]) > _rotaryIndexingTolerance_rad) return true;
      }

      return false;
    }

    /// <summary>
    /// Gets the work coordinate code of the source command of the <paramref name="step"/>;
    /// the results of the last two sentences are memorized.
    /// </summary>
    private string? WorkCoordinateCodeOf(MachiningStep step)
    {
      var sentence = step.SourceCommand;
      if (sentence == null) return null;
      if (ReferenceEquals(sentence, _lastSentence))
        return _lastCode;
      if (ReferenceEquals(sentence, _previousSentence))
        return _previousCode;
      string? code = null;
      if (sentence is SyntaxPiece piece)
      {
        try
        {
          code = piece.JsonObject?[DefinitionNames.workCoordinateCodeAnchorName]
            ?[DefinitionNames.workCoordinateCodeName]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or FormatException)
        {
          code = null;
        }
      }

      _previousSentence = _lastSentence;
      _previousCode = _lastCode;
      _lastSentence = sentence;
      _lastCode = code;
      return code;
    }

    /// <summary>
    /// The way a sequence number change is judged.
    /// </summary>
    public enum ComparisonMode
    {
      Strict = 0,
      Skip = 1,
      Relaxed = 2,
    }
  }

  /// <summary>
  /// Gets the feature segment containing the specified step of the <see cref="ClStrip"/>.
  /// </summary>
  /// <param name="clStrip">The cl strip to be judged. When this argument is null, an exception is thrown.</param>
  /// <param name="stepIndex">The index of strip pose to be judged.</param>
  /// <param name="boundary">The kinds of boundary that wishes to extract.</param>
  /// <param name="options">The option of selecting segment. If omitted, <see cref="FeatureSegmentOptions.Default"/> will be used.</param>
  /// <param name="segment">When this method call is completed, set the segment information.</param>
  public static bool TryGetFeatureSegment(this ClStrip clStrip,
    int stepIndex, FeatureSegmentBoundary boundary, FeatureSegmentOptions options, out FeatureSegment segment)
  {
    ArgumentNullException.ThrowIfNull(clStrip, nameof(clStrip));
    if (!Enum.IsDefined(boundary))
    {
      throw new ArgumentOutOfRangeException(
        nameof(boundary), boundary, "The boundary must be either Feature or Touch.");
    }

    options ??= FeatureSegmentOptions.Default;

    // The source files are shared by the attempts; the files deferred by an attempt are
    // loaded outside the lock before the next attempt.
    var sourceCache = new Dictionary<string, SourceFileCache?>(StringComparer.Ordinal);
    var attempt = 1;
    while (true)
    {
      segment = default;
      HashSet<string> pendingFiles;
      using (clStrip.StripPosesClearLock.ReadLock())
      {
        var context = new SelectionContext(clStrip, options, sourceCache,
          retryMissingFiles: attempt >= RetryMissingFilesAttempt);
        if (stepIndex < 0 || stepIndex >= context.StripCount) return false;
        var isVisible = boundary == FeatureSegmentBoundary.Touch
          ? TryFindFeatureSegmentAtTouch(context, stepIndex, out segment)
          : TryFindFeatureSegmentAtFeature(context, stepIndex, out segment);
        if (context.PendingFiles == null) return isVisible;
        pendingFiles = context.PendingFiles;
      }

      foreach (var failedSource in pendingFiles)
        sourceCache[failedSource] = SourceFileCache.Load(failedSource);
      attempt++;
    }
  }

  /// <summary>
  /// Gets the feature segment containing the specified step of the <see cref="ClStrip"/>
  /// with the default options.
  /// </summary>
  /// <param name="clStrip">The cl strip to be judged. When this argument is null, an exception is thrown.</param>
  /// <param name="stepIndex">The index of strip pose to be judged.</param>
  /// <param name="boundary">The kinds of boundary that wishes to extract.</param>
  /// <param name="segment">When this method call is completed, set the segment information.</param>
  public static bool TryGetFeatureSegment(this ClStrip clStrip, int stepIndex, FeatureSegmentBoundary boundary, out FeatureSegment segment) =>
    clStrip.TryGetFeatureSegment(stepIndex, boundary, null, out segment);

  /// <summary>
  /// Matches the NC lines that mark a sequence boundary.
  /// </summary>
  private static readonly Regex CommentRegex = new Regex(@"N[NO]{2,3}(#D?[RDI][^,=:;\x20]{1,3},>>..\d*|\#\(?\x20?[\d\x20]{1,3},\d{5})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

  /// <summary>
  /// Finds the segment of touched steps, bridged over short gaps, around the step at <paramref name="i"/>.
  /// </summary>
  private static bool TryFindFeatureSegmentAtTouch(SelectionContext w, int i, out FeatureSegment segment)
  {
    segment = default;
    var count = w.StripCount;
    var step = w.GetStep(i);
    if (step == null) return false;
    var t = -1;
    if (step.IsTouched)
    {
      t = i;
    }
    else if (TryExpandOverGap(w, i, -1, out var backwardTouched))
    {
      t = backwardTouched;
    }
    else if (TryExpandOverGap(w, i, 1, out var forwardTouched))
    {
      t = forwardTouched;
    }
    else
    {
      // Inspect the machining steps neighbored on the both sides.
      for (var p = i + 1; p < count && t < 0; p++)
      {
        var nextStep = w.GetStep(p);
        if (nextStep == null) break;
        if (nextStep.IsTouched) t = p;
      }

      for (var p = i - 1; p >= 0 && t < 0; p--)
      {
        var previousStep = w.GetStep(p);
        if (previousStep == null) break;
        if (previousStep.IsTouched) t = p;
      }
    }

    if (w.PendingFiles != null) return false;
    if (t < 0) return false;

    var last = t;
    while (true)
    {
      if (last + 1 < count && w.GetStep(last + 1) is { IsTouched: true })
      {
        last++;
        continue;
      }

      if (!TryExpandOverGapForward(w, last, out var lastNext)) break;
      last = lastNext;
    }

    var first = t;
    while (true)
    {
      if (first > 0 && w.GetStep(first - 1) is { IsTouched: true })
      {
        first--;
        continue;
      }

      if (!TryExpandOverGapBackward(w, first, out var firstPrevious)) break;
      first = firstPrevious;
    }

    // Include the untouched steps before the first touched step.
    var head = first;
    while (head > 0 && w.GetStep(head - 1) is { IsTouched: false })
      head--;

    // Include the untouched steps after the last touched step.
    var end = last + 1;
    while (end < count && w.GetStep(end) is { IsTouched: false })
      end++;
    segment = new FeatureSegment(head, end, t, FeatureSegmentBoundary.Touch);
    return true;
  }

  /// <summary>
  /// Walks from <paramref name="i"/> in the <paramref name="direction"/> over untouched steps
  /// to the first touched step, which is returned in <paramref name="f"/>.
  /// </summary>
  private static bool TryExpandOverGap(SelectionContext w, int i, int direction, out int f)
  {
    f = -1;
    var marks = w.Options.GapMarks;
    var step = w.GetStep(i);
    MachiningStep? previous = null;
    for (var p = i; p >= 0 && p < w.StripCount; p += direction)
    {
      var current = w.GetStep(p);
      if (current == null) return false;
      if (previous != null && w.CompareMarks(direction > 0 ? previous : current, direction > 0 ? current : previous, marks,
        SelectionContext.ComparisonMode.Strict) != FeatureMark.None) return false;
      if (current.IsTouched)
      {
        if ((marks & FeatureMark.RotaryIndexing) != 0 && w.HasAxisMotionChange(step, current))
          return false;
        f = p;
        return true;
      }

      if (current.IsRapid)
        return false;
      previous = current;
    }

    return false;
  }

  /// <summary>
  /// Walks forward from <paramref name="i"/> over a gap shorter than the gap length to the
  /// next touched step, which is returned in <paramref name="f"/>.
  /// </summary>
  private static bool TryExpandOverGapForward(SelectionContext w, int i, out int f)
  {
    f = -1;
    var options = w.Options;
    var distance = 0d;
    var step = w.GetStep(i);
    var previous = step;
    for (var p = i + 1; p < w.StripCount; p++)
    {
      var current = w.GetStep(p);
      if (current == null || w.CompareMarks(previous!, current, options.GapMarks,
        SelectionContext.ComparisonMode.Strict) != FeatureMark.None)
        return false;
      if (current.IsTouched)
      {
        if ((options.GapMarks & FeatureMark.RotaryIndexing) != 0 && w.HasAxisMotionChange(step, current))
          return false;
        f = p;
        return true;
      }

      if (current.IsRapid)
        return false;
      distance += w.GetStepDistance(p);
      if (!(distance < options.GapLength_mm))
        return false;
      previous = current;
    }

    return false;
  }

  /// <summary>
  /// Walks backward from <paramref name="i"/> over a gap shorter than the gap length to the
  /// previous touched step, which is returned in <paramref name="f"/>.
  /// </summary>
  private static bool TryExpandOverGapBackward(SelectionContext w, int i, out int f)
  {
    f = -1;
    var options = w.Options;
    var distance = 0d;
    var step = w.GetStep(i);
    var previous = step;
    for (var p = i - 1; p >= 0; p--)
    {
      var current = w.GetStep(p);
      if (current == null || w.CompareMarks(current, previous!, options.GapMarks,
        SelectionContext.ComparisonMode.Strict) != FeatureMark.None)
        return false;
      if (current.IsTouched)
      {
        if ((options.GapMarks & FeatureMark.RotaryIndexing) != 0 && w.HasAxisMotionChange(current, step))
          return false;
        f = p;
        return true;
      }

      if (current.IsRapid)
        return false;
      distance += w.GetStepDistance(p);
      if (!(distance < options.GapLength_mm))
        return false;
      previous = current;
    }

    return false;
  }

  /// <summary>
  /// Finds the segment around the step at <paramref name="i"/> bounded by the changes of the feature marks.
  /// </summary>
  private static bool TryFindFeatureSegmentAtFeature(SelectionContext w, int i, out FeatureSegment segment)
  {
    segment = default;
    var count = w.StripCount;
    var step = w.GetStep(i);
    if (step == null) return false;
    var marks = w.Options.FeatureMarks;
    var rotary = (marks & FeatureMark.RotaryIndexing) != 0;
    var filteredMask = marks & ~FeatureMark.RotaryIndexing;
    var head = i;
    var current = step;
    while (head > 0)
    {
      var previous = w.GetStep(head - 1);
      if (previous == null
        || w.CompareMarks(previous, current, marks, SelectionContext.ComparisonMode.Strict) != FeatureMark.None
        || rotary && w.IsChangeAcrossSteps(head - 1, previous, head, current, filteredMask))
        break;
      head--;
      current = previous;
    }

    var end = i + 1;
    var later = step;
    while (end < count)
    {
      var next = w.GetStep(end);
      if (next == null
        || w.CompareMarks(later, next, marks, SelectionContext.ComparisonMode.Strict) != FeatureMark.None
        || rotary && w.IsChangeAcrossSteps(end - 1, later, end, next, filteredMask))
        break;
      end++;
      later = next;
    }

    segment = new FeatureSegment(head, end, i, FeatureSegmentBoundary.Feature);
    return true;
  }

  /// <summary>
  /// Gets the rotary indexing tolerance <paramref name="degree"/> converted to radians:
  /// NaN takes the default, a negative value is zero.
  /// </summary>
  private static double ToleranceRadian(double degree)
  {
    var clamped = double.IsNaN(degree) ? FeatureSegmentOptions.Default.RotaryIndexingTolerance_deg : Math.Max(0d, degree);
    return clamped * Math.PI / 180d;
  }
}
