/*
 * Rewrites the M-code list in a syntax piece's JSON so that each code with a declared effect
 * becomes the codes for that effect: a tool change, a spindle direction and a coolant mode.
 * Declarations that only set spindle direction do not count as declared effects here. Unknown
 * coolant modes and unmodeled notes are reported as diagnostics. Reg lets an XFactory build the
 * syntax by its XName, and Build needs an IMCodeDeclarationConfig among its dependencies to do
 * anything. Codes without a declaration keep their place, and each expansion takes the place of
 * its code.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs
{
    public class MCodeExpansionSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Diagnostic IDs attached to the messages Build emits for declared codes.
        /// </summary>
        public const string UnmodeledDiagId = "DeclaredMCode--UnmodeledEffects";

        public const string UnknownCoolantDiagId = "DeclaredMCode--UnknownCoolantMode";

        public static void Reg(XFactory? factory = null)
        {
            // A null factory falls back to the default one, and TryAdd leaves any generator
            // already registered under this name in place.
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                static (src, baseDirectory, relFile, progress, parameters) =>
                    new MCodeExpansionSyntax());
        }

        public static string XName => nameof(MCodeExpansionSyntax);

        public MCodeExpansionSyntax()
        {
        }

        /// <summary>
        /// The element is ignored, because this syntax has no settings to restore.
        /// </summary>
        public MCodeExpansionSyntax(XElement src)
        {
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            // Without a declaration config the piece is left unchanged.
            var mcodeDeclarationConfig = ncDependencyList?.OfType<IMCodeDeclarationConfig>().FirstOrDefault();
            if (mcodeDeclarationConfig == null)
                return;

            var jsonObject = syntaxPieceNode.Value.JsonObject;
            // If the parent object is missing or the value is not an array, the build ends without
            // changes.
            var expansionArray = jsonObject[StringTable.CachedText293()]
                ?.AsObject()[StringTable.CachedText306()]
                as JsonArray;
            if (expansionArray == null)
                return;

            var effects = mcodeDeclarationConfig.MCodeDeclarations;
            if (effects.Count == 0)
                return;

            // The first pass collects the codes that pass through untouched, so AddOutputCode
            // never adds a generated code that the input already carries on its own.
            HashSet<string> keptCodes = new(StringComparer.OrdinalIgnoreCase);
            foreach (var node in expansionArray)
            {
                var mcode = node?.GetValue<string>();
                if (mcode != null && !TryGetDeclaration(mcode, out _))
                    keptCodes.Add(mcode);
            }

            List<string> outputCodes = new();
            HashSet<string> coveredMCodes = new(StringComparer.OrdinalIgnoreCase);
            var changed = false;
            // The second pass builds the output in input order and drops null entries.
            foreach (var node in expansionArray)
            {
                var mcode = node?.GetValue<string>();
                if (mcode == null || !TryGetDeclaration(mcode, out var declaration))
                {
                    if (mcode != null)
                        outputCodes.Add(mcode);
                    continue;
                }

                // This is set even for a repeat, so a declared code that appears twice, such as
                // "ab" and "AB", is expanded once and its second copy is removed.
                changed = true;
                if (!coveredMCodes.Add(mcode))
                    continue;

                // Codes generated for one declaration always come in this order: tool change, then
                // spindle, then coolant.
                if (declaration.IsToolChange)
                    AddOutputCode(StringTable.Vp());

                // Any other SpindleDirection value adds no spindle code.
                switch (declaration.SpindleDirection)
                {
                    case SpindleDirection.CW:
                        AddOutputCode(StringTable.aHf());
                        break;
                    case SpindleDirection.CCW:
                        AddOutputCode(StringTable.aHG());
                        break;
                    case SpindleDirection.Fix:
                        AddOutputCode(StringTable.aHg());
                        break;
                }

                if (!string.IsNullOrEmpty(declaration.CoolantMode))
                {
                    // The normalized mode must match one of three known modes; anything else adds
                    // no code and raises a warning naming the accepted modes.
                    var coolantMode = MCodeEffects.NormalizeCoolantMode(declaration.CoolantMode);
                    string? coolantCode;
                    if (coolantMode == StringTable.CachedString757())
                        coolantCode = StringTable.Ga();
                    else if (coolantMode == StringTable.CachedString758())
                        coolantCode = StringTable.GB();
                    else if (coolantMode == StringTable.CachedString759())
                        coolantCode = StringTable.Gb();
                    else
                        coolantCode = null;

                    if (coolantCode != null)
                        AddOutputCode(coolantCode);
                    else
                        ncDiagnosticProgress?.ValidationWarning(
                            syntaxPieceNode.Value,
                            UnknownCoolantDiagId,
                            $"{mcode}{StringTable.ail()}{StringTable.CachedText203()}{declaration.CoolantMode}{StringTable.aiM()}{StringTable.CachedText134()}{StringTable.CachedString757()}{StringTable.adk()}{StringTable.CachedString758()}{StringTable.adk()}{StringTable.CachedString759()}{StringTable.FK()}" + StringTable.aim(),
                            null);
                }

                // The note is reported once per distinct declared code, in the same pass as its
                // expansion.
                if (!string.IsNullOrEmpty(declaration.UnmodeledNote))
                {
                    ncDiagnosticProgress?.UnsupportedMessage(
                        syntaxPieceNode.Value,
                        UnmodeledDiagId,
                        mcode + StringTable.ain() + declaration.UnmodeledNote,
                        null);
                }
            }

            // When no declared code was found, the array is left exactly as read, including any
            // null entries.
            if (!changed)
                return;

            // The array is refilled in place, so jsonObject keeps the same instance.
            expansionArray.Clear();
            foreach (var code in outputCodes)
            {
                expansionArray.Add(code);
            }

            // The rewritten array can be empty, for example when the only declared code has no
            // tool change, spindle or coolant effect.
            SoftNcUtil.PruneEmptyEntries(jsonObject);

            bool TryGetDeclaration(string code, out MCodeEffects found)
            {
                // A spindle-direction-only declaration is reported as not found, so its code
                // passes through unchanged.
                if (effects.TryGetValue(code, out found) && !found.IsSpindleDirectionOnly)
                    return true;

                found = null;
                return false;
            }

            void AddOutputCode(string code)
            {
                // Both checks ignore case, so two declarations that map to the same generated code
                // add it only once.
                if (!keptCodes.Contains(code) && !outputCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
                    outputCodes.Add(code);
            }
        }
    }
}
