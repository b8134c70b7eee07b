/*
 * Converts the lines of one NC program into successive linked lists, where each stage consumes the
 * previous one. runlines tags every line with FileIndexOnRunCommand and a zero-based line number.
 * makeSentences groups consecutive lines into sentences through Segmenter. makeSyntaxPieces seeds
 * a JSON object with each sentence's block text and passes it through NcSyntaxList, and
 * makeClaimPieces hands the results to ClaimBuilderList. Progress and per-piece errors go to the
 * SessionMessageHost, and a failing syntax or builder does not stop the run.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.MachiningProcs;
using DrameLio.SoftParsers.Raws;
using DrameLio.SoftParsers.Semantics;
using DrameLio.SoftParsers.Syntaxs;
using System.Text.Json.Nodes;


namespace DrameLio.SoftParsers;
public partial class SoftNcRunner : IControlRunner
{
    public ISegmenter Segmenter { get; set; } = new HeidenhainSegmenter();
    public List<SyntaxBased.INcSyntax> NcSyntaxList { get; set; } = NcSyntaxUtil.MixedNcSyntaxList;
    public List<Semantics.INcSemantic> ClaimBuilderList { get; set; } = new([new McAbcCyclicPathSemantic()]);
    /// <summary>
    /// Stamped into every IndexedFileLine that runlines creates; ResetFileIndex sets it back to
    /// zero.
    /// </summary>
    public int FileIndexOnRunCommand { get; private set; } = 0;
    public void ResetFileIndex()
    {
        FileIndexOnRunCommand = 0;
    }

    private LinkedList<IndexedFileLine> runlines(string relFilePath, IEnumerable<string> lines, SessionMessageHost sessionMessageHost, CancellationToken cancellationToken)
    {
        var linkLines = new LinkedList<IndexedFileLine>();
        var counter = 0;
        // Numbering is zero-based and counter ends as the number of lines read, so a cancelled
        // read returns and reports only the lines taken so far.
        foreach (var line in lines)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            IndexedFileLine indexedFileLine = new(FileIndexOnRunCommand, relFilePath, counter++, line);
            linkLines.AddLast(indexedFileLine);
        }
        sessionMessageHost.ReportProgress($"讀入 {relFilePath} 合計 {counter}");
        return linkLines;
    }
    private LinkedList<Sentence> makeSentences(LinkedList<IndexedFileLine> lines,SessionMessageHost sessionMessageHost,CancellationToken cancellationToken)
    {
        sessionMessageHost.ReportProgress($"切分程式積塊 by {Segmenter.Name} ...");
        LinkedList<Sentence> sentenceList = [];
        var lnode = lines.First;
        while (lnode != null)
        {
            // The segment runs from head up to but excluding next, and a null next ends the loop.
            // For lines A, B, C with head A and next C, the sentence holds A and B, and the next
            // pass starts at C.
            Segmenter.GetSegment(lnode, out var head, out var next);
            if (next == head.Next) //only 1 item
            {
                sentenceList.AddLast(new Sentence(head.Value));
            }
            else
            {
                sentenceList.AddLast(new Sentence([.. head.Enumerate().TakeWhile(c => c != next).Select(a => a.Value)]));
            }
            lnode = next;
            // Checked after the sentence is added, so a cancelled run still returns the sentences
            // built so far.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
        }
        sessionMessageHost.ReportProgress($"切分出 {sentenceList.Count}");
        return sentenceList;
    }
    private LinkedList<SyntaxPiece> makeSyntaxPieces(LinkedList<Sentence> sentences, SessionMessageHost sessionMessageHost, CancellationToken cancellationToken)
    {
        LinkedList<SyntaxPiece> syntaxPieces = [];
        for (var node = sentences.First; node != null; node = node.Next)
        {
            JsonObject jObj = new() { [IJsonDisplayAble.jNameBlock] = node.Value.BlockText };
            syntaxPieces.AddLast(new SyntaxPiece(node.Value, jObj));
        }
        // Syntaxes run in list order, each over every piece, and each receives the object left by
        // the one before it, so reordering NcSyntaxList changes what later syntaxes see.
        foreach (var syntax in NcSyntaxList)
        {
            sessionMessageHost.ReportProgress($"語法 {syntax.Name} 工作中...");
            for (var node = syntaxPieces.First; node != null; node = node.Next)
            {
                try
                {
                    node.Value.JsonObject = syntax.ToArranged(node.Value.JsonObject);
                }
                catch (Exception ex)
                {
                    // The piece keeps the object it had before this syntax, and the remaining
                    // pieces and syntaxes still run.
                    sessionMessageHost.ReportError($"語法 {syntax.Name} 工作失敗, 輸入: {node.Value.JsonObject}, 錯誤訊息: {ex}");
                }
            }
            sessionMessageHost.ReportProgress($"語法 {syntax.Name} 工作OK");
        }
        return syntaxPieces;
    }
    private LinkedList<ClaimPiece> makeClaimPieces(LinkedList<SyntaxPiece> syntaxPieces, SessionMessageHost sessionMessageHost, CancellationToken cancellationToken)
    {
        LinkedList<ClaimPiece> claimPieces = [];
        foreach (var syntaxPiece in syntaxPieces)
        {
            claimPieces.AddLast(new ClaimPiece(syntaxPiece.Sentence, syntaxPiece.JsonObject));
        }
        foreach (var builder in ClaimBuilderList)
        {
            sessionMessageHost.ReportProgress($"語意 {builder.DisplayName} 工作中...");
            for (var node = claimPieces.First; node != null; node = node.Next)
            {
                try
                {
                    // The builder receives the list node rather than the piece, so it can reach
                    // neighbouring pieces through Previous and Next.
                    builder.Build(node);
                }
                catch (Exception ex)
                {
                    sessionMessageHost.ReportError($"語意 {builder.DisplayName} 工作失敗, 輸入: {node.Value}, 錯誤訊息: {ex}");
                }
            }
            sessionMessageHost.ReportProgress($"語意 {builder.DisplayName} 工作OK");
        }
        return claimPieces;
    }
}
