/*
 * Declares per-tile map storage. Each layer, from elevation and theme through road and bridge, is
 * read as a byte either by int2 point or by int index, but is written only by point. Tint color
 * uses float3 and color index uses int instead of byte. OnReload and OnPositionChanged are
 * settable callbacks, and the second one receives an array of the changed points. Width and Height
 * give the map size.
 */
using System;
using Unity.Mathematics;

namespace Fennelia.Cartography
{
    public interface ICartographyProvider
    {
        public Action OnReload { get; set; }
        public Action<int2[]> OnPositionChanged { get; set;  }

        // Dimensions
        int Width { get; }
        int Height { get; }

        // Elevation
        byte GetElevation(int2 point);
        /// <summary>
        /// The int overloads take an index instead of a point; this interface does not define how
        /// an index maps to a point.
        /// </summary>
        byte GetElevation(int index);
        void SetElevation(int2 point, byte value);

        // Theme
        byte GetTheme(int2 point);
        byte GetTheme(int index);
        void SetTheme(int2 point, byte value);

        // Type
        byte GetType(int2 point);
        byte GetType(int index);
        void SetType(int2 point, byte value);
        
        // Custom Type
        byte GetCustomType(int2 point);
        byte GetCustomType(int index);
        void SetCustomType(int2 point, byte value);

        // Decoration
        byte GetDecoration(int2 point);
        byte GetDecoration(int index);
        void SetDecoration(int2 point, byte value);

        // Effect
        byte GetEffect(int2 point);
        byte GetEffect(int index);
        void SetEffect(int2 point, byte value);

        // Water
        byte GetWater(int2 point);
        byte GetWater(int index);
        void SetWater(int2 point, byte value);

        // StandaloneDecoration
        byte GetStandaloneDecoration(int2 point);
        byte GetStandaloneDecoration(int index);
        void SetStandaloneDecoration(int2 point, byte value);

        // Variation
        byte GetVariation(int2 point);
        byte GetVariation(int index);
        void SetVariation(int2 point, byte value);

        // Road
        byte GetRoad(int2 point);
        byte GetRoad(int index);
        void SetRoad(int2 point, byte value);

        // Bridge
        byte GetBridge(int2 point);
        byte GetBridge(int index);
        void SetBridge(int2 point, byte value);

        // Tint Color
        float3 GetTintColor(int2 point);
        /// <summary>
        /// Tint color is three floats per tile, not a byte like the other layers.
        /// </summary>
        float3 GetTintColor(int index);
        void SetTintColor(int2 point, float3 value);

        // Color Index
        /// <summary>
        /// The color index represents the index of the color list in <see cref="IMinimapGeneratorProvider"/> 
        /// that should be used for fog of war.
        /// </summary>
        int GetColorIndex(int2 point);
        /// <summary>
        /// Color index is a full int, so it is not limited to 256 values.
        /// </summary>
        int GetColorIndex(int index);
        void SetColorIndex(int2 point, int value);

        // Misc
        bool GetAllowBrushes(int index);
        /// <summary>
        /// Takes no point, so it returns one offset for the whole provider rather than one per
        /// tile.
        /// </summary>
        int2 GetSeedOffset();
    }
}
