/*
 * Copies a sentence's index, block text, file path and char-index segment into plain fields, so
 * they can still be read after the live carrier is gone. Of hands out one shared snapshot per live
 * carrier. GetSentence rebuilds a Sentence from the stored values on first use. WriteBin and the
 * BinaryReader constructor form a versioned binary round trip and must keep the same field order.
 * The segment is kept as presence flags plus integers, so a missing segment or a missing begin or
 * end survives the round trip.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Hi.Common;
using Hi.Common.FileLines;

namespace Hi.NcParsers;

/// <summary>
/// A live sentence's identity, frozen, so a carrier can still be asked for
/// <see cref="BlockText"/> and <see cref="TryGetFileLineIndex"/>.
/// </summary>
public sealed class SentenceSnapshot : ISentenceCarrier, IGetSentence, ISentenceIndexed, IWriteBin
{
    /// <summary>
    /// Keyed by reference; the table does not keep a carrier alive, and its entry goes away once
    /// the carrier is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ISentenceCarrier, SentenceSnapshot> LiveBacked = new();

    /// <summary>
    /// Returns the snapshot of a carrier, created once per live carrier and shared by later requests.
    /// </summary>
    public static SentenceSnapshot Of(ISentenceCarrier carrier)
    {
        // Null in, null out.
        if (carrier is null)
        {
            return null;
        }

        // A snapshot asked for its own snapshot is itself.
        if (carrier is SentenceSnapshot sentenceSnapshot)
        {
            return sentenceSnapshot;
        }

        // GetValue stores one snapshot per carrier. If the factory runs more than once in a race,
        // only one result is kept and returned to every caller.
        return LiveBacked.GetValue
        (
            carrier,
            static c =>
            {
                // The sentence is read once when the snapshot is created; later changes on the
                // carrier are not seen through this snapshot.
                var sentence = c.GetSentence();

                if (sentence is not null)
                {
                    return new SentenceSnapshot
                    (
                        c.SentenceIndex, sentence.BlockText,
                        sentence.FilePath, sentence.CharIndexSegment
                    );
                }

                // A carrier without a sentence still keeps its index; text, path and segment are
                // null.
                return new SentenceSnapshot
                (
                    c.SentenceIndex, null, null, null
                );
            }
        );
    }

    private readonly string _blockText;
    private readonly string _filePath;
    /// <summary>
    /// These flags tell a missing segment or end apart from a real index of zero; the matching
    /// integers stay 0 while their flag is false.
    /// </summary>
    private readonly bool _hasSegment;
    private readonly bool _hasBeginIndex;
    private readonly bool _hasEndIndex;
    private readonly int _beginFileIndex;
    private readonly int _beginLineIndex;
    private readonly int _beginCharIndex;
    private readonly int _endFileIndex;
    private readonly int _endLineIndex;
    private readonly int _endCharIndex;

    /// <summary>
    /// Built on first request from the stored identity.
    /// </summary>
    private Sentence _sentence;

    /// <summary>
    /// Version byte written first by <see cref="WriteBin"/> and checked on reading.
    /// </summary>
    internal const byte FormatVersion = 1;

    private readonly int _sentenceIndex;

    /// <summary>
    /// A null segment returns early with every flag false, which CharIndexSegment later reports as
    /// null.
    /// </summary>
    public SentenceSnapshot(int sentenceIndex, string blockText, string filePath, FileLineCharIndexSegment charIndexSegment)
    {
        _sentenceIndex = sentenceIndex;
        _blockText = blockText;
        _filePath = filePath;

        if (charIndexSegment is null)
        {
            return;
        }

        _hasSegment = true;

        var begin = charIndexSegment.Begin;
        if (begin is not null)
        {
            _hasBeginIndex = true;
            _beginFileIndex = begin.FileIndex;
            _beginLineIndex = begin.LineIndex;
            _beginCharIndex = begin.CharIndex;
        }

        var end = charIndexSegment.End;
        if (end is not null)
        {
            _hasEndIndex = true;
            _endFileIndex = end.FileIndex;
            _endLineIndex = end.LineIndex;
            _endCharIndex = end.CharIndex;
        }
    }

    public SentenceSnapshot(BinaryReader reader)
        : this(reader, null)
    {
    }

    /// <summary>
    /// Reads fields in exactly the order WriteBin writes them. When both the path and internPath
    /// are non-null, the path read from the stream is replaced by internPath's result.
    /// </summary>
    public SentenceSnapshot(BinaryReader reader, Func<string, string> internPath)
    {
        // Any other version byte throws before the rest of the stream is read.
        var version = reader.ReadByte();
        if (version != FormatVersion)
        {
            throw new InvalidDataException(
                $"Unsupported {nameof(SentenceSnapshot)} format version {version}; expected {FormatVersion}.");
        }

        _sentenceIndex = reader.ReadInt32();
        _blockText = ReadOptionalString(reader);
        var filePath = ReadOptionalString(reader);
        _filePath = filePath != null && internPath != null ? internPath(filePath) : filePath;

        var hasSegment = reader.ReadBoolean();
        var hasBeginIndex = reader.ReadBoolean();
        // All six segment integers are read even when their flags are false, so the reader stays
        // aligned with what WriteBin wrote.
        var beginFileIndex = reader.ReadInt32();
        var beginLineIndex = reader.ReadInt32();
        var beginCharIndex = reader.ReadInt32();
        var hasEndIndex = reader.ReadBoolean();
        var endFileIndex = reader.ReadInt32();
        var endLineIndex = reader.ReadInt32();
        var endCharIndex = reader.ReadInt32();

        // When a flag is false, the values just read are dropped and the fields keep their
        // defaults.
        if (!hasSegment)
        {
            return;
        }

        _hasSegment = true;

        if (hasBeginIndex)
        {
            _hasBeginIndex = true;
            _beginFileIndex = beginFileIndex;
            _beginLineIndex = beginLineIndex;
            _beginCharIndex = beginCharIndex;
        }

        if (hasEndIndex)
        {
            _hasEndIndex = true;
            _endFileIndex = endFileIndex;
            _endLineIndex = endLineIndex;
            _endCharIndex = endCharIndex;
        }
    }

    public int SentenceIndex => _sentenceIndex;

    public string BlockText => _blockText;

    public string FilePath => _filePath;

    /// <summary>
    /// Each get builds new segment and index objects.
    /// </summary>
    public FileLineCharIndexSegment CharIndexSegment
    {
        get
        {
            if (!_hasSegment)
            {
                return null;
            }

            return new FileLineCharIndexSegment(
                _hasBeginIndex ? new FileLineCharIndex(_beginFileIndex, _beginLineIndex, _beginCharIndex) : null,
                _hasEndIndex ? new FileLineCharIndex(_endFileIndex, _endLineIndex, _endCharIndex) : null);
        }
    }

    /// <summary>
    /// Only the begin index is used; a negative begin file index counts as no location, and both
    /// outputs are then -1.
    /// </summary>
    public bool TryGetFileLineIndex(out int fileIndex, out int lineIndex)
    {
        if (_hasBeginIndex && _beginFileIndex >= 0)
        {
            fileIndex = _beginFileIndex;
            lineIndex = _beginLineIndex;
            return true;
        }

        fileIndex = -1;
        lineIndex = -1;
        return false;
    }

    public Sentence GetSentence()
    {
        // Lazy creation without a lock; Volatile.Read makes sure a Sentence published by another
        // thread is seen fully built.
        var existing = Volatile.Read(ref _sentence);
        if (existing != null)
        {
            return existing;
        }

        var created = new Sentence(_blockText, CharIndexSegment, _filePath);
        // If two threads race, the first stored Sentence wins and both return it; the other new
        // instance is dropped.
        return Interlocked.CompareExchange(ref _sentence, created, null) ?? created;
    }

    public void WriteBin(BinaryWriter writer)
    {
        // The version byte goes first so the reader can reject other formats before reading any
        // field.
        writer.Write(FormatVersion);
        writer.Write(SentenceIndex);
        WriteOptionalString(writer, _blockText);
        WriteOptionalString(writer, _filePath);
        writer.Write(_hasSegment);
        writer.Write(_hasBeginIndex);
        // The integers are written even when their flag is false, so every record has the same
        // fixed layout after the strings.
        writer.Write(_beginFileIndex);
        writer.Write(_beginLineIndex);
        writer.Write(_beginCharIndex);
        writer.Write(_hasEndIndex);
        writer.Write(_endFileIndex);
        writer.Write(_endLineIndex);
        writer.Write(_endCharIndex);
    }

    private static void WriteOptionalString(BinaryWriter writer, string value)
    {
        // A presence flag comes before the value so a null string reads back as null.
        writer.Write(value != null);
        if (value != null)
        {
            writer.Write(value);
        }
    }

    private static string ReadOptionalString(BinaryReader reader)
    {
        if (!reader.ReadBoolean())
        {
            return null;
        }

        return reader.ReadString();
    }

    /// <summary>Whether both snapshots hold the same index, text, path and segment.</summary>
    internal bool IsSameAs(SentenceSnapshot other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Compares the raw stored fields with ordinal string comparison; the lazily built
        // _sentence is not compared.
        return SentenceIndex == other.SentenceIndex
               && string.Equals(_blockText, other._blockText, System.StringComparison.Ordinal)
               && string.Equals(_filePath, other._filePath, System.StringComparison.Ordinal)
               && _hasSegment == other._hasSegment
               && _hasBeginIndex == other._hasBeginIndex
               && _hasEndIndex == other._hasEndIndex
               && _beginFileIndex == other._beginFileIndex
               && _beginLineIndex == other._beginLineIndex
               && _beginCharIndex == other._beginCharIndex
               && _endFileIndex == other._endFileIndex
               && _endLineIndex == other._endLineIndex
               && _endCharIndex == other._endCharIndex;
    }
}
