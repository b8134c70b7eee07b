/*
 * Keeps a mutable zero-based file and line index that serves as an equality key, reads and writes
 * it as XML with FileIndex and LineIndex child elements, and registers that reader with a factory.
 * The one-based FileNo and LineNo views write through to the same zero-based values.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Common.FileLines
{
    /// <summary>
    /// Zero-based file and line index; equal indices are equal keys.
    /// </summary>
    public class FileLineIndex : IFileLineIndex, IGetFileLineIndex, IMakeXmlSource, IEquatable<FileLineIndex>
    {
        public static string XName => nameof(FileLineIndex);
        /// <summary>Default CSV column titles of the one-based file and line numbers.</summary>
        public static string FileIndexMappingTitle => Hi.Mapping.MappingUtil.FileNoTag;
        public static string LineIndexMappingTitle => Hi.Mapping.MappingUtil.LineNoTag;

        /// <summary>
        /// Without a factory the default one is used; TryAdd keeps any generator already registered
        /// under XName.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new FileLineIndex(src));
        }

        public FileLineIndex() { }
        public FileLineIndex(int fileIndex, int lineIndex)
        {
            FileIndex = fileIndex;
            LineIndex = lineIndex;
        }
        public FileLineIndex(XElement src)
        {
            // Both child elements must exist; a missing one makes Element return null and reading
            // Value throw.
            FileIndex = XmlConvert.ToInt32(src.Element(nameof(FileIndex)).Value);
            LineIndex = XmlConvert.ToInt32(src.Element(nameof(LineIndex)).Value);
        }

        public int FileIndex { get; set; }
        public int LineIndex { get; set; }
        /// <summary>
        /// Setting FileNo to 3 stores FileIndex 2.
        /// </summary>
        public int FileNo { get => FileIndex + 1; set => FileIndex = value - 1; }
        public int LineNo { get => LineIndex + 1; set => LineIndex = value - 1; }

        public FileLineIndex GetFileLineIndex() => this;

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName,
                new XElement(nameof(FileIndex), FileIndex),
                new XElement(nameof(LineIndex), LineIndex));

        /// <summary>
        /// Compares values only, so two instances of the same file and line match; null never
        /// matches.
        /// </summary>
        public bool Equals(FileLineIndex other) => other is not null && FileIndex == other.FileIndex && LineIndex == other.LineIndex;
        public override bool Equals(object obj) => Equals(obj as FileLineIndex);
        public override int GetHashCode() => HashCode.Combine(FileIndex, LineIndex);
        public override string ToString() => $"{FileNo}:{LineNo}";
    }
}
