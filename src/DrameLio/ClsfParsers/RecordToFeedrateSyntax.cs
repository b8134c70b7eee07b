/*
 * Turns a feedrate record into a feed setting on its syntax piece. Build checks the record type
 * and takes a number and an optional unit from the first two array items. Values in the aCj unit
 * are scaled by 25.4, and the result is written both as a feedrate object and into the object
 * under the Vn key.
 */
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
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
    /// 送り速度レコードを送り速度の指定に変換するクラス。
    /// </summary>
    public class RecordToFeedrateSyntax :
            ISituNcSyntax
    {
        /// <summary>
        /// Scales values given in the aCj unit, so 10 becomes 254.
        /// </summary>
        const double MillimetersPerInch = 25.4;

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;

            factory.Generators.TryAdd
                (XName,
                delegate (XElement element, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args)
                {
                    return new RecordToFeedrateSyntax();
                });
        }

        public static string XName
        {
            get
            {
                return StringTable.aCH();
            }
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }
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
            if (!string.Equals(JsonNodeExtensions.GetString(itemsJson), StringTable.aCh(), StringComparison.OrdinalIgnoreCase))
                return;

            // This is set before any validation, so a record that fails below still leaves an
            // empty object here, and RecordToClMotionSyntax.LastWIsMeasured stops its search at
            // any piece with this key.
            json[StringTable.Vn()] = new JsonObject();
            var values = JsonNodeExtensions.GetOrCreateArray(itemsJson);
            double? value = null;
            string unit = null;
            // At most two items are read: the first numeric one becomes the value and the first
            // other one becomes the unit, so either order works, but with two numbers the second
            // still goes to the unit branch.
            for (int i = 0, iLength = Math.Min(values.Count, 2); i < iLength; i++)
            {
                if (!value.HasValue && JsonNodeExtensions.TryGetDouble(values, i, out double itemValue))
                {
                    value = itemValue;
                }
                else if (unit == null)
                {
                    unit = JsonNodeExtensions.GetStringAt(values, i)?.Trim();
                }
            }
            // If neither of the first two items is numeric, a warning reports the count and the
            // child is removed, while the empty Vn object stays.
            if (value == null)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    syntaxPieceNode.Value, StringTable.aCI(), FormattableStringFactory.Create(StringTable.aCi(), values.Count));
                JsonNodeExtensions.RemoveChild(json);
                return;
            }

            double dValue;
            // Unit comparisons are exact and case-sensitive, and a missing unit keeps the value as
            // read.
            if (unit == null || unit == StringTable.aCJ())
            {
                dValue = value.Value;
            }
            else if (unit == StringTable.aCj())
            {
                dValue = value.Value * MillimetersPerInch;
            }
            else
            {
                // Any other unit is rejected with a configuration warning, the child is removed
                // and no feedrate is written.
                ncDiagnosticProgress.ConfigurationWarningFmt(syntaxPieceNode.Value, StringTable.aCK(), FormattableStringFactory.Create(StringTable.aCk(), unit));
                JsonNodeExtensions.RemoveChild(json);
                return;
            }
            // The stored unit is always eU because the value is already converted, and the Wn flag
            // is always set.
            json[StringTable.CachedText217()] = new JsonObject()
            {
                [StringTable.EP()] = (double)dValue,
                [StringTable.Ep()] = StringTable.eU(),
                [StringTable.aBU()] = Feedrate.GetUnit(StringTable.eU()),
                [StringTable.Wn()] = true,
            };

            // The same converted value is also stored in the Vn object created at the start.
            json[StringTable.Vn()][StringTable.EP()] = (double)dValue;
            JsonNodeExtensions.RemoveChild(json);
        }
    }
}
