/*
 * Builds and owns every object a machining session needs, and hands them to the MachiningSession
 * through IMachiningService and ISessionShell. The constructor's order matters: the brand runner
 * is chosen and its proxies wired, then the setup is built or loaded, the equipment is
 * materialised from it, and only then is the tool house attached to the CL runner's
 * ToolHouseDependency. The MachiningActRunner reaches the tool house, equipment and workpiece
 * service through getters, reports step failures into ShellMessages and keeps StoredSteps. Dispose
 * releases the session, the act runner and the player in that order.
 */
using System.Xml.Linq;
using App.Localization;
using DrameLio;
using DrameLio.ClsfParsers;
using DrameLio.CsvParsers;
using DrameLio.Tracks;
using DrameLio.Xyzabc;
using Hi.Cbtr;
using Hi.Coloring;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.SessionShellUtils;
using Microsoft.CodeAnalysis.Scripting;
using NormeTo;
using NormeTo.MachiningEquipmentUtils;
using NormeTo.Milling;

namespace PlayNc;

/// <summary>
/// The host's part of a machining session: the equipment, the tools, the runners, the diagnostic
/// sinks and the player, all the library's own classes.
/// </summary>
public sealed class PlayNcHost : IMachiningService, ISessionShell, IDisposable
{
    public PlayNcHost(string baseDirectory, string brand = "Fanuc", string? setupFile = null, bool collisionDetection = true, bool clDevice = false)
    {
        BaseDirectory = baseDirectory;
        // Runs before any SetupEquipment is built or loaded below.
        SetupEquipment.Reg();
        // CreateBrandPreset gives null for a brand it does not know; the throw turns that into an
        // ArgumentException listing BrandNames, which Program catches and prints.
        NcRunnerSuit.SoftNcRunner = ControllerPresetWriter.CreateBrandPreset(brand)
            ?? throw new ArgumentException($"Unknown brand '{brand}'; one of {string.Join(", ", ControllerPresetWriter.BrandNames)}.");
        // Follows the assignment of SoftNcRunner, so the wiring sees the brand runner just chosen.
        NcRunnerSuit.WireNcDependencyProxies();
        // With no setup file the built-in machine and block are used, and clDevice swaps the
        // machine for a CL device; a setup file is read relative to baseDirectory.
        SetupEquipment = setupFile == null ? BuildSetup(clDevice) : LoadSetup(baseDirectory, setupFile, ShellMessages);
        // ShellMessages comes from a property initializer, so it already exists when the
        // constructor body passes it here.
        MachiningEquipment = SetupEquipment.MaterialiseMachiningEquipment(baseDirectory, ShellMessages);
        // A setup without a workpiece leaves WorkpieceService null, and the act runner's getter
        // then hands out null.
        WorkpieceService = MachiningEquipment.Workpiece is { } workpiece ? new WorkpieceService(workpiece) : null;
        MachiningToolHouse.CreateStickMillingTool();
        ((SoftNcRunner)ClRunner).PipelineNcDependencyList.OfType<ToolHouseDependency>().First().ToolHouse = MachiningToolHouse;
        // Two separate diagnostic progresses, both writing into the same ShellMessages.
        NcDiagnosticProgress = new NcDiagnosticProgress(ShellMessages);
        NcManipulationDiagnosticProgress = new NcDiagnosticProgress(ShellMessages);
        // The callbacks report a failed step with its index, add each consignment's count to
        // StoredSteps, and reset StoredSteps to 0.
        MachiningActRunner = new MachiningActRunner(
            (e, stepIndex) => ShellMessages.Report(new MessageItem(Severity.Error, Category.System, "Step", $"step {stepIndex}: {e.Message}", e)),
            consignments => StoredSteps += consignments.Count,
            () => MachiningToolHouse,
            () => MachiningEquipment,
            () => WorkpieceService,
            () => StoredSteps = 0)
        {
            Config = new MachiningActRunnerConfig { EnableCollisionDetection = collisionDetection },
        };
        // Scripts run in the session can use the library and host assemblies and the three
        // imported namespaces without qualifying names.
        ScriptOptions = ScriptOptions.Default
            .WithReferences(typeof(MachiningSession).Assembly, typeof(PlayNcHost).Assembly)
            .WithImports("System", "Hi.MachiningProcs", "Hi.MachiningSteps");
        // Created last, once every member it may read from this host is set.
        MachiningSession = new MachiningSession(this);
    }

    /// <summary>A vertical five-axis machine ([O][Z][C][w];[O][Y][X][B][S][t], the names spelt as the table's placeholders) with a 100 x 100 x 50 mm block on its table; for cutter-location programs a CL device (no machine axes) in its place.</summary>
    static SetupEquipment BuildSetup(bool clDevice) => new SetupEquipment
    {
        MachiningChain = clDevice ? new ClMillingDevice() : GeneralXyzabcMachineTool.CreateFromChainCode(
            Rail(StringTable.CachedText166(), StringTable.CachedText154(), StringTable.CachedText157(), StringTable.CachedText140()) + ";" +
            Rail(StringTable.CachedText166(), StringTable.CachedText153(), StringTable.CachedText152(), StringTable.CachedText156(), StringTable.CachedText151(), StringTable.CachedText142())),
        Fixture = Fixture.CreateDefault(),
        Workpiece = CreateBlock(),
    };

    /// <summary>
    /// The box spans -50 to 50 in X and Y and -50 to 0 in Z, so its top face lies at Z 0.
    /// </summary>
    static Workpiece CreateBlock()
    {
        var workpiece = Workpiece.CreateDefault();
        workpiece.InitGeom = new Box3d(new vec3d_t(-50, -50, -50), new vec3d_t(50, 50, 0));
        return workpiece;
    }

    /// <summary>
    /// Rail("a", "b") gives "[a][b]"; BuildSetup joins two such rails with a semicolon.
    /// </summary>
    static string Rail(params string[] names) => string.Concat(names.Select(n => $"[{n}]"));

    /// <summary>
    /// A missing file or malformed XML throws from XElement.Load, and Program catches both kinds.
    /// </summary>
    static SetupEquipment LoadSetup(string baseDirectory, string setupFile, IProgress<IMessage> progress)
        => new SetupEquipment(XElement.Load(Path.Combine(baseDirectory, setupFile)), baseDirectory, setupFile, progress);

    public SetupEquipment SetupEquipment { get; }
    /// <summary>
    /// Grows by each consignment's count and drops to 0 through the act runner's reset callback.
    /// </summary>
    public int StoredSteps { get; private set; }
    /// <summary>Session-level messages: the shell's, the runners' and the equipment's.</summary>
    public ShellProgress ShellMessages { get; } = new ShellProgress();

    public ClStrip ClStrip => MachiningActRunner.ClStrip;
    public MachiningEquipment MachiningEquipment { get; }
    /// <summary>The stock the steps cut, made from the equipment's workpiece.</summary>
    public WorkpieceService? WorkpieceService { get; }
    public MachiningEquipment GetMachiningEquipment() => MachiningEquipment;
    public MachiningToolHouse MachiningToolHouse { get; } = new MachiningToolHouse();
    /// <summary>
    /// Made on first read; its lambda reads BaseDirectory each time it is called.
    /// </summary>
    public TimeMapping TimeMapping => timeMapping ??= new TimeMapping(() => BaseDirectory);
    TimeMapping? timeMapping;
    public DictionaryColorGuide DictionaryColorGuide { get; } = new DictionaryColorGuide();
    public MachiningSession MachiningSession { get; }
    public ISessionShell GetSessionShell() => this;
    public ScriptOptions ScriptOptions { get; }
    public MachiningActRunner MachiningActRunner { get; }
    /// <summary>The brand runner with its per-case tables (parameters, coordinates, tool offsets) that its proxies stand for.</summary>
    public NcRunnerSuit NcRunnerSuit { get; } = new NcRunnerSuit();
    /// <summary>
    /// The brand runner, not the CSV or CL runner.
    /// </summary>
    public INcRunner ActiveNcRunner => NcRunnerSuit.SoftNcRunner;
    /// <summary>
    /// Both runners are made by field initializers, before the constructor body runs.
    /// </summary>
    public INcRunner CsvRunner { get; } = GeneralCsvRunner.Create();
    public INcRunner ClRunner { get; } = NxClRunner.Create();
    public StepDiagnosticProgress StepDiagnosticProgress { get; } = new StepDiagnosticProgress();
    public NcDiagnosticProgress NcDiagnosticProgress { get; }
    public NcDiagnosticProgress NcManipulationDiagnosticProgress { get; }
    /// <summary>
    /// False when the act runner has no Config.
    /// </summary>
    public bool IsCollisionDetectionEnabled => MachiningActRunner.Config?.EnableCollisionDetection ?? false;
    public bool EnablePauseOnFailure => false;
    public string BaseDirectory { get; }
    public PacePlayer PacePlayer { get; } = new PacePlayer();

    /// <summary>
    /// Does nothing in this host.
    /// </summary>
    public void BeginNcRunner() { }

    public void UpdateIdealMillingToolOffsetTableByToolHouse() { }

    /// <summary>Checks the machine axes of the step against the stroke limits of the active runner's dependencies.</summary>
    public bool CheckStrokeLimitOnStep(int stepIndex)
    {
        // Null when the active runner is not a SoftNcRunner or its effective dependencies hold no
        // IStrokeLimitConfig.
        var limits = (ActiveNcRunner as SoftNcRunner)?.GetEffectiveNcDependencyList()?.OfType<IStrokeLimitConfig>().FirstOrDefault();
        // With no limits or a chain without XYZABC axes, the step counts as within limits.
        if (limits == null || MachiningEquipment.GetMachiningChain() is not IXyzabcAxes axes)
            return true;
        // Violations are reported into StepDiagnosticProgress anchored to this step index.
        return limits.CheckStrokeLimit(axes, StepDiagnosticAnchorUtil.AnchoredToStep(StepDiagnosticProgress, stepIndex));
    }

    public void RefreshDrawing() { }

    public void Dispose()
    {
        // The session is released before the act runner and the player it uses.
        MachiningSession.Dispose();
        MachiningActRunner.Dispose();
        PacePlayer.Dispose();
    }
}
