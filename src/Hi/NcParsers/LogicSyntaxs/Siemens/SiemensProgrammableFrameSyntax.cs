/*
 * Translates programmable-frame commands in a block's codeGroup into tilt-transformation sections
 * and a composed rotation matrix. Build first warns about and drops a set of unsupported commands.
 * It then handles each supported key by reading up to four numeric arguments, building a rotation
 * according to the key's hasX/hasY/hasZ pattern, and writing the section and rotation through
 * TiltTransformUtil. Keys with hasY also fold in the plane and rotation already in effect. When no
 * mode results, the previous block's mode is carried forward.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    public class SiemensProgrammableFrameSyntax : ISituNcSyntax {

        public static void Reg(XFactory factory = null) {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _s, _p, _g, _r) => new SiemensProgrammableFrameSyntax());
        }
        public static string XName => ncCodeXmlRes.SiemensProgrammableFrameSyntax;
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
            var src = new XElement(XName);
            return src;
        }
        public SiemensProgrammableFrameSyntax() {
        }
        public SiemensProgrammableFrameSyntax(XElement src) {
        }

        public string Name => XName;

        /// <summary>
        /// hasZ selects strict Euler composition. Otherwise hasX selects axis-by-axis composition,
        /// and neither flag uses the raw vector. hasY combines the result with the existing
        /// rotation and plane.
        /// </summary>
        private static readonly (string key, bool hasX, bool hasY, bool hasZ)[] _trTypes = {
            (ncCodeXmlRes.ROT_R, false, false, false),
            (ncCodeXmlRes.TR_R, false, true, false),
            (ncCodeXmlRes.TRACG, true, false, false),
            (ncCodeXmlRes.TV_, true, true, false),
            (ncCodeXmlRes.G510, true, false, true),
            (ncCodeXmlRes.NTDAZ__, true, true, true),
        };

        /// <summary>
        /// These commands are only warned about with _1028 and removed from codeGroup.
        /// </summary>
        private static readonly string[] _unsupported = {
            ncCodeXmlRes.G68, ncCodeXmlRes.ROT, ncCodeXmlRes.TRANS,
            ncCodeXmlRes.ROTA, ncCodeXmlRes.G69,
        };

        /// <summary>
        /// Same keys as _trTypes; an applicable plane equal to one of these does not rename the
        /// section.
        /// </summary>
        private static readonly string[] _planeFlags = {
            ncCodeXmlRes.ROT_R, ncCodeXmlRes.TR_R, ncCodeXmlRes.TRACG,
            ncCodeXmlRes.TV_, ncCodeXmlRes.G510, ncCodeXmlRes.NTDAZ__,
        };

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
            var jsonObject = syntaxPieceNode.Value.JsonObject;
            var g42CodeGroup = jsonObject[SyntaxPiece.xml_codeGroup]?.AsObject();
            bool consumed = false;

            // Detect and remove unsupported commands
            foreach (var key in _unsupported) {
                if (g42CodeGroup?[key] is JsonObject) {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, ncCodeXmlRes._1028, $"({key})");
                    g42CodeGroup.Remove(key);
                    consumed = true;
                }
            }

            // Process supported frame commands
            foreach (var (key, hasX, hasY, hasZ) in _trTypes) {
                var valueTokenA = g42CodeGroup?[key] as JsonObject;
                // Absent keys are skipped, and entries carrying alignAxises are left in codeGroup
                // untouched.
                if (valueTokenA == null || valueTokenA[SyntaxPiece.xml_alignAxises] != null) continue;

                // toollengthcompensation resets to an AFP_G40 section without arguments and an
                // identity rotation; the key is consumed without reading any values.
                if (valueTokenA[SyntaxPiece.xml_toollengthcompensation] != null) {
                    TiltTransformUtil.WriteSection(jsonObject, ncCodeXmlRes.AFP_G40, null);
                    TiltTransformUtil.ComposeRotation(jsonObject, mat4d_t.Idt);
                    g42CodeGroup.Remove(key);
                    consumed = true;
                    continue;
                }

                var x = SoftNcUtil.GetParsedDouble(valueTokenA, SyntaxPiece.xml_value, syntaxPieceNode.Value, ncDiagnosticProgress);
                var y = SoftNcUtil.GetParsedDouble(valueTokenA, SyntaxPiece.xml_setvalue, syntaxPieceNode.Value, ncDiagnosticProgress);
                var z = SoftNcUtil.GetParsedDouble(valueTokenA, SyntaxPiece.xml_transl, syntaxPieceNode.Value, ncDiagnosticProgress);
                var c = SoftNcUtil.GetParsedDouble(valueTokenA, SyntaxPiece.xml_positionOnPath, syntaxPieceNode.Value, ncDiagnosticProgress);

                // A field that is present but fails to parse skips the whole entry and leaves it
                // in codeGroup, instead of treating the field as absent.
                if ((valueTokenA[SyntaxPiece.xml_value] != null && x == null)
                    || (valueTokenA[SyntaxPiece.xml_setvalue] != null && y == null)
                    || (valueTokenA[SyntaxPiece.xml_transl] != null && z == null)
                    || (valueTokenA[SyntaxPiece.xml_positionOnPath] != null && c == null)) continue;

                mat4d_t rot;
                if (hasZ) {
                    // A rejected argument combination gives a _1340 warning, and the key stays in
                    // codeGroup.
                    if (TryComposeCompleteEul(jsonObject, x, y, z, c, out rot) == false) {
                        ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value, ncCodeXmlRes._1340, $"({key})");
                        continue;
                    }
                }
                else {
                    // Without hasX, the three values go straight into mat4d_t's vector
                    // constructor, with missing values as 0, and c is ignored.
                    rot = hasX
                        ? ComposeIncompleteEul1(jsonObject, x, y, z, c)
                        : new mat4d_t(new vec3d_t(x.GetValueOrDefault(), y.GetValueOrDefault(), z.GetValueOrDefault()));
                }

                var plane = hasY ? ComposeApplicableProgrammableFramePlane(syntaxPieceNode, jsonObject) : null;

                // For hasY keys, the new rotation is right-multiplied by the rotation already in
                // effect; other keys use identity, so rotF equals rot.
                var rotG = hasY ? ComposeApplicableRotTransformation(syntaxPieceNode, jsonObject) : mat4d_t.Idt;
                var rotF = rot * rotG;

                // The section is named by the key, unless for hasY keys the applicable mode is
                // something other than AFP_G40 or a _planeFlags key; in that case, that mode names
                // it.
                var plane2 = key;
                if (hasY && plane != null && plane != ncCodeXmlRes.AFP_G40
                    && Array.IndexOf(_planeFlags, plane) < 0) {
                    plane2 = plane;
                }

                var trans = new JsonObject();
                if (x != null) trans[SyntaxPiece.xml_value] = x.Value;
                if (y != null) trans[SyntaxPiece.xml_setvalue] = y.Value;
                if (z != null) trans[SyntaxPiece.xml_transl] = z.Value;
                if (c != null) trans[SyntaxPiece.xml_positionOnPath] = c.Value;
                TiltTransformUtil.WriteSection(jsonObject, plane2, trans);

                TiltTransformUtil.ComposeRotation(jsonObject, rotF);
                g42CodeGroup.Remove(key);
                consumed = true;
            }

            // Pruning only when something was consumed leaves untouched blocks as they were.
            if (consumed) SoftNcUtil.PruneEmptyEntries(jsonObject);

            // If no mode is set on this block after processing, the previous block's mode is
            // carried forward.
            if (TiltTransformUtil.GetCurrentMode(jsonObject) == null)
                TiltTransformUtil.CarryForwardFromPrevious(syntaxPieceNode, jsonObject);
        }

        /// <summary>
        /// Left-multiplies in the order Z, Y, X, then c, which gives C·X·Y·Z. c turns about the
        /// axis chosen by the plane normal (0 gives X, 1 gives Y, otherwise Z). With only x = 90
        /// the result is a quarter turn about X; with nothing given it stays identity.
        /// </summary>
        private static mat4d_t ComposeIncompleteEul1(JsonObject json, double? x, double? y, double? z, double? c) {
            var result = mat4d_t.Idt;
            if (z != null) result = new mat4d_t(vec3d_t.UnitZ, z.Value.ToRad()) * result;
            if (y != null) result = new mat4d_t(vec3d_t.UnitY, y.Value.ToRad()) * result;
            if (x != null) result = new mat4d_t(vec3d_t.UnitX, x.Value.ToRad()) * result;
            if (c != null) {
                var axis = PlaneSelectSyntax.GetPlaneNormalDir(json) switch {
                    0 => vec3d_t.UnitX,
                    1 => vec3d_t.UnitY,
                    _ => vec3d_t.UnitZ,
                };
                result = new mat4d_t(axis, c.Value.ToRad()) * result;
            }
            return result;
        }

        /// <summary>
        /// Accepts c alone, or at most two of x, y and z. Fails when c is mixed with any of them or
        /// when all three are given. Pairs compose in fixed orders X·Y, Y·Z and Z·X, so x = 10, z =
        /// 20 gives Z(20)·X(10). A single value, or none, falls back to ComposeIncompleteEul1.
        /// </summary>
        private static bool TryComposeCompleteEul(JsonObject json, double? x, double? y, double? z, double? c, out mat4d_t result) {
            result = mat4d_t.Idt;
            int count = (x != null ? 1 : 0) + (y != null ? 1 : 0) + (z != null ? 1 : 0);
            if (c != null) {
                if (count != 0) return false;
                result = ComposeIncompleteEul1(json, default, default, default, c);
                return true;
            }
            if (count > 2) return false;
            if (x != null && y != null) {
                result = new mat4d_t(vec3d_t.UnitX, x.Value.ToRad()) * new mat4d_t(vec3d_t.UnitY, y.Value.ToRad());
                return true;
            }
            if (y != null && z != null) {
                result = new mat4d_t(vec3d_t.UnitY, y.Value.ToRad()) * new mat4d_t(vec3d_t.UnitZ, z.Value.ToRad());
                return true;
            }
            if (z != null && x != null) {
                result = new mat4d_t(vec3d_t.UnitZ, z.Value.ToRad()) * new mat4d_t(vec3d_t.UnitX, x.Value.ToRad());
                return true;
            }
            result = ComposeIncompleteEul1(json, x, y, z, default);
            return true;
        }

        /// <summary>
        /// AFP_G40 on this block gives identity, and any other current mode takes this block's
        /// RotTransformation entry. Without a current mode it uses FindPreviousMode: null or
        /// AFP_G40 gives identity, otherwise the earlier tilt matrix is used.
        /// </summary>
        private static mat4d_t ComposeApplicableRotTransformation(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject jsonObject) {
            var currentModeA = TiltTransformUtil.GetCurrentMode(jsonObject);
            if (currentModeA == ncCodeXmlRes.AFP_G40) return mat4d_t.Idt;
            if (currentModeA != null) {
                var roTransformationA = TransformationUtil.GetTransformBySource(jsonObject, ncCodeXmlRes.RotTransformation);
                return roTransformationA;
            }

            var previousModeA = TiltTransformUtil.FindPreviousMode(syntaxPieceNode);
            if (previousModeA == null || previousModeA == ncCodeXmlRes.AFP_G40) {
                return mat4d_t.Idt;
            }

            return TiltTransformUtil.FindPreviousTiltMat(syntaxPieceNode);
        }

        private static string ComposeApplicableProgrammableFramePlane(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject jsonObject) {
            return TiltTransformUtil.GetCurrentMode(jsonObject) ?? TiltTransformUtil.FindPreviousMode(syntaxPieceNode);
        }
    }
}
