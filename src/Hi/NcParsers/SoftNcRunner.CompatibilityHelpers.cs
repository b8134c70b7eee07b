/*
 * Helpers that adjust parsed NC syntax objects and evaluator contexts in place. They add the Fanuc
 * variable lookups a context needs, move a dwell parameter prefix from the int or float parameter
 * lists into the milliseconds list, and merge a G4 flag syntax with the Siemens or generic kit's
 * G4 definition. All prefix comparisons ignore case, and the list helpers never add a prefix that
 * is already present.
 */
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hi.NcParsers
{
    public partial class SoftNcRunner : INcRunner, IMakeXmlSource
    {
        /// <summary>
        /// Creates the lookup list when it is null, then adds one FanucSystemControlVariableLookup
        /// only if no entry of that type (or a subclass) exists, so repeated calls do not stack
        /// lookups.
        /// </summary>
        internal static void EnsureSystemControlLookup(VariableEvaluatorSyntax context)
        {
            context.RuntimeVariableLookups ??= [];

            if (!context.RuntimeVariableLookups.OfType<FanucSystemControlVariableLookup>().Any())
            {
                context.RuntimeVariableLookups.Add(new FanucSystemControlVariableLookup());
            }
        }

        /// <summary>
        /// Acts only on a ParameterizedFlagSyntax whose code prefixes contain the cached code. Any
        /// other syntax, or no matching int prefix, leaves the object unchanged.
        /// </summary>
        internal static void MoveIntParamToMilliseconds(INcSyntax syntax)
        {
            if (syntax is not ParameterizedFlagSyntax flag
            || !flag.CodePrefixes.Contains(StringTable.CachedText616(), StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            int index = flag.IntParamPrefixes.FindIndex(static item => item.Equals(StringTable.CachedText316(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return;
            }

            string prefix = flag.IntParamPrefixes[index];
            // The prefix is removed from the int list first, so it stops being read as an int
            // parameter even when the milliseconds list already holds it.
            flag.IntParamPrefixes.RemoveAt(index);
            if (!flag.MillisecondsParamPrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
            {
                flag.MillisecondsParamPrefixes.Add(prefix);
            }
        }

        /// <summary>
        /// Mirrors MoveIntParamToMilliseconds, but it is gated by any code prefix being a dwell
        /// code and it takes the prefix from the float list.
        /// </summary>
        internal static void MoveFloatParamToMilliseconds(INcSyntax syntax)
        {
            if (syntax is not ParameterizedFlagSyntax flag
            || !flag.CodePrefixes.Any(static code => IsoKeywords.DwellCodes.Contains(code, StringComparer.OrdinalIgnoreCase)))
            {
                return;
            }

            int index = flag.FloatParamPrefixes.FindIndex(static item => item.Equals(StringTable.CachedText316(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return;
            }

            string prefix = flag.FloatParamPrefixes[index];
            flag.FloatParamPrefixes.RemoveAt(index);
            if (!flag.MillisecondsParamPrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
            {
                flag.MillisecondsParamPrefixes.Add(prefix);
            }
        }

        /// <summary>
        /// Uses the same dwell-code test that gates MoveFloatParamToMilliseconds.
        /// </summary>
        internal static bool HasCodePrefixMatch(INcSyntax syntax)
        {
            return syntax is ParameterizedFlagSyntax flag
                && flag.CodePrefixes.Any(static code => IsoKeywords.DwellCodes.Contains(code, StringComparer.OrdinalIgnoreCase));
        }

        internal static bool ContainsIgnoreCase(List<string> prefixes, string prefix)
        {
            return prefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase);
        }

        internal static void AddMissingIgnoreCase(List<string> prefixes, List<string> mandatoryPrefixes)
        {
            foreach (string mandatoryPrefix in mandatoryPrefixes)
            {
                if (!ContainsIgnoreCase(prefixes, mandatoryPrefix))
                {
                    prefixes.Add(mandatoryPrefix);
                }
            }
        }

        /// <summary>
        /// Leaves prefixes equal to the mandatory set, ignoring case, while kept entries keep their
        /// own casing. Example: prefixes [p, X] with mandatory [P, Q]: X is removed, p stays
        /// because it matches P, and Q is appended, giving [p, Q].
        /// </summary>
        internal static void SyncStringList(List<string> prefixes, List<string> mandatoryPrefixes)
        {
            prefixes.RemoveAll(prefix => ! ContainsIgnoreCase(mandatoryPrefixes, prefix));
            AddMissingIgnoreCase(prefixes, mandatoryPrefixes);
        }

        /// <summary>
        /// The Siemens branch replaces the three lists with the Siemens kit's lists. The generic
        /// branch only adds missing prefixes and removes nothing.
        /// </summary>
        private static void MergeFlagSyntax(ParameterizedFlagSyntax g4, bool isSiemens)
        {
            if (isSiemens)
            {
                var siemensG4 = Syntaxs.SiemensSyntaxUtil.Kit.G4Syntax;
                SyncStringList(g4.CodePrefixes, siemensG4.CodePrefixes);
                SyncStringList(g4.FloatParamPrefixes, siemensG4.FloatParamPrefixes);
                SyncStringList(g4.MillisecondsParamPrefixes, siemensG4.MillisecondsParamPrefixes);
                return;
            }

            // The generic kit is built with g4's own VarPrefix, so its G4 definition matches this
            // syntax.
            var genericG4 = new GenericSyntaxKit(g4.VarPrefix).G4Syntax;
            AddMissingIgnoreCase(g4.CodePrefixes, genericG4.CodePrefixes);
            AddMissingIgnoreCase(g4.FloatParamPrefixes, genericG4.FloatParamPrefixes);
            foreach (string prefix in genericG4.MillisecondsParamPrefixes)
            {
                // A generic milliseconds prefix is skipped when g4 already reads it as a float
                // parameter, which keeps one prefix out of both lists.
                if (!ContainsIgnoreCase(g4.FloatParamPrefixes, prefix) && !ContainsIgnoreCase(g4.MillisecondsParamPrefixes, prefix))
                {
                    g4.MillisecondsParamPrefixes.Add(prefix);
                }
            }
        }

        internal static bool IsModalMacroInPhase(INcSyntax syntax, FanucModalMacroSyntax.SyntaxPhase phase)
        {
            return syntax is FanucModalMacroSyntax modalMacro
                && modalMacro.Phase == phase;
        }

        /// <summary>
        /// Follows the same null-then-add-once pattern as EnsureSystemControlLookup, for tool
        /// offset variables.
        /// </summary>
        internal static void EnsureToolOffsetLookup(VariableEvaluatorSyntax context)
        {
            context.RuntimeVariableLookups ??= [];

            if (!context.RuntimeVariableLookups.OfType<FanucToolOffsetVariableLookup>().Any())
            {
                context.RuntimeVariableLookups.Add(new FanucToolOffsetVariableLookup());
            }
        }
    }
}
