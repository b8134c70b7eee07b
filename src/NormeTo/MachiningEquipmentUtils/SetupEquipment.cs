/*
 * Holds an editable machining setup and reads and writes it as XML: its machining chain, tool,
 * fixture, workpiece, table-to-component transform, spindle capability, coolant condition and
 * ambient temperature. The XML constructor accepts several element names for the same member and
 * may rewrite the passed element in place before generating members through XFactory.
 * MakeXmlSource writes one fixed layout back, keeping file references where a member came from a
 * file. The chain, tool, fixture and workpiece setters keep the shared Asmb tree in step by
 * detaching the old member's assembly and attaching the new one, then call Rewire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using App.Selection;
using Hi.Collision;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.CutterLocations;
using Hi.Disp;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.Milling;
using Hi.Milling.MillingTools;
using Hi.NcMech;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using Hi.Physics;
using NormeTo;
using NormeTo.Milling;

namespace NormeTo.MachiningEquipmentUtils
{
    /// <summary>
    /// Generice machining equipment Mechanism.
    /// </summary>
    public partial class SetupEquipment : IMachiningEquipment, IEquipmentMemberBinder
    {
        /// <summary>
        /// Registers this type and its member types with the XML factory so they can be
        /// deserialised and reserialised.
        /// </summary>
        /// <param name="factory">The factory to register with, or null to use
        /// the default.</param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory means the registrations go into the default factory.
            factory = factory ?? XFactory.Default;

            GeneralXyzabcMachineTool.Reg(factory);
            ClMillingDevice.Reg(factory);
            MillingTool.Reg(factory);
            Fixture.Reg(factory);
            Workpiece.Reg(factory);
            CollisionIndexPair.Reg(factory);
            MachiningEquipmentCollisionIndex.Reg(factory);
            CoolantHeatCondition.Reg(factory);
            SpindleCapability.Reg(factory);
            TransformerUtil.Reg(factory);

            // TryAdd leaves an existing generator for a name unchanged, so repeated calls to Reg
            // keep earlier registrations. Both names build the setup through the XML constructor
            // and ignore the generator's last argument.
            factory.Generators.TryAdd(XName, (e, d, f, p, o) => new SetupEquipment(e, d, f, p));
            factory.Generators.TryAdd(StringTable.SetupEquipmentSourceName(), (e, d, f, p, o) => new SetupEquipment(e, d, f, p));
            MachiningEquipment.RegisterGenerators(factory);
        }

        /// <summary>
        /// XML element name used when this instance is serialised.
        /// </summary>
        public static string XName { get { return StringTable.SetupEquipmentName(); } }

        /// <summary>
        /// Creates a new empty machine setup.
        /// </summary>
        public SetupEquipment()
        {
        }

        /// <summary>
        /// Creates a new empty machine setup and applies modifications specified in the XML. 
        /// </summary>
        /// <param name="src">Mount element containing the XML data.</param>
        /// <param name="baseDirectory">Directory for resolving relative file references (empty string for current directory).</param>
        /// <param name="relFile">file relative path</param>
        /// <param name="progress">Progress message observer</param>
        public SetupEquipment(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress)
            : this()
        {
            // Child references resolve against the folder of relFile taken relative to
            // baseDirectory, not against baseDirectory itself.
            var baseDirectory_ = PathUtil.GetFileDirectory(baseDirectory, relFile);
            // The chain element is checked first. Only if it is absent is a source-named element,
            // then a machinery-named element, used. The returned file reference is kept so that
            // MakeXmlSource can write the chain back as a file reference.
            if (src.Element(StringTable.MachiningChainName()) != null)
            {
                MachiningChain = XFactory.GenByChild<IMachiningChain>(src.Element(StringTable.MachiningChainName()), baseDirectory_, out var fileRef, progress);
                MachiningChainFile = fileRef;
            }
            else if ((src.Element(StringTable.MachinerySourceName())
                      ?? src.Element(StringTable.MachineryName())) is { } machinery)
            {
                MachiningChain = XFactory.GenByChild<IMachiningChain>(machinery, baseDirectory_, out string fileRef, progress);
                MachiningChainFile = fileRef;
            }
            if (src.Element(StringTable.CachedString1027()) != null)
            {
                SpindleCapability = XFactory.GenByChild<SpindleCapability>(src.Element(StringTable.CachedString1027()), baseDirectory_, out var fileRef, progress);
                SpindleCapabilityFile = fileRef;
                // An inline capability (no file reference) that is not marked stub and equals the
                // default XML is dropped to null. MakeXmlSource marks default inline capabilities
                // with the stub attribute, so one written by this class survives a round trip
                // while an unmarked default one is discarded.
                if (string.IsNullOrEmpty(fileRef) && !StubCmm(src.Element(StringTable.CachedString1027())))
                {
                    if (SpindleCapability?.MatchesDefaultXml() ?? false)
                    {
                        SpindleCapability = null;
                    }
                }
            }
            // The first tool element found wins, tried in this order: the milling tool name, the
            // tool source name, the tool name and finally the generic source name. With none
            // present the tool stays null.
            if (src.Element(MillingTool.XName) != null)
            {
                MachiningTool = XFactory.Gen<MillingTool>(src.Element(MillingTool.XName), baseDirectory_, progress);

            }
            else if (src.Element(StringTable.ToolSourceName()) != null)
            {
                MachiningTool = XFactory.Gen<MillingTool>(src.Element(StringTable.ToolSourceName()), baseDirectory_, progress);

            }
            else if (src.Element(StringTable.ToolName()) != null)
            {
                MachiningTool = XFactory.Gen<MillingTool>(src.Element(StringTable.ToolName()), baseDirectory_, progress);

            }
            else if (src.Element(StringTable.SourceName()) is { } cutterSource)
            {
                MachiningTool = XFactory.Gen<MillingTool>(cutterSource, baseDirectory_, progress);
            }
            
            if (src.Element(StringTable.LegacyFixtureName()) != null)
            {
                // Renames the legacy fixture element inside the caller's XElement, so src is
                // changed just by reading it.
                src.Element(StringTable.LegacyFixtureName()).Name = StringTable.FixtureName();
            }
            Fixture = XFactory.GenByChild<Fixture>(src.Element(StringTable.FixtureName()), baseDirectory_, progress);
            
            string workpieceType = XmlUtil.GetFirstChildElement(src.Element(StringTable.WorkpieceName()))?.Name?.ToString();
            // A workpiece whose first child is neither a source element nor a nested workpiece
            // element is wrapped in a new workpiece element, which again changes src. For example,
            // a workpiece element holding a body element becomes a workpiece element holding a
            // workpiece element that holds that body, and GenByChild below receives that nested
            // form.
            if (src.Element(StringTable.WorkpieceName()) != null && workpieceType != null
                && workpieceType != StringTable.SourceName() && workpieceType != StringTable.WorkpieceName())
            {
                src.Element(StringTable.WorkpieceName()).ReplaceWith(new XElement(StringTable.WorkpieceName(), new XElement(src.Element(StringTable.WorkpieceName()))));
            }
                
            Workpiece = XFactory.GenByChild<Workpiece>(src.Element(StringTable.WorkpieceName()), baseDirectory_, progress);
            TableToComp = XFactory.GenByChild<ITransformer>(src.Element(StringTable.TableToCompName()), baseDirectory_, progress);

            src.Element(StringTable.ThermalSettingsName())?.SelfInvoke(
                settings =>
                {
                    settings.Element(StringTable.AmbientTemperatureName())?.SelfInvoke(
                        d =>
                        {
                            // An ambient temperature inside the thermal settings also sets the
                            // coolant temperature to the same Celsius value.
                            AmbientTemperature_C = XmlConvert.ToDouble(d.Value);
                            CoolantHeatCondition.CoolantTemperature_C = AmbientTemperature_C;
                        });

                    settings.Element(StringTable.CachedText89())?.SelfInvoke(
                        d => CoolantHeatCondition.CoolantConvectionCoefficient_Wdm2K = XmlConvert.ToDouble(d.Value));
                });

            // These top-level temperature elements are read after the thermal settings and
            // override only the ambient value, and the Celsius-named element, read last, wins. For
            // example, a thermal-settings ambient of 20 followed by a Celsius element of 22 leaves
            // ambient at 22 and coolant at 20.
            src.Element(StringTable.AmbientTemperatureName())?.SelfInvoke(
                d => AmbientTemperature_C = XmlConvert.ToDouble(d.Value));

            src.Element(StringTable.AmbientTemperatureCelsiusName())?.SelfInvoke(
                d => AmbientTemperature_C = XmlConvert.ToDouble(d.Value));

            // A coolant element replaces the whole CoolantHeatCondition object, so any coolant
            // temperature set from the thermal settings above is lost when this element is
            // present.
            src.Element(CoolantHeatCondition.XName)?.SelfInvoke(
                d =>
                {
                    var firstChild = XmlUtil.GetFirstChildElement(d)?.Name?.ToString();
                    // A source child or a nested coolant child means a factory-built, possibly
                    // file-backed condition whose file reference is kept. Anything else is read
                    // inline by the XElement constructor.
                    if (firstChild == StringTable.SourceName() || firstChild == CoolantHeatCondition.XName)
                    {
                        CoolantHeatCondition = XFactory.GenByChild<CoolantHeatCondition>(d, baseDirectory_, out var fileRef, progress);
                        CoolantHeatConditionFile = fileRef;
                    }
                    else
                    {
                        CoolantHeatCondition = new CoolantHeatCondition(d);
                    }
                });
        }

        /// <summary>
        /// Makes the XML source of this setup.
        /// </summary>
        /// <param name="baseDirectory">The base directory.</param>
        /// <param name="relFile">file relative path</param>
        /// <param name="exhibitionOnly">True to make the source for exhibition only.</param>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var dir = PathUtil.GetFileDirectory(baseDirectory, relFile);
            // Every element except the tool and the coolant condition is written even when its
            // member is null, which leaves an empty element, and the temperature is always written
            // in Celsius under the name the reader checks last. An inline spindle capability equal
            // to the default XML gets the stub attribute so the reader keeps it. A coolant
            // condition without a file reference is written inline; with one, it is wrapped in an
            // outer element carrying the file reference.
            return new XElement(XName,
                new XElement(StringTable.MachiningChainName(),
                    XmlUtil.MakeXmlSourceToFileRef(MachiningChain, dir, MachiningChainFile, exhibitionOnly)),
                new XElement(StringTable.CachedString1027(),
                    SpindleCapability != null && string.IsNullOrWhiteSpace(SpindleCapabilityFile) && SpindleCapability.MatchesDefaultXml()
                        ? new XAttribute(StringTable.StubAttributeName(), true)
                        : null,
                    XmlUtil.MakeXmlSourceToFileRef(SpindleCapability, dir, SpindleCapabilityFile, exhibitionOnly)),
                MachiningTool?.MakeXmlSource(dir, null, exhibitionOnly),
                new XElement(StringTable.FixtureName(), Fixture?.MakeXmlSource(dir, null, exhibitionOnly)),
                new XElement(StringTable.WorkpieceName(), Workpiece?.MakeXmlSource(dir, null, exhibitionOnly)),
                new XElement(StringTable.TableToCompName(), TableToComp?.MakeXmlSource(dir, null, exhibitionOnly)),
                new XElement(StringTable.AmbientTemperatureCelsiusName(), AmbientTemperature_C),
                string.IsNullOrWhiteSpace(CoolantHeatConditionFile)
                    ? CoolantHeatCondition?.MakeXmlSource(dir, null, exhibitionOnly)
                    : new XElement(StringTable.CachedText87(),
                        XmlUtil.MakeXmlSourceToFileRef(CoolantHeatCondition, dir, CoolantHeatConditionFile, exhibitionOnly)));
        }

        /// <summary>
        /// Detects whether a spindle capability XML element carries the stub marker.
        /// </summary>
        private static bool StubCmm(XElement d) =>
            string.Equals(
                d?.Attribute(StringTable.StubAttributeName())?.Value?.Trim(),
                StringTable.TrueText(),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>Source file path for the machining chain (empty for default).</summary>
        public string MachiningChainFile { get; set; }

        /// <summary>
        /// Backing field for MachiningChain, which FindEquipmentMember also clears directly without
        /// going through the setter.
        /// </summary>
        private IMachiningChain _MachiningChain;
        /// <summary>
        /// The kinematic machining chain mechanism.
        /// </summary>
        public IMachiningChain MachiningChain
        {
            get
            {
                return _MachiningChain;
            }
            set
            {
                // Re-assigning the same chain returns early, so the assembly is not detached and
                // reattached.
                if (ReferenceEquals(_MachiningChain, value))
                {
                    return;
                }
                if (_MachiningChain != null)
                {
                    // The old chain's assembly leaves this setup's Asmb and its OwnerTable entry
                    // is dropped before the new chain is attached.
                    Asmb.Remove(_MachiningChain.GetAsmb());
                    OwnerTable.Unregister(this, _MachiningChain.GetAsmb());
                }
                _MachiningChain = value;
                if (_MachiningChain != null)
                {
                    // The new chain's assembly is reparented under Asmb, with this setup passed as
                    // the owner.
                    OwnerTable.Reparent(this, Asmb, _MachiningChain.GetAsmb(), _MachiningChain);
                }
                // Rewire runs on every real change, including setting the chain to null.
                Rewire();
            }
        }

        private IMachiningTool _MachiningTool;
        /// <summary>
        /// The milling tool attached to the machine spindle.
        /// </summary>
        public IMachiningTool MachiningTool
        {
            get
            {
                return _MachiningTool;
            }
            set
            {
                if (ReferenceEquals(_MachiningTool, value))
                {
                    return;
                }
                if (_MachiningTool != null)
                {
                    Asmb.Remove(_MachiningTool.GetAsmb());
                }
                _MachiningTool = value;
                if (_MachiningTool != null)
                {
                    var toolAsmb = _MachiningTool.GetAsmb();
                    var parent = toolAsmb.Parent;
                    // A tool assembly already under another parent is removed from that parent
                    // first, then added to Asmb. Unlike the chain, fixture and workpiece, the tool
                    // goes through no OwnerTable call.
                    if (parent != null && !ReferenceEquals(parent, Asmb))
                    {
                        parent.Remove(toolAsmb);
                    }
                    Asmb.Add(toolAsmb);
                }
                Rewire();
            }
        }

        private Fixture _Fixture;

        /// <summary>
        /// Fixture component.
        /// </summary>
        public Fixture Fixture
        {
            get
            {
                return _Fixture;
            }
            set
            {
                if (ReferenceEquals(_Fixture, value))
                {
                    return;
                }
                if (_Fixture != null)
                {

                    Asmb.Remove(_Fixture.Asmb);
                    OwnerTable.Unregister(this, _Fixture.Asmb);
                }
                _Fixture = value;
                if (_Fixture != null)
                {
                    OwnerTable.Reparent(this, Asmb, _Fixture.Asmb, _Fixture);
                }
                Rewire();
            }
        }


        /// <summary>
        /// Kept across calls and handed to EquipmentWiring on every Rewire.
        /// </summary>
        private readonly List<Branch> BranchList_ = new List<Branch>();

        /// <summary>
        /// Called by each member setter, by the TableToComp setter and by FindEquipmentMember after
        /// the assembly tree changes.
        /// </summary>
        public void Rewire()
        {
            EquipmentWiring.Rewire(this, BranchList_);
        }

        /// <summary>
        /// Stored in kelvin and starts at 25 °C converted to kelvin. The Celsius property and both
        /// obsolete properties all read and write this one field.
        /// </summary>
        private double _AmbientTemperature_K = TemperatureUtil.CtoK(25);

        /// <summary>
        /// 加工室の周囲温度
        /// </summary>
        public double AmbientTemperature_K
        {
            get
            {
                return _AmbientTemperature_K;
            }
            set
            {
                _AmbientTemperature_K = value;
            }
        }

        /// <summary>
        /// 加工室の周囲温度
        /// </summary>
        public double AmbientTemperature_C
        {
            get
            {
                return TemperatureUtil.KtoC(AmbientTemperature_K);
            }
            set
            {
                // Celsius goes through kelvin: setting 20 stores CtoK(20), and reading returns
                // KtoC of that stored value.
                AmbientTemperature_K = TemperatureUtil.CtoK(value);
            }
        }

        /// <summary>
        /// 加工室の周囲温度
        /// </summary>
        [Obsolete("Renamed to AmbientTemperature_K.")]
        public double BackgroundTemperature_K
        {
            get
            {
                return AmbientTemperature_K;
            }
            set
            {
                AmbientTemperature_K = value;
            }
        }

        /// <summary>
        /// 加工室の周囲温度
        /// </summary>
        [Obsolete("Renamed to AmbientTemperature_C.")]
        public double BackgroundTemperature_C
        {
            get
            {
                return AmbientTemperature_C;
            }
            set
            {
                AmbientTemperature_C = value;
            }
        }

        /// <summary>
        /// Starts as NoTransform, but the setter accepts null.
        /// </summary>
        private ITransformer _TableToComp = new NoTransform();

        /// <summary>
        /// Transform from table to component (i.e. workpiece).
        /// </summary>
        public ITransformer TableToComp
        {
            get
            {
                return _TableToComp;
            }
            set
            {
                // There is no same-reference check, so every assignment rewires.
                _TableToComp = value;
                Rewire();
            }
        }

        /// <summary>
        /// Replaces the machining tool with the one of the given tool ID.
        /// </summary>
        /// <param name="toolId">Tool ID number.</param>
        /// <param name="toolHouse">Pool of tool candidates.</param>
        /// <returns>False if the tool ID is 0 and not found in the pool.</returns>
        public bool Tooling(int toolId, MachiningToolHouse toolHouse)
        {
            // The pool entry is duplicated before it is attached. A null entry leaves no tool but
            // still returns true.
            if (toolHouse != null && toolHouse.TryGetValue(toolId, out var timTool))
            {
                MachiningTool = timTool?.TryDuplicate<IMachiningTool>();

                return true;
            }

            // A miss with a non-zero ID, including any ID when the pool is null, clears the tool
            // and throws. For example, if ID 5 is missing, ToolNotFoundException is thrown with no
            // tool left. A miss with ID 0 returns false and keeps the current tool.
            if (toolId != 0)
            {
                MachiningTool = null;
                throw new ToolNotFoundException(toolId, $"{StringTable.ToolIdPrefix()}{toolId}{StringTable.ToolNotFoundSuffix()}");
            }

            return false;
        }

        /// <summary>
        /// Tries to get transform from the point where the root anchor is attached to the point where the influence from tool table to work piece is applied. 
        /// </summary>
        /// <param name="mat"></param>
        /// <returns>The result of the conversion.</returns>
        public bool TryGetTransformFromRootToProgramZero(out mat4d_t mat)
        {
            // Measured from the chain's anchor to the workpiece's program zero anchor; either
            // anchor is null when no chain or no workpiece is set.
            return Asmb.TryGetMat4d(GetAnchor(), Workpiece?.ProgramZeroAnchor, out mat);
        }

        /// <summary>
        /// Gets the <see cref="Anchor"/> and <see cref="IDisplayee"/>s that will be displayed.
        /// </summary>
        public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
        {
            // The chain's own entries come first, then the workpiece, fixture and tool entries are
            // always appended, even when those members are null. The workpiece entry shows
            // WorkpieceDisplayee rather than the Workpiece itself.
            var list = new List<IAnchoredDisplayee>(MachiningChain?.GetAnchoredDisplayeeList() ?? new List<IAnchoredDisplayee>(0))
                       {
                           new AnchoredDisplayee(Workpiece?.GetAnchor(), WorkpieceDisplayee),
                           new AnchoredDisplayee(Fixture?.GetAnchor(), Fixture),
                           new AnchoredDisplayee(MachiningTool?.GetAnchor(), MachiningTool)
                       };
            return list;
        }

        /// <summary>
        /// Displays.
        /// </summary>
        /// <param name="bind">The bind.</param>
        public void Display(Bind bind)
        {
            // The chain's anchor serves as the root both here and in ExpandToBox3d.
            var anchor = MachiningChain?.GetAnchor();
            Asmb.Display(bind, anchor, GetAnchoredDisplayeeList().ToArray());
        }

        /// <summary>
        /// Expands to box3d.
        /// </summary>
        /// <param name="dst">The destination.</param>
        public void ExpandToBox3d(ref box3d_t dst)
        {
            var anchor = MachiningChain?.GetAnchor();
            Asmb.ExpandToBox3d(ref dst, anchor, GetAnchoredDisplayeeList().ToArray());
        }

        /// <summary>
        /// Gets the asmb.
        /// </summary>
        public Asmb GetAsmb() => Asmb;

        /// <summary>
        /// Gets the anchor.
        /// </summary>
        public Anchor GetAnchor() => MachiningChain?.GetAnchor();
        private readonly Asmb Asmb_ = new Asmb(StringTable.MachiningEquipmentName());
        public Asmb Asmb => Asmb_;
        /// <summary>
        /// Returned by GetAnchorToSolidDictionary only when no chain is set; otherwise the chain's
        /// dictionary is returned.
        /// </summary>
        private readonly Dictionary<Anchor, Solid> AnchorToSolidDictionary_ = new Dictionary<Anchor, Solid>();

        /// <summary>
        /// Gets the anchor-to-solid dictionary.
        /// </summary>
        public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => MachiningChain?.GetAnchorToSolidDictionary() ?? AnchorToSolidDictionary_;

        /// <summary>
        /// Gets the program cl.
        /// </summary>
        public dvec3d_t? GetProgramCl()
        {
            // The result is the translation part Pn of the transform from program zero to the tool
            // tip. It is null when there is no workpiece, no tool, or no transform between the two
            // anchors.
            var progAnchor = Workpiece?.ProgramZeroAnchor;
            var toolAnchor = MachiningTool?.ToolTip;
            if (progAnchor == null || toolAnchor == null)
            {
                return null;
            }
            if (!Asmb.TryGetMat4d(progAnchor, toolAnchor, out var mat))
            {
                return null;
            }
            return mat.Pn;
        }

        /// <summary>
        /// Gets the machining chain.
        /// </summary>
        public IMachiningChain GetMachiningChain() => MachiningChain;

        /// <summary>
        /// Workpiece displayee
        /// </summary>
        public IDisplayee WorkpieceDisplayee
        {
            get
            {
                return _WorkpieceDisplayee;
            }
            set
            {
                _WorkpieceDisplayee = value;
            }
        }

        /// <summary>
        /// Backing field for WorkpieceDisplayee. Setting it neither touches Asmb nor rewires; it
        /// only feeds the workpiece entry of GetAnchoredDisplayeeList.
        /// </summary>
        private IDisplayee _WorkpieceDisplayee;

        /// <summary>
        /// Workpiece collidable
        /// </summary>
        public ICollidable WorkpieceCollidable
        {
            get
            {
                return _WorkpieceCollidable;
            }
            set
            {
                _WorkpieceCollidable = value;
            }
        }

        private ICollidable _WorkpieceCollidable;

        private Workpiece _Workpiece;

        /// <summary>
        /// Work piece.
        /// </summary>
        public Workpiece Workpiece
        {
            get
            {
                return _Workpiece;
            }
            set
            {
                // Follows the same early return, detach, reparent and rewire steps as the chain
                // and fixture setters.
                if (ReferenceEquals(_Workpiece, value))
                {
                    return;
                }
                if (_Workpiece != null)
                {
                    Asmb.Remove(_Workpiece.Asmb);
                    OwnerTable.Unregister(this, _Workpiece.Asmb);
                }
                _Workpiece = value;
                if (_Workpiece != null)
                {
                    OwnerTable.Reparent(this, Asmb, _Workpiece.Asmb, _Workpiece);
                }
                Rewire();
            }
        }


        /// <summary>
        /// Coolant heat condition (coefficients and coolant temperature) attached to this machining setup.
        /// </summary>
        public CoolantHeatCondition CoolantHeatCondition { get; set; } = new CoolantHeatCondition();

        /// <summary>
        /// Source file path for the coolant heat condition (empty for default).
        /// </summary>
        public string CoolantHeatConditionFile { get; set; }

        /// <summary>
        /// Source file path for the spindle capability (empty for default).
        /// </summary>
        public string SpindleCapabilityFile { get; set; }

        /// <summary>
        /// Spindle capability of this machining setup, if any.
        /// </summary>
        public SpindleCapability SpindleCapability { get; set; }

        /// <summary>
        /// Fires when a part is taken through the selection binding.
        /// The handler receives the member type, the chosen payload object, and the equipment.
        /// </summary>
        public event Action<EquipmentMember, object, IMachiningEquipment> PartTaken;

        EquipmentMember? IEquipmentMemberBinder.FindEquipmentMember(Asmb asmb)
        {
            // Checks whether asmb belongs to the workpiece, the fixture or the chain, in that
            // order, and clears only that backing field, without the setter's OwnerTable call. The
            // tool is not checked, so a tool assembly gives null.
            EquipmentMember? taken = null;
            if (ReferenceEquals(_Workpiece?.Asmb, asmb))
            {
                _Workpiece = null;
                taken = EquipmentMember.Workpiece;
            }
            else if (ReferenceEquals(_Fixture?.Asmb, asmb))
            {
                _Fixture = null;
                taken = EquipmentMember.Fixture;
            }
            else if (ReferenceEquals(_MachiningChain?.GetAsmb(), asmb))
            {
                _MachiningChain = null;
                taken = EquipmentMember.MachiningChain;
            }
            // The assembly is removed from Asmb and the wiring rebuilt whether or not it matched a
            // member.
            Asmb.Remove(asmb);
            Rewire();
            return taken;
        }

        void IEquipmentMemberBinder.BindEquipment(EquipmentMember member, object payload, IMachiningEquipment equipment)
        {
            // Only raises PartTaken; with no handler attached, nothing happens.
            PartTaken?.Invoke(member, payload, equipment);
        }
    }
}
