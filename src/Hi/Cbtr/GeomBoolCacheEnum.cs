namespace Hi.Cbtr;

/// <summary>What a <see cref="GeomBoolCache"/> holds: the triangles of the body in motion, or a convex tool body and its pose.</summary>
public enum GeomBoolCacheEnum
{
	MotionState,
	MachiningTool,
}
