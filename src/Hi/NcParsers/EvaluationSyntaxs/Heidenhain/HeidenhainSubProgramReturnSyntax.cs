/*
 * Rewrites a subprogram return found in a piece's nested JSON into top-level records: the program
 * returned from, a switch to the next program, and a popped call stack. Two forms are handled. One
 * is a return object naming the linked program; the other is a legacy main-return entry, which is
 * acted on only when the topmost call-stack frame belongs to it. The top frame is read from the
 * piece's CallStack frames, and popping replaces that object with the one built by
 * CallStackUtil.BuildPoppedCallStack. The syntax has no settings, so both constructors and the XML
 * form are empty.
 */
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    public class HeidenhainSubProgramReturnSyntax : ISituNcSyntax, IMakeXmlSource
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // The generator ignores every factory argument.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainSubProgramReturnSyntax());
        }

        public static string XName => IsoNcSyntaxNames.HeidenhainSubProgramReturnSyntax;

        public HeidenhainSubProgramReturnSyntax()
        {
        }

        public HeidenhainSubProgramReturnSyntax(XElement src)
        {
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var d = syntaxPieceNode.Value.JsonObject;
            var e = SoftNcUtil.GetNestedObject(d);
            if (e == null)
                return;

            // The return syntax: record the program that is returned from, and when it is the entry
            // program switch to the next program and pop the matching call-stack frame
            if (e["HeidenhainSubProgramReturnSyntax"] is JsonObject returnJo)
            {
                // The linked name goes through the same NormalizeFileToken routine as
                // HeidenhainSubProgramCallSyntax before it is compared with the entry program.
                string returnedProgram = HeidenhainSubProgramCallSyntax.NormalizeFileToken(returnJo[NcSyntaxNames.Linked]?.GetValue<string>());
                // Removing the entry before PruneEmptyEntries lets parents left empty by the
                // removal be pruned.
                e.Remove("HeidenhainSubProgramReturnSyntax");
                SoftNcUtil.PruneEmptyEntries(d);

                if (returnedProgram != null)
                    d["ReturnedProgram"] = new JsonObject { [NcSyntaxNames.Linked] = returnedProgram };

                // Only a return from the entry program switches programs. Other returns just
                // record ReturnedProgram. The stack is popped only when the top frame's Sub is the
                // literal "HeidenhainSubProgramReturnSyntax".
                if (returnedProgram == CallStackUtil.EntryProgram)
                {
                    d["ProgramSwitch"] = new JsonObject { ["Value"] = ProgramSwitchValues.NextProgram };
                    if (ReturnFrameProgram(d) == "HeidenhainSubProgramReturnSyntax")
                        PopCallStack(d);
                }
                // Returning here keeps the legacy check below from also running on the same piece.
                return;
            }

            // Legacy return to the main program: only taken when the topmost call-stack frame belongs to it
            if (e[FanucLegacySoftNcName.ReturnM99]?.AsObject()?[FanucLegacySoftNcName.MainIndex]?.GetValue<string>() == FanucLegacySoftNcName.returnMain
                && ReturnFrameProgram(d) == FanucLegacySoftNcName.ReturnM99)
            {
                e.Remove(FanucLegacySoftNcName.ReturnM99);
                SoftNcUtil.PruneEmptyEntries(d);
                d["ProgramSwitch"] = new JsonObject { ["Value"] = ProgramSwitchValues.NextProgram };
                PopCallStack(d);
            }
        }

        /// <summary>
        /// Gives the Sub value of the last frame. It returns null when there is no call stack, the
        /// frame array is empty, or the last element is not an object.
        /// </summary>
        private static string ReturnFrameProgram(JsonObject d)
        {
            JsonArray frames = d[CallStackNames.CallStack]?[CallStackNames.Frames] as JsonArray;
            if (frames == null || frames.Count == 0)
                return null;
            return (frames[frames.Count - 1] as JsonObject)?[CallStackNames.Sub]?.GetValue<string>();
        }

        /// <summary>
        /// When BuildPoppedCallStack returns null, the existing CallStack entry is left unchanged.
        /// </summary>
        private static void PopCallStack(JsonObject d)
        {
            JsonObject callStack = CallStackUtil.BuildPoppedCallStack(d);
            if (callStack != null)
                d[CallStackNames.CallStack] = callStack;
        }
    }
}
