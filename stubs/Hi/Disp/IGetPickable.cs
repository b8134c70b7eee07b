// Stand-in for the renderer: an object that hands out its pickable.
using Hi.Cbtr;

namespace Hi.Disp;

public interface IGetPickable
{
	CbtrPickable GetPickable();
}
