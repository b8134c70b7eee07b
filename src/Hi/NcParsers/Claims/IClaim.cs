using Hi.Geom;

namespace Hi.NcParsers.Claims
{
    /// <summary>
    /// クレームを示すインターフェイスです。
    /// </summary>
    /// <remarks>
    /// 解析の結果の制御命令の表現で用います。<br/>
    /// 制御インデックスの「単位」です。<br/>
    /// 旧COORINDEXに対応したものです。<br/>
    /// クレームを受け取って命令を表現します。
    /// </remarks>
    [Obsolete]
    public interface IClaim { }

    /// <summary>
    /// 座標変換を購読します。
    /// </summary>
    [Obsolete]
    public interface ICoordinateTransformationClaim : IClaim
    {
        /// <summary>
        /// ワークの座標系上の座標を、機械の座標系上の座標に変えます。
        /// </summary>
        Mat4d PosTransformMat4d { get; }

        /// <summary>
        /// 機械の座標系上の座標を、ワークの座標系上の座標に変えます。
        /// </summary>
        Mat4d CdnTransformMat4d { get; }
    }

    /// <summary>
    /// 座標の並行移動を購読します。
    /// </summary>
    [Obsolete]
    public interface ICoordinateTranslationClaim : ICoordinateTransformationClaim
    {
        /// <summary>
        /// 並行移動座標値。
        /// </summary>
        Vec3d PointTranslationXyz { get; }
    }

    /// <summary>
    /// 座標を表す文言の表示に関するフラグのクレームです。<br/>
    /// (文言の破棄ができるかもしれません。)
    /// </summary>
    [Obsolete]
    public interface ICoordinateMarkClaim : IClaim, IModalFlagClaim { object CoordinateMark { get; } }

    /// <summary>
    /// 工具を購読します。
    /// </summary>
    [Obsolete]
    public interface IToolClaim : IClaim
    {
        /// <summary>
        /// 工具
        /// </summary>
        object? T { get; set; }
    }

    /// <summary>
    /// 段取り工具を購読します。
    /// </summary>
    [Obsolete]
    public interface IPreparedToolClaim : IClaim
    {
        /// <summary>
        /// 段取り工具
        /// </summary>
        object? PreparedT { get; set; }
    }

    /// <summary>
    /// 停止するクレームのインターフェイスです。
    /// </summary>
    [Obsolete]
    public interface IPauseClaim : IClaim
    {
        /// <summary>
        /// 停止する時間
        /// </summary>
        public TimeSpan PauseDuration { get; }
    }

    /// <summary>
    /// プログラム座標系で示されることを購読します。
    /// </summary>
    [Obsolete]
    public interface IProgramXyzClaim : IClaim
    {
        /// <summary>
        /// プログラム座標系で示される座標。
        /// </summary>
        Vec3d ProgramXyz { get; set; }
    }

    /// <summary>
    /// 機械原点で示されることを購読します。
    /// </summary>
    [Obsolete]
    public interface IMcXyzClaim : IClaim
    {
        /// <summary>
        /// 機械原点で示される座標。
        /// </summary>
        Vec3d McXyz { get; set; }
    }

    /// <summary>
    /// 機械座標(Machine Coordinate)を購読します。
    /// </summary>
    [Obsolete]
    public interface IMcXyzabcClaim : IClaim, DrameLio.Xyzabc.ISetMcXyzabc, DrameLio.Xyzabc.IGetMcXyzabc, IMcXyzClaim
    {
        /// <summary>
        /// 機械座標
        /// </summary>
        new DVec3d McXyzabc { get; set; }
    }

    /// <summary>
    /// 高さオフセットを購読します。
    /// </summary>
    [Obsolete]
    public interface IHeightOffsetClaim : IClaim
    {
        /// <summary>
        /// 高さオフセット
        /// </summary>
        double HeightOffset_mm { get; set; }
    }

    /// <summary>
    /// モーダルフラグです。
    /// </summary>
    [Obsolete]
    public interface IModalFlagClaim : IClaim { object[] ModalFlags { get; } }

    /// <summary>
    /// クレームのハブです。
    /// </summary>
    [Obsolete]
    public interface IHubClaim : IClaim
    {
        /// <summary>
        /// ソース命令のリストです。
        /// </summary>
        List<Semantics.INcSemantic> SourceSemanticList { get; }

        /// <summary>
        /// ソースを表すパスです。
        /// </summary>
        List<string> JsonPathList { get; }
    }

    /// <summary>
    /// メッセージのクレームです。
    /// </summary>
    [Obsolete]
    public interface IMessageClaim : IClaim
    {
        /// <summary>
        /// 複合タグ付きメッセージです。
        /// </summary>
        Hi.Common.Messages.MultiTagMessage MultiTagMessage { get; set; }
    }

    /// <summary>
    /// 位置決め方式のクレームです。
    /// </summary>
    [Obsolete]
    public interface IPositioningModeClaim : IClaim
    {
        /// <summary>
        /// 位置決め方式(絶対値、相対値)
        /// </summary>
        PositioningMode AbsRelCoordinateMode { get; set; }
    }
}
