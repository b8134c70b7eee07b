// Stand-in for the renderer: vertex layout of a Drawing buffer (P pick id, C colour, V vertex).
namespace Hi.Disp;

public enum Stamp
{
	V,
	CV,
	PCV,
}
