using System.Xml.Linq;
using App.Selection;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcMech.Solids;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan;
using TalvoVan.Topo;

namespace NormeTo.Milling;

/// <summary>
/// A machining chain without machine axes: the tool mount is placed on the table mount by one key branch,
/// whose matrix is set from a cutter location (<see cref="TrySetCl"/>).
/// </summary>
public partial class ClMillingDevice : IMachiningChain
{
	public static string XName => nameof(ClMillingDevice);

	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		DynamicFreeform.Reg(factory);
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new ClMillingDevice(src, baseDirectory, progress));
	}

	public ClMillingDevice()
	{
		MainAsmb = new Asmb(XName);
		TableMount = new Anchor(MainAsmb, nameof(TableMount));
		ToolMount = new Anchor(MainAsmb, nameof(ToolMount));
		KeyBranch = Branch.Attach(TableMount, ToolMount, new DynamicFreeform(mat4d_t.Idt, mat4d_t.Idt));
		KeyBranch.Name = CmcCommon.KeyBranch;
	}

	public ClMillingDevice(XElement src, string baseDirectory, IProgress<IMessage> progress) : this()
	{
		if (XFactory.GenByChild<DynamicFreeform>(src.Element(CmcCommon.KeyBranch), baseDirectory, progress) is { } key)
			KeyTransformer.SetMat(key.GetMat(), key.GetMatInv());
	}

	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName, new XElement(CmcCommon.KeyBranch, KeyTransformer.MakeXmlSource(baseDirectory, null, exhibitionOnly)));

	public Asmb MainAsmb { get; }
	public Anchor TableMount { get; }
	public Anchor ToolMount { get; }

	/// <summary>Pose of the tool mount in the table-mount frame.</summary>
	public DynamicFreeform KeyTransformer => KeyBranch?.Transformer as DynamicFreeform;

	public Asmb GetAsmb() => MainAsmb;
	public Anchor GetAnchor() => TableMount;
	public IGetAnchor GetTableMount() => TableMount;
	public IGetAnchor GetToolMount() => ToolMount;
	public string[] McCodes { get; } = [];
	public IDynamicRegular[] McTransformers { get; } = [];
	private readonly Dictionary<Anchor, Solid> anchorToSolid = new();
	public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => anchorToSolid;

	/// <summary>
	/// Sets the key branch so that the tool tip of the owning equipment stands at <paramref name="cl"/>
	/// (point and tool axis) in the frame of its workpiece program zero.
	/// </summary>
	/// <param name="leg">On failure, the part of the chain that could not be resolved; <see cref="ClDeviceLeg.None"/> when the device has no key branch or no equipment.</param>
	public bool TrySetCl(dvec3d_t cl, out ClDeviceLeg leg)
	{
		leg = ClDeviceLeg.None;
		if (KeyTransformer is not { } key || OwnerTable.GetOwner(MainAsmb) is not IMachiningEquipment equipment)
			return false;
		var host = equipment.GetAsmb();
		var toolTip = equipment.MachiningTool?.ToolTip;
		var programZero = equipment.Workpiece?.ProgramZeroAnchor;
		if (toolTip == null || !host.TryGetMat4d(ToolMount, toolTip, out var tipInToolMount))
		{
			leg = ClDeviceLeg.ToolTipToToolMount;
			return false;
		}
		if (programZero == null || !host.TryGetMat4d(programZero, TableMount, out var tableInProgram))
		{
			leg = ClDeviceLeg.TableMountToProgramZero;
			return false;
		}
		var mat = tipInToolMount.GetInverse() * new mat4d_t(cl) * tableInProgram.GetInverse();
		if (!mat.IsFinite)
		{
			leg = ClDeviceLeg.TableMountToToolMount;
			return false;
		}
		key.SetMat(mat, mat.GetInverse());
		leg = ClDeviceLeg.TableMountToToolMount;
		return true;
	}
}
