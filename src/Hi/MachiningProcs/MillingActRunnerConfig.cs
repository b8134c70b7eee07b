/*
 * Holds the settings for a milling analysis run: whether deflection transformation is used, which
 * machining-motion resolution algorithm applies, and the initial spindle temperature. The static
 * constructor registers the XML constructor with XFactory under XName, so a stored config element
 * can rebuild an instance. MakeXmlSource writes the same three child elements back. When reading,
 * a MachiningMotionResolution element takes priority over a RotaryMachiningMotionResolution one,
 * and any element that is missing leaves its default in place.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Physics;
using System.Xml;
using System.Xml.Linq;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// 切削加工解析の設定。
    /// </summary>
    public class MillingActRunnerConfig
        : IMakeXmlSource
    {
        /// <summary>
        /// XML ファクトリへ登録します。
        /// </summary>
        static MillingActRunnerConfig()
        {
            // The results are discarded; these reads only touch each resolution type so that its
            // static initialization can run before config elements are parsed.
            _ = Numerical.MachiningMotionResolutionUtils.FeedPerCycleMachiningMotionResolution.XName;
            _ = Numerical.MachiningMotionResolutionUtils.FeedPerToothMachiningMotionResolution.XName;
            _ = Numerical.MachiningMotionResolutionUtils.FixedMachiningMotionResolution.XName;
            // The factory ignores its third and fourth arguments and passes the second one through
            // as the base directory for relative paths.
            XFactory.Regs.Add(XName, (e, p1, p2, args) => new MillingActRunnerConfig(e, p1));
        }

        /// <summary>
        /// X 構成要素名を返します。
        /// </summary>
        public static string XName => Nms.XConfig;

        /// <summary>
        /// 既定値でインスタンスを生成します。
        /// </summary>
        public MillingActRunnerConfig()
        {
        }

        /// <summary>
        /// たわみ変換を使うかどうか。
        /// </summary>
        public bool EnableDeflectionTransformation
        {
            get => enableDeflectionTransformation;
            set => enableDeflectionTransformation = value;
        }
        /// <summary>
        /// Defaults to false and stays false when the XML has no matching element.
        /// </summary>
        private bool enableDeflectionTransformation = false;

        /// <summary>
        /// リソルーションのアルゴリズム。
        /// </summary>
        private Numerical.MachiningMotionResolutionUtils.IMachiningMotionResolution machiningMotionResolution
            = new Numerical.MachiningMotionResolutionUtils.FeedPerCycleMachiningMotionResolution();

        /// <summary>
        /// Defaults to a FeedPerCycle resolution. A null value is tolerated on output because
        /// MakeXmlSource uses ?. and then writes an empty element.
        /// </summary>
        internal Numerical.MachiningMotionResolutionUtils.IMachiningMotionResolution MachiningMotionResolution
        {
            get => machiningMotionResolution;
            set => machiningMotionResolution = value;
        }

        /// <summary>
        /// スピンドルの初期温度[K]を取得設定します。
        /// </summary>
        public double InitSpindleTemperature_K
        {
            // The backing field holds Kelvin. Its default is 35 °C passed through CtoK.
            get => initSpindleTemperature_K;
            set => initSpindleTemperature_K = value;
        }

        /// <summary>
        /// スピンドルの初期温度[K]。
        /// </summary>
        private double initSpindleTemperature_K = TemperatureUtil.CtoK(35);

        /// <summary>
        /// スピンドルの初期温度[℃]を取得設定します。 
        /// </summary>
        public double InitSpindleTemperature_C
        {
            // Celsius is derived from the Kelvin field on every read, and a Celsius write is
            // stored as Kelvin, so the two views cannot drift apart.
            get => TemperatureUtil.KtoC(InitSpindleTemperature_K);
            set => InitSpindleTemperature_K = TemperatureUtil.CtoK(value);
        }

        #region XML 入出力

        /// <summary>
        /// XML 要素から構成情報を抽出するインスタンスを生成します。
        /// </summary>
        /// <param name="src">構成元となる X 要素。</param>
        /// <param name="baseDirectory">相対パスの基点とするディレクトリ。</param>
        public MillingActRunnerConfig(XElement src, string baseDirectory)
        {
            // たわみ変換を使うかどうか。
            if (src.Element(Nms.EnableDeflectionTransformation) is { } xEnableDeflectionTransformation)
                EnableDeflectionTransformation = XmlConvert.ToBoolean(xEnableDeflectionTransformation.Value);

            // リソルーションのアルゴリズム。
            if (src.Element(Nms.MachiningMotionResolution) is { } xMachiningMotionResolution)
                MachiningMotionResolution = XFactory.GenByChild<Numerical.MachiningMotionResolutionUtils.IMachiningMotionResolution>(
                    xMachiningMotionResolution, baseDirectory);
            else if (src.Element(Nms.RotaryMachiningMotionResolution) is { } xRotaryMachiningMotionResolution)
                MachiningMotionResolution = XFactory.GenByChild<Numerical.MachiningMotionResolutionUtils.IMachiningMotionResolution>(
                    xRotaryMachiningMotionResolution, baseDirectory);

            // スピンドルの初期温度[℃]。
            if (src.Element(Nms.XinitSpindleTemperature) is { } xInitSpindleTemperature)
                InvokeUtil.SelfInvoke(xInitSpindleTemperature, SetInitSpindleTemperature);
            double SetInitSpindleTemperature(XElement b)
            {
                // The assignment expression returns the Celsius value that was just set.
                return InitSpindleTemperature_C = XmlConvert.ToDouble(b.Value);
            }
        }

        /// <summary>
        /// XML 要素へ変換します。
        /// </summary>
        /// <param name="baseDirectory">相対パスの基点とするディレクトリ。</param>
        /// <param name="relFile">relDir を基点とする xml のファイル名。</param>
        /// <param name="exhibitionOnly">
        /// 保存用であり、見た目さえ保てればいいのならば {true}。
        /// アイテムのソースのパス以下のファイルを相対パスへ置き換えるのならば {true}。
        /// 円滑な処理のスキップ等を優先してコンテンツが不足しても構わないのならば {true}。
        /// </param>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // XElement turns the bool into "true" or "false", which XmlConvert.ToBoolean reads
            // back. The temperature is written in Celsius, matching the reader. The resolution
            // element gets a null relFile.
            return new XElement(
                XName,
                new XElement(Nms.EnableDeflectionTransformation, EnableDeflectionTransformation),
                new XElement(Nms.MachiningMotionResolution, MachiningMotionResolution?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
                new XElement(Nms.XinitSpindleTemperature, InitSpindleTemperature_C)
                );
        }

        #endregion
    }
}
