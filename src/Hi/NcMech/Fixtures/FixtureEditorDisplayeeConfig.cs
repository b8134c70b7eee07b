/*
 * Stores the editor's visibility switches for the three fixture slot anchors and the solid
 * rendering mode, and round-trips them through XML. Reading uses a per-element default when an
 * element is missing and accepts a second element name for each mount switch. Writing emits only
 * the first names.
 */
using System.Xml.Linq;
using Hi.NcMech.Solids;
using App.Localization;

namespace Hi.NcMech.Fixtures
{
    public class FixtureEditorDisplayeeConfig : Hi.Common.XmlUtils.IMakeXmlSource
    {
        /// <summary>
        /// Solid generators are registered alongside, and TryAdd keeps any existing generator for
        /// XName.
        /// </summary>
        public static void Reg(Hi.Common.XmlUtils.XFactory factory = null)
        {
            factory ??= Hi.Common.XmlUtils.XFactory.Default;
            Solid.Reg(factory);
            factory.Generators.TryAdd(XName, (element,
                                              sourceDir,
                                              file,
                                              progress,
                                              args) =>
                                                  new
                                                          FixtureEditorDisplayeeConfig(element));
        }

        public static string XName => StringTable.CachedString1021();

        /// <summary>
        /// A null element leaves the field defaults: geometry anchor and workpiece mount shown,
        /// table mount hidden, and the default rendering mode.
        /// </summary>
        public FixtureEditorDisplayeeConfig(XElement element)
        {
            if (element is null)
                return;

            var geomAnchorElement = element.Element(StringTable.CachedString1015());
            // bool.Parse accepts only true or false, ignoring case and surrounding whitespace, and
            // throws FormatException otherwise.
            ShowGeomAnchor = geomAnchorElement != null ? bool.Parse(geomAnchorElement.Value) : true;

            var workpieceMountElement = element.Element(StringTable.CachedString1022()) ?? element.Element(StringTable.CachedString1023());
            ShowWorkpieceMount = workpieceMountElement != null ? bool.Parse(workpieceMountElement.Value) : true;

            var tableMountElement = element.Element(StringTable.CachedString1024()) ?? element.Element(StringTable.CachedString1025());
            // Unlike the other two switches, a missing table mount element means false, matching
            // the field default.
            ShowTableMount = tableMountElement != null ? bool.Parse(tableMountElement.Value) : false;

            var renderingModeElement = element.Element(StringTable.CachedString1026());
            // Enum.Parse accepts a member name or a numeric string and throws ArgumentException
            // for anything else.
            RenderingMode = renderingModeElement != null
                ? (Solid.RenderingModeEnum)
                    System.Enum.Parse(typeof(Solid.RenderingModeEnum), renderingModeElement.Value)
                : default;
        }

        /// <summary>
        /// Booleans serialize as true or false and the enum as its member name, so the constructor
        /// can parse them back.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory,
                                      string relFile,
                                      bool exhibitionOnly) =>
            new XElement(XName, [
                new XElement(StringTable.CachedString1015(), ShowGeomAnchor),
                new XElement(StringTable.CachedString1022(), ShowWorkpieceMount), new XElement(StringTable.CachedString1024(), ShowTableMount),
                new XElement(StringTable.CachedString1026(), RenderingMode)
            ]);

        public bool ShowGeomAnchor
        {
            get => _showGeomAnchor;
            set => _showGeomAnchor = value;
        }

        private bool _showGeomAnchor = true;

        public bool ShowWorkpieceMount
        {
            get => _showWorkpieceMount;
            set => _showWorkpieceMount = value;
        }

        private bool _showWorkpieceMount = true;

        public bool ShowTableMount
        {
            get => _showTableMount;
            set => _showTableMount = value;
        }

        private bool _showTableMount;

        public Solid.RenderingModeEnum RenderingMode
        {
            get => _renderingMode;
            set => _renderingMode = value;
        }

        private Solid.RenderingModeEnum _renderingMode;

        /// <summary>
        /// Leaves all field defaults in place, the same as passing a null element.
        /// </summary>
        public FixtureEditorDisplayeeConfig()
        {
        }
    }
}
