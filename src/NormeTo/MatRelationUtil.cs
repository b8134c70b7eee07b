/*
 * Classifies how one transform differs from another as Identity, Linear (translation only) or
 * NonLinear (contains rotation).
 */
using System;
using Hi.Common;
using Hi.Geom;

namespace NormeTo;

public static class MatRelationUtil
{
    public static MatRelation GetMatRelation(SeqPair<mat4d_t> seq)
    {
        return GetMatRelation(seq.pre, seq.cur);
    }

    /// <summary>
    /// transform m1 = delta * m0;
    /// </summary>
    public static MatRelation GetMatRelation(mat4d_t m0, mat4d_t m1)
    {
        mat4d_t i0 = m0.GetInverse();
        mat4d_t delta = (m1 * i0);

        if (m0.Equals(m1))
        {
            return MatRelation.Identity;
        }
        // Besides exact equality, a pure translation with squared length under 1e-12, that is
        // shorter than 1e-6, also counts as Identity. A shift of 1e-3 gives a squared length of
        // 1e-6 and is Linear.
        if (!delta.IsRotate)
        {
            if (delta.Trans.LengthSquare < 1e-12)
                return MatRelation.Identity;
            else
                return MatRelation.Linear;
        }
        else
        {
            return MatRelation.NonLinear;
        }
    }
}
