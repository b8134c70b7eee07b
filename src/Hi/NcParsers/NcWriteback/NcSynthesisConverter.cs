/*
 * Turns source syntax pieces into an NcConversion using a sentence composer built from the stored
 * factory. Field initializers run in order, so a null factory throws before the factory is invoked
 * once to read TargetBrand. Create chooses the Siemens composer only when the unwrapped
 * dependencies name Siemens as the brand, and falls back to Fanuc otherwise. Convert builds a new
 * composer, feeds it each source piece, and pairs every composed line with the source piece it
 * came from. Trailer lines are added at the end.
 */
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// Cnc用に指定した<see cref="INcSentenceComposer"/>を使って <see cref="SyntaxPiece"/> をもとに<see cref="NcConversion"/>を生成するインスタンスを提供します。
/// </summary>
/// <remarks>
/// コンストラクター
/// ＜使用元＞
/// ・<see cref="CreateFanuc"/>
/// ・<see cref="CreateSiemens"/>
/// ・<see cref="Create"/>
/// </remarks>
/// <param name="composerFactory"><see cref="INcSentenceComposer"/>の生成デリゲート</param>
public class NcSynthesisConverter(Func<INcSentenceComposer> composerFactory) : INcPieceConverter
{
    /// <summary>
    /// <see cref="INcSentenceComposer"/>の生成デリゲート
    /// </summary>
    private readonly Func<INcSentenceComposer> factory = composerFactory ?? throw new ArgumentNullException(nameof(composerFactory));

    /// <summary>
    /// 生成される<see cref="INcSentenceComposer"/>の対象ブランド名
    /// </summary>
    private readonly string targetBrand = composerFactory.Invoke().TargetBrand;

    /// <summary>
    /// Fanuc用のコンバーターを生成します。
    /// </summary>
    /// <returns></returns>
    public static NcSynthesisConverter CreateFanuc() => new(() => new FanucNcSentenceComposer());

    /// <summary>
    /// Siemens用のコンバーターを生成します。
    /// </summary>
    /// <returns></returns>
    public static NcSynthesisConverter CreateSiemens() => new(() => new SiemensNcSentenceComposer());

    /// <summary>
    /// Nc依存関係（<see cref="CncBrandDependency"/>）を調べて、
    /// 生成先に適したコンバーターを生成します。
    /// </summary>
    /// <param name="targetNcDependencyList"></param>
    /// <returns></returns>
    public static NcSynthesisConverter Create(IEnumerable<INcDependency> targetNcDependencyList)
    {
        // A null dependency list yields a null brand here, and null is not Siemens, so it also
        // falls back to Fanuc.
        var dependencyList = EntryList(targetNcDependencyList);
        // 実行ランナーのブランドが Siemens でない場合は Fanuc にフォールバックする
        if (BrandOf(dependencyList) != CncBrandDependency.Siemens)
            return CreateFanuc();

        // The Siemens composer is rebuilt from the unwrapped list each time the factory runs: once
        // at construction, then once per Convert.
        return new(() => SiemensNcSentenceComposer.CreateFor(dependencyList));
    }

    /// <summary>
    /// Nc依存関係から実行ランナーのブランド名を返します。
    /// </summary>
    /// <param name="targetNcDependencyList"></param>
    /// <returns></returns>
    public static string? RunnerBrandOf(IEnumerable<INcDependency> targetNcDependencyList)
        => BrandOf(EntryList(targetNcDependencyList));

    /// <summary>
    /// Proxies are replaced by the dependency they return, and null entries are dropped. A null
    /// input gives null instead of an empty list.
    /// </summary>
    private static List<INcDependency>? EntryList(IEnumerable<INcDependency>? dependency)
        => dependency?.Select(d => d is INcDependencyProxy p ? p.GetNcDependency() : d)
                      .Where(d => d is not null).ToList();

    /// <summary>
    /// Only the first CncBrandDependency counts; with none, the brand is null.
    /// </summary>
    private static string? BrandOf(List<INcDependency>? dependency)
        => dependency?.OfType<CncBrandDependency>().FirstOrDefault()?.Brand;

    /// <summary>
    /// <see cref="INcSentenceComposer"/>の生成デリゲート
    /// </summary>
    public Func<INcSentenceComposer> ComposerFactory => factory;

    /// <summary>
    /// 変換先テキストのブランド対象名
    /// </summary>
    public string TargetBrand => targetBrand;

    /// <summary>
    /// 指定ブランドのランナーがこのインスタンスの変換先文を読み得るかを返します。
    /// </summary>
    public bool WritesTextReadBy(string? brand)
    {
        // A null or empty brand is treated as Unknown.
        if (!string.IsNullOrEmpty(brand)) { }
        else brand = CncBrandDependency.Unknown;

        // && binds tighter than ||. A Fanuc runner matches a Fanuc target, and it also matches an
        // Unknown target; a Siemens runner does not match a Fanuc target.
        return brand == TargetBrand
            || TargetBrand == CncBrandDependency.Unknown
            && brand is CncBrandDependency.Fanuc or CncBrandDependency.Siemens;
    }

    /// <summary>
    /// 文字列引数列の列挙について整形文に変換する。
    /// </summary>
    /// <param name="syntaxPieces">変換元の<see cref="SyntaxPiece"/>列挙インスタンス</param>
    /// <param name="dstPieceFactory">変換先の<see cref="SyntaxPiece"/>生成要素</param>
    /// <param name="conversionProgress">整形処理エラー監視機</param>
    /// <returns></returns>
    public NcConversion Convert(IEnumerable<SyntaxPiece> syntaxPieces, NcDstPieceFactory dstPieceFactory, NcDiagnosticProgress conversionProgress)
    {
        // A new composer is created for each call, so state such as SourcePieceOfTheLineYielded
        // starts fresh.
        var textCompose = ComposerFactory();
        var conversion = new NcConversion { DstFilePath = dstPieceFactory.DstFilePath };

        SyntaxPiece? lastPiece = null;
        foreach (var src in syntaxPieces)
        {
            lastPiece = src;
            // Takes the file path of the first piece that has one.
            conversion.SrcFilePath ??= src?.Sentence?.FilePath;
            // SourcePieceOfTheLineYielded is read right after each yielded line, so a composer can
            // attribute a line to another piece. When it is null, the line is attributed to the
            // current piece.
            foreach (var line in textCompose.ComposeLines(src, conversionProgress))
                conversion.Add(textCompose.SourcePieceOfTheLineYielded ?? src, dstPieceFactory.Create(line));
        }

        // Trailer lines go to lastPiece when the composer names no piece; with no input pieces
        // this is null.
        foreach (var line in textCompose.ComposeTrailerLines(conversionProgress))
            conversion.Add(textCompose.SourcePieceOfTheLineYielded ?? lastPiece, dstPieceFactory.Create(line));

        return conversion;
    }
}
