/*
 * Builds the list of collision index pairs to test between work-side and tool-side equipment
 * members, each pair wrapping two member-name keys in MachiningEquipmentCollisionIndex.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Hi.Collision;
using TalvoVan.Topo;

namespace NormeTo.MachiningEquipmentUtils;

public static class CollidableComponentUtil
{
    /// <summary>
    /// The keys are nameof strings, so they match exactly the EquipmentMember names that
    /// GenerateCollisionIndexPairs compares against.
    /// </summary>
    public static readonly string[] ToolSideKeys = new[]
    {
        nameof(EquipmentMember.ToolMount),
        nameof(EquipmentMember.Tool),
        nameof(EquipmentMember.ToolCollidable),
    };

    public static readonly string[] WorkSideKeys = new[]
    {
        nameof(EquipmentMember.WorkpieceMount),
        nameof(EquipmentMember.WorkpieceCollidable),
    };

    /// <summary>
    /// Forms the cross product in work-major order and drops only the
    /// WorkpieceCollidable/ToolCollidable pairing. With the two default arrays this gives 2 x 3 - 1
    /// = 5 pairs. Duplicate keys in either input yield duplicate pairs.
    /// </summary>
    public static List<CollisionIndexPair> GenerateCollisionIndexPairs(
        IEnumerable<string> workSideKeys,
        IEnumerable<string> toolSideKeys)
    {
        List<CollisionIndexPair> ret = new List<CollisionIndexPair>();

        foreach (var k0 in workSideKeys)
        {
            foreach (var k1 in toolSideKeys)
            {
                if (k0 == nameof(EquipmentMember.WorkpieceCollidable) &&
                    k1 == nameof(EquipmentMember.ToolCollidable))
                {
                    continue;
                }

                ret.Add(ToIndexPair(k0, k1));
            }
        }

        return ret;

        CollisionIndexPair ToIndexPair(string key0, string key1)
        {
            return new CollisionIndexPair(
                new MachiningEquipmentCollisionIndex(key0),
                new MachiningEquipmentCollisionIndex(key1));
        }
    }
}
