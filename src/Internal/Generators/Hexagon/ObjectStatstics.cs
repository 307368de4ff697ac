/*
 * Classifies one edge of a hexagon tile by comparing the centre with the neighbour in the given
 * direction. It records whether the two differ by exactly one elevation step and whether the
 * neighbour is higher. The edge gets a wall type that decides whether the blueprint falls back to
 * base textures.
 */
using UnityEngine;
using Fennelia.Cartography.Internal.Generators.Shared;

namespace Fennelia.Cartography.Internal.Generators.Hexagon
{
    public struct ObjectStatstics
    {
        public Type type;
        public bool isConnection;
        public bool isOccluded;

        public ObjectStatstics(TerrainPointContainer container, HexDirection direction)
        {
            TerrainPoint center = container.center;
            TerrainPoint left = container.GetNeighbour((int)direction);

            // Only a difference of exactly one counts: elevations 3 and 4 qualify, and 3 and 5 do
            // not.
            isConnection = Mathf.Abs(center.elevation - left.elevation) == 1;
            isOccluded = left.elevation > center.elevation;

            // Water on the neighbour wins over every other rule.
            if (left.water > 0)
            {
                type = Type.Tall;
                return;
            }

            // A centre at elevation 0 is Flat, unless the neighbour has water.
            if (center.elevation == 0)
            {
                type = Type.Flat;
                return;
            }

            type = Type.Tall;
            // Any of the six neighbours that is a single step away makes the wall short.
            for (int i = 0; i < 6; i++)
            {
                // A centre at 3 with neighbours at 3, 5 and 2 turns Short because of the 2.
                if (Mathf.Abs(center.elevation - container.GetNeighbour(i).elevation) == 1)
                {
                    type = Type.Short;
                    return;
                }
            }
        }

        /// <summary>
        /// A Flat or occluded edge makes the blueprint use the base top and side textures.
        /// </summary>
        public bool UseBaseTexture()
        {
            return (type == Type.Flat) || isOccluded;
        }

        public bool IsConnection()
        {
            return false;
        }

        public enum Type
        {
            Flat,
            Short,
            Tall,
        }
    }
}
