using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Xml.XPath;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.Serialization;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Mesh.Utils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using DrameLio.Xyzabc;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// ISO G68.2: 傾斜作業平面 (Z-X-Z オイラー回転)。
    /// 属性: X, Y, Z (回転中心), I, J, K (オイラー角, 度)。
    /// </summary>
    public class IsoG68p2TiltSyntax :
        ISituNcSyntax,
        IMakeXmlSource
    {

        #region XML 記録 & 復元

        public static void Reg(
          XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                IsoG68p2TiltSyntax.XName,
                (xE, p, prg, args) =>
                    new IsoG68p2TiltSyntax(xE));
        }

        public static string XName =>
            XmlNames.IsoG68p2TiltSyntax;

        public IsoG68p2TiltSyntax()
        {
        }

        public IsoG68p2TiltSyntax(
            XElement src)
        {
        }

        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            XElement retval = new XElement(IsoG68p2TiltSyntax.XName);



            return retval;
        }

        #endregion

        #region NcSyntax

        public string Name => IsoG68p2TiltSyntax.XName;



        #endregion

        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject target =
                syntaxPieceNode.Value.JsonObject;

            JsonObject?
                table = target[XmlNames.Table]
                       ?.AsObject();

            if (TiltTransformUtil.TryHandleG69(target, table))
                return;

            if (table?[XmlNames.IsoG68p2Tilt]
                       is JsonObject tilt)
            {
                mat4d_t mat_e =
                    ParseG68p2(
                        tilt,
                        table,
                        ncDependencyList,
                        syntaxPieceNode.Value,
                        ncDiagnosticProgress,
                        out JsonObject nextSection);

                table.Remove(XmlNames.IsoG68p2Tilt);

                SoftNcUtil.PruneEmptyEntries(target);
                TiltTransformUtil.WriteSection(
                    target,
                    XmlNames.IsoG68p2Tilt,
                    nextSection);
                TiltTransformUtil.ComposeRotation(
                    target,
                    mat_e);
            }
            else
            {
                TiltTransformUtil.CarryForwardFromPrevious(
                    syntaxPieceNode,
                    target);
            }
        }

        private static mat4d_t ParseG68p2(
            JsonObject rotateGS,
            JsonObject inputTable,
            List<INcDependency> ncDependencyList,
            ISentenceCarrier sentenceCarrier,
            NcDiagnosticProgress? ncDiagnosticProgress,
            out JsonObject nextSection)
        {
            double x =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.X,
                    sentenceCarrier, ncDiagnosticProgress) ?? 0.0;
            double y =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.Y,
                    sentenceCarrier, ncDiagnosticProgress) ?? 0.0;
            double z =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.Z,
                    sentenceCarrier, ncDiagnosticProgress) ?? 0.0;
            double i_deg =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.I,
                    sentenceCarrier, ncDiagnosticProgress) ?? 0.0;
            double j_deg =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.J,
                    sentenceCarrier, ncDiagnosticProgress) ?? 0.0;
            double k_deg =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.K,
                    sentenceCarrier, ncDiagnosticProgress) ?? 0.0;

            double? a =
                RotaryAxisUtil.ConsumeAxis(
                    inputTable, XmlNames.A,
                    sentenceCarrier, ncDiagnosticProgress);
            double? b =
                RotaryAxisUtil.ConsumeAxis(
                    inputTable, XmlNames.B,
                    sentenceCarrier, ncDiagnosticProgress);
            double? c =
                RotaryAxisUtil.ConsumeAxis(
                    inputTable, XmlNames.C,
                    sentenceCarrier, ncDiagnosticProgress);

            /// X/Y/Z/I/J/K と指定された A/B/C をセクションとして書き出す
            nextSection = new JsonObject
            {
                [XmlNames.X] = x,
                [XmlNames.Y] = y,
                [XmlNames.Z] = z,
                [XmlNames.I] = i_deg,
                [XmlNames.J] = j_deg,
                [XmlNames.K] = k_deg,
            };
            if (a.HasValue)
                nextSection[XmlNames.A] = a.Value;
            if (b.HasValue)
                nextSection[XmlNames.B] = b.Value;
            if (c.HasValue)
                nextSection[XmlNames.C] = c.Value;

            vec3d_t P0 = new vec3d_t(x, y, z);

            /// Z-X-Z オイラー角で合成: R = Rz(K) · Rx(J) · Rz(I)

            vec3d_t euler_rad = new vec3d_t(
                MathUtil.ToRad(i_deg),
                MathUtil.ToRad(j_deg),
                MathUtil.ToRad(k_deg));

            mat4d_t R = new mat4d_t(vec3d_t.UnitZ, euler_rad.Z)*
                      new mat4d_t(vec3d_t.UnitX, euler_rad.Y)*
                      new mat4d_t(vec3d_t.UnitZ, euler_rad.X);

            mat4d_t mat_e = R * new mat4d_t(P0);


            IMachineKinematics?
                machine =
                    ncDependencyList.OfType<IMachineKinematics>()
                                    .FirstOrDefault();

            if (machine == null)
                return mat_e;   /// 機械運動学なし: そのまま返す

            bool axisSpecified =
                a.HasValue || b.HasValue || c.HasValue;

            AbcTravel abcTravel =
                StrokeLimitUtil.RotaryTravel(
                    ncDependencyList);


            /// A/B/C 未指定: コマンド姿勢から機械 ABC を解く。
            /// 解けなければ工具軸方向のみで解き、それも不可なら警告する。
            if (!axisSpecified)
            {
                if (machine.OrientationToMcAbc(mat_e, abcTravel, out vec3d_t mc_abc_from_cmd))
                {
                    mat4d_t noTrans_cmd =
                        machine.McAbcToMat(mc_abc_from_cmd).NoTransMat;
                    mat4d_t twl_fixupFrom_cmd =
                        noTrans_cmd.GetInverse() * R;
                    return noTrans_cmd * twl_fixupFrom_cmd * new mat4d_t(P0);
                }
                else
                {
                    vec3d_t axial_normal = R.AxialNormal;
                    if (machine.OrientationToMcAbc(
                            axial_normal,
                            abcTravel,
                            out vec3d_t mc_abc_from_g69))
                        return mat_e;


                    /// 工具軸方向でも解けない: 警告して mat_e を返す
                    ncDiagnosticProgress?.ValidationWarning(
                        sentenceCarrier,
                        XmlNames.UnableTableScheduleFromCommandGetG68p2,
                        XmlNames.UnableTableScheduleFromCommandGetG68p2Msg, null);

                    return mat_e;
                }
            }

            /// A/B/C 指定: コマンド姿勢から機械 ABC を解き、指定された軸角で上書きする
            if (machine.OrientationToMcAbc(
                    mat_e,
                    abcTravel,
                    out vec3d_t g68_t))
            { }
            else if (machine.OrientationToMcAbc(
                    R.AxialNormal,
                    abcTravel,
                    out g68_t))
            { }
            else
            {
                ncDiagnosticProgress?.ValidationWarning(
                sentenceCarrier,
                XmlNames.UnableOrientationParallelityOfMachineMotion,
                XmlNames.UnableOrientationParallelityOfMachineMotionMsg, null);
                /// 解なし: 警告して mat_e を返す
                return mat_e;
            }

            vec3d_t twl_axis = new vec3d_t(g68_t);

            if (a.HasValue) twl_axis.x = 
                        MathUtil.ToRad(a.Value);

            if (b.HasValue) 
                twl_axis.y = 
                    MathUtil.ToRad(b.Value);

            if (c.HasValue) 
                twl_axis.z = 
                    MathUtil.ToRad(c.Value);

            mat4d_t mat_tComposed = 
                machine.McAbcToMat(g68_t)
                    .NoTransMat;
            mat4d_t mat_twlFixup = 
                machine.McAbcToMat(twl_axis)
                    .NoTransMat;

            /// 転置行列 = 逆行列
            /// [軸回転逆]・[軸回転]
            return R * mat_tComposed.GetInverse() * mat_twlFixup *
                new mat4d_t(P0);
        }
    }
}
