/*
 * Builds terrain mesh geometry for hex tiles in a Burst-compiled Unity job. Execute walks each
 * TerrainPointContainer and derives a base height from its neighbours, then a random jitter and
 * scale from its seed. For each hex direction it always lays a sunken plain wedge and, for dry
 * tiles inside the map, adds a flat or tall hexagon slice built from a HexagonBlueprint. Slices
 * are cut into settings.divisions segments by GetLerpedBlueprint, which bulges them outward. Every
 * triangle and quad goes through AddTriangle or AddQuad, which apply translator.Lean before
 * appending to the shared NativeMesh. When the container count equals wantedPointCount, the mesh's
 * vertex and triangle counts are copied into output.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;

namespace Fennelia.Cartography.Internal.Generators.Hexagon
{
    /// <summary>
    /// Job state: read-only inputs, a mesh that gathers geometry from every container within one
    /// Execute call, and a two-slot output for counts.
    /// </summary>
    [BurstCompile]
    public struct HexagonalTerrainJob : IJob
    {
        /// <summary>
        /// Used only to apply Lean with factor 1 to each vertex position as it is emitted, so all
        /// geometry before that point is built in unleaned space.
        /// </summary>
        [ReadOnly] public Translator translator;
        
        /// <summary>
        /// One entry per tile, holding a center TerrainPoint and six neighbours read through
        /// GetNeighbour with a HexDirection index.
        /// </summary>
        [ReadOnly] public NativeArray<TerrainPointContainer> terrainPoints;
        /// <summary>
        /// Hex corner offsets indexed by (int)HexDirection; corners d and d.Next() bound the wedge
        /// for direction d, and their sum scaled by blendFactor gives the bridge.
        /// </summary>
        [ReadOnly] public NativeArray<float3> corners;
        
        /// <summary>
        /// Container count at which the mesh counts are captured; if it is zero, negative or larger
        /// than terrainPoints.Length, output is never written.
        /// </summary>
        [ReadOnly] public int wantedPointCount;
        /// <summary>
        /// Supplies uvScale, maxHeight and divisions; divisions sets how many segments each slice
        /// is cut into, and a value of zero or less makes the slice loops draw nothing.
        /// </summary>
        [ReadOnly] public HexagonalTerrainGenerator.Settings settings;

        /// <summary>
        /// Never cleared in this job, so geometry from all containers accumulates in it.
        /// </summary>
        public NativeMesh mesh;
        /// <summary>
        /// Slot 0 receives the vertex count and slot 1 the triangle count, once, when the counter
        /// reaches wantedPointCount.
        /// </summary>
        [WriteOnly] public NativeArray<int> output;

        /// <summary>
        /// Projection axis for every plain vertex; zero fills the offset slots.
        /// </summary>
        private static readonly float3 up = new(0, 1, 0);
        private static readonly float3 zero = new(0, 0, 0);

        /// <summary>
        /// Fraction of each corner vector that forms the plain's inner wedge; also the drop applied
        /// to bottomPosition when a tile is level with its lowest neighbour.
        /// </summary>
        private const float solidFactor = 0.2f;
        /// <summary>
        /// Scales the summed corner pair that forms a bridge; with solidFactor it adds up to 1, so
        /// a bridge vertex sits at center + 0.2·corner + 0.8·(corner + next corner).
        /// </summary>
        private const float blendFactor = 0.8f;

        private const float objectSolidFactor = 0.98f;
        private const float objectBlobValue = 0.03f;
        /// <summary>
        /// Gives scale in Execute a range from 1 − 0.03 = 0.97 up to just under 1.0, before the
        /// elevation bonus.
        /// </summary>
        private const float objectScaleDiff = 0.03f;
        
        private const float backgroundLight = 0.5f;
        /// <summary>
        /// 0.5 × 1.4 = 0.7. GetLight returns it for distances in (1, 2] and uses it as a blend
        /// endpoint; TriangulateTall passes it as an argument for its second ring.
        /// </summary>
        private const float backgroundLightEdgeHighlight = backgroundLight * 1.4f;

        /// <summary>
        /// Light argument for the middle flat ring and the second tall ring; midLight goes to the
        /// outer flat ring and to the edge skirt.
        /// </summary>
        private const float highLight = 0.25f;
        private const float midLight = 0.1f;

        /// <summary>
        /// Light given to plain vertices whose distance is 0 or below.
        /// </summary>
        public const float underBattlefield = 0.18f;

        /// <summary>
        /// minLight and maxLight form the occlusion range of objectSettings; flatSettings uses
        /// minLight for both ends.
        /// </summary>
        public const float minLight = 0.33f;
        public const float maxLight = 0.8f;
        
        public void Execute()
        {
            // Tall slices use these settings: height taken from settings.maxHeight, and occlusion
            // spread between minLight and maxLight.
            HexagonBlueprint.Settings objectSettings = new()
            {
                solidFactor = objectSolidFactor,
                
                uvScale = settings.uvScale,
                
                maxHeight = settings.maxHeight,
                
                minOcclusion = minLight,
                maxOcclusion = maxLight,
                
                blobValue = objectBlobValue
            };
            
            // Flat slices use these settings: zero maxHeight, equal min and max occlusion, and a
            // larger blob value than objectSettings.
            HexagonBlueprint.Settings flatSettings = new()
            {
                solidFactor = 0.9f,
                
                uvScale = settings.uvScale,
                
                maxHeight = 0,
                
                minOcclusion = minLight,
                maxOcclusion = minLight,
                
                blobValue = 0.4f
            };
            
            // Counts processed containers so that output can be filled when the count reaches
            // wantedPointCount.
            int counter = 0;
            for (int i = 0; i < terrainPoints.Length; i++)
            {
                TerrainPointContainer container = terrainPoints[i];
                
                // Seeded per tile, so the jitter and scale below repeat for the same seed.
                Random random = new(container.center.randomSeed);
                
                // Lowest unleaned neighbour height over the six directions; it starts at
                // +infinity, so the first neighbour always replaces it.
                float bottomPosition = float.PositiveInfinity;
                // Set when any neighbour has water, which rules out the flat shape below.
                bool water = false;
                for (HexDirection d = HexDirection.NE; d <= HexDirection.NW; d++)
                {
                    TerrainPoint neighbour = container.GetNeighbour((int)d);
                    float neighbourPosition = neighbour.positionWithoutLean.y;
                    if (neighbourPosition < bottomPosition)
                    {
                        bottomPosition = neighbourPosition;
                    }

                    if (neighbour.water > 0)
                    {
                        water = true;
                    }
                }

                // Example: center y 1.0 and lowest neighbour y 1.005 differ by less than 0.01, so
                // the base becomes 1.005 − 0.2 = 0.805.
                if (math.abs(bottomPosition - container.center.positionWithoutLean.y) < 0.01f)
                {
                    bottomPosition -= solidFactor;
                }

                // Per-tile jitter in [0, 0.02) added to the base.
                bottomPosition += random.NextFloat() * 0.02f;

                // A draw of 0.5 gives 0.97 + 0.015 = 0.985, or 1.01 once the elevated-tile bonus
                // is added.
                float scale = 1f - objectScaleDiff + random.NextFloat() * objectScaleDiff;
                if (container.center.elevation > 0)
                {
                    scale += 0.025f;
                }

                // Each direction draws one plain wedge, then, only for dry tiles inside the map,
                // one slice of the raised hexagon.
                for (HexDirection d = HexDirection.NE; d <= HexDirection.NW; d++)
                {
                    TriangulatePlain(container, d, objectSettings);

                    // Water tiles and tiles outside the map get only the plain.
                    if (container.center.water <= 0 && container.center.isWithinMap)
                    {
                        // Level ground with no wet neighbour gets a flat slice: the edge variant
                        // with a skirt when distanceFromAreaOfInterest is within [0.5, 1.5], the
                        // plain flat one otherwise.
                        if (container.center.elevation == 0 && !water)
                        {
                            if (math.abs(container.center.distanceFromAreaOfInterest - 1) <= 0.5)
                            {
                                TriangulateFlatEdge(container, d, bottomPosition, scale, flatSettings);
                            }
                            else
                            {
                                TriangulateFlat(container, d, bottomPosition, scale, flatSettings);
                            }
                        }
                        else if (!water && IsMedium(container))
                        {
                            // Tiles with a nonzero elevation or a wet neighbour are drawn as a
                            // tall slice with objectSettings.
                            TriangulateTall(container, d, bottomPosition, scale, objectSettings);
                        }
                        else
                        {
                            TriangulateTall(container, d, bottomPosition, scale, objectSettings);
                        }
                    }
                }

                counter++;
                // After the container that brings the count to wantedPointCount, the running
                // totals are copied; later containers still add geometry but leave output
                // unchanged.
                if (counter == wantedPointCount)
                {
                    output[0] = mesh.vertexCount;
                    output[1] = mesh.triangleCount;
                }
            }
        }

        /// <summary>
        /// Builds the sunken ground for one direction: an inner wedge from the center out to 0.2 of
        /// two corners, a bridge quad toward neighbour1 and a corner triangle toward neighbour2.
        /// Heights are capped at 0 and lowered by each tile's GetOffset. All vertices carry the
        /// three tiles' textures, and each vertex is fully weighted to its own tile's slot.
        /// </summary>
        private void TriangulatePlain(TerrainPointContainer container, HexDirection direction, HexagonBlueprint.Settings blueprintSettings)
        {
            TerrainPoint c = container.center;
            TerrainPoint neighbour1 = container.GetNeighbour((int)direction);
            TerrainPoint neighbour2 = container.GetNeighbour((int)direction.Next());

            // v3 and v4 shift v1 and v2 by the bridge toward direction; v5 shifts v2 by the bridge
            // toward the next direction.
            float3 bridge1 = GetBridge(direction);
            float3 bridge2 = GetBridge(direction.Next());

            SplatVertice v0 = new()
            {
                position = c.positionWithoutLean,
            };
            SplatVertice v1 = new()
            {
                position = v0.position + corners[(int)direction] * solidFactor,
            };
            SplatVertice v2 = new()
            {
                position = v0.position + corners[(int)direction.Next()] * solidFactor,
            };

            // Triangulate to neighbous
            SplatVertice v3 = new()
            {
                position = v1.position + bridge1,
            };
            SplatVertice v4 = new()
            {
                position = v2.position + bridge1,
            };
            SplatVertice v5 = new()
            {
                position = v2.position + bridge2,
            };

            // Height matching
            v3.position.y = neighbour1.position.y;
            // The outer vertices take neighbour.position.y, while the inner ones keep the center's
            // positionWithoutLean height.
            v4.position.y = neighbour1.position.y;
            v5.position.y = neighbour2.position.y;

            // Capping at 0 comes before the offset; for example, a center at y 0.3 is placed at 0,
            // and one at −0.2 stays at −0.2.
            v0.position.y = math.min(v0.position.y, 0);
            v1.position.y = math.min(v1.position.y, 0);
            v2.position.y = math.min(v2.position.y, 0);

            v3.position.y = math.min(v3.position.y, 0);
            v4.position.y = math.min(v4.position.y, 0);
            v5.position.y = math.min(v5.position.y, 0);

            // Body offset
            float offset = GetOffset(c.distanceFromAreaOfInterest, c.elevation);
            // Each tile's own offset is applied to its own vertices, so the far ends of the bridge
            // and corner follow the neighbour's sink depth.
            float offset1 = GetOffset(neighbour1.distanceFromAreaOfInterest, neighbour1.elevation);
            float offset2 = GetOffset(neighbour2.distanceFromAreaOfInterest, neighbour2.elevation);
            
            // Only the height sinks, so the plain stays under the tiles' hexagons.
            v0.position.y -= offset;
            v1.position.y -= offset;
            v2.position.y -= offset;
            v3.position.y -= offset1;
            v4.position.y -= offset1;
            v5.position.y -= offset2;

            // Texturing
            byte t1 = c.isWithinMap ? c.baseTopTexture : c.topTexture;
            // Map tiles use baseTopTexture and tiles outside the map use topTexture; all six
            // vertices get the same three indices, so only the blends decide which texture shows.
            byte t2 = neighbour1.isWithinMap ? neighbour1.baseTopTexture : neighbour1.topTexture;
            byte t3 = neighbour2.isWithinMap ? neighbour2.baseTopTexture : neighbour2.topTexture;

            v0 = v0.SetTextures((int)t1, (int)t2, (int)t3, 0);
            v1 = v1.SetTextures((int)t1, (int)t2, (int)t3, 0);
            v2 = v2.SetTextures((int)t1, (int)t2, (int)t3, 0);

            v3 = v3.SetTextures((int)t1, (int)t2, (int)t3, 0);
            v4 = v4.SetTextures((int)t1, (int)t2, (int)t3, 0);
            v5 = v5.SetTextures((int)t1, (int)t2, (int)t3, 0);

            // Weights pick slot 0 (center) for the wedge, slot 1 (neighbour1) for v3 and v4 and
            // slot 2 (neighbour2) for v5, so textures interpolate across the bridge and corner.
            v0 = v0.SetBlends(1, 0, 0, 0);
            v1 = v1.SetBlends(1, 0, 0, 0);
            v2 = v2.SetBlends(1, 0, 0, 0);

            v3 = v3.SetBlends(0, 1, 0, 0);
            v4 = v4.SetBlends(0, 1, 0, 0);
            v5 = v5.SetBlends(0, 0, 1, 0);
            
            // Every plain vertex projects along the up axis with zero offsets before
            // ProjectNormals applies settings.uvScale.
            v0 = v0.SetProjection(up, up, up, up, zero, zero, zero, zero).ProjectNormals(settings.uvScale);
            v1 = v1.SetProjection(up, up, up, up, zero, zero, zero, zero).ProjectNormals(settings.uvScale);
            v2 = v2.SetProjection(up, up, up, up, zero, zero, zero, zero).ProjectNormals(settings.uvScale);
            
            v3 = v3.SetProjection(up, up, up, up, zero, zero, zero, zero).ProjectNormals(settings.uvScale);
            v4 = v4.SetProjection(up, up, up, up, zero, zero, zero, zero).ProjectNormals(settings.uvScale);
            v5 = v5.SetProjection(up, up, up, up, zero, zero, zero, zero).ProjectNormals(settings.uvScale);

            // Each tile's light comes from its own distance; see GetLight for the values.
            float light0 = GetLight(c.distanceFromAreaOfInterest);
            float light1 = GetLight(neighbour1.distanceFromAreaOfInterest);
            float light2 = GetLight(neighbour2.distanceFromAreaOfInterest);
            
            // channel1.extras carries light, and channels 2 to 4 carry the x, y and z of the
            // owning tile's tintColor.
            v0.channel1.extras = light0;
            v1.channel1.extras = light0;
            v2.channel1.extras = light0;
            v3.channel1.extras = light1;
            v4.channel1.extras = light1;
            v5.channel1.extras = light2;
            
            v0.channel2.extras = c.tintColor.x;
            v0.channel3.extras = c.tintColor.y;
            v0.channel4.extras = c.tintColor.z;
            
            v1.channel2.extras = c.tintColor.x;
            v1.channel3.extras = c.tintColor.y;
            v1.channel4.extras = c.tintColor.z;
            
            v2.channel2.extras = c.tintColor.x;
            v2.channel3.extras = c.tintColor.y;
            v2.channel4.extras = c.tintColor.z;
            
            v3.channel2.extras = neighbour1.tintColor.x;
            v3.channel3.extras = neighbour1.tintColor.y;
            v3.channel4.extras = neighbour1.tintColor.z;
            
            v4.channel2.extras = neighbour1.tintColor.x;
            v4.channel3.extras = neighbour1.tintColor.y;
            v4.channel4.extras = neighbour1.tintColor.z;
            
            v5.channel2.extras = neighbour2.tintColor.x;
            v5.channel3.extras = neighbour2.tintColor.y;
            v5.channel4.extras = neighbour2.tintColor.z;

            // The inner wedge lies around this tile's center only, so it is drawn on every pass.
            AddTriangle(v0, v1, v2);
            // Each bridge and corner is drawn once. Among tiles on one side of the map border the
            // owner draws it (bridges NE, E and SE; corners NE and E); across the border only the
            // map tile does, for a corner the one whose neighbour2 lies outside the map.
            if (c.isWithinMap != neighbour1.isWithinMap ? c.isWithinMap : direction <= HexDirection.SE)
            {
                // Example: for two map tiles and direction W the condition is false, so this quad
                // is drawn by the western tile's E pass instead.
                AddQuad(v1, v3, v4, v2);
            }
            if ((c.isWithinMap && !neighbour2.isWithinMap) || (direction <= HexDirection.E
                && neighbour1.isWithinMap == c.isWithinMap && neighbour2.isWithinMap == c.isWithinMap))
            {
                // Example: a map tile whose neighbour2 is outside the map draws the corner in any
                // direction; when all three tiles are in the map, only the NE and E passes draw
                // it.
                AddTriangle(v2, v4, v5);
            }
        }

        /// <summary>
        /// Sink depth by distance band: 0 or less gives 0.04; [0.5, 1.5] gives 0.08, or 0.04 if
        /// elevated; (1.5, 2.5] gives 0.04; (0, 0.5) and above 2.5 give 0. It then subtracts 0.025
        /// per elevation step. Example: distance 1 with elevation 2 gives 0.04 − 0.05 = −0.01,
        /// which raises the plain.
        /// </summary>
        private float GetOffset(float distance, int elevation)
        {
            float offset = 0f;
            float elevationOffset = 0.025f * elevation;

            if (distance <= 0)
            {
                offset = 0.04f;
            }
            else if (math.abs(distance - 1) <= 0.5)
            {
                offset = elevation > 0 ? 0.04f : 0.08f;
            }
            else if (math.abs(distance - 2) <= 0.5)
            {
                offset = 0.04f;
            }
            else if (math.abs(distance - 3) <= 0.5)
            {
                offset = 0f;
            }

            return offset - elevationOffset;
        }

        /// <summary>
        /// Checked in order: 0 or less gives 0.18; up to 1 gives lerp(0.18, 0.7, 0.75) = 0.57; up
        /// to 2 gives 0.7; up to 3 gives lerp(0.7, 0.5, 0.5) = 0.6; beyond that, 0.5. So exactly 1
        /// gives 0.57.
        /// </summary>
        private float GetLight(float distance)
        {
            if (distance <= 0)
            {
                return underBattlefield;
            }
            if (distance <= 1)
            {
                return math.lerp(underBattlefield, backgroundLightEdgeHighlight, 0.75f);
            }
            if (distance <= 2)
            {
                return backgroundLightEdgeHighlight;
            }
            if (distance <= 3)
            {
                return math.lerp(backgroundLightEdgeHighlight, 0.5f, 0.5f);
            }

            return 0.5f;
        }

        /// <summary>
        /// Draws one flat slice in settings.divisions segments. Each segment is a fan triangle from
        /// the slice center plus two quad strips through rings at GetTop factors 0.885, 0.965 and
        /// 1.075. Their offsets run from −0.002 to −0.04 and their light arguments are 0, highLight
        /// and midLight.
        /// </summary>
        private void TriangulateFlat(
            TerrainPointContainer container,
            HexDirection direction,
            float bottomPosition,
            float scale,
            HexagonBlueprint.Settings blueprintSettings
        )
        {
            HexagonBlueprint blueprint = HexagonBlueprint.Create(container, direction, bottomPosition, scale,
                corners, blueprintSettings);

            float3 tintColor = container.center.tintColor;
            for (int i = 0; i < settings.divisions; i++)
            {
                // 0.02 is the peak outward bulge; GetLerpedBlueprint shapes it with a sine, so the
                // slice's outer ends get none.
                HexagonBlueprint blueprintLerped = GetLerpedBlueprint(blueprint, i, 0.02f);

                // At 1 the ring offsets apply as written; the edge variant halves them.
                float blurMod = 1f;
                SplatVertice bottomCenter = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0, 0,
                    0, 0, tintColor);
                
                SplatVertice bottomLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0.885f, -0.002f * blurMod,
                    0, 0, tintColor);
                SplatVertice bottomRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 0.885f, -0.002f * blurMod,
                    0, 0, tintColor);
                SplatVertice halfTopLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0.965f, -0.008f * blurMod,
                    0.45f, highLight, tintColor);
                SplatVertice halfTopRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 0.965f, -0.008f * blurMod,
                    0.45f, highLight, tintColor);
                SplatVertice topLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 1.075f, -0.04f * blurMod,
                    0.75f, midLight, tintColor);
                SplatVertice topRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 1.075f, -0.04f * blurMod,
                    0.75f, midLight, tintColor);

                AddTriangle(bottomCenter, bottomLeft, bottomRight);
                AddQuad(bottomLeft, halfTopLeft, halfTopRight, bottomRight);
                AddQuad(halfTopLeft, topLeft, topRight, halfTopRight);
            }
        }

        /// <summary>
        /// Same rings as TriangulateFlat but with blurMod 0.5, so −0.04 becomes −0.02. Each segment
        /// also gets a skirt quad outside the outer ring, built through GetSide.
        /// </summary>
        private void TriangulateFlatEdge(
            TerrainPointContainer container,
            HexDirection direction,
            float bottomPosition,
            float scale,
            HexagonBlueprint.Settings blueprintSettings
        )
        {
            HexagonBlueprint blueprint = HexagonBlueprint.Create(container, direction, bottomPosition, scale,
                corners, blueprintSettings);

            float3 tintColor = container.center.tintColor;
            for (int i = 0; i < settings.divisions; i++)
            {
                HexagonBlueprint blueprintLerped = GetLerpedBlueprint(blueprint, i, 0.02f);

                float blurMod = 0.5f;
                SplatVertice bottomCenter = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0, 0,
                    0, 0, tintColor);
                
                SplatVertice bottomLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0.885f, -0.002f * blurMod,
                    0, 0, tintColor);
                SplatVertice bottomRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 0.885f, -0.002f * blurMod,
                    0, 0, tintColor);
                SplatVertice halfTopLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0.965f, -0.008f * blurMod,
                    0.45f, highLight, tintColor);
                SplatVertice halfTopRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 0.965f, -0.008f * blurMod,
                    0.45f, highLight, tintColor);
                SplatVertice topLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 1.075f, -0.04f * blurMod,
                    0.75f, midLight, tintColor);
                SplatVertice topRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 1.075f, -0.04f * blurMod,
                    0.75f, midLight, tintColor);

                AddTriangle(bottomCenter, bottomLeft, bottomRight);
                AddQuad(bottomLeft, halfTopLeft, halfTopRight, bottomRight);
                AddQuad(halfTopLeft, topLeft, topRight, halfTopRight);

                // The skirt runs from factor 1.075 at −0.02 to 1.1 at −0.15 × 0.5 = −0.075, with a
                // fixed uv of (0, midLight).
                float2 uvs = new(0, midLight);
                SplatVertice topLeftSide = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 1.075f, -0.04f * blurMod,
                    0.4f, uvs, midLight, tintColor);
                SplatVertice topRightSide = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 1.075f, -0.04f * blurMod,
                    0.4f, uvs, midLight, tintColor);
                SplatVertice topLeftSideBottom = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 1.1f, -0.15f * blurMod,
                    1f, uvs, midLight, tintColor);
                SplatVertice topRightSideBottom = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 1.1f, -0.15f * blurMod,
                    1f, uvs, midLight, tintColor);
                
                AddQuad(topLeftSide, topLeftSideBottom, topRightSideBottom, topRightSide);
            }
        }
        
        private void TriangulateSimple(
            TerrainPointContainer container,
            HexDirection direction,
            float bottomPosition,
            float scale,
            HexagonBlueprint.Settings blueprintSettings
        )
        {
            HexagonBlueprint blueprint = HexagonBlueprint.Create(container, direction, bottomPosition, scale,
                corners, blueprintSettings);
            
            float sideHeight = blueprint.v0.position.y - blueprint.v10.position.y + 0.1f;

            float3 tintColor = container.center.tintColor;
            for (int i = 0; i < settings.divisions; i++)
            {
                HexagonBlueprint blueprintLerped = GetLerpedBlueprint(blueprint, i, 0.03f);

                SplatVertice bottomLink = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0, 0,
                    0, 0, tintColor);
                
                SplatVertice bottomLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0.96f, 0,
                    1, 0, tintColor);
                SplatVertice bottomRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 0.96f, 0,
                    1, 0, tintColor);
                
                AddTriangle(bottomLink, bottomLeft, bottomRight);
                
                SplatVertice topLeft = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 0.96f, 0,
                    1, float2.zero, 0, tintColor);
                SplatVertice topRight = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 0.96f, 0,
                    1, float2.zero, 0, tintColor);
                
                SplatVertice bottomLeftSide = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 1, -sideHeight,
                    1, float2.zero, 0, tintColor);
                SplatVertice bottomRightSide = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 1, -sideHeight,
                    1, float2.zero, 0, tintColor);
                
                AddQuad(topLeft, bottomLeftSide, bottomRightSide, topRight);
            }
        }
        
        /// <summary>
        /// Draws one tall slice per direction: a fan top out to 0.8, four bevel strips out to 1.0
        /// at offsets 0, −0.025, −0.04, −0.07 and −0.1, a wall down to sideHeight + 0.12, and a
        /// two-strip base built with GetBase that widens from 1.0 to 1.15.
        /// </summary>
        private void TriangulateTall(
            TerrainPointContainer container,
            HexDirection direction,
            float bottomPosition,
            float scale,
            HexagonBlueprint.Settings blueprintSettings,
            float uvOffsetY = 0
        )
        {
            HexagonBlueprint blueprint = HexagonBlueprint.Create(container, direction, bottomPosition, scale,
                corners, blueprintSettings);
            
            // Equals v12.y − v0.y; with v0 at 1.0 and v12 at 0.2 it is −0.8, so the wall ends at
            // argument −0.68 and the last base ring at −0.87.
            float sideHeight = -(blueprint.v0.position.y - blueprint.v12.position.y);

            float3 tintColor = container.center.tintColor;
            for (int i = 0; i < settings.divisions; i++)
            {
                HexagonBlueprint blueprintLerped = GetLerpedBlueprint(blueprint, i, 0.03f);

                SplatVertice bottomLink = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0, 0,
                    -1, 0, tintColor);
                
                SplatVertice bottomLeft = blueprintLerped.GetTop(HexagonBlueprint.Side.Left, 0.8f, 0,
                    1, 0, tintColor);
                SplatVertice bottomRight = blueprintLerped.GetTop(HexagonBlueprint.Side.Right, 0.8f, 0,
                    1, 0, tintColor);
                
                AddTriangle(bottomLink, bottomLeft, bottomRight);

                // With uvOffsetY 0, uv y starts at 0.018, then drops to −0.032 for the second ring
                // and −0.036 for every ring after it.
                float2 uvs = new float2(0, 0.018f + uvOffsetY);
                SplatVertice top1Left = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 0.8f, 0,
                    0, uvs, 0, tintColor);
                SplatVertice top1Right = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 0.8f, 0,
                    0, uvs, 0, tintColor);
                
                uvs.y -= 0.05f;
                
                SplatVertice top2Left = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 0.9f, -0.025f,
                    backgroundLightEdgeHighlight, uvs, highLight, tintColor);
                SplatVertice top2Right = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 0.9f, -0.025f,
                    backgroundLightEdgeHighlight, uvs, highLight, tintColor);
                
                uvs.y -= 0.004f;
                
                SplatVertice top3Left = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 0.95f, -0.04f,
                    0.8f, uvs, 0, tintColor);
                SplatVertice top3Right = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 0.95f, -0.04f,
                    0.8f, uvs, 0, tintColor);
                
                SplatVertice top4Left = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 1.0f, -0.07f,
                    1f, uvs, 0, tintColor);
                SplatVertice top4Right = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 1.0f, -0.07f,
                    1f, uvs, 0, tintColor);
                
                AddQuad(top1Left, top2Left, top2Right, top1Right);
                AddQuad(top2Left, top3Left, top3Right, top2Right);
                AddQuad(top3Left, top4Left, top4Right, top3Right);

                SplatVertice top5Left = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 1.0f, -0.1f,
                    1f, uvs, 0, tintColor);
                SplatVertice top5Right = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 1.0f, -0.1f,
                    1f, uvs, 0, tintColor);
                
                SplatVertice bottomLeftSide = blueprintLerped.GetSide(HexagonBlueprint.Side.Left, 1.0f, sideHeight + 0.12f,
                    1f, uvs, 0, tintColor);
                SplatVertice bottomRightSide = blueprintLerped.GetSide(HexagonBlueprint.Side.Right, 1.0f, sideHeight + 0.12f,
                    1f, uvs, 0, tintColor);
                
                AddQuad(top4Left, top5Left, top5Right, top4Right);
                AddQuad(top5Left, bottomLeftSide, bottomRightSide, top5Right);

                // The base starts at the wall's bottom height, then widens to 1.01 at sideHeight
                // and 1.15 at sideHeight − 0.07.
                SplatVertice edgeLeft = blueprintLerped.GetBase(HexagonBlueprint.Side.Left, 1.0f, sideHeight + 0.12f,
                    0.3f, uvs, 0, tintColor);
                SplatVertice edgeRight = blueprintLerped.GetBase(HexagonBlueprint.Side.Right, 1.0f, sideHeight + 0.12f,
                    0.3f, uvs, 0, tintColor);
                
                SplatVertice edgeLeft2 = blueprintLerped.GetBase(HexagonBlueprint.Side.Left, 1.01f, sideHeight,
                    0.45f, uvs, 0, tintColor);
                SplatVertice edgeRight2 = blueprintLerped.GetBase(HexagonBlueprint.Side.Right, 1.01f, sideHeight,
                    0.45f, uvs, 0, tintColor);
                
                SplatVertice edgeLeft3 = blueprintLerped.GetBase(HexagonBlueprint.Side.Left, 1.15f, sideHeight - 0.07f,
                    0.65f, uvs, 0, tintColor);
                SplatVertice edgeRight3 = blueprintLerped.GetBase(HexagonBlueprint.Side.Right, 1.15f, sideHeight - 0.07f,
                    0.65f, uvs, 0, tintColor);
                
                AddQuad(edgeLeft, edgeLeft2, edgeRight2, edgeRight);
                AddQuad(edgeLeft2, edgeLeft3, edgeRight3, edgeRight2);
            }
        }

        /// <summary>
        /// Cuts segment i out of the slice. Each left/right pair (v1–v2, v3–v6, v4–v5, v7–v10,
        /// v8–v9, v11–v14, v12–v13) becomes the points at fractions s and e along that pair, pushed
        /// away from v0 by blobValue·sin(fraction·π). lightValues narrows the same way. Example:
        /// divisions 4, i 1 and blob 0.02 give s 0.25 and e 0.5, with bulges 0.0141 and 0.02.
        /// </summary>
        private HexagonBlueprint GetLerpedBlueprint(HexagonBlueprint original, int i, float blobValue)
        {
            float s = i / (float)settings.divisions;
            float e = (i + 1) / (float) settings.divisions;

            float sblob = blobValue * math.sin(s * math.PI);
            float eblob = blobValue * math.sin(e * math.PI);

            float3 center = original.v0.position;
            
            HexagonBlueprint points = original;
            points.lightValues = new float2(
                math.lerp(original.lightValues.x, original.lightValues.y, s),
                math.lerp(original.lightValues.x, original.lightValues.y, e)
            );
            
            points.v1 = Lerp(center, original.v1, original.v2, s, s, s, sblob);
            points.v2 = Lerp(center, original.v1, original.v2, e, e, e, eblob);
            points.v3 = Lerp(center, original.v3, original.v6, s, s, s, sblob);
            points.v4 = Lerp(center, original.v4, original.v5, s, s, s, sblob);
            points.v5 = Lerp(center, original.v4, original.v5, e, e, e, eblob);
            points.v6 = Lerp(center, original.v3, original.v6, e, e, e, eblob);
            
            points.v7 = Lerp(center, original.v7, original.v10, s, s, s, sblob);
            points.v8 = Lerp(center, original.v8, original.v9, s, s, s, sblob);
            points.v9 = Lerp(center, original.v8, original.v9, e, e, e, eblob);
            points.v10 = Lerp(center, original.v7, original.v10, e, e, e, eblob);
            
            points.v11 = Lerp(center, original.v11, original.v14, s, s, s, sblob);
            points.v12 = Lerp(center, original.v12, original.v13, s, s, s, sblob);
            points.v13 = Lerp(center, original.v12, original.v13, e, e, e, eblob);
            points.v14 = Lerp(center, original.v11, original.v14, e, e, e, eblob);

            return points;
        }

        /// <summary>
        /// Leans each vertex with factor 1 just before it enters the mesh, so all shape math above
        /// runs in unleaned space.
        /// </summary>
        private void AddTriangle(SplatVertice v0, SplatVertice v1, SplatVertice v2)
        {
            v0.position = translator.Lean(v0.position, 1);
            v1.position = translator.Lean(v1.position, 1);
            v2.position = translator.Lean(v2.position, 1);
            
            mesh.AddTriangle(v0, v1, v2);
        }

        /// <summary>
        /// Same leaning as AddTriangle, for four vertices.
        /// </summary>
        private void AddQuad(SplatVertice v0, SplatVertice v1, SplatVertice v2, SplatVertice v3)
        {
            v0.position = translator.Lean(v0.position, 1);
            v1.position = translator.Lean(v1.position, 1);
            v2.position = translator.Lean(v2.position, 1);
            v3.position = translator.Lean(v3.position, 1);
            
            mesh.AddQuad(v0, v1, v2, v3);
        }
        
        /// <summary>
        /// Interpolates between v1 and v2, then pushes the result horizontally away from center by
        /// blob.
        /// </summary>
        private SplatVertice Lerp(float3 center, SplatVertice v1, SplatVertice v2, float pos, float uv, float blend, float blob)
        {
            SplatVertice vertice = Lerp(v1, v2, pos, uv, blend);
            vertice.position = Blob(center, vertice.position, blob);
            return vertice;
        }

        /// <summary>
        /// Attributes come from SplatVertice.Lerp at the blend weight; the position is then
        /// replaced by a separate lerp at pos.
        /// </summary>
        private SplatVertice Lerp(SplatVertice v1, SplatVertice v2, float pos, float uv, float blend)
        {
            SplatVertice vertice = v1.Lerp(v2, blend);
            vertice.position = math.lerp(v1.position, v2.position, pos);
            return vertice;
        }

        /// <summary>
        /// Normalizes before dropping y, so a point above or below center moves less than
        /// multiplier: an offset of (1, 0.5, 0) with multiplier 0.02 moves it 0.0179 along x.
        /// </summary>
        private float3 Blob(float3 center, float3 input, float multiplier)
        {
            float3 offset = math.normalize(input - center);
            offset.y = 0;
            return input + offset * multiplier;
        }

        /// <summary>
        /// True when every neighbour's elevation is within 1 of the center's; returns false at the
        /// first larger step.
        /// </summary>
        private bool IsMedium(TerrainPointContainer container)
        {
            for (int i = 0; i < 6; i++)
            {
                if (math.abs(container.center.elevation - container.GetNeighbour(i).elevation) > 1) return false;
            }

            return true;
        }
        
        /// <summary>
        /// Offset added to the wedge's edge vertices to form a bridge: the two corners of direction
        /// summed and scaled by blendFactor.
        /// </summary>
        private float3 GetBridge(HexDirection direction) => (corners[(int)direction] + corners[(int)direction.Next()]) * blendFactor;
    }
}
