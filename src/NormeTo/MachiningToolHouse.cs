/*
 * Holds machining tools keyed by tool number, reads and writes them as XML, and keeps each tool
 * under a single number when it is renumbered. Each entry element carries its number as an
 * attribute and wraps the tool's own XML, resolved against the resource directory.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Milling.MillingTools;
using Hi.NcParsers.Dependencys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NormeTo;

public class MachiningToolHouse : Dictionary<int, IMachiningTool>, INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName, new XFactory.XGeneratorDelegate((src, baseDir, file, progress, res) => new MachiningToolHouse(src, baseDir, file, progress)));
        factory.Generators.TryAdd(StringTable.ZM(), new XFactory.XGeneratorDelegate((src, baseDir, file, progress, res) => new MachiningToolHouse(src, baseDir, file, progress)));
    }
    public MachiningToolHouse()
    {
    }
    public static string XName => StringTable.Zm();

    /// <summary>
    /// int.Parse throws on a number that isn't numeric, and Add throws when two entries share one
    /// number.
    /// </summary>
    public MachiningToolHouse(XElement src, string baseDirectory, string relFile, IProgress<Common.Messages.IMessage>? progress)
    {
        var grBaseDir = PathUtil.GetResourceDirectory(baseDirectory, relFile, StringTable.CachedText128());
        foreach (XElement des in src.Elements(StringTable.MN()))
        {
            var indexStr = des.Attribute(StringTable.VY())!.Value;
            int index = int.Parse(indexStr);
            var element = XFactory.GenByChild<IMachiningTool>(des, grBaseDir, progress, true);
            Add(index, element);
        }
    }
    public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly)
    {
        var grBaseDir = PathUtil.GetResourceDirectory(baseDirectory, relFile, StringTable.CachedText128());
        // Null entries are skipped, and every other tool must implement IMakeXmlSource for the
        // cast.
        return new XElement(XName, this
          .Where(d => d.Value != null)
          .Select(d => new XElement(StringTable.MN(),
              new XAttribute(StringTable.VY(), d.Key),
              ((IMakeXmlSource)d.Value).MakeXmlSource(grBaseDir, null, exhibitionOnly)
          )));
    }
    /// <summary>
    /// A number already held by the same tool is a no-op, and one held by another tool throws.
    /// Otherwise the tool's first existing key is removed before storing; First throws
    /// InvalidOperationException for a tool not yet in the house, and that exception is caught. For
    /// example, a tool at 3 moved to 5 leaves only key 5.
    /// </summary>
    public void SetToolId(int toolId, IMachiningTool millingTool)
    {
        if (TryGetValue(toolId, out var exist))
        {
            if (exist == millingTool)
                return;
            throw new ArgumentException(StringTable.ZN() + toolId);
        }
        try
        {
            var oldIndex = this.First(d => d.Value == millingTool).Key;
            Remove(oldIndex);
        }
        catch (InvalidOperationException)
        {
        }
        this[toolId] = millingTool;
    }
    /// <summary>
    /// Picks one past the highest key, or 1 for an empty house, so keys 2 and 7 give 8.
    /// </summary>
    public KeyValuePair<int, MillingTool> CreateStickMillingTool()
    {
        int index = 1;
        if (this.Any())
            index = this.Keys.Max() + 1;
        MillingTool tool = new();
        this[index] = tool;
        return new(index, tool);
    }
}
