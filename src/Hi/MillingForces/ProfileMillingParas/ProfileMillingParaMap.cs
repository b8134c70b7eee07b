/*
 * Holds milling cutting coefficients for a tool: a grid of side shear vectors indexed by flute
 * form, yaw division and pitch division, one bottom shear vector per flute form, and a single
 * plough vector. Every constructor ends with UpdateRadValues, so the per-division angles always
 * match the grid sizes and the upper-side flag. GetSideMillingPara turns a yaw and pitch angle
 * into grid indices and blends the neighbouring cells, while GetBottomMillingPara picks one
 * flute's bottom vector. For fitting, all coefficients share one flat index order (side grid, then
 * bottom, then plough, each as x, y, z) used by GetElementByIndex, SetElementByIndex, GetElements
 * and GenUnitParas. MakeXmlSource and ToString write the same layout back as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.ProfileMillingParas
{
    /// <summary>
    /// 측면(프로파일) 가공 계수 맵
    /// </summary>
    public class ProfileMillingParaMap : IMakeXmlSource, IGetCuttingPara, ICuttingPara, INameNote
    {
        /// <summary>Registers XML generator(s) on the given factory.</summary>
        public static void Reg(XFactory? factory = null)
        {
            // A null factory falls back to the default one, so Reg() with no argument registers
            // globally.
            factory ??= XFactory.Default;
            // The generators for the nested LocalProfileMillingPara type go onto the same factory;
            // TryAdd keeps any generator already registered under a name, so calling Reg more than
            // once changes nothing.
            LocalProfileMillingPara.Reg(factory);
            // Only this element name is read with isRtaVersion true; both RapidProto names below
            // pass false, which makes the XML constructor swap the x and y parts of every vector
            // it reads.
            factory.Generators.TryAdd(ProfileMillingParaMapXN.XName, (d, b1, b2, r, c) => { return CuttingParaPhysicsModel.ReportOnRead(new ProfileMillingParaMap(d, b1, true), b1, b2, r); });
            factory.Generators.TryAdd(ProfileMillingParaMapRapidProtoXN.XName, (d, b1, b2, r, c) => { return CuttingParaPhysicsModel.ReportOnRead(new ProfileMillingParaMap(d, b1, false), b1, b2, r); });
            factory.Generators.TryAdd(ProfileMillingParaMapRapidProtoXN_v2.XName, (d, b1, b2, r, c) => { return CuttingParaPhysicsModel.ReportOnRead(new ProfileMillingParaMap(d, b1, false), b1, b2, r); });
        }

        /// <summary>
        /// 가공 조건 이름
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 메모
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// 지원하는 물리 모델 버전.
        /// </summary>
        public int? PhysicsModelVersion { get; set; }

        /// <summary>
        /// 측면 계측 데이터에 윗면 전단이 포함되었는지 여부.
        /// </summary>
        public bool IsUpperSideContained { get; private set; }

        /// <summary>
        /// 측면 전단에 대한 가공 계수 맵.
        /// 계수는 벡터(측방 계수, 접선 방향 계수, 축방 계수)로 구성됩니다.
        /// 인덱스는 날, 요각 분할, 피치각 분할 순입니다.
        /// </summary>
        public vec3d_t[,,] SideShearParas { get; private set; }
        /// <summary>요각 분할당 각도(라디안)</summary>
        private double _SideY_yawangle_per_division_rad;
        /// <summary>피치각 분할당 각도(라디안)</summary>
        private double _SideZ_pitchangle_per_division_rad;
        /// <summary>분할당 각도를 라디안 단위로 채웁니다.</summary>
        private void UpdateRadValues()
        {
            // Yaw divisions cover a full turn starting at 0 rad, e.g. 8 divisions give π/4 per
            // step; the yaw index wraps around when looking up coefficients.
            _SideY_yawangle_per_division_rad = 2 * Math.PI / SideYParaNum;
            // Must run after IsUpperSideContained is set, because the pitch span depends on it.
            if (IsUpperSideContained)
            {
                // With the upper side included, pitch spans -π/2 to π/2 with both ends on the
                // grid: 5 divisions give π/4 per step, and index 4 lands at π/2.
                _SideZ_pitchangle_per_division_rad = Math.PI / (SideZParaNum - 1);
            }
            else
            {
                // Without the upper side, pitch spans only -π/2 to 0: 5 divisions give π/8 per
                // step and index 4 lands at 0. With a single pitch division the step is infinite,
                // so every finite pitch maps to index 0.
                _SideZ_pitchangle_per_division_rad = Math.PI / (2 * (SideZParaNum - 1));
            }
        }
        /// <summary>
        /// 하면에 대한 가공 계수
        /// </summary>
        public vec3d_t[] BottomShearParas { get; internal set; }

        /// <summary>
        /// 날수
        /// </summary>
        public int FluteFormNum =>
            this.SideShearParas.GetLength(0);

        /// <summary>
        /// 요각에 대한 계수 개수
        /// </summary>
        public int SideYParaNum =>
            SideShearParas.GetLength(1);

        /// <summary>
        /// 피치각에 대한 계수 개수
        /// </summary>
        public int SideZParaNum =>
            SideShearParas.GetLength(2);

        /// <summary>
        /// 파라미터 개수.
        /// </summary>
        public int ElementNum =>
            (SideYParaNum * SideZParaNum + 1) * FluteFormNum * 3//3D 벡터라서 3 곱해줌
            + 3;// Plough 파라미터 3개

        /// <summary>
        /// Plough 효과 계수.
        /// </summary>
        public vec3d_t PloughPara;

        /// <summary>
        /// 생성자.
        /// </summary>
        /// <param name="fluteNum"></param>
        /// <param name="yDivisionNum"></param>
        /// <param name="zDivisionNum"></param>
        /// <param name="isUpperSideContained">측면 계측 데이터에 윗면 전단이 포함되었는지, 아니면 말단 밑면에 생긴 오차를 보정한 것인지</param>
        public ProfileMillingParaMap(int fluteNum, int yDivisionNum, int zDivisionNum, bool isUpperSideContained = false)
        {
            // Creates an all-zero map of the given size, with no name, note or physics model
            // version.
            PloughPara = vec3d_t.Zero;

            // The array's dimension order (flute form, yaw, pitch) fixes the getters FluteFormNum,
            // SideYParaNum and SideZParaNum, so the loops below can use them straight away.
            SideShearParas = new vec3d_t[fluteNum, yDivisionNum, zDivisionNum];
            for (int fluteIndex = 0; fluteIndex < FluteFormNum; fluteIndex++)
            {
                for (int yaw = 0; yaw < SideYParaNum; yaw++)
                {
                    for (int pitch = 0; pitch < SideZParaNum; pitch++)
                    {
                        SideShearParas[fluteIndex, yaw, pitch] = vec3d_t.Zero;
                    }
                }
            }

            BottomShearParas = new vec3d_t[fluteNum];
            for (int i = 0; i < FluteFormNum; i++)
            {
                BottomShearParas[i] = vec3d_t.Zero;
            }
            // The flag is set before UpdateRadValues, because the pitch step computed there
            // depends on it.
            IsUpperSideContained = isUpperSideContained;
            UpdateRadValues();
        }

        /// <summary>
        /// 생성자. 날수 1개, 각도 분할 1개인 모델을 구성합니다.
        /// </summary>
        /// <param name="sidePara"></param>
        /// <param name="bottomPara"></param>
        public ProfileMillingParaMap(LocalProfileMillingPara sidePara, LocalProfileMillingPara? bottomPara = null, bool containUpperSide = false)
            : this(1, 1, 1, containUpperSide)
        {
            // The plough vector comes from the side parameter alone; any plough terms in
            // bottomPara are not used.
            PloughPara = new vec3d_t(sidePara.Kpr, sidePara.Kpt, sidePara.Kpa);
            // The single side cell is used for every yaw and pitch, since both interpolation
            // indices always resolve to 0 in a 1×1 grid.
            this.SideShearParas[0, 0, 0] = new vec3d_t(sidePara.Ksr, sidePara.Kst, sidePara.Ksa);
            if (bottomPara == null)
            {
                this.BottomShearParas[0] = vec3d_t.Zero;
            }
            else
            {
                this.BottomShearParas[0] = new vec3d_t(bottomPara.Ksr, bottomPara.Kst, bottomPara.Ksa);
            }
            // Repeats the angle update of the chained constructor; the sizes and the flag are
            // unchanged, so the values stay the same.
            UpdateRadValues();
        }

        /// <summary>
        /// 복제 생성자.
        /// </summary>
        /// <param name="src"></param>
        public ProfileMillingParaMap(ProfileMillingParaMap src)
            : this(src.FluteFormNum, src.SideYParaNum, src.SideZParaNum, src.IsUpperSideContained)
        {
            // Each vector is rebuilt through vec3d_t's copy constructor. Only the coefficients,
            // the upper-side flag and PhysicsModelVersion carry over; Name, Note and XmlSourceFile
            // are not set.
            PloughPara = new vec3d_t(src.PloughPara);
            for (int i = 0; i < FluteFormNum; i++)
            {
                for (int yaw = 0; yaw < SideYParaNum; yaw++)
                {
                    for (int pitch = 0; pitch < SideZParaNum; pitch++)
                    {
                        SideShearParas[i, yaw, pitch] = new vec3d_t(src.SideShearParas[i, yaw, pitch]);
                    }
                }
            }
            for (int i = 0; i < FluteFormNum; i++)
            {
                BottomShearParas[i] = new vec3d_t(src.BottomShearParas[i]);
            }
            PhysicsModelVersion = src.PhysicsModelVersion;
            UpdateRadValues();
        }

        /// <summary>
        /// xml 파일 읽기 생성자.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="isRtaVersion">파일이 RTA버전인지, 아니면 그 이전 버전인지 판단합니다.
        /// 이전 버전이면 x, y 성분을 바꾸어 읽습니다.</param>
        public ProfileMillingParaMap(XElement src, string? baseDirectory, bool isRtaVersion)
        {
            // LoadFromFileRef may swap src for the content of a referenced file, and it returns
            // that file's path, which is kept so that saving can write back to the same place.
            src = XmlUtil.LoadFromFileRef(src, baseDirectory, out var sourceFile);
            this.XmlSourceFile = sourceFile;
            if (src.Element(ProfileMillingParaMapXN.Name) is { } name) this.Name = name.Value;
            if (src.Element(ProfileMillingParaMapXN.Note) is { } note) this.Note = note.Value;
            // Newer tag names (FluteFormNum, SideYParaNum, SideZParaNum) are tried first, then the
            // older ones that MakeXmlSource writes. If neither tag is present, the null-forgiving
            // access throws, and non-integer text makes int.Parse throw.
            var fluteFormNum = src.Element(ProfileMillingParaMapXN.FluteFormNum) is not null ? int.Parse(src.Element(ProfileMillingParaMapXN.FluteFormNum)!.Value) : int.Parse(src.Element(ProfileMillingParaMapXN.FluteNum)!.Value);
            var sideYParaNum = src.Element(ProfileMillingParaMapXN.SideYParaNum) is not null ? int.Parse(src.Element(ProfileMillingParaMapXN.SideYParaNum)!.Value) : int.Parse(src.Element(ProfileMillingParaMapXN.SideYDivisionNum)!.Value);
            var sideZParaNum = src.Element(ProfileMillingParaMapXN.SideZParaNum) is not null ? int.Parse(src.Element(ProfileMillingParaMapXN.SideZParaNum)!.Value) : int.Parse(src.Element(ProfileMillingParaMapXN.SideZDivisionNum)!.Value);
            // When the flag is missing from the XML it defaults to true, unlike the constructors,
            // which default to false.
            if (src.Element(ProfileMillingParaMapXN.IsUpperSideContained) is { } isUpperSideContained)
                this.IsUpperSideContained = XmlConvert.ToBoolean(isUpperSideContained.Value);
            else
                this.IsUpperSideContained = true;
            // Sizes come from the counts read above, not from the number of child elements. Extra
            // children make the index run past the array and throw, and cells with no child keep
            // the array's default value instead of vec3d_t.Zero.
            this.SideShearParas = new vec3d_t[fluteFormNum, sideYParaNum, sideZParaNum];
            var sideShearParas = src.Element(ProfileMillingParaMapXN.SideShearParas);
            if (sideShearParas != null)
            {
                int formIndex = 0;
                var formXeles = sideShearParas.Elements(ProfileMillingParaMapXN.Item);
                // Children named Item are read first; if there are none, SideYXXeles children are
                // read in the same way.
                if (formXeles.Count() == 0)
                    formXeles = sideShearParas.Elements(ProfileMillingParaMapXN.SideYXXeles);
                foreach (var formXele in formXeles)
                {
                    int yawIndex = 0;
                    foreach (var yawXele in formXele.Elements(ProfileMillingParaMapXN.SideYawXeles))
                    {
                        int pitchIndex = 0;
                        // Elements skips the XComment nodes that MakeXmlSource writes between
                        // values, so only value elements advance pitchIndex.
                        foreach (var pitchXele in yawXele.Elements(ProfileMillingParaMapXN.ValueXele))
                        {
                            var v = vec3d_t.ParseByCsv(pitchXele.Value);
                            // Vectors from older, non-RTA files have x and y swapped on read, so
                            // "1,2,3" is stored as (2,1,3).
                            if (!isRtaVersion)
                            {
                                v = new vec3d_t(v.y, v.x, v.z);
                            }
                            SideShearParas[formIndex, yawIndex, pitchIndex] = v;
                            pitchIndex++;
                        }
                        yawIndex++;
                    }
                    formIndex++;
                }
            }
            else
            {
                // With no side section, the grid is filled with zeros of the declared size.
                for (int i = 0; i < FluteFormNum; i++)
                {
                    for (int yaw = 0; yaw < SideYParaNum; yaw++)
                    {
                        for (int pitch = 0; pitch < SideZParaNum; pitch++)
                        {
                            SideShearParas[i, yaw, pitch] = vec3d_t.Zero;
                        }
                    }
                }
            }
            // Bottom vectors are read one per flute form child, with the same Item fallback and
            // the same x/y swap rule as the side grid.
            this.BottomShearParas = new vec3d_t[fluteFormNum];
            var bottomShearParas = src.Element(ProfileMillingParaMapXN.BottomShearParas);
            if (bottomShearParas != null)
            {
                int formIndex = 0;
                var formXeles = bottomShearParas.Elements(ProfileMillingParaMapXN.Item);
                if (formXeles.Count() == 0)
                    formXeles = bottomShearParas.Elements(ProfileMillingParaMapXN.SideYXXeles);
                foreach (var formXele in formXeles)
                {
                    var value = vec3d_t.ParseByCsv(formXele.Value);
                    if (!isRtaVersion)
                    {
                        value = new vec3d_t(value.y, value.x, value.z);
                    }
                    this.BottomShearParas[formIndex] = value;
                    formIndex++;
                }
            }
            else
            {
                for (int i = 0; i < FluteFormNum; i++)
                {
                    this.BottomShearParas[i] = vec3d_t.Zero;
                }
            }
            // A missing plough element leaves a zero plough vector; a present one follows the same
            // x/y swap rule.
            if (src.Element(ProfileMillingParaMapXN.PloughPara) is { } ploughPara)
            {
                this.PloughPara = vec3d_t.ParseByCsv(ploughPara.Value);
                if (!isRtaVersion)
                {
                    this.PloughPara = new vec3d_t(this.PloughPara.y, this.PloughPara.x, this.PloughPara.z);
                }
            }
            else
            {
                this.PloughPara = vec3d_t.Zero;
            }
            this.PhysicsModelVersion = CuttingParaPhysicsModel.ReadVersion(src);
            // Runs last, once the array and the flag read from XML are both in place.
            UpdateRadValues();
        }

        /// <summary>XML element name for serialized objects.</summary>
        public static string XName => ProfileMillingParaMapXN.XName;

        /// <summary>Source file path from which this object was loaded.</summary>
        public string? XmlSourceFile { get; set; }

        /// <summary>
        /// Writes under the older count tag names, which the reader accepts through its fallback,
        /// and under XName, which Reg maps to isRtaVersion true, so a reload does not swap x and y.
        /// Comments with the index and the angle in degrees are added only to help human readers,
        /// and the reader skips them.
        /// </summary>
        public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
        {
            var x_sideShearParas = new XElement(ProfileMillingParaMapXN.SideShearParas);
            for (int fluteIndex = 0; fluteIndex < FluteFormNum; fluteIndex++)
            {
                var x_sideFlute = new XElement(ProfileMillingParaMapXN.Item);
                x_sideShearParas.Add(new XComment(ProfileMillingParaMapXN.FluteIndex + $"{fluteIndex}"), x_sideFlute);
                for (int yawIndex = 0; yawIndex < SideYParaNum; yawIndex++)
                {
                    var x_yawItem = new XElement(ProfileMillingParaMapXN.SideYawXeles);
                    // The yaw angle in the comment is folded into -180 to 180 degrees, so with 8
                    // divisions index 5 is shown as -135 rather than 225.
                    x_sideFlute.Add(new XComment(ProfileMillingParaMapXN.YawIndex + $"{yawIndex}"),
                                    new XComment(ProfileMillingParaMapXN.YawAngle + $"{MathUtil.ToDeg(GetYawRad(yawIndex, _SideY_yawangle_per_division_rad)):R3}"),
                                    x_yawItem);
                    for (int pitchIndex = 0; pitchIndex < SideZParaNum; pitchIndex++)
                    {
                        var x_pitchValue = new XElement(ProfileMillingParaMapXN.ValueXele, string.Join(ProfileMillingParaMapXN.CsvSeparator, SideShearParas[fluteIndex, yawIndex, pitchIndex].GetCsvText("G" + ProfileMillingParaMapXN.DIGILE_COUNT)));
                        x_yawItem.Add(new XComment(ProfileMillingParaMapXN.PitchIndex + $"{pitchIndex}"),
                                        new XComment(ProfileMillingParaMapXN.PitchAngle + $"{MathUtil.ToDeg(GetPitchRad(pitchIndex, _SideZ_pitchangle_per_division_rad)):R3}"),
                                        x_pitchValue);

                    }
                }
            }
            // Bottom vectors are written one Item per flute form, in the same order the reader
            // fills them.
            var x_bottomShearParas = new XElement(ProfileMillingParaMapXN.BottomShearParas);
            for (int fluteIndex = 0; fluteIndex < FluteFormNum; fluteIndex++)
            {
                var x_bottomItem = new XElement(ProfileMillingParaMapXN.Item, BottomShearParas[fluteIndex].GetCsvText("G" + ProfileMillingParaMapXN.DIGILE_COUNT));
                x_bottomShearParas.Add(new XComment(ProfileMillingParaMapXN.FluteIndex + $"{fluteIndex}"), x_bottomItem);
            }
            var x_ploughPara = new XElement(ProfileMillingParaMapXN.PloughPara, PloughPara.GetCsvText("G" + ProfileMillingParaMapXN.DIGILE_COUNT));
            var dst = new XElement(XName,
                                    new XElement(ProfileMillingParaMapXN.Name, Name),
                                    new XElement(ProfileMillingParaMapXN.Note, Note),
                                    new XElement(ProfileMillingParaMapXN.FluteNum, FluteFormNum),
                                    new XElement(ProfileMillingParaMapXN.SideYDivisionNum, SideYParaNum),
                                    new XElement(ProfileMillingParaMapXN.SideZDivisionNum, SideZParaNum),
                                    new XElement(ProfileMillingParaMapXN.IsUpperSideContained, IsUpperSideContained),
                                    x_sideShearParas,
                                    x_bottomShearParas,
                                    x_ploughPara,
                                    CuttingParaPhysicsModel.MakeVersionXElement(PhysicsModelVersion));
            // The built element, together with the remembered XmlSourceFile, goes to
            // XmlUtil.SaveToFileRef, and that call's result is returned.
            return XmlUtil.SaveToFileRef(dst, baseDirectory,
                XmlSourceFile, exhibitionOnly);
        }

        /// <summary>
        /// 공구 수와 테이블 분할수를 명시한 빈 양식을 만듭니다.
        /// </summary>
        /// <returns></returns>
        public XElement ToTemplateXElement()
        {
            // Only the sizes and the flag are written. Reading this back gives an all-zero map of
            // that shape, because every missing coefficient section falls back to zero.
            return new XElement(XName,
                        new XElement(ProfileMillingParaMapXN.FluteNum, FluteFormNum),
                        new XElement(ProfileMillingParaMapXN.SideYDivisionNum, SideYParaNum),
                        new XElement(ProfileMillingParaMapXN.SideZDivisionNum, SideZParaNum),
                        new XElement(ProfileMillingParaMapXN.IsUpperSideContained, IsUpperSideContained));
        }

        /// <summary>
        /// 최적화를 위한 유틸리티 메서드.
        /// 지정한 파라미터를 설정합니다.
        /// 주의, 측면에 대한 배열이 우선 배치됩니다.
        /// 각 객체에 대하여는 x y z 순으로 배치됩니다.
        /// </summary>
        /// <param name="elementIndex"></param>
        public void SetElementByIndex(int elementIndex, double v)
        {
            // Flat layout example with 2 flute forms, 4 yaw and 3 pitch divisions: side elements
            // take 0 to 71, bottom 72 to 77 and plough 78 to 80. Index 40 gives xyz 1 and cell 13,
            // which is pitch 13%3=1, yaw 13/3%4=0 and flute form 13/12=1, so the y part of
            // [1,0,1].
            var sideParaNum = SideShearParas.Length * 3;
            var xyz = elementIndex % 3;

            // There is no range check here: every index at or past the end of the bottom block is
            // written into PloughPara component index%3.
            if (elementIndex < sideParaNum)
            {
                var pitch = elementIndex / 3 % this.SideZParaNum;
                var yaw = elementIndex / 3 / this.SideZParaNum % this.SideYParaNum;
                var fluteForm = elementIndex / 3 / this.SideZParaNum / this.SideYParaNum;
                this.SideShearParas[fluteForm, yaw, pitch][xyz] = v;
            }
            else if (elementIndex < sideParaNum + this.BottomShearParas.Length * 3)
            {
                // Bottom indices count from the end of the side block: 74 in the example above
                // gives flute form (74-72)/3=0, component 2.
                var fluteForm = (elementIndex - sideParaNum) / 3;
                BottomShearParas[fluteForm][xyz] = v;
            }
            else
            {
                PloughPara[xyz] = v;
            }
        }

        /// <summary>
        /// 최적화를 위한 유틸리티 메서드.
        /// 지정한 파라미터를 리턴합니다.
        /// 주의, 측면에 대한 배열이 우선 배치됩니다.
        /// 각 객체에 대하여는 x y z 순으로 배치됩니다.
        /// </summary>
        /// <param name="elementIndex"></param>
        public double GetElementByIndex(int elementIndex)
        {
            // Valid indices run from 0 to ElementNum-1; in the example that is 81 values,
            // (4*3+1)*2*3+3.
            if (elementIndex < 0 || elementIndex >= ElementNum) throw new IndexOutOfRangeException();
            var sideParaNum = SideShearParas.Length * 3;
            var xyz = elementIndex % 3;

            if (elementIndex < sideParaNum)
            {
                var pitch = elementIndex / 3 % this.SideZParaNum;
                var yaw = elementIndex / 3 / this.SideZParaNum % this.SideYParaNum;
                var fluteForm = elementIndex / 3 / this.SideZParaNum / this.SideYParaNum;
                return this.SideShearParas[fluteForm, yaw, pitch].At(xyz);
            }
            else if (elementIndex < sideParaNum + this.BottomShearParas.Length * 3)
            {
                var fluteForm = (elementIndex - sideParaNum) / 3;
                return BottomShearParas[fluteForm].At(xyz);
            }
            else
            {
                return PloughPara.At(xyz);
            }
        }

        /// <summary>
        /// Fills the array in the same order as the flat index, so GetElements()[i] equals
        /// GetElementByIndex(i) for every valid i.
        /// </summary>
        public double[] GetElements()
        {
            var ret = new double[ElementNum];
            int retIndex = 0;
            for (int i = 0; i < this.FluteFormNum; i++)
            {
                for (int yaw = 0; yaw < this.SideYParaNum; yaw++)
                {
                    for (int pitch = 0; pitch < this.SideZParaNum; pitch++)
                    {
                        var src = this.SideShearParas[i, yaw, pitch];
                        ret[retIndex++] = src.x;
                        ret[retIndex++] = src.y;
                        ret[retIndex++] = src.z;
                    }
                }
            }
            for (int i = 0; i < this.FluteFormNum; i++)
            {
                var src = this.BottomShearParas[i];
                ret[retIndex++] = src.x;
                ret[retIndex++] = src.y;
                ret[retIndex++] = src.z;
            }
            ret[retIndex++] = this.PloughPara.x;
            ret[retIndex++] = this.PloughPara.y;
            ret[retIndex++] = this.PloughPara.z;
            return ret;
        }

        /// <summary>
        /// 측면 가공 계수를 리턴합니다.
        /// </summary>
        /// <param name="fluteIndex">공구 날 번호, 날수로 나눈 나머지를 사용합니다.</param>
        public LocalProfileMillingPara GetSideMillingPara(int fluteIndex, double atanYX_rad, double atanZX_rad)
        {
            // Flute numbers wrap by the number of flute forms, so flute 5 on a 2-form map uses
            // form 1.
            fluteIndex %= FluteFormNum;

            // Snaps tiny angles to exactly 0. A yaw of -1e-9 would otherwise floor to -1, wrap to
            // the last division and blend the last yaw cell into a value that should equal cell 0.
            if (Math.Abs(atanYX_rad) < 0.0001)
            {
                atanYX_rad = 0;
            }
            if (Math.Abs(atanZX_rad) < 0.0001)
            {
                atanZX_rad = 0;
            }

            // Example: 8 yaw divisions (π/4) and yaw 0.3 give 0.38 steps, so floor 0 and ceiling
            // 1. Five pitch divisions without the upper side (π/8) and pitch -0.5 give
            // (-0.5+π/2)/(π/8)=2.73, so floor 2 and ceiling 3.
            GetInterpolationYawIndex(atanYX_rad, SideYParaNum, _SideY_yawangle_per_division_rad, out var flooryaw, out var ceilingyaw);
            GetInterpolationPitchIndex(atanZX_rad, SideZParaNum, _SideZ_pitchangle_per_division_rad, out var floorpitch, out var ceilingpitch);
            // An angle that falls exactly on a grid line gives equal floor and ceiling, so that
            // axis needs no interpolation. The plough vector is passed through unchanged in every
            // branch.
            if (flooryaw == ceilingyaw)
            {
                if (floorpitch == ceilingpitch)
                {
                    return new LocalProfileMillingPara(SideShearParas[fluteIndex, flooryaw, floorpitch], PloughPara);
                }
                else
                {
                    var ratiopitch = MathUtil.GetInterpolationRatio(GetPitchRad(floorpitch, _SideZ_pitchangle_per_division_rad), GetPitchRad(ceilingpitch, _SideZ_pitchangle_per_division_rad), atanZX_rad);
                    return new LocalProfileMillingPara(vec3d_t.Interpolate(SideShearParas[fluteIndex, flooryaw, floorpitch], SideShearParas[fluteIndex, flooryaw, ceilingpitch], ratiopitch), PloughPara);
                }
            }
            else
            {
                // Both yaw grid angles are folded into one turn centred on the query, so they
                // bracket it even across the wrap. Yaw -0.3 with 8 divisions uses indices 7 and 0;
                // index 7 is 7π/4, folded to -π/4, so the pair is -π/4 and 0.
                var leftyaw = GetYawRad(flooryaw, _SideY_yawangle_per_division_rad, atanYX_rad);
                var rightyaw = GetYawRad(ceilingyaw, _SideY_yawangle_per_division_rad, atanYX_rad);
                if (floorpitch == ceilingpitch)
                {
                    var ratioyaw_line = MathUtil.GetInterpolationRatio(leftyaw, rightyaw, atanYX_rad);
                    return new LocalProfileMillingPara(vec3d_t.Interpolate(SideShearParas[fluteIndex, flooryaw, floorpitch], SideShearParas[fluteIndex, ceilingyaw, floorpitch], ratioyaw_line), PloughPara);
                }
                else
                {
                    // Corner names give yaw first, then pitch: D is the floor index and U the
                    // ceiling index on that axis.
                    var DD = SideShearParas[fluteIndex, flooryaw, floorpitch];
                    var DU = SideShearParas[fluteIndex, flooryaw, ceilingpitch];
                    var UD = SideShearParas[fluteIndex, ceilingyaw, floorpitch];
                    var UU = SideShearParas[fluteIndex, ceilingyaw, ceilingpitch];
                    var ratioyaw = MathUtil.GetInterpolationRatio(leftyaw, rightyaw, atanYX_rad);
                    var ratiopitch = MathUtil.GetInterpolationRatio(GetPitchRad(floorpitch, _SideZ_pitchangle_per_division_rad), GetPitchRad(ceilingpitch, _SideZ_pitchangle_per_division_rad), atanZX_rad);
                    // Blends the four corners with the yaw ratio along the first axis and the
                    // pitch ratio along the second, using the given lambdas as the multiply and
                    // add steps.
                    return new LocalProfileMillingPara(MathUtil.BilinearInterpolate(DD, DU, UD, UU, ratioyaw, ratiopitch, static (a, b) => a * b, static (a, b) => a + b), PloughPara);
                }
            }
        }

        /// <summary>
        /// 분할 인덱스의 요각을 기준 각도 중심의 한 주기 범위로 맞추어 리턴합니다.
        /// </summary>
        private static double GetYawRad(int index, double anglePerDivision, double centerAngle) => MathUtil.Cycle(index * anglePerDivision, centerAngle - Math.PI, centerAngle + Math.PI);

        /// <summary>
        /// 분할 인덱스의 요각을 -π ~ π 범위로 맞추어 리턴합니다.
        /// </summary>
        private static double GetYawRad(int index, double anglePerDivision) => MathUtil.Cycle(index * anglePerDivision, -Math.PI, Math.PI);

        /// <summary>
        /// 분할 인덱스의 피치각을 리턴합니다. 0번 인덱스는 -π/2입니다.
        /// </summary>
        private static double GetPitchRad(int index, double anglePerDivision) => index * anglePerDivision - Math.PI / 2;

        /// <summary>
        /// 각도를 인수로 받아, 보간을 만들어낼 정수 인덱스 범위를 산출합니다.
        /// y요각을 대상으로 합니다.
        /// </summary>
        /// <param name="angle">각도 라디안 단위</param>
        /// <param name="divisionNum">분할 개수</param>
        /// <param name="anglePerDivision">분할당 각도(라디안)</param>
        /// <param name="floorIndex">내림 인덱스. 음의 방향 근처 또는 같은 값의 인덱스</param>
        /// <param name="ceilingIndex">올림 인덱스. 양의 방향 근처 또는 같은 값의 인덱스</param>
        private static void GetInterpolationYawIndex(double angle, int divisionNum, double anglePerDivision, out int floorIndex, out int ceilingIndex)
        {
            // Guards the integer modulo below, which would throw DivideByZeroException for zero
            // divisions.
            if (divisionNum == 0)
            {
                floorIndex = ceilingIndex = 0;
                return;
            }
            // Adding divisionNum before the modulo maps a floor of -1 to the last division. An
            // exact multiple of the step gives equal floor and ceiling.
            floorIndex = (int)(Math.Floor(angle / anglePerDivision) + divisionNum) % divisionNum;
            ceilingIndex = (int)(Math.Ceiling(angle / anglePerDivision) + divisionNum) % divisionNum;
        }

        /// <summary>
        /// 각도를 인수로 받아, 보간을 만들어낼 정수 인덱스 범위를 산출합니다.
        /// z피치각을 대상으로 합니다.
        /// </summary>
        /// <param name="angle">각도 라디안 단위</param>
        /// <param name="divisionNum">분할 개수</param>
        /// <param name="anglePerDivision">분할당 각도(라디안)</param>
        /// <param name="floorIndex">내림 인덱스. 음의 방향 근처 또는 같은 값의 인덱스.</param>
        /// <param name="ceilingIndex">올림 인덱스. 양의 방향 근처 또는 같은 값의 인덱스.</param>
        private static void GetInterpolationPitchIndex(double angle, int divisionNum, double anglePerDivision, out int floorIndex, out int ceilingIndex)
        {
            // Shifting by π/2 puts index 0 at -π/2, matching GetPitchRad. The floor is clamped to
            // the grid at both ends.
            floorIndex = (int)Math.Floor((angle + Math.PI / 2) / anglePerDivision);
            if (floorIndex < 0)
            {
                floorIndex = 0;
            }
            if (floorIndex > divisionNum - 1)
            {
                floorIndex = divisionNum - 1;
            }
            ceilingIndex = (int)Math.Ceiling((angle + Math.PI / 2) / anglePerDivision);
            // A pitch above the top of the grid (above 0 rad when the upper side is not included)
            // clamps both indices to the last division, so that edge row is used without blending.
            if (ceilingIndex > divisionNum - 1)
            {
                ceilingIndex = divisionNum - 1;
            }
        }

        /// <summary>
        /// 하면 가공 계수를 리턴합니다.
        /// </summary>
        /// <param name="fluteIndex">공구 날 번호, 범위를 넘어가면 0번 날을 반환합니다.</param>
        public LocalProfileMillingPara GetBottomMillingPara(int fluteIndex)
        {
            // Unlike the side lookup, out-of-range flute numbers do not wrap; they fall back to
            // flute form 0.
            if (fluteIndex >= this.FluteFormNum) fluteIndex = 0;
            return new LocalProfileMillingPara(BottomShearParas[fluteIndex], PloughPara);
        }

        /// <summary>지정한 인덱스의 요소만 1이고 나머지는 0인 맵을 만듭니다.</summary>
        private static ProfileMillingParaMap Create(int fluteFormNum, int sideYParaNum, int sideZParaNum, bool isUpperSideContained, int index)
        {
            // Builds a zero map of the same shape and sets the chosen flat element to 1; every
            // other element is written as 0.
            var ret = new ProfileMillingParaMap(fluteFormNum, sideYParaNum, sideZParaNum, isUpperSideContained);
            for (int i = 0; i < ret.ElementNum; i++)
            {
                ret.SetElementByIndex(i, i == index ? 1 : 0);
            }
            return ret;
        }

        /// <summary>
        /// 각 ElementIndex마다 그 요소만 1인 단위 파라미터 집합을 도출해냅니다.
        /// </summary>
        public List<ICuttingPara> GenUnitParas()
        {
            // Returns one basis map per flat index, in index order, so entry i has only element i
            // set to 1; the 2×4×3 example yields 81 maps.
            var ret = new List<ICuttingPara>(this.ElementNum);
            for (int i = 0; i < this.ElementNum; i++)
            {
                ret.Add(Create(this.FluteFormNum, this.SideYParaNum, this.SideZParaNum, this.IsUpperSideContained, i));
            }
            return ret;
        }

        /// <summary>
        /// Writes the same coefficient layout as MakeXmlSource as plain text, but without Name,
        /// Note, the physics model version or any file reference.
        /// </summary>
        public override string ToString()
        {
            var x_sideShearParas = new XElement(ProfileMillingParaMapXN.SideShearParas);
            for (int i = 0; i < FluteFormNum; i++)
            {
                var x_sideFlute = new XElement(ProfileMillingParaMapXN.Item);
                x_sideShearParas.Add(new XComment(ProfileMillingParaMapXN.FluteIndex + $"{i}"), x_sideFlute);
                for (int yawIndex = 0; yawIndex < SideYParaNum; yawIndex++)
                {
                    var x_yawItem = new XElement(ProfileMillingParaMapXN.SideYawXeles);
                    x_sideFlute.Add(new XComment(ProfileMillingParaMapXN.YawIndex + $"{yawIndex}"),
                                    new XComment(ProfileMillingParaMapXN.YawAngle + $"{MathUtil.ToDeg(GetYawRad(yawIndex, _SideY_yawangle_per_division_rad)):R3}"),
                                    x_yawItem);
                    for (int pitchIndex = 0; pitchIndex < SideZParaNum; pitchIndex++)
                    {
                        var x_pitchValue = new XElement(ProfileMillingParaMapXN.ValueXele, string.Join(ProfileMillingParaMapXN.CsvSeparator, SideShearParas[i, yawIndex, pitchIndex].GetCsvText("G" + ProfileMillingParaMapXN.DIGILE_COUNT)));
                        x_yawItem.Add(new XComment(ProfileMillingParaMapXN.PitchIndex + $"{pitchIndex}"),
                                        new XComment(ProfileMillingParaMapXN.PitchAngle + $"{MathUtil.ToDeg(GetPitchRad(pitchIndex, _SideZ_pitchangle_per_division_rad)):R3}"),
                                        x_pitchValue);
                    }
                }
            }
            var x_bottomShearParas = new XElement(ProfileMillingParaMapXN.BottomShearParas);
            for (int fluteIndex = 0; fluteIndex < FluteFormNum; fluteIndex++)
            {
                var x_bottomItem = new XElement(ProfileMillingParaMapXN.Item, BottomShearParas[fluteIndex].GetCsvText("G" + ProfileMillingParaMapXN.DIGILE_COUNT));
                x_bottomShearParas.Add(new XComment(ProfileMillingParaMapXN.FluteIndex + $"{fluteIndex}"), x_bottomItem);
            }
            var x_ploughPara = new XElement(ProfileMillingParaMapXN.PloughPara, PloughPara.GetCsvText("G" + ProfileMillingParaMapXN.DIGILE_COUNT));

            return new XElement(XName,
                new XElement(ProfileMillingParaMapXN.FluteNum, FluteFormNum),
                new XElement(ProfileMillingParaMapXN.SideYDivisionNum, SideYParaNum),
                new XElement(ProfileMillingParaMapXN.SideZDivisionNum, SideZParaNum),
                new XElement(ProfileMillingParaMapXN.IsUpperSideContained, IsUpperSideContained),
                x_sideShearParas,
                x_bottomShearParas,
                x_ploughPara)
            .ToString();
        }

        /// <summary>
        /// Returns this instance itself, so any change made through the result changes this map.
        /// </summary>
        public ICuttingPara GetCuttingPara() => this;

        /// <summary>
        /// Keeps the shape and the upper-side flag only: all coefficients are zero, and the name,
        /// note and version are not copied.
        /// </summary>
        public ICuttingPara CloneTemplate() => new ProfileMillingParaMap(this.FluteFormNum, this.SideYParaNum, this.SideZParaNum, this.IsUpperSideContained);
    }
}
