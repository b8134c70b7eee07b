/*
 * Holds and evaluates a cutting-parameter model for a tool edge whose rake face is not flat. Each
 * flute form has a grid of 3D vectors over a normal angle and an angular position around a circle,
 * plus one tip vector and one plough vector. Values are loaded from XML and written back through
 * XmlUtil, and `Reg` hooks the loader into an XFactory. `GetLocalRakeFaceCuttingPara` interpolates
 * the grid into a `RakeFaceCuttingPara3d` for a given direction. The flat index accessors and
 * `GenUnitParas` expose every scalar in one fixed order, so fitting code can handle the model as a
 * plain vector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.RakeFaceCuttingParas
{
    /// <summary>
    /// すくい面が非平坦である三次元切削力解析における工具刃部の特性を与える写像
    /// </summary>
    public class RakeFaceCuttingParaMap : IMakeXmlSource, ICuttingPara, IGetCuttingPara, INameNote, ICloneable
    {
        /// <summary>
        /// Adds this type's loader to the given factory, or to XFactory.Default when none is
        /// passed. RakeFaceCuttingPara3d is registered too, because Load can return that type
        /// instead of a map.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
                factory = XFactory.Default;
            RakeFaceCuttingPara3d.Reg(factory);
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => Load(src, baseDirectory));
            factory.Generators.TryAdd("RakeFaceCuttingParaMap", (src, baseDirectory, relFile, progress, res) => Load(src, baseDirectory));
        }

        /// <summary>
        /// 分割数が0の単一刃形であれば<see cref="RakeFaceCuttingPara3d"/>として読み込む
        /// </summary>
        private static ICuttingPara Load(XElement src, string baseDirectory)
        {
            var map = new RakeFaceCuttingParaMap(src, baseDirectory);
            // A map with one flute form and no divisions holds only a tip and a plough vector, so
            // it is returned as a plain RakeFaceCuttingPara3d that keeps the name and note. For
            // example, counts (1,0,0) give a 3d para, while counts (1,1,4) stay a map.
            if (map.FluteFormNum == 1 && map.NAngleDivisionNum == 0 && map.EcAngleDivisionNum == 0)
                return new RakeFaceCuttingPara3d(map.TipParas[0], map.PloughParas[0], double.NaN) { Name = map.Name, Note = map.Note };
            return map;
        }
    
        // 名付けと記録
        public string Name { get; set; }
        public string Note { get; set; }

        // 本来のデータ
        public Vec3d[,,] CircleParas { get; }
        /// <summary>
        /// Holds one vector per flute form; it is the grid value at normal angle 0 (see A).
        /// </summary>
        public Vec3d[] TipParas { get; }
        /// <summary>
        /// Holds one vector per flute form; it is passed unchanged into every RakeFaceCuttingPara3d
        /// that this map returns.
        /// </summary>
        public Vec3d[] PloughParas { get; }
        /// <summary>
        /// The three counts are read from the dimensions of CircleParas, so they change only when
        /// that array is replaced.
        /// </summary>
        public int FluteFormNum => CircleParas.GetLength(0);
        public int NAngleDivisionNum => CircleParas.GetLength(1);
        public int EcAngleDivisionNum => CircleParas.GetLength(2);
        /// <summary>
        /// The N normal-angle divisions cover 0 to π/2. For example, N = 3 gives 30°, and grid
        /// index N lands on 90°. When N is 0 the result is infinite, which is why
        /// GetLocalRakeFaceCuttingPara checks N before using it.
        /// </summary>
        public double NAngleInterval_rad => Math.PI / (2 * NAngleDivisionNum);
        public double NAngleInterval_deg => NAngleInterval_rad.ToDeg();
        /// <summary>
        /// The circle is split evenly over a full turn. For example, 4 divisions give 90° steps.
        /// </summary>
        public double EcAngleInterval_rad => 2 * Math.PI / EcAngleDivisionNum;
        public double EcAngleInterval_deg => EcAngleInterval_rad.ToDeg();
        /// <summary>
        /// 格納領域を確保し0ベクトルで初期化する
        /// </summary>
        /// <param name="fluteFormNum"></param>
        /// <param name="nAngleDivisionNum"></param>
        /// <param name="ecAngleDivisionNum"></param>
        public RakeFaceCuttingParaMap(int fluteFormNum, int nAngleDivisionNum, int ecAngleDivisionNum)
        {
            // Every grid cell and every per-flute vector starts as Vec3d.Zero, so a new map
            // evaluates to zero everywhere. CloneTemplate and _GenUnitPara rely on this.
            CircleParas = new Vec3d[fluteFormNum, nAngleDivisionNum, ecAngleDivisionNum];
            for (int i = 0; i < fluteFormNum; i++)
                for (int j = 0; j < nAngleDivisionNum; j++)
                    for (int k = 0; k < ecAngleDivisionNum; k++)
                        CircleParas[i, j, k] = Vec3d.Zero;
            TipParas = Enumerable.Range(0, fluteFormNum).Select(i => Vec3d.Zero).ToArray();
            PloughParas = Enumerable.Range(0, fluteFormNum).Select(i => Vec3d.Zero).ToArray();
        }
        #region メンバのIO
        static public string XName => "RakeFaceCuttingParaMap";
        public string XmlSourceFile { get; set; }
        /// <summary>
        /// Reads the map from XML. The counts come from the FluteFormNum, NAngleDivisionNum and
        /// EcAngleDivisionNum elements, and each vector section is optional and becomes zeros when
        /// it is absent.
        /// </summary>
        public RakeFaceCuttingParaMap(XElement src, string baseDirectory)
        {
            // src is replaced by what XmlUtil.LoadFromFileRef returns. The file it reports is kept
            // in XmlSourceFile, which MakeXmlSource later passes to XmlUtil.SaveToFileRef.
            src = XmlUtil.LoadFromFileRef(src, baseDirectory, out var srcFile);
            XmlSourceFile = srcFile;

            // Name
            if (src.Element("Name") != null)
                Name = src.Element("Name").Value;

            // Note
            if (src.Element("Note") != null)
                Note = src.Element("Note").Value;

            // section CircleParas
            int fluteFormNum = int.Parse(src.Element("FluteFormNum").Value);
            int nAngleDivisionNum = int.Parse(src.Element("NAngleDivisionNum").Value);
            int ecAngleDivisionNum = int.Parse(src.Element("EcAngleDivisionNum").Value);
            // The array is sized from the declared counts, not from how many child elements
            // follow.
            CircleParas = new Vec3d[fluteFormNum, nAngleDivisionNum, ecAngleDivisionNum];
            XElement circleParasElement = src.Element("CircleParas");
            if (circleParasElement != null)
            {
                int fluteFormIndex = 0;
                // Children are placed by their order, with one counter per nesting level. The
                // XComment labels written by MakeXmlSource are skipped, because Elements returns
                // only elements.
                foreach (XElement fluteFormElement in circleParasElement.Elements("FluteForm"))
                {
                    int nAngleIndex = 0;
                    foreach (XElement nAngleElement in fluteFormElement.Elements("NAngleElement"))
                    {
                        int ecAngleIndex = 0;
                        foreach (XElement ecAngleElement in nAngleElement.Elements("EcAngleElement"))
                        {
                            // Each cell's text is parsed as comma-separated vector components
                            // through the CsvText setter.
                            CircleParas[fluteFormIndex, nAngleIndex, ecAngleIndex] = new Vec3d() { CsvText = ecAngleElement.Value };
                            ecAngleIndex++;
                        }
                        nAngleIndex++;
                    }
                    fluteFormIndex++;
                }
            }
            else
            {
                for (int i = 0; i < fluteFormNum; i++)
                    for (int j = 0; j < nAngleDivisionNum; j++)
                        for (int k = 0; k < ecAngleDivisionNum; k++)
                            CircleParas[i, j, k] = Vec3d.Zero;
            }

            // section TipParas
            TipParas = new Vec3d[fluteFormNum];
            XElement tipParasElement = src.Element("TipParas");
            if (tipParasElement != null)
            {
                int fluteFormIndex = 0;
                foreach (XElement fluteFormElement in tipParasElement.Elements("FluteForm"))
                {
                    TipParas[fluteFormIndex] = new Vec3d() { CsvText = fluteFormElement.Value };
                    fluteFormIndex++;
                }
            }
            else
            {
                // FluteFormNum reads the first dimension of CircleParas, so CircleParas must be
                // assigned before this loop.
                for (int i = 0; i < FluteFormNum; i++)
                    TipParas[i] = Vec3d.Zero;
            }

            // section PloughParas
            PloughParas = new Vec3d[fluteFormNum];
            XElement ploughParasElement = src.Element("PloughParas");
            if (ploughParasElement != null)
            {
                int fluteFormIndex = 0;
                foreach (XElement fluteFormElement in ploughParasElement.Elements("FluteForm"))
                {
                    PloughParas[fluteFormIndex] = new Vec3d() { CsvText = fluteFormElement.Value };
                    fluteFormIndex++;
                }
            }
            else
            {
                for (int i = 0; i < FluteFormNum; i++)
                    PloughParas[i] = Vec3d.Zero;
            }
        }

        /// <summary>
        /// Writes the name, note, counts and all three vector sections, with each value formatted
        /// to four decimals. It then hands the element to XmlUtil.SaveToFileRef together with
        /// XmlSourceFile. The constructor reads this layout back by position.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // CircleParas
            XElement circleParasElement = new XElement("CircleParas");
            for (int i = 0; i < FluteFormNum; i++)
            {
                XElement fluteFormElement = new XElement("FluteForm");
                circleParasElement.Add(new XComment($"FluteFormIndex={i}"), fluteFormElement);
                for (int j = 0; j < NAngleDivisionNum; j++)
                {
                    XElement nAngleElement = new XElement("NAngleElement");
                    // The label uses j+1 because CircleParas index j is normal-angle grid index
                    // j+1; grid index 0 is the tip. For example, with N = 3 the first ring is
                    // labelled 30.0000.
                    fluteFormElement.Add(new XComment($"nAngle={(j+1) * NAngleInterval_deg:F4}"), nAngleElement);
                    for (int k = 0; k < EcAngleDivisionNum; k++)
                    {
                        XElement ecAngleElement = new XElement("EcAngleElement", string.Join(", ",
                            CircleParas[i, j, k].GetCsvText("F4")
                            ));
                        // Circle positions start at 0°. For example, with 4 divisions the labels
                        // are 0, 90, 180 and 270.
                        nAngleElement.Add(new XComment($"ecAngle={k * EcAngleInterval_deg:F4}"), ecAngleElement);
                    }
                }
            }

            // TipParas
            XElement tipParasElement = new XElement("TipParas");
            for (int i = 0; i < FluteFormNum; i++)
            {
                XElement fluteFormElement = new XElement("FluteForm", TipParas[i].GetCsvText("F4"));
                tipParasElement.Add(new XComment($"FluteFormIndex={i}"), fluteFormElement);
            }

            // PloughParas
            XElement ploughParasElement = new XElement("PloughParas");
            for (int i = 0; i < FluteFormNum; i++)
            {
                XElement fluteFormElement = new XElement("FluteForm", PloughParas[i].GetCsvText("F4"));
                ploughParasElement.Add(new XComment($"FluteFormIndex={i}"), fluteFormElement);
            }

            // 出力
            return XmlUtil.SaveToFileRef(
                    new XElement("RakeFaceCuttingParaMap",
                            new XElement("Name", Name),
                            new XElement("Note", Note),
                            new XElement("FluteFormNum", FluteFormNum),
                            new XElement("NAngleDivisionNum", NAngleDivisionNum),
                            new XElement("EcAngleDivisionNum", EcAngleDivisionNum),
                            circleParasElement,
                            tipParasElement,
                            ploughParasElement
                        )
                    , baseDirectory, XmlSourceFile, exhibitionOnly
                );
        }
        /// <summary>
        /// Keeps only the three counts, with no name, note or vectors.
        /// </summary>
        public XElement ToTemplateXElement()
        {
            return
                new XElement("RakeFaceCuttingParaMap",
                        new XElement("FluteFormNum", FluteFormNum),
                        new XElement("NAngleDivisionNum", NAngleDivisionNum),
                        new XElement("EcAngleDivisionNum", EcAngleDivisionNum)
                    );
        }
        /// <summary>
        /// The three arrays are assigned by reference, so a clone and its source share their
        /// vectors, and writes made through one show in the other.
        /// </summary>
        public RakeFaceCuttingParaMap(RakeFaceCuttingParaMap source)
        {
            this.XmlSourceFile = source.XmlSourceFile;
            this.Name = source.Name;
            this.Note = source.Note;
            this.CircleParas = source.CircleParas;
            this.TipParas = source.TipParas;
            this.PloughParas = source.PloughParas;
        }
        public object Clone()
        {
            return new RakeFaceCuttingParaMap(this);
        }
        #endregion メンバのIO
        #region ICuttingParaの要求する予約済および通則的な実装
        /// <summary>
        /// This is the scalar count of the flat layout: every circle cell, then one tip and one
        /// plough vector per flute form, each with Vec3d.ElementNum components.
        /// </summary>
        public int ElementNum => (CircleParas.Length + TipParas.Length + PloughParas.Length) * Vec3d.ElementNum;
        /// <summary>
        /// Writes one scalar of the flat layout. The circle block comes first, in row-major order
        /// (flute form, normal index, circle index, component), followed by the tip block and then
        /// the plough block. GetElementByIndex decodes the same way.
        /// </summary>
        public void SetElementByIndex(int elementIndex, double v)
        {
            if (elementIndex < CircleParas.Length * Vec3d.ElementNum)
            {
                // Example with E = Vec3d.ElementNum and counts (2,2,4): each flute-form stride is
                // 8E and each normal stride is 4E. Index 13E+2 then decodes to flute form 1,
                // normal index 1, circle index 1 and component 2.
                int fluteFormFold = CircleParas.GetLength(1) * CircleParas.GetLength(2) * Vec3d.ElementNum;
                int nAngleFold = CircleParas.GetLength(2) * Vec3d.ElementNum;

                int fluteFormIndex = elementIndex / fluteFormFold;
                int nAngleIndex = (elementIndex % fluteFormFold) / nAngleFold;
                int ecAngleIndex = (elementIndex % nAngleFold) / Vec3d.ElementNum;

                int elementIndex3d = elementIndex % Vec3d.ElementNum;

                CircleParas[fluteFormIndex, nAngleIndex, ecAngleIndex].At(elementIndex3d) = v;
            }
            else if (elementIndex < (CircleParas.Length + TipParas.Length) * Vec3d.ElementNum)
            {
                // This moves the index to the start of the tip block. When the circle block is
                // non-empty and at least as long as the tip block, the modulo equals subtracting
                // CircleParas.Length*E. An empty circle block has nothing to remove.
                int tipParaElementIndex = CircleParas.Length == 0 ? elementIndex : elementIndex % (CircleParas.Length * Vec3d.ElementNum);
                TipParas[tipParaElementIndex / Vec3d.ElementNum].At(tipParaElementIndex % Vec3d.ElementNum) = v;
            }
            else
            {
                // This moves the index to the start of the plough block in the same way, by taking
                // it modulo the size of the circle and tip blocks together.
                int ploughParaElementIndex = elementIndex % ((CircleParas.Length + TipParas.Length) * Vec3d.ElementNum);
                PloughParas[ploughParaElementIndex / Vec3d.ElementNum].At(ploughParaElementIndex % Vec3d.ElementNum) = v;
            }
        }

        /// <summary>
        /// Reads one scalar using the same three-block layout and the same index decoding as
        /// SetElementByIndex, so a value set at an index is read back from that index.
        /// </summary>
        public double GetElementByIndex(int elementIndex)
        {
            if (elementIndex < CircleParas.Length * Vec3d.ElementNum)
            {
                int fluteFormFold = CircleParas.GetLength(1) * CircleParas.GetLength(2) * Vec3d.ElementNum;
                int nAngleFold = CircleParas.GetLength(2) * Vec3d.ElementNum;

                int fluteFormIndex = elementIndex / fluteFormFold;
                int nAngleIndex = (elementIndex % fluteFormFold) / nAngleFold;
                int ecAngleIndex = (elementIndex % nAngleFold) / Vec3d.ElementNum;

                int elementIndex3d = elementIndex % Vec3d.ElementNum;

                return CircleParas[fluteFormIndex, nAngleIndex, ecAngleIndex].At(elementIndex3d);
            }
            else if (elementIndex < (CircleParas.Length + TipParas.Length) * Vec3d.ElementNum)
            {
                int tipParaElementIndex = CircleParas.Length == 0 ? elementIndex : elementIndex % (CircleParas.Length * Vec3d.ElementNum);
                return TipParas[tipParaElementIndex / Vec3d.ElementNum].At(tipParaElementIndex % Vec3d.ElementNum);
            }
            else
            {
                int ploughParaElementIndex = elementIndex % ((CircleParas.Length + TipParas.Length) * Vec3d.ElementNum);
                return PloughParas[ploughParaElementIndex / Vec3d.ElementNum].At(ploughParaElementIndex % Vec3d.ElementNum);
            }
        }
        #endregion ICuttingParaの要求する予約済および通則的な実装
        #region 工具刃先のすくい面形状を走査するメソッド群
        /// <summary>
        /// 指定した方位で工具刃先のすくい面を走査する
        /// </summary>
        /// <param name="fluteIndex"></param>
        /// <param name="nAngle_rad"></param>
        /// <param name="ecAngle_rad"></param>
        /// <returns></returns>
        public RakeFaceCuttingPara3d GetLocalRakeFaceCuttingPara(int fluteIndex, double nAngle_rad, double ecAngle_rad)
        {
            // Flute indices wrap around the number of forms. For example, flute 5 with 2 forms
            // uses form 1.
            var _fluteIndex = fluteIndex % FluteFormNum;
            // A normal angle within 1e-7 of zero returns the tip vector directly, with no grid
            // lookup.
            if (Math.Abs(nAngle_rad) < 1.0e-7)
                return new RakeFaceCuttingPara3d(TipParas[_fluteIndex], PloughParas[_fluteIndex], double.NaN);
            // Without divisions there is no grid to interpolate, so the tip is returned. This
            // check also comes before the interval divisions in Get_nAngleFromTo and
            // Get_ecAngleFromTo.
            if (this.NAngleDivisionNum == 0 || this.EcAngleDivisionNum == 0)
                return new RakeFaceCuttingPara3d(TipParas[_fluteIndex], PloughParas[_fluteIndex], double.NaN);

            // 走査対象格子点の算出
            Get_nAngleFromTo(nAngle_rad, out int idxFrom_nAngle, out int idxTo_nAngle);
            // The circle indices wrap. For example, with 4 divisions, ecAngle = -π/4 gives v =
            // -0.5, so idxFrom = 3 and idxTo = 0.
            Get_ecAngleFromTo(ecAngle_rad, out int idxFrom_ecAngle, out int idxTo_ecAngle);

            // Normal grid index i sits at angle i times the interval. Index 0 is the tip row that
            // A returns.
            double nAngle_rad_idxFrom_nAngle = idxFrom_nAngle * NAngleInterval_rad;
            double nAngle_rad_idxTo_nAngle = idxTo_nAngle * NAngleInterval_rad;
            // Grid angles are passed to MathUtil.Cycle with the window ecAngle ± π, so that a
            // wrapped index such as 3 (3π/2) can stand next to the query angle, for example as
            // -π/2 beside -π/4.
            double ecAngle_rad_idxFrom_ecAngle = MathUtil.Cycle(idxFrom_ecAngle * EcAngleInterval_rad, ecAngle_rad - Math.PI, ecAngle_rad + Math.PI);
            double ecAngle_rad_idxTo_ecAngle = MathUtil.Cycle(idxTo_ecAngle * EcAngleInterval_rad, ecAngle_rad - Math.PI, ecAngle_rad + Math.PI);

            // 走査
            if (idxFrom_nAngle == idxTo_nAngle)
            {
                // Equal indices mean the query lies on a grid line in that direction, so no
                // interpolation is needed there.
                if (idxFrom_ecAngle == idxTo_ecAngle)
                {
                    // 格子点上の値をそのまま使用
                    return new RakeFaceCuttingPara3d(A(_fluteIndex, idxFrom_nAngle, idxFrom_ecAngle), PloughParas[_fluteIndex], double.NaN);
                }
                else
                {
                    // ecAngle_radの方向に線形補間
                    double t_ecAngle = MathUtil.GetInterpolationRatio(ecAngle_rad_idxFrom_ecAngle, ecAngle_rad_idxTo_ecAngle, ecAngle_rad);

                    var vecFrom_ecAngle = A(_fluteIndex, idxFrom_nAngle, idxFrom_ecAngle);
                    var vecTo_ecAngle = A(_fluteIndex, idxFrom_nAngle, idxTo_ecAngle);
                    return new RakeFaceCuttingPara3d(Vec3d.Interpolate(vecFrom_ecAngle, vecTo_ecAngle, t_ecAngle), PloughParas[_fluteIndex], double.NaN);
                }
            }
            else
            {
                if (idxFrom_ecAngle == idxTo_ecAngle)
                {
                    // nAngle_radの方向に線形補間
                    double t_nAngle = MathUtil.GetInterpolationRatio(nAngle_rad_idxFrom_nAngle, nAngle_rad_idxTo_nAngle, nAngle_rad);

                    var vecFrom_ecAngle = A(_fluteIndex, idxFrom_nAngle, idxFrom_ecAngle);
                    var vecTo_ecAngle = A(_fluteIndex, idxTo_nAngle, idxFrom_ecAngle);
                    return new RakeFaceCuttingPara3d(Vec3d.Interpolate(vecFrom_ecAngle, vecTo_ecAngle, t_nAngle), PloughParas[_fluteIndex], double.NaN);
                }
                else
                {
                    // The four corners are ordered (nFrom,ecFrom), (nFrom,ecTo), (nTo,ecFrom),
                    // (nTo,ecTo), matching the argument order given to
                    // MathUtil.BilinearInterpolate. The two lambdas supply vector scaling and
                    // vector addition.
                    var vecFrom_fromTo = A(_fluteIndex, idxFrom_nAngle, idxFrom_ecAngle);
                    var vecTo_fromTo = A(_fluteIndex, idxFrom_nAngle, idxTo_ecAngle);
                    var vecFrom_toTo = A(_fluteIndex, idxTo_nAngle, idxFrom_ecAngle);
                    var vecTo_toTo = A(_fluteIndex, idxTo_nAngle, idxTo_ecAngle);

                    double t_nAngle = MathUtil.GetInterpolationRatio(nAngle_rad_idxFrom_nAngle, nAngle_rad_idxTo_nAngle, nAngle_rad);
                    double t_ecAngle = MathUtil.GetInterpolationRatio(ecAngle_rad_idxFrom_ecAngle, ecAngle_rad_idxTo_ecAngle, ecAngle_rad);
                    return new RakeFaceCuttingPara3d(MathUtil.BilinearInterpolate(
                        vecFrom_fromTo,
                        vecTo_fromTo,
                        vecFrom_toTo,
                        vecTo_toTo,
                        t_nAngle,
                        t_ecAngle,
                        (v, w) => v * w,
                        (v1, v2) => v1 + v2)
                        , PloughParas[_fluteIndex], double.NaN);
                }
            }
        }
        /// <summary>
        /// Reads the normal-angle grid, in which index 0 is the tip vector and index j is
        /// CircleParas row j-1. Because the tip row has no circle dimension, idxFrom_ecAngle is
        /// ignored there.
        /// </summary>
        private Vec3d A(int fluteIndex, int idxFrom_nAngle, int idxFrom_ecAngle)
        {
            if (idxFrom_nAngle == 0)
                return TipParas[fluteIndex];
            else
                return CircleParas[fluteIndex, idxFrom_nAngle - 1, idxFrom_ecAngle];
        }
        /// <summary>
        /// Returns the floor and ceiling of nAngle in grid steps. Example with N = 1 (interval
        /// π/2): π/6 gives v = 1/3, which yields indices 0 and 1, while exactly π/2 gives 1 and 1.
        /// </summary>
        private void Get_nAngleFromTo(double nAngle_rad, out int idxFrom, out int idxTo)
        {
            double v = nAngle_rad / NAngleInterval_rad;
            idxFrom = (int)Math.Floor(v);
            idxTo = (int)Math.Ceiling(v);
        }
        /// <summary>
        /// Works like Get_nAngleFromTo, but adds the division count before taking the modulo so
        /// that negative angles wrap into 0..EcAngleDivisionNum-1. Example with 4 divisions: -π/4
        /// gives indices 3 and 0.
        /// </summary>
        private void Get_ecAngleFromTo(double ecAngle_rad, out int idxFrom, out int idxTo)
        {
            double v = ecAngle_rad / EcAngleInterval_rad;
            idxFrom = (int)(Math.Floor(v) + EcAngleDivisionNum) % EcAngleDivisionNum;
            idxTo = (int)(Math.Ceiling(v) + EcAngleDivisionNum) % EcAngleDivisionNum;
        }
        #endregion 工具刃先のすくい面形状を走査するメソッド群

        #region Fittings実装
        /// <summary>
        /// ElementNum個のCuttingPara（膨らませ元）を生成する．
        /// </summary>
        /// <returns></returns>
        public List<ICuttingPara> GenUnitParas()
        {
            // Builds one map per scalar index, each with the same counts as this map, value 1 at
            // that index and 0 everywhere else. Together these form a unit basis over the flat
            // layout.
            var templete = this.CloneTemplate() as RakeFaceCuttingParaMap;
            var ret = new List<ICuttingPara>(templete.ElementNum);
            for (int i = 0; i < templete.ElementNum; i++)
                ret.Add(_GenUnitPara(templete.FluteFormNum, templete.NAngleDivisionNum, templete.EcAngleDivisionNum, i));
            return ret;
        }
        private static RakeFaceCuttingParaMap _GenUnitPara(int fluteFormNum, int nAngleDivNum, int ecAngleDivNum, int elementIndex)
        {
            // Every index is set explicitly, so the result does not depend on the zero start.
            var para = new RakeFaceCuttingParaMap(fluteFormNum, nAngleDivNum, ecAngleDivNum);
            for (int i = 0; i < para.ElementNum; i++)
                para.SetElementByIndex(i, i == elementIndex ? 1 : 0);
            return para;
        }
        public ICuttingPara CloneTemplate()
        {
            // Returns a zeroed map with the same three counts. The vector values are not copied.
            return new RakeFaceCuttingParaMap(this.FluteFormNum, this.NAngleDivisionNum, EcAngleDivisionNum);
        }
        /// <summary>
        /// The map is itself the cutting parameter, so it returns itself.
        /// </summary>
        public ICuttingPara GetCuttingPara()
        {
            return this;
        }
        #endregion Fittings実装

        #region Object
        /// <summary>
        /// Builds the same vector sections and angle comments as MakeXmlSource, but leaves out Name
        /// and Note and goes through no file reference. The XML text is returned directly.
        /// </summary>
        public override string ToString()
        {
            // CircleParas
            XElement circleParasElement = new XElement("CircleParas");
            for (int i = 0; i < FluteFormNum; i++)
            {
                XElement fluteFormElement = new XElement("FluteForm");
                circleParasElement.Add(new XComment($"FluteFormIndex={i}"), fluteFormElement);
                for (int j = 0; j < NAngleDivisionNum; j++)
                {
                    XElement nAngleElement = new XElement("NAngleElement");
                    fluteFormElement.Add(new XComment($"nAngle={(j + 1) * NAngleInterval_deg:F4}"), nAngleElement);
                    for (int k = 0; k < EcAngleDivisionNum; k++)
                    {
                        XElement ecAngleElement = new XElement("EcAngleElement", string.Join(", ",
                            CircleParas[i, j, k].GetCsvText("F4")
                            ));
                        nAngleElement.Add(new XComment($"ecAngle={k * EcAngleInterval_deg:F4}"), ecAngleElement);
                    }
                }
            }

            // TipParas
            XElement tipParasElement = new XElement("TipParas");
            for (int i = 0; i < FluteFormNum; i++)
            {
                XElement fluteFormElement = new XElement("FluteForm", TipParas[i].GetCsvText("F4"));
                tipParasElement.Add(new XComment($"FluteFormIndex={i}"), fluteFormElement);
            }

            // PloughParas
            XElement ploughParasElement = new XElement("PloughParas");
            for (int i = 0; i < FluteFormNum; i++)
            {
                XElement fluteFormElement = new XElement("FluteForm", PloughParas[i].GetCsvText("F4"));
                ploughParasElement.Add(new XComment($"FluteFormIndex={i}"), fluteFormElement);
            }

            return new XElement("RakeFaceCuttingParaMap",
                            new XElement("FluteFormNum", FluteFormNum),
                            new XElement("NAngleDivisionNum", NAngleDivisionNum),
                            new XElement("EcAngleDivisionNum", EcAngleDivisionNum),
                            circleParasElement,
                            tipParasElement,
                            ploughParasElement
                    ).ToString();
        }
        #endregion Object
    
        #region Test
        /// <summary>
        /// Prints sampled values from a small map with one flute form, one normal division
        /// (interval 90°) and four circle divisions.
        /// </summary>
        public static void Test()
        {
            // ある3D工具切削モデルを定義する
            var rfcp = new RakeFaceCuttingParaMap(1, 1, 4);
            // The four circle cells at 0°, 90°, 180° and 270° point along +x, +y, -x and -y.
            rfcp.CircleParas[0, 0, 0] = new Vec3d(1, 0, 0);
            rfcp.CircleParas[0, 0, 1] = new Vec3d(0, 1, 0);
            rfcp.CircleParas[0, 0, 2] = new Vec3d(-1, 0, 0);
            rfcp.CircleParas[0, 0, 3] = new Vec3d(0, -1, 0);
            rfcp.TipParas[0] = new Vec3d(0, 0, 1);
            rfcp.PloughParas[0] = new Vec3d(-1, -1, -1);

            // 走査
            for (double nAngle_rad = 0; nAngle_rad < Math.PI / 2; nAngle_rad += (30.0).ToRad())
            {
                // At nAngle 0 the tip is returned. At 30° and 60° the normal indices are 0 and 1,
                // so the output shows a blend of the tip and the circle row.
                for (double ecAngle_rad = -Math.PI; ecAngle_rad < Math.PI; ecAngle_rad += (30.0).ToRad())
                {
                    // The printed value is the vector inside the RakeFaceCuttingPara3d, formatted
                    // through CsvText.
                    Console.WriteLine($"n:{nAngle_rad.ToDeg():F0} ec:{ecAngle_rad.ToDeg():F0} val:{rfcp.GetLocalRakeFaceCuttingPara(0, nAngle_rad, ecAngle_rad).CsvText}");
                }
            }
        }
        #endregion Test
    }
}
