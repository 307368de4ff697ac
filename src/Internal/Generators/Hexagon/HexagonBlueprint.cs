/*
 * Builds one wedge of a hexagon tile: a top triangle from the centre to two corners, and three
 * stacked wall bands that run down to a base height, held as fifteen template splat vertices.
 * Create fills those vertices with texture indices, blend weights, positions and projection data,
 * taken from the centre tile, two neighbours and per-edge ObjectStatstics. GetTop, GetSide and
 * GetBase then interpolate between the templates to produce finished vertices at a chosen size,
 * height and blend. They add occlusion and tint, and project normals using the settings copied in
 * by Create, so a blueprint should come from Create before any of them is called.
 */
using Unity.Collections;
using Unity.Mathematics;
using Fennelia.Cartography.Common;
using static Fennelia.Cartography.Common.SplatVerticeExtensions;

namespace Fennelia.Cartography.Internal.Generators.Hexagon
{
    public struct HexagonBlueprint
    {
        /// <summary>
        /// Shade for the wedge's two edges, with x for direction and y for direction.Next(), as
        /// returned by GetLightValue.
        /// </summary>
        public float2 lightValues;
        
        /// <summary>
        /// v0 is the centre, and v1 and v2 are the wedge corners for direction and
        /// direction.Next(). v3 to v6 form the upper wall band, v7 to v10 the middle band, and v11
        /// to v14 the bottom band. Each band is ordered corner1 upper, corner1 lower, corner2
        /// lower, corner2 upper.
        /// </summary>
        public SplatVertice v0;
        public SplatVertice v1;
        public SplatVertice v2;
        public SplatVertice v3;
        public SplatVertice v4;
        public SplatVertice v5;
        public SplatVertice v6;
        public SplatVertice v7;
        public SplatVertice v8;
        public SplatVertice v9;
        public SplatVertice v10;
        public SplatVertice v11;
        public SplatVertice v12;
        public SplatVertice v13;
        public SplatVertice v14;

        /// <summary>
        /// Copied in by Create; uvScale, the occlusion range, maxHeight and blobValue are read from
        /// it by the Get methods and DebugDraw.
        /// </summary>
        private Settings _settings;

        /// <summary>
        /// Constant axis and empty offset passed to SetProjection. half is the placeholder extras
        /// value written into every template vertex.
        /// </summary>
        private static readonly float3 up = new float3(0, 1, 0);
        private static readonly float3 zero = new float3(0, 0, 0);
        private static readonly float half = 0.5f;
        private static readonly float4 red = new float4(1, 0, 0, 0);
        private static readonly float4 green = new float4(0, 1, 0, 0);
        private static readonly float4 blue = new float4(0, 0, 1, 0);
        private static readonly float4 alpha = new float4(0, 0, 0, 1);

        /// <summary>
        /// Works in three passes over the vertices. The first sets texture indices and one-hot
        /// blend weights, the second sets positions from the centre, the corners and two derived
        /// heights, and the third sets projection axes and offsets. corners is indexed by
        /// (int)direction and by the next direction, so it needs an entry for each of the six
        /// directions.
        /// </summary>
        public static HexagonBlueprint Create(Shared.TerrainPointContainer container, HexDirection direction, float bottomPosition, float scale, NativeArray<float3> corners, Settings settings)
        {
            HexagonBlueprint result = new HexagonBlueprint();
            result._settings = settings;

            Shared.TerrainPoint center = container.center;
            // Names are kept as they stand: left is the neighbour in direction, and right is the
            // one in direction.Previous(). l, r and n describe the edges toward direction,
            // direction.Next() and direction.Previous().
            Shared.TerrainPoint left = container.GetNeighbour((int)direction);
            Shared.TerrainPoint right = container.GetNeighbour((int)direction.Previous());

            ObjectStatstics l = new ObjectStatstics(container, direction);
            ObjectStatstics r = new ObjectStatstics(container, direction.Next());
            ObjectStatstics n = new ObjectStatstics(container, direction.Previous());

            // Halfway between the centre's top and the base, so a centre y of 4 with a
            // bottomPosition of 0 gives 2; the upper and middle bands meet here.
            var midheight = center.positionWithoutLean.y + (bottomPosition - center.positionWithoutLean.y) * 0.5f;

            // Light Position
            result.lightValues = new float2(direction.GetLightValue(), direction.Next().GetLightValue());

            // The edge texture falls back to the base texture when the edge toward direction uses
            // base textures, or failing that, when the adjacent edge on this side does. Otherwise
            // it uses the centre's own texture.
            byte centerTopTextureL = l.UseBaseTexture() ? center.baseTopTexture : n.UseBaseTexture() ? center.baseTopTexture : center.topTexture;

            byte centerTopTextureR = l.UseBaseTexture() ? center.baseTopTexture : r.UseBaseTexture() ? center.baseTopTexture : center.topTexture;

            byte centerSideTexture1 = l.UseBaseTexture() ? center.baseSideTexture : n.UseBaseTexture() ? center.baseSideTexture : center.sideTexture;

            byte centerSideTexture2 = l.UseBaseTexture() ? center.baseSideTexture : r.UseBaseTexture() ? center.baseSideTexture : center.sideTexture;

            // The bottom band ignores the neighbours and always uses the base side texture.
            byte centerSideTexture3 = center.baseSideTexture;

            // The lower bands blend toward the neighbours' base top textures. leftTopTexture is
            // read from the neighbour in direction.Previous(), and rightTopTexture from the one in
            // direction.
            byte leftTopTexture = right.baseTopTexture;

            byte rightTopTexture = left.baseTopTexture;

            // Shading
            result.v0 = result.v0.SetTextures(center.topTexture, centerTopTextureL, centerTopTextureR, 0);
            result.v1 = result.v1.SetTextures(center.topTexture, centerTopTextureL, centerTopTextureR, 0);
            result.v2 = result.v2.SetTextures(center.topTexture, centerTopTextureL, centerTopTextureR, 0);
            // Each band shares one set of four slots. The upper band runs from top variants into
            // side textures, the middle band from side textures into the neighbour tops, and the
            // bottom band pairs the base side texture with those neighbour tops.
            result.v3 = result.v3.SetTextures(centerTopTextureL, centerSideTexture1, centerSideTexture2, centerTopTextureR);
            result.v4 = result.v4.SetTextures(centerTopTextureL, centerSideTexture1, centerSideTexture2, centerTopTextureR);
            result.v5 = result.v5.SetTextures(centerTopTextureL, centerSideTexture1, centerSideTexture2, centerTopTextureR);
            result.v6 = result.v6.SetTextures(centerTopTextureL, centerSideTexture1, centerSideTexture2, centerTopTextureR);
            result.v7 = result.v7.SetTextures(centerSideTexture1, leftTopTexture, rightTopTexture, centerSideTexture2);
            result.v8 = result.v8.SetTextures(centerSideTexture1, leftTopTexture, rightTopTexture, centerSideTexture2);
            result.v9 = result.v9.SetTextures(centerSideTexture1, leftTopTexture, rightTopTexture, centerSideTexture2);
            result.v10 = result.v10.SetTextures(centerSideTexture1, leftTopTexture, rightTopTexture, centerSideTexture2);
            result.v11 = result.v11.SetTextures(centerSideTexture3, leftTopTexture, rightTopTexture, centerSideTexture3);
            result.v12 = result.v12.SetTextures(centerSideTexture3, leftTopTexture, rightTopTexture, centerSideTexture3);
            result.v13 = result.v13.SetTextures(centerSideTexture3, leftTopTexture, rightTopTexture, centerSideTexture3);
            result.v14 = result.v14.SetTextures(centerSideTexture3, leftTopTexture, rightTopTexture, centerSideTexture3);
            // Weights are one-hot, and in each band the vertices select slots 1, 2, 3 and 4 in
            // order. Interpolating across a band therefore mixes its textures, and the top
            // triangle uses only slots 1 to 3.
            result.v0 = result.v0.SetBlends( 1, 0, 0, 0);
            result.v1 = result.v1.SetBlends(0, 1, 0, 0);
            result.v2 = result.v2.SetBlends(0, 0, 1, 0);
            result.v3 = result.v3.SetBlends(1, 0, 0, 0);
            result.v4 = result.v4.SetBlends(0, 1, 0, 0);
            result.v5 = result.v5.SetBlends(0, 0, 1, 0);
            result.v6 = result.v6.SetBlends(0, 0, 0, 1);
            result.v7 = result.v7.SetBlends(1, 0, 0, 0);
            result.v8 = result.v8.SetBlends(0, 1, 0, 0);
            result.v9 = result.v9.SetBlends(0, 0, 1, 0);
            result.v10 = result.v10.SetBlends(0, 0, 0, 1);
            result.v11 = result.v11.SetBlends(1, 0, 0, 0);
            result.v12 = result.v12.SetBlends(0, 1, 0, 0);
            result.v13 = result.v13.SetBlends(0, 0, 1, 0);
            result.v14 = result.v14.SetBlends(0, 0, 0, 1);

            result.v0.position = center.positionWithoutLean;
            // Corners sit at solidFactor times scale of the full corner offset. solidFactor 0.8
            // and scale 2 put v1 at 1.6 times the corner vector from the centre.
            result.v1.position = center.positionWithoutLean + corners[(int)direction] * result._settings.solidFactor * scale;
            result.v2.position = center.positionWithoutLean + corners[(int)direction.Next()] * result._settings.solidFactor * scale;
            // Vertices shared between bands copy the position of the band above, so the bands meet
            // without gaps. Only y is then changed to the band's lower height.
            result.v3.position = result.v1.position;
            result.v4.position = result.v1.position;
            result.v4.position.y = midheight;
            result.v5.position = result.v2.position;
            result.v5.position.y = midheight;
            result.v6.position = result.v2.position;
            result.v7.position = result.v4.position;
            result.v8.position = result.v4.position;
            // The middle band stops 0.1 above the base, which leaves a thin bottom band from
            // bottomPosition + 0.1 down to bottomPosition.
            result.v8.position.y = bottomPosition + 0.1f;
            result.v9.position = result.v5.position;
            result.v9.position.y = bottomPosition + 0.1f;
            result.v10.position = result.v5.position;
            result.v11.position = result.v8.position;
            result.v12.position = result.v8.position;
            result.v12.position.y = bottomPosition;
            result.v13.position = result.v9.position;
            result.v13.position.y = bottomPosition;
            result.v14.position = result.v9.position;

            // The outward side projection axis toward each corner. y is cleared after normalizing,
            // so the axis stays unit length only when the corner has no vertical component.
            float3 d1 = math.normalize(result.v1.position - result.v0.position);
            d1.y = 0;

            float3 d2 = math.normalize(result.v2.position - result.v0.position);
            d2.y = 0;

            // Side UVs start from minus the corner's height. Edges with a connection, or with a
            // Flat type, move further down by a fixed fraction of 1 / uvScale.
            float3 sideOffset1 = new float3(0, -result.v1.position.y, 0);
            if (l.IsConnection()) {
                sideOffset1.y -= (1.0f / result._settings.uvScale) * 0.5f;
            }
            if (l.type == ObjectStatstics.Type.Flat) {
                // With uvScale 2, a Flat edge lowers the offset by a further 0.9375 / 2 = 0.46875.
                sideOffset1.y -= (1.0f / result._settings.uvScale) * 0.9375f;
            }

            float3 sideOffset2 = new float3(0, -result.v2.position.y, 0);
            if (r.IsConnection()) {
                sideOffset2.y -= (1.0f / result._settings.uvScale) * 0.5f;
            }
            if (r.type == ObjectStatstics.Type.Flat) {
                sideOffset2.y -= (1.0f / result._settings.uvScale) * 0.9375f;
            }

            // The top uses only an upward projection, while the sides project along the outward
            // directions d1 and d2 with the side offsets.
            result.v0 = result.v0.SetProjection(up, up, up, up, zero, zero, zero, zero);
            result.v1 = result.v1.SetProjection(up, up, up, up, zero, zero, zero, zero);
            result.v2 = result.v2.SetProjection(up, up, up, up, zero, zero, zero, zero);
            result.v3 = result.v3.SetProjection(up, d1, d2, up, zero, sideOffset1, sideOffset2, zero);
            result.v4 = result.v4.SetProjection(up, d1, d2, up, zero, sideOffset1, sideOffset2, zero);
            result.v5 = result.v5.SetProjection(up, d1, d2, up, zero, sideOffset1, sideOffset2, zero);
            result.v6 = result.v6.SetProjection(up, d1, d2, up, zero, sideOffset1, sideOffset2, zero);
            result.v7 = result.v7.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v8 = result.v8.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v9 = result.v9.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v10 = result.v10.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v11 = result.v11.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v12 = result.v12.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v13 = result.v13.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);
            result.v14 = result.v14.SetProjection(d1, up, up, d2, sideOffset1, zero, zero, sideOffset2);

            // Placeholder occlusion. Each Get method overwrites channel1.extras with a computed
            // value, and only DebugDraw shows this 0.5.
            result.v0.channel1.extras = half;
            result.v1.channel1.extras = half;
            result.v2.channel1.extras = half;
            result.v3.channel1.extras = half;
            result.v4.channel1.extras = half;
            result.v5.channel1.extras = half;
            result.v6.channel1.extras = half;
            result.v7.channel1.extras = half;
            result.v8.channel1.extras = half;
            result.v9.channel1.extras = half;
            result.v10.channel1.extras = half;
            result.v11.channel1.extras = half;
            result.v12.channel1.extras = half;
            result.v13.channel1.extras = half;
            result.v14.channel1.extras = half;

            return result;
        }

        /// <summary>
        /// blend mixes the textures and projection from the centre toward the chosen corner. size
        /// places the point along the same line, and height is added to the centre's y.
        /// </summary>
        public SplatVertice GetTop(Side side, float size, float height, float blend, float occlusionAdd, float3 tintColor)
        {
            SplatVertice c = (side == Side.Left) ? v1 : v2;
            SplatVertice result = v0.Lerp(c, blend);
            // size 0.5 and height 0.2 put the point midway between the centre and the corner, 0.2
            // above the centre's top.
            result.position = math.lerp(v0.position, c.position, size);
            result.position.y = v0.position.y + height;

            if (size > 0)
            {
                result.position = Blob(v0.position, result.position, _settings.blobValue);
            }

            // Occlusion uses the final absolute y, so points higher on the map come out closer to
            // maxOcclusion.
            result.channel1.extras = CalculateOcclusion(result.position.y, occlusionAdd, _settings);
            result.channel2.extras = tintColor.x;
            result.channel3.extras = tintColor.y;
            result.channel4.extras = tintColor.z;
            // Normals are projected last, after the position and all channels are final.
            return result.ProjectNormals(_settings.uvScale);
        }

        public SplatVertice GetSide(Side side, float size, float height, float blend, float2 uvOffset, float occlusionAdd, float3 tintColor)
        {
            // blend 0 takes the upper-band vertex at the corner's top, and blend 1 takes the one
            // at midheight.
            SplatVertice a = (side == Side.Left) ? v3 : v6;
            SplatVertice b = (side == Side.Left) ? v4 : v5;
            SplatVertice c = (side == Side.Left) ? v1 : v2;
            SplatVertice result = a.Lerp(b, blend);
            // The position from Lerp is replaced, so a and b supply only textures, weights and
            // projection data. The shape comes from size and height, as in GetTop.
            result.position = math.lerp(v0.position, c.position, size);
            result.position.y = v0.position.y + height;

            if (size > 0)
            {
                result.position = Blob(v0.position, result.position, _settings.blobValue);
            }

            // Only channels 2 and 3 are offset; in the upper band these are the slots projected
            // along d1 and d2.
            result.channel2.uvOffset = uvOffset;
            result.channel3.uvOffset = uvOffset;
            result.channel1.extras = CalculateOcclusion(result.position.y, occlusionAdd, _settings);
            result.channel2.extras = tintColor.x;
            result.channel3.extras = tintColor.y;
            result.channel4.extras = tintColor.z;
            return result.ProjectNormals(_settings.uvScale);
        }

        /// <summary>
        /// Samples the middle band: blend 0 is at midheight, and blend 1 is at bottomPosition +
        /// 0.1. Unlike GetSide, all four channels receive uvOffset.
        /// </summary>
        public SplatVertice GetBase(Side side, float size, float height, float blend, float2 uvOffset, float occlusionAdd, float3 tintColor)
        {
            SplatVertice a = (side == Side.Left) ? v7 : v10;
            SplatVertice b = (side == Side.Left) ? v8 : v9;
            SplatVertice c = (side == Side.Left) ? v1 : v2;
            SplatVertice result = a.Lerp(b, blend);
            result.position = math.lerp(v0.position, c.position, size);
            result.position.y = v0.position.y + height;

            if (size > 0)
            {
                result.position = Blob(v0.position, result.position, _settings.blobValue);
            }

            result.channel1.uvOffset = uvOffset;
            result.channel2.uvOffset = uvOffset;
            result.channel3.uvOffset = uvOffset;
            result.channel4.uvOffset = uvOffset;


            result.channel1.extras = CalculateOcclusion(result.position.y, occlusionAdd, _settings);
            result.channel2.extras = tintColor.x;
            result.channel3.extras = tintColor.y;
            result.channel4.extras = tintColor.z;
            return result.ProjectNormals(_settings.uvScale);
        }

        /// <summary>
        /// Maps height over 0 to maxHeight onto minOcclusion to maxOcclusion, then adds add and
        /// clamps to 0 to 1. With a range of 0.3 to 1 and maxHeight 10, a height of 5 gives 0.65,
        /// and an add of 0.1 makes it 0.75.
        /// </summary>
        private static float CalculateOcclusion(float height, float add, Settings settings)
        {
            return math.clamp(math.lerp(settings.minOcclusion, settings.maxOcclusion, math.clamp(height / settings.maxHeight, 0, 1)) + add, 0, 1);
        }

        private static float3 Blob(float3 center, float3 input, float multiplier)
        {
            return input;
        }

        /// <summary>
        /// Draws the raw templates as one triangle and three quads with normals projected, showing
        /// the wedge before any Get interpolation.
        /// </summary>
        public void DebugDraw(NativeMesh mesh)
        {
            mesh.AddTriangle(v0.ProjectNormals(_settings.uvScale), v1.ProjectNormals(_settings.uvScale), v2.ProjectNormals(_settings.uvScale));
            mesh.AddQuad(v3.ProjectNormals(_settings.uvScale), v4.ProjectNormals(_settings.uvScale), v5.ProjectNormals(_settings.uvScale), v6.ProjectNormals(_settings.uvScale), false);
            mesh.AddQuad(v7.ProjectNormals(_settings.uvScale), v8.ProjectNormals(_settings.uvScale), v9.ProjectNormals(_settings.uvScale), v10.ProjectNormals(_settings.uvScale), false);
            mesh.AddQuad(v11.ProjectNormals(_settings.uvScale), v12.ProjectNormals(_settings.uvScale), v13.ProjectNormals(_settings.uvScale), v14.ProjectNormals(_settings.uvScale), false);
        }


        /// <summary>
        /// solidFactor scales the corners, and uvScale sets the projection and side offsets.
        /// minOcclusion, maxOcclusion and maxHeight drive CalculateOcclusion, and blobValue is
        /// passed to Blob.
        /// </summary>
        public struct Settings
        {
            public float solidFactor;
            public float uvScale;
            public float maxHeight;
            public float minOcclusion;
            public float maxOcclusion;
            public float blobValue;
        }

        /// <summary>
        /// Left selects the corner for direction (v1 and its band vertices), and Right the corner
        /// for direction.Next() (v2).
        /// </summary>
        public enum Side
        {
            Left,
            Right
        }
    }
}
