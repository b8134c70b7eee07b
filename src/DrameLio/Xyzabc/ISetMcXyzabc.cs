/*
 * Declares one setter that takes a dvec3d_t named mcXyzabc and returns nothing.
 */
using Hi.Geom;

namespace DrameLio.Xyzabc;

public interface ISetMcXyzabc
{
  void SetMcXyzabc(dvec3d_t mcXyzabc);
}
