using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Messages;

namespace Hi.Common.XmlUtils;

/// <summary>
/// XML helpers: file references, name/note elements, keyed dictionaries, number parsing.
/// </summary>
public static class XmlUtil
{
    /// <summary>Name of the element that refers to a file; its value is the path relative to the base directory.</summary>
    public static string FileRefXName => StringTable.SourceName();

    /// <summary>Parses a number in XML (invariant) form; false for null or bad text.</summary>
    public static bool TryToDouble(string text, out double value)
        => double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    public static XElement GetFirstChildElement(this XElement src) => src?.Elements().FirstOrDefault();

    /// <summary>Writes the XML source of <paramref name="obj"/> to <paramref name="filePath"/>; referenced files go beside it.</summary>
    public static void MakeXmlSourceToFile(IMakeXmlSource obj, string filePath, bool exhibitionOnly)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        Save(obj.MakeXmlSource(dir, Path.GetFileName(filePath), exhibitionOnly), filePath);
    }

    /// <summary>
    /// Inline source of <paramref name="obj"/> when <paramref name="relFile"/> is empty; otherwise the source is
    /// written to that file under <paramref name="baseDirectory"/> and a reference element is returned.
    /// </summary>
    public static XElement MakeXmlSourceToFileRef(IMakeXmlSource obj, string baseDirectory, string relFile, bool exhibitionOnly)
        => obj?.MakeXmlSource(baseDirectory, string.IsNullOrWhiteSpace(relFile) ? null : relFile, exhibitionOnly)
            .SaveToFileRef(baseDirectory, relFile, exhibitionOnly);

    /// <summary>Writes <paramref name="src"/> to <paramref name="relFile"/> (unless exhibitionOnly) and returns the reference element; without a file returns <paramref name="src"/>.</summary>
    public static XElement SaveToFileRef(this XElement src, string baseDirectory, string relFile, bool exhibitionOnly)
    {
        if (string.IsNullOrWhiteSpace(relFile))
            return src;
        if (!exhibitionOnly)
            Save(src, Path.Combine(baseDirectory ?? "", relFile));
        return new XElement(FileRefXName, relFile);
    }

    /// <summary>The root of the referenced file when <paramref name="src"/> is a reference element, else <paramref name="src"/>.</summary>
    public static XElement LoadFromFileRef(this XElement src, string baseDirectory, out string relFile)
    {
        relFile = null;
        if (src == null || src.Name.LocalName != FileRefXName)
            return src;
        relFile = src.Value.Trim();
        return XDocument.Load(Path.Combine(baseDirectory ?? "", relFile)).Root;
    }

    static void Save(XElement src, string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(dir);
        src.Save(path);
    }

    public static List<XElement> GetNameNoteXElementList(this INameNote src)
        => [new XElement(nameof(INameNote.Name), src.Name), new XElement(nameof(INameNote.Note), src.Note)];

    public static void SetNameNote(this INameNote dst, XElement src)
    {
        if (src.Element(nameof(INameNote.Name)) is { } name) dst.Name = name.Value;
        if (src.Element(nameof(INameNote.Note)) is { } note) dst.Note = note.Value;
    }

    const string EntryXName = "Entry", KeyXName = "Key";

    /// <summary>Entries of <paramref name="dictionary"/>, each the source of its value under its key.</summary>
    public static List<XElement> MakeXmlSource<T>(IDictionary<string, T> dictionary, string baseDirectory, bool exhibitionOnly) where T : IMakeXmlSource
        => dictionary.Select(p => new XElement(EntryXName, new XAttribute(KeyXName, p.Key),
            p.Value?.MakeXmlSource(baseDirectory, null, exhibitionOnly))).ToList();

    /// <summary>Reads the entries written by <see cref="MakeXmlSource{T}"/>.</summary>
    public static Dictionary<string, T> GetDictionaryByXmlSource<T>(XElement src, string baseDirectory, IProgress<IMessage> progress, bool nullIfUnloadable = false)
        => src.Elements(EntryXName).ToDictionary(e => e.Attribute(KeyXName).Value,
            e => XFactory.GenByChild<T>(e, baseDirectory, progress, nullIfUnloadable));
}
