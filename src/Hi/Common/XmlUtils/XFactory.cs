using System.Collections.Concurrent;
using System.Xml.Linq;
using Hi.Common.Messages;

namespace Hi.Common.XmlUtils;

/// <summary>
/// Rebuilds objects from XML: the element name selects a registered generator.
/// Elements that refer to a file (see <see cref="XmlUtil.LoadFromFileRef"/>) are followed.
/// </summary>
public class XFactory
{
    /// <summary>Builds an object from its XML source.</summary>
    public delegate object XGeneratorDelegate(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] res);

    /// <summary>The shared factory that the static Gen methods use.</summary>
    public static XFactory Default { get; } = new XFactory();

    /// <summary>Generators by element name.</summary>
    public ConcurrentDictionary<string, XGeneratorDelegate> Generators { get; } = new();

    /// <summary>Older registration API; adds to <see cref="Default"/> and throws on a name added twice.</summary>
    public static RegTable Regs { get; } = new RegTable();

    /// <summary>Registration table of the older API.</summary>
    public class RegTable
    {
        public void Add(string name, XGeneratorDelegate generator)
        {
            if (!Default.Generators.TryAdd(name, generator))
                throw new ArgumentException($"{nameof(XFactory)}: {name} is registered already.", nameof(name));
        }

        public void Add(string name, Func<XElement, string, string, object[], object> generator)
            => Add(name, (src, baseDirectory, relFile, progress, res) => generator(src, baseDirectory, relFile, res));
    }

    /// <summary>
    /// Builds the object of <paramref name="src"/>, following a file reference.
    /// An unregistered name or a failing generator throws, or, with <paramref name="nullIfUnloadable"/>, is reported and gives null.
    /// </summary>
    internal object Generate(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress, bool nullIfUnloadable, object[] res)
    {
        if (src == null)
            return null;
        try
        {
            src = XmlUtil.LoadFromFileRef(src, baseDirectory, out var refFile);
            if (!Generators.TryGetValue(src.Name.ToString(), out var generator)
                && !Generators.TryGetValue(src.Name.LocalName, out generator))
                throw new KeyNotFoundException($"{nameof(XFactory)}: no generator for {src.Name}.");
            return generator(src, baseDirectory, refFile ?? relFile, progress, res);
        }
        catch (Exception e) when (nullIfUnloadable)
        {
            progress.ConfigurationWarning(nameof(XFactory), $"{src.Name}: {e.Message}", e);
            return null;
        }
    }

    public static T Gen<T>(XElement src, string baseDirectory, IProgress<IMessage> progress, bool nullIfUnloadable = false, object[] res = null)
        => Default.Generate(src, baseDirectory, null, progress, nullIfUnloadable, res) is T t ? t : default;

    /// <summary>Builds the object of the first child element of <paramref name="src"/>.</summary>
    public static T GenByChild<T>(XElement src, string baseDirectory, IProgress<IMessage> progress = null, bool nullIfUnloadable = false, object[] res = null)
        => GenByChild<T>(src, baseDirectory, out _, progress, nullIfUnloadable, res);

    /// <summary>Builds the object of the first child element of <paramref name="src"/>; <paramref name="relFile"/> gets the file it refers to, or null.</summary>
    public static T GenByChild<T>(XElement src, string baseDirectory, out string relFile, IProgress<IMessage> progress, bool nullIfUnloadable = false, object[] res = null)
    {
        relFile = null;
        var child = src?.Elements().FirstOrDefault();
        if (child == null)
            return default;
        child = XmlUtil.LoadFromFileRef(child, baseDirectory, out relFile);
        return Default.Generate(child, baseDirectory, relFile, progress, nullIfUnloadable, res) is T t ? t : default;
    }

    /// <summary>Builds each element; elements that cannot be built, or not as <typeparamref name="T"/>, are skipped; the failures are reported unless <paramref name="exhibitionOnly"/>.</summary>
    public static List<T> GenListSkippingUnloadable<T>(IEnumerable<XElement> srcs, string baseDirectory, IProgress<IMessage> progress, bool exhibitionOnly = false, object[] res = null)
    {
        var list = new List<T>();
        foreach (var src in srcs)
        {
            if (Default.Generate(src, baseDirectory, null, exhibitionOnly ? null : progress, true, res) is T t)
                list.Add(t);
        }
        return list;
    }
}
