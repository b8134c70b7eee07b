/*
 * Turns a coordinate-system record into a 4×4 matrix stored on its syntax piece, and reads such a
 * matrix back. Build takes nine numbers as an origin and two axis vectors, derives the third axis
 * by cross product and writes sixteen values under the CachedText213 key. ReadMatrix rebuilds a
 * mat4d_t from that array, and RecordToClMotionSyntax uses it to map its positions and axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Xml.Serialization;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using App.Motion;
using App.Localization;
namespace DrameLio.ClsfParsers
{
    /// <summary>
    /// MSYS レコードを座標系の変換行列に変換するクラス。
    /// </summary>
    public class RecordToMsysSyntax :
            ISituNcSyntax
    {
        /// <summary>
        /// Registers a generator that ignores its arguments and returns a new instance under XName.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;

            factory.Generators.TryAdd
                (XName,
                delegate (XElement element, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args)
                {
                    return new RecordToMsysSyntax();
                });
        }

        /// <summary>
        /// MSYS レコードを座標系の変換行列に変換するクラスを表す XML の要素名を返します。
        /// </summary>
        public static string XName
        {
            get
            {
                return StringTable.aCL();
            }
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new(XName);
        }
        /// <summary>
        /// MSYS レコードを座標系の変換行列に変換するクラスの名前を返します。
        /// </summary>
        public string Name
        {
            get
            {
                return XName;
            }
        }
        /// <summary>
        /// NCコードのシンタクスを解析します。
        /// </summary>
        /// <param name="syntaxPieceNode">シンタクスの並び。</param>
        /// <param name="ncDependencyList">NCコードの依存関係のリスト。</param>
        /// <param name="ncDiagnosticProgress">さまざまなメッセージを返す干渉。</param>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var json = syntaxPiece.JsonObject;
            var itemsJson = JsonNodeExtensions.GetChildObject(json);

            // The type match ignores case, and other records return untouched, child included.
            if (!string.Equals(JsonNodeExtensions.GetString(itemsJson), StringTable.abx(), StringComparison.OrdinalIgnoreCase))
                return;

            var values = JsonNodeExtensions.GetOrCreateArray(itemsJson);

            var ps = new double[9];
            // All nine items must be numbers, and the first failure warns with the value count,
            // removes the child and writes no matrix.
            for (int i = 0; i < 9; i++)
            {
                if (!JsonNodeExtensions.TryGetDouble(values, i, out ps[i]))
                {
                    ncDiagnosticProgress.ValidationWarningFmt(syntaxPieceNode.Value, StringTable.aCl(), FormattableStringFactory.Create(StringTable.aCM(), values.Count));
                    JsonNodeExtensions.RemoveChild(json);

                    return;
                }
            }

            var originalX = new vec3d_t(ps[0], ps[1], ps[2]);
            var axisX = new vec3d_t(ps[3], ps[4], ps[5]);
            var axisY = new vec3d_t(ps[6], ps[7], ps[8]);
            // Z is X cross Y with the inputs used as given, so X (1,0,0) and Y (0,1,0) give Z
            // (0,0,1), and its length is the product of the input lengths times the sine of their
            // angle.
            var axisZ = axisX.GetCross(axisY);

            // Sixteen values are written in the order axisX, axisY and axisZ, each followed by 0,
            // then the origin followed by 1, and ReadMatrix accepts only this count.
            json[StringTable.CachedText213()] = new JsonObject()
            {
                [StringTable.aCm()] = new JsonArray(
                    axisX.x, axisX.y, axisX.z, 0d,
                    axisY.x, axisY.y, axisY.z, 0d,
                    axisZ.x, axisZ.y, axisZ.z, 0d,
                    originalX.x, originalX.y, originalX.z, 1d),
            };
            JsonNodeExtensions.RemoveChild(json);
        }
        internal static mat4d_t ReadMatrix(JsonObject json)
        {
            // A null piece, a missing key, a non-array value or any count other than 16 gives the
            // identity matrix, so callers always get a matrix back.
            if (json?[StringTable.CachedText213()]?[StringTable.aCm()] is not JsonArray values || values.Count != 16)
            {
                return mat4d_t.Idt;
            }
            var mat = new double[16];
            for (int i = 0; i < 16; i++)
            {
                // A null entry reads as 0.
                mat[i] = values[i]?.GetValue<double>() ?? 0;
            }
            return new mat4d_t(mat);
        }
    }
}
