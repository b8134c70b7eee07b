/*
 * One getter supplying an InitStickConvex: a convex tool body on tool coordinates.
 */
namespace Hi.Cbtr;

public interface IGetInitStickConvex
{
	InitStickConvex GetInitStickConvex();
}
