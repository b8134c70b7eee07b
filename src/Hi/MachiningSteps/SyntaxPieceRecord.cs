using System;
using Hi.NcParsers;

namespace Hi.MachiningSteps;

/// <summary>Retained parsed syntax plus optional compact public-JSON representation.</summary>
public sealed class SyntaxPieceRecord
{
  /// <summary>Retained public syntax-sentence snapshot.</summary>
  public SentenceSnapshot Sentence { get; }

  /// <summary>Retained physical sentence index.</summary>
  public int SentenceIndex => Sentence.SentenceIndex;

  /// <summary>Compact UTF-8 JSON bytes; empty when <see cref="HasJson"/> is false.</summary>
  public ReadOnlyMemory<byte> CompactUtf8Json { get; }

  /// <summary>Whether <see cref="CompactUtf8Json"/> contains a real cached payload.</summary>
  public bool HasJson { get; }

  public SyntaxPieceRecord(
    SentenceSnapshot sentence,
    ReadOnlyMemory<byte> compactUtf8Json,
    bool hasJson)
  {
    Sentence = sentence ?? throw new ArgumentNullException(nameof(sentence));
    CompactUtf8Json = compactUtf8Json;
    HasJson = hasJson;
  }

  /// <summary>Builds a JSON-bearing record from a parsed piece.</summary>
  public static SyntaxPieceRecord Of(NcParsers.Syntaxs.SyntaxPiece piece)
  {
    if (piece is null)
      throw new ArgumentNullException(nameof(piece));

    ReadOnlyMemory<byte> json = piece.GetJsonBytes(out bool hasJson);
    return new SyntaxPieceRecord(SentenceSnapshot.Of(piece), json, hasJson);
  }
}
