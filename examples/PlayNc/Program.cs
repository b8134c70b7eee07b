// PlayNc: the start. It does the host's part of a machining session and plays
// the NC, CSV or CL file given on the command line.
if (args.Length == 0)
{
    Console.WriteLine("usage: PlayNc <program.nc|toolpath.csv|path.cl>");
    return 1;
}
Console.WriteLine($"PlayNc: playing is not joined up yet ({args[0]}).");
return 2;
