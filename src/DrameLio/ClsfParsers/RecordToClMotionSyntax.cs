/*
 * Turns one parsed record into motion data on its syntax piece. Build reads the record type from
 * the piece's child object and either writes an empty marker object or passes the record to one of
 * two private Build overloads. Both overloads read numbers from the child's array and map them
 * through the matrix that RecordToMsysSyntax.ReadMatrix finds on the same piece JSON. They write
 * the result under fixed keys and remove the child. The short-record overload also picks a tool
 * value by walking back through earlier pieces with LastToolValue, LastToolIsTouchOff and
 * LastWIsMeasured, which look for keys written by this class and by RecordToFeedrateSyntax.
 */
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Xml.Serialization;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.IO;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using App.Motion;
using App.Localization;
namespace DrameLio.ClsfParsers
{
    /// <summary>
    /// 座標点レコードをCLデータのモーション行に変換するクラス。
    /// </summary>
    public class RecordToClMotionSyntax :
            ISituNcSyntax
    {
        /// <summary>
        /// Registers a generator under XName that ignores the XML element, paths, progress and
        /// args, and returns a new instance each time, so the class carries no per-element
        /// settings.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;

            factory.Generators.TryAdd
                (XName,
                delegate (XElement element, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args)
                {
                    return new RecordToClMotionSyntax();
                });
        }

        /// <summary>
        /// 座標点レコードをCLデータのモーション行に変換するクラスを表す XML の要素名を返します。
        /// </summary>
        public static string XName
        {
            get
            {
                return StringTable.abY();
            }
        }
        /// <summary>
        /// Only an empty element named XName is written, which is all the generator in Reg needs to
        /// rebuild the instance.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }
        /// <summary>
        /// 座標点レコードをCLデータのモーション行に変換するクラスの名前を返します。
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
            // The child's type string selects the branch, and a type matching none of the five
            // leaves the piece unchanged, child included.
            string type = JsonNodeExtensions.GetString(itemsJson);

            if (type == StringTable.aby())
            {
                // This type carries no numbers and only leaves an empty object under the Vm key,
                // which LastWIsMeasured treats as a marker when it walks back from a later point.
                json[StringTable.Vm()] = new JsonObject();
                JsonNodeExtensions.RemoveChild(json);
            }
            else if (type == StringTable.abZ() || type == StringTable.abz())
                Build(syntaxPieceNode, itemsJson, ncDiagnosticProgress);
            else if (type == StringTable.aCA() || type == StringTable.aCa())
                Build(syntaxPieceNode, itemsJson, type, ncDiagnosticProgress);
        }
        /// <summary>
        /// Handles the long form: indices 0 to 6 must be numbers, an optional thirteenth value sets
        /// an integer field, and the result goes under the VM key that LastToolValue searches for.
        /// </summary>
        void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject itemsJson, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var json = syntaxPiece.JsonObject;
            var values = JsonNodeExtensions.GetOrCreateArray(itemsJson);

            var xyzijk = new double[7];
            for (int i = 0; i < 7; i++)
            {
                // The first missing or non-numeric value among the seven ends the record: a
                // warning reports the value count, the child is removed and nothing is written.
                if (!JsonNodeExtensions.TryGetDouble(values, i, out xyzijk[i]))
                {
                    ncDiagnosticProgress.ValidationWarningFmt(syntaxPieceNode.Value, StringTable.aCB(), FormattableStringFactory.Create(StringTable.aCb(), values.Count));
                    JsonNodeExtensions.RemoveChild(json);

                    return;
                }
            }
            // Defaults to 1, and only a record of exactly 13 values replaces it by truncating
            // toward zero, so 2.9 at index 12 gives 2 while a 12- or 14-value record keeps 1.
            int dValue = 1;
            if (values.Count == 13 && JsonNodeExtensions.TryGetDouble(values, 12, out double dValue2))
                dValue = (int)dValue2;

            var xform = RecordToMsysSyntax.ReadMatrix(json);
            var clPosition = new vec3d_t(xyzijk[0], xyzijk[1], xyzijk[2]) * xform;
            // The axis is negated before GetMulWithoutTrans applies the matrix without its
            // translation, then normalized, so under identity (0,0,2) becomes (0,0,-1); index 6 is
            // stored as read, untransformed.
            var clAxis = (-new vec3d_t(xyzijk[3], xyzijk[4], xyzijk[5]))
                .GetMulWithoutTrans(xform).GetNormalized();

            json[StringTable.VM()] = new JsonObject()
            {
                [StringTable.WI()] = clPosition.x,
                [StringTable.Wi()] = clPosition.y,
                [StringTable.WJ()] = clPosition.z,

                [StringTable.Wj()] = clAxis.x,
                [StringTable.WK()] = clAxis.y,
                [StringTable.Wk()] = clAxis.z,

                [StringTable.aCC()] = (double)xyzijk[6],
                [StringTable.WL()] = dValue,
            };
            JsonNodeExtensions.RemoveChild(json);
        }
        /// <summary>
        /// Handles the short form with at least three numbers, writing a position and axis under
        /// the CachedText214 key and a tool entry under the CachedText294 key.
        /// </summary>
        void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject itemsJson, string type, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var json = syntaxPiece.JsonObject;
            var values = JsonNodeExtensions.GetOrCreateArray(itemsJson);

            var xform = RecordToMsysSyntax.ReadMatrix(json);
            // Only x, y and z are required, and failure warns with the record type and value
            // count, removes the child and writes nothing.
            if (!JsonNodeExtensions.TryGetDouble(values, 0, out var x) || !JsonNodeExtensions.TryGetDouble(values, 1, out var y) || !JsonNodeExtensions.TryGetDouble(values, 2, out var z))
            {
                ncDiagnosticProgress.ValidationWarningFmt(syntaxPieceNode.Value, StringTable.aCc(), FormattableStringFactory.Create(StringTable.aCD(), type, values.Count));
                JsonNodeExtensions.RemoveChild(json);

                return;
            }
            // This is read before the same key is overwritten at the end of the method, so it is
            // whatever object the piece already held, and its presence drives both the axis
            // fallback and the tool value.
            var aClTool = json[StringTable.CachedText214()]?.AsObject();

            var clPosition = new vec3d_t(x, y, z) * xform;

            vec3d_t clAxis;
            // The axis needs all of indices 3 to 5; otherwise it comes from the existing object
            // with missing components taken as 0, 0 and 1, and that fallback is neither
            // transformed nor normalized.
            if (JsonNodeExtensions.TryGetDouble(values, 3, out double u)
                && JsonNodeExtensions.TryGetDouble(values, 4, out double v)
                && JsonNodeExtensions.TryGetDouble(values, 5, out double w))
            {
                clAxis = new vec3d_t(u, v, w)
                    .GetMulWithoutTrans(xform).GetNormalized();
            }
            else
            {
                if (aClTool != null)
                {
                    clAxis = new vec3d_t(
                        aClTool[StringTable.CachedText329()]?.GetValue<double>() ?? 0,
                        aClTool[StringTable.CachedText330()]?.GetValue<double>() ?? 0,
                        aClTool[StringTable.CachedText331()]?.GetValue<double>() ?? 1);
                }
                else clAxis = new vec3d_t(0, 0, 1);
            }

            string value;
            // LastToolValue runs only when an existing object is present, so savedToolAtW is null
            // otherwise.
            var savedToolAtW = aClTool == null ? null : LastToolValue(syntaxPieceNode);
            bool emitDepth;
            // If there is no existing object, the record type is aCa, or a set declaration
            // precedes the nearest tool entry, the value is Et with no depth flag; otherwise a
            // motion object from LastToolValue gives CachedString829 plus a copy under VN, and
            // without one the value is EW.
            if (aClTool == null || type == StringTable.aCa() || LastToolIsTouchOff(syntaxPieceNode))
            {
                value = StringTable.Et();
                emitDepth = false;
            }
            else if (savedToolAtW != null)
            {
                value = StringTable.CachedString829();
                // DeepClone is required because a JsonNode can have only one parent, and the
                // motion object still belongs to the earlier piece.
                json[StringTable.VN()] = savedToolAtW.DeepClone();
                emitDepth = LastWIsMeasured(syntaxPieceNode);
            }
            else
            {
                value = StringTable.EW();
                emitDepth = LastWIsMeasured(syntaxPieceNode);
            }

            var toolJson = new JsonObject()
            {
                [StringTable.CachedText295()] = value,
            };
            if (emitDepth)
            {
                toolJson[StringTable.ET()] = true;
            }

            // Writing this key makes the current piece a tool entry for the backward scans run by
            // later points.
            json[StringTable.CachedText294()] = toolJson;

            json[StringTable.CachedText214()] = new JsonObject()
            {
                [StringTable.CachedText152()] = clPosition.x,
                [StringTable.CachedText153()] = clPosition.y,
                [StringTable.CachedText154()] = clPosition.z,

                [StringTable.CachedText329()] = clAxis.x,
                [StringTable.CachedText330()] = clAxis.y,
                [StringTable.CachedText331()] = clAxis.z,
            };
            JsonNodeExtensions.RemoveChild(json);
        }

        // Returns the nearest preceding motion object, or null when a tool entry comes first.
        private static JsonObject LastToolValue(LazyLinkedListNode<SyntaxPiece> pointNode)
        {
            // The walk goes from the piece just before the point toward the start, and a piece
            // holding both keys returns its motion object because the VM check comes first.
            for (var pieceNode = pointNode.Previous; pieceNode != null; pieceNode = pieceNode.Previous)
            {
                var pieceJson = pieceNode.Value.JsonObject;

                if (pieceJson[StringTable.VM()] is JsonObject motionObj)
                    return motionObj;

                if (pieceJson[StringTable.CachedText294()] is JsonNode)
                {
                    return null;
                }
            }
            return null;
        }

        // Returns true if a declaration with its set flag on precedes the nearest tool entry.
        private static bool LastToolIsTouchOff(LazyLinkedListNode<SyntaxPiece> pointNode)
        {
            // The declaration is checked before the tool key in each piece, so a piece carrying
            // both still counts as set, while a missing or false flag does not stop the walk.
            for (var pieceNode = pointNode.Previous; pieceNode != null; pieceNode = pieceNode.Previous)
            {
                var pieceJson = pieceNode.Value.JsonObject;

                if (pieceJson[StringTable.CachedString793()] is JsonObject toolObjDecl)
                {
                    var setNode = toolObjDecl[StringTable.CachedString794()];
                    if (setNode?.GetValue<bool>() ?? false)
                        return true;
                }

                if (pieceJson[StringTable.CachedText294()] is JsonNode)
                {
                    return false;
                }
            }
            return false;
        }

        // Returns true if a marker entry is found before a reset entry or a tool entry of another kind.
        private static bool LastWIsMeasured(LazyLinkedListNode<SyntaxPiece> pointNode)
        {
            // In each piece a Vm marker is checked first, then a Vn object, which
            // RecordToFeedrateSyntax.Build writes even when its record fails, ends the search with
            // false.
            for (var pieceNode = pointNode.Previous; pieceNode != null; pieceNode = pieceNode.Previous)
            {
                var pieceJson = pieceNode.Value.JsonObject;

                if (pieceJson[StringTable.Vm()] != null)
                    return true;

                if (pieceJson[StringTable.Vn()] != null)
                    return false;

                // A tool entry whose value equals Et does not stop the walk, so such points are
                // skipped, while any other value, including a missing one, returns false.
                if (pieceJson[StringTable.CachedText294()] is JsonNode toolNode)
                {
                    if (toolNode is JsonObject toolObj)
                    {
                        if (toolObj[StringTable.CachedText295()]?.GetValue<string>() != StringTable.Et())
                            return false;
                    }
                }
            }
            return false;
        }
    }
}
