/*
 * Turns one parsed line into at most one machine-coordinate step act by reading a 3D vector from
 * the line's JSON under this syntax's name. Reg must run before the XML factory can build this
 * class from its element name.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.Acts;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Hi.NcParsers.Semantics
{
    public class MachineCoordinateStepSemantic : INcSemantic, IMakeXmlSource
    {

        #region 静态成员

        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to the shared default factory.
            if (factory == null)
            {
                factory = XFactory.Default;
            }

            // TryAdd keeps any generator already stored under this name, so repeated calls leave
            // the first registration in place.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new MachineCoordinateStepSemantic());
        }

        #endregion


        #region IMakeXmlSource

        /// <inheritdoc />
        public static string XName => nameof(MachineCoordinateStepSemantic);

        /// <inheritdoc />
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The element holds only its name because the semantic keeps no settings.
            var r = new XElement(XName
            );

            return r;
        }

        #endregion


        #region INestSemanticObject

        /// <inheritdoc />
        public string DisplayName => XName;

        #endregion


        #region INcSemantic

        /// <inheritdoc />
        public IEnumerable<IAct> Resolve(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            // Only an all-NaN vector is skipped, so (10, NaN, NaN) still yields a step. A missing
            // vector yields an empty sequence.
            if (SoftNcUtil.GetVec3d(syntaxPieceNode.Value.JsonObject, nameof(MachineCoordinateStepSyntax), syntaxPieceNode.Value, ncDiagnosticProgress) is { } vec3d && !vec3d.IsAllNaN)
            {
                yield return new ActMcXyzStep(vec3d, TimeSpan.Zero);
            }
        }

        #endregion
    }
}
