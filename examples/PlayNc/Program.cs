// PlayNc: the start. It does the host's part of a machining session and plays
// the NC, CSV or CL file given on the command line, then prints each step and every diagnostic.
using System.Globalization;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MachiningProcs;
using PlayNc;

string? program = null, setup = null;
string brand = "Fanuc";
bool collision = true;
// --brand and --setup take the next argument only if one exists; otherwise the flag falls to
// default and becomes the program, and the last non-flag argument wins.
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--brand" when i + 1 < args.Length: brand = args[++i]; break;
        case "--setup" when i + 1 < args.Length: setup = args[++i]; break;
        case "--no-collision": collision = false; break;
        default: program = args[i]; break;
    }
}
if (program == null)
{
    Console.WriteLine("usage: PlayNc [--brand Fanuc|Siemens|Heidenhain|Syntec|Mazak] [--setup setup.xml] [--no-collision] <program.nc|toolpath.csv|path.cl>");
    // Exit code 1 for usage and setup errors, 2 when playing fails, 0 on success.
    return 1;
}

string path = Path.GetFullPath(program);
PlayNcHost host;
// The program's directory becomes the base directory, and a path detected as CL selects the CL
// device.
try { host = new PlayNcHost(Path.GetDirectoryName(path)!, brand, setup, collision, NcKindUtil.DetectByPath(path) == NcKind.Cl); }
catch (Exception e) when (e is ArgumentException or IOException or System.Xml.XmlException) { Console.WriteLine(e.Message); return 1; }
using var _ = host;
var session = host.MachiningSession;
bool played = session.PlayNcFile(host.BaseDirectory, Path.GetFileName(path), NcKind.Auto, session.ShellProgress);
// Waits for the act runner so every step is in the ClStrip before it is read.
host.MachiningActRunner.WaitAll();

var culture = CultureInfo.InvariantCulture;
var codes = host.MachiningEquipment.GetMachiningChain()?.McCodes;
foreach (var step in host.ClStrip.StripPosesThreadSafeSelect(pos => pos.MachiningStep))
{
    if (step == null)
        continue;
    var motion = step.MachineMotionStep;
    // Axes are labelled with McCodes where one exists for the index; otherwise the index itself is
    // used, as in "0 12.5".
    var axes = string.Join(" ", (motion.McValues ?? []).Select((v, k) => $"{(codes != null && k < codes.Length ? codes[k] : k.ToString(culture))}{v.ToString("0.###", culture)}"));
    var collided = step.CollidedKeyPairs is { Length: > 0 } pairs ? " collision " + string.Join(",", pairs.Select(p => $"{p.KeyA}/{p.KeyB}")) : "";
    // Feedrate is stored in mm/s and printed in mm/min.
    Console.WriteLine($"step {step.StepIndex} line {step.LineNo} {axes} F{MathUtil.Convert_mmds_To_mmdmin(motion.Feedrate_mmds).ToString("0.#", culture)} S{motion.SpindleSpeed_rpm.ToString("0", culture)} T{motion.ToolId} {motion.StepDuration.TotalSeconds.ToString("0.####", culture)}s{collided}");
}

void Print(string source, IMessage m) => Console.WriteLine($"{source} {m.GetSeverity()} {m.GetCategory()} [{m.GetId()}] {m.GetNotification()}");
foreach (var m in host.ShellMessages.Messages.GetIndexBasedEnumerable()) Print("host", m);
foreach (var m in session.ShellProgress.Messages.GetIndexBasedEnumerable()) Print("session", m);
foreach (var d in host.NcDiagnosticProgress.Diagnostics) Print("nc", d);
foreach (var d in host.StepDiagnosticProgress.Messages.GetIndexBasedEnumerable()) Print($"step {d.StepIndex}", d);
return played ? 0 : 2;
