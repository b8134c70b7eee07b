/*
 * Supplies ParameterizedFlagSyntax definitions for several parameterized G codes, all built with
 * the VarPrefix given to the constructor. Every syntax property is expression-bodied, so each read
 * constructs a new object, and ParameterizedFlagSyntaxList builds eight new ones per access.
 * Changes to a returned instance are therefore not seen by later reads. Each definition has no
 * prototype or boolean flags and passes its int flag names and angular parameter prefixes to the
 * constructor. Float or int parameter prefixes are added through an object initializer.
 */
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using wa;

namespace Hi.NcParsers.Syntaxs
{
    /// <summary>
    /// General syntax kit of parameterized G codes.
    /// </summary>
    public class GeneralSyntaxKit
    {
        /// <summary>
        /// This is read at every syntax access, so a change applies only to syntaxes built
        /// afterwards.
        /// </summary>
        public string VarPrefix { get; set; }

        public GeneralSyntaxKit(string varPrefix)
        {
            VarPrefix = varPrefix;
        }

        // =============
        // G Codes
        // =============

        public List<ParameterizedFlagSyntax> ParameterizedFlagSyntaxList =>
            new List<ParameterizedFlagSyntax>(new[]
            {
                G4Syntax, G28Syntax, G41G42Syntax, G43G44Syntax, G52Syntax, G68Syntax, G68p2Syntax, CannedCycleSyntax
            });

        // G04 (Dwell)
        public ParameterizedFlagSyntax G4Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.BO() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH()])
        {
            // The constructor argument of each list is only its initial capacity and matches the
            // item count.
            FloatParamPrefixes = new List<string>(3) { acp.Bf(), acp.az(), acp.Bc() }
        };

        // G28 (Automatic Zero Return)
        public ParameterizedFlagSyntax G28Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.Bo() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.BC(), acp.Bc()])
        {
            // G28, G52, G68 and G68.2 share the same set of angular prefixes.
            FloatParamPrefixes = new List<string>(6)
            {
                acp.az(), acp.BA(), acp.Ba(), acp.BK(), acp.Bk(), acp.BL()
            }
        };

        // G41/G42 (Cutter Compensation)
        public ParameterizedFlagSyntax G41G42Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.BP(), acp.Bp() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.az(), acp.BA(), acp.Ba()])
        {
            // Cutter compensation takes one integer parameter prefix and no float prefixes.
            IntParamPrefixes = new List<string>(1) { acp.Be() }
        };

        // G43/G44 (Tool Length Compensation)
        public ParameterizedFlagSyntax G43G44Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.BQ(), acp.Bq() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.az(), acp.BA(), acp.Ba()])
        {
            // Uses the same angular prefixes as G41G42Syntax; only the int flags and the single
            // integer prefix differ.
            IntParamPrefixes = new List<string>(1) { acp.BF() }
        };

        // G52 (Local Coordinate System)
        public ParameterizedFlagSyntax G52Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.BR() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.BC(), acp.Bc()])
        {
            // These three float prefixes are the first three in G28's list.
            FloatParamPrefixes = new List<string>(3) { acp.az(), acp.BA(), acp.Ba() }
        };

        // G68 (Coordinate System Rotation)
        public ParameterizedFlagSyntax G68Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.Br() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.BC(), acp.Bc()])
        {
            FloatParamPrefixes = new List<string>(7)
            {
                acp.az(), acp.BA(), acp.Ba(), acp.Bl(), acp.BM(), acp.w(), acp.BD()
            }
        };

        // G68.2 (Multi-Body Task Coordinate System)
        public ParameterizedFlagSyntax G68p2Syntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.BS() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.BC(), acp.Bc()])
        {
            // Same float prefixes as G68Syntax, without its last one.
            FloatParamPrefixes = new List<string>(6)
            {
                acp.az(), acp.BA(), acp.Ba(), acp.Bl(), acp.BM(), acp.w()
            }
        };

        // Canned Cycles (G73, G76, G81-G89)
        public ParameterizedFlagSyntax CannedCycleSyntax => new(
            prototypeFlagNames: [],
            intFlags: new[] { acp.Bs(), acp.BT(), acp.Bt(), acp.BU(), acp.Bu() },
            boolFlags: [],
            VarPrefix, angularParamPrefixes: [acp.Bg(), acp.BH(), acp.az(), acp.BA()])
        {
            // Some prefixes are classed differently here than elsewhere in the kit: acp.BC() is a
            // float prefix, acp.Bf() and acp.w() are integer prefixes, and acp.az() and acp.BA()
            // are angular.
            FloatParamPrefixes = new List<string>(4)
            {
                acp.Ba(), acp.BD(), acp.Bd(), acp.BC()
            },
            IntParamPrefixes = new List<string>(2)
            {
                acp.Bf(), acp.w()
            }
        };
    }
}
