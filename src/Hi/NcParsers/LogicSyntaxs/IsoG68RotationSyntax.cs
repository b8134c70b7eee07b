using System.Buffers.Text;
using System.Collections.Generic;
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
    /// G68 X Y Z I J K R : 回転中心 (X, Y, Z) と回転軸 (I, J, K) まわりに R 度回転。
    /// 回転軸を省略した場合は選択平面の法線を用いる。
    /// </summary>
    public class IsoG68RotationSyntax :
        ISituNcSyntax,
        IMakeXmlSource
    {
        #region XML 記録 & 復元

        public static void Reg(
            XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                IsoG68RotationSyntax.XName,
                (xE, p, prg, args) =>
                    new IsoG68RotationSyntax(xE));
        }

        public static string XName =>
            XmlNames.IsoG68RotationSyntax;

        public IsoG68RotationSyntax()
        {
        }

        public IsoG68RotationSyntax(
            XElement src)
        {
        }

        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            XElement retval = new XElement(IsoG68RotationSyntax.XName);

            return retval;
        }

        #endregion

        #region NcSyntax

        public string Name => IsoG68RotationSyntax.XName;

        #endregion

        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var target =
                syntaxPieceNode.Value.JsonObject;

            var table =
                target[XmlNames.Table]?.AsObject();

            if (TiltTransformUtil.TryHandleG69(target, table))
                return;

            if (table?[XmlNames.IsoG68Rotation]
                        is JsonObject rotateGS)
            {
                mat4d_t mat_t =
                    ParseG68(
                        rotateGS,
                        target,
                        syntaxPieceNode.Value,
                        ncDiagnosticProgress);

                table.Remove(
                    XmlNames.IsoG68Rotation);

                SoftNcUtil.PruneEmptyEntries(target);
                TiltTransformUtil.WriteSection(
                    target,
                    XmlNames.IsoG68Rotation,
                    null);
                TiltTransformUtil.ComposeRotation(
                    target,
                    mat_t);
            }
            else
            {
                TiltTransformUtil.CarryForwardFromPrevious(
                    syntaxPieceNode,
                    target);
            }
        }

        private static mat4d_t ParseG68(
            JsonObject rotateGS,
            JsonObject carrierTable,
            ISentenceCarrier sentenceCarrier,
            NcDiagnosticProgress? ncDiagnosticProgress)
        {
            double x =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.X,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;
            double y =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.Y,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;
            double z =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.Z,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;
            double i =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.I,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;
            double j =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.J,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;
            double k =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.K,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;
            double r =
                SoftNcUtil.GetParsedDouble(
                    rotateGS, XmlNames.DegR,
                    sentenceCarrier,
                    ncDiagnosticProgress) ?? 0.0;

            vec3d_t P0 =
                new vec3d_t(x, y, z);

            vec3d_t Xyz =
                new vec3d_t(i, j, k);

            vec3d_t normvec;
            if (Xyz.IsAllNaN || Xyz.X == 0d && Xyz.Y == 0d && Xyz.Z == 0d)
            {
                switch (PlaneSelectSyntax.GetPlaneNormalDir(carrierTable))
                {
                    case 0:
                        normvec = vec3d_t.UnitX; break;
                    case 1:
                        normvec = vec3d_t.UnitY; break;
                    default:
                        normvec = vec3d_t.UnitZ; break;
                }
            }
            else
            {
                normvec = Xyz.GetEachNanToZero();
                normvec = normvec.GetNormalized();
            }

            return new mat4d_t(normvec, MathUtil.ToRad(r), P0);
        }
    }
}
