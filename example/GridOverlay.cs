/*
 * Serves the map's "grid" block to the grid renderer and drives it through a short scripted
 * session. GridProvider decodes each cell value into a GridEntry and writes edits into the same
 * byte array MapProvider holds, so a change shows on the next read. RunGrid fills the grid and
 * effect-camera settings and builds the renderer with a lightmap camera and a decal camera. In
 * every frame the grid renders first and then both cameras update. It prints meshes and camera
 * state after start-up, after cell edits, after a camera move and at each lower quality, then
 * disposes all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography;
using Fennelia.Cartography.Effects;
using Fennelia.Cartography.Grid;
using Unity.Mathematics;
using UnityEngine;
using static Example.Game;

namespace Example
{
    /// <summary>
    /// The game's grid overlay, read from the "grid" block of the map file. A character's value v
    /// (as MapProvider.Parse reads it) names a cell: '.' is no cell (GridType.None); otherwise its
    /// GridType is (v - 1) % 6 + 1 (1 Simple, 2 Marked, 3 Filled, 4 Outlined, 5 BattleGrid, 6 Faded)
    /// and its group (v - 1) / 6: '1'..'6' Normal, '7'..'c' Decal, 'd'..'i' Lightmap,
    /// 'j'..'o' LightmapGround (white, drawn with their blend's first material), 'p'..'u' Normal
    /// in red with the game's own "Grid Enemy" material. Faded cells fade from 0.8 to 1.0.
    /// </summary>
    public class GridProvider : ICartographyGridProvider
    {
        private readonly MapProvider _map;
        private readonly ICartographyConverter _converter;
        /// <summary>
        /// _enemy is the only material GetGrid sets itself; every other group gets null.
        /// </summary>
        private readonly Material _enemy;

        public GridProvider(MapProvider map, ICartographyConverter converter, Material enemy)
        {
            _map = map;
            _converter = converter;
            _enemy = enemy;
        }

        /// <summary>
        /// This class never raises OnPositionChanged; RunGrid invokes it after editing cells.
        /// </summary>
        public Action OnReload { get; set; }
        public Action<int2[]> OnPositionChanged { get; set; }

        /// <summary>
        /// The index y * Width + x is neither clamped nor checked, unlike MapProvider's own
        /// setters, so an x past Width lands in the next row. Because the file's first row is
        /// stored last, y = 0 is the southern row.
        /// </summary>
        public void Set(int2 point, char cell) => _map.Layer("grid")[point.y * _map.Width + point.x] = MapProvider.Parse(cell);

        public GridEntry GetGrid(int2 point)
        {
            int v = _map.Layer("grid")[point.y * _map.Width + point.x];
            // A value of 0, from '.' or '0', returns default(GridEntry) without computing a
            // position.
            if (v == 0)
                return default;
            // Example: 'f' parses to 15, so v - 1 = 14, which gives group 2 (Lightmap) and type 14
            // % 6 + 1 = 3 (Filled). 'p' parses to 25, which gives group 4 and type 1 (Simple),
            // drawn with the Normal blend in red using _enemy.
            int group = (v - 1) / 6;
            var world = _converter.PointToWorld(point);
            // Faded cells, which are type 6, get scale 0.8, secondary scale 0.2 and alpha modifier
            // 0; all other cells get 1 for each. WorldPosition and WorldOrigin are both the tile's
            // world point.
            bool faded = (v - 1) % 6 == 5;
            return new GridEntry
            {
                material = group == 4 ? _enemy : null,
                point = new GridPoint
                {
                    Type = (GridType)((v - 1) % 6 + 1), Blend = group == 4 ? GridBlend.Normal : (GridBlend)group,
                    WorldPosition = world, WorldOrigin = world, Color = group == 4 ? new Color(1f, 0f, 0f) : Color.white,
                    scale = faded ? 0.8f : 1f, secondaryScale = faded ? 0.2f : 1f, alphaModifier = faded ? 0f : 1f,
                },
            };
        }
    }

    public static partial class Program
    {
        /// <summary>Layers of the blends Normal, Decal, Lightmap, LightmapGround (the game's layer settings).</summary>
        private static readonly int[] GridLayers = { 16, 17, 18, 19 };

        static partial void RunGrid(MapProvider provider, CartographySettings settings, ICartographyConverter converter, Camera camera)
        {
            // The game's assets: a material and layer per blend, the cell shapes, the effect cameras.
            GridSettings.BlendSettings Blend(int blend) => new GridSettings.BlendSettings
            {
                layer = GridLayers[blend], materials = new[] { new Material(Shader.Find("Grid")) { name = $"Grid {(GridBlend)blend}" } },
            };
            // GridLayers is indexed by the GridBlend value, so Blend(0)..Blend(3) pair each blend
            // with layers 16..19 and a Grid-shader material named after the blend.
            settings.Grid.Normal = Blend(0);
            settings.Grid.Decal = Blend(1);
            settings.Grid.Lightmap = Blend(2);
            settings.Grid.LightmapGround = Blend(3);
            settings.Grid.generatorSettings = new GridSettings.GeneratorSettings
            {
                FillSize = 0.9f, MarkSize = 0.4f, OutlineSize = 1f, OutlineThickness = 0.1f, lightColor = Color.white,
                defaultColor = new Color(0.8f, 0.8f, 0.8f), darkColor = new Color(0.5f, 0.5f, 0.5f), outlineColor = Color.black,
            };
            var mapSize = math.max(provider.Width, provider.Height);
            void Effect(ShaderPropertyEffectCamera.Settings s, int mask, int layer, Color background)
            {
                s.MapSize = mapSize;
                s.TextureSize = 128;
                s.FilterMode = FilterMode.Bilinear;
                s.LayerMask = mask;
                s.Layer = layer;
                s.BackgroundColor = background;
            }
            // The lightmap camera sees both the Lightmap and LightmapGround layers, mask (1 << 18)
            // | (1 << 19) = 786432, over black. The decal camera sees only layer 17, mask 131072,
            // over a clear background.
            Effect(settings.Lightmap, (1 << GridLayers[2]) | (1 << GridLayers[3]), GridLayers[2], Color.black);
            Effect(settings.Decals, 1 << GridLayers[1], GridLayers[1], Color.clear);

            var gridProvider = new GridProvider(provider, converter, new Material(Shader.Find("Grid")) { name = "Grid Enemy" });
            var lightmap = new ShaderPropertyEffectCamera(settings.Lightmap, "_GridLightmap");
            var decals = new ShaderPropertyEffectCamera(settings.Decals, "_GridDecals");
            var grid = new GridRenderer(settings.Grid, gridProvider, converter, decals, lightmap);
            void Frame()
            {
                StandInHost.Step(FrameTime);
                grid.Render();
                lightmap.Update();
                decals.Update();
            }

            // Thirty frames pass before the first printout, so it shows the grid and cameras after
            // start-up rather than after a single frame.
            for (var frame = 0; frame < 30; frame++)
                Frame();
            PrintGrid("== Grid meshes per blend", converter);
            PrintEffectCameras("== Effect cameras at start", lightmap, decals);

            // The player selects a unit: a path of filled cells, a battle cell, and one enemy cell cleared.
            // The cells wrap around a map too small to hold them, so that each lies inside it.
            var changed = new[] { new int2(2, 3), new int2(3, 3), new int2(4, 3), new int2(1, 2), new int2(1, 1) }.Select(p => new int2(p.x % provider.Width, p.y % provider.Height)).ToArray();
            // The % wrap keeps each point on the map. On a 3 by 3 map, (2,3), (3,3), (4,3), (1,2)
            // and (1,1) become (2,0), (0,0), (1,0), (1,2) and (1,1). If two points wrap onto one
            // tile, the later Set wins. '3' is a Filled cell, '5' a BattleGrid cell and '.' no
            // cell, all in the Normal group.
            gridProvider.Set(changed[0], '3');
            gridProvider.Set(changed[1], '3');
            gridProvider.Set(changed[2], '5');
            gridProvider.Set(changed[3], '.');
            gridProvider.Set(changed[4], '.');
            // The cells are written before the change is reported. The null-conditional call does
            // nothing if no handler was assigned.
            gridProvider.OnPositionChanged?.Invoke(changed);
            Frame();
            PrintGrid($"== Grid meshes per blend after changing cells {string.Join(" ", changed.Select(p => $"({p.x},{p.y})"))}", converter);

            var home = camera.transform.position;
            // The camera drops to half its height and shifts by 3 on x and -1 on z. From (5, 15,
            // 5), where CreateMainCamera places it over a 10 by 10 map, it moves to (8, 7.5, 4).
            camera.transform.position = home + new Vector3(3, -home.y / 2, -1);
            Frame();
            PrintEffectCameras($"== Effect cameras after the main camera moved to {camera.transform.position}", lightmap, decals);
            foreach (var quality in new[] { ShaderPropertyEffectCamera.Quality.Medium, ShaderPropertyEffectCamera.Quality.Low, ShaderPropertyEffectCamera.Quality.Off })
            {
                lightmap.SetQuality(quality);
                decals.SetQuality(quality);
                Frame();
                PrintEffectCameras($"== Effect cameras at quality {quality}", lightmap, decals);
            }

            // After the renderer and both effect cameras are disposed, the main camera is put back
            // where it started and one more step runs.
            grid.Dispose();
            lightmap.Dispose();
            decals.Dispose();
            camera.transform.position = home;
            StandInHost.Step(FrameTime);
        }

        /// <summary>Each grid mesh drawn in the last frame, by blend, and the cells in it: triangles and how far out (in corner lengths) its vertices lie.</summary>
        private static void PrintGrid(string title, ICartographyConverter converter)
        {
            Console.WriteLine(title);
            // The xz length of corner 0 is the unit for reach: a vertex that far from its cell's
            // world point prints 1.00.
            var c0 = converter.Translator.GetWorldSpaceCorner(0);
            var corner = math.length(new float2(c0.x, c0.z));
            // Only draws on the four grid layers are listed, ordered by layer and then by material
            // name; the blend printed is the layer's index in GridLayers.
            foreach (var d in Graphics.DrawnMeshes.Where(d => GridLayers.Contains(d.layer)).OrderBy(d => d.layer).ThenBy(d => d.material.name))
            {
                var mesh = d.mesh;
                Console.WriteLine($"{(GridBlend)System.Array.IndexOf(GridLayers, d.layer)}: mesh of {mesh.triangles.Length / 3} triangles, material '{d.material.name}' layer {d.layer}");
                var vertices = mesh.vertices;
                var colors = mesh.colors;
                var triangles = mesh.triangles;
                // Triangles are grouped by the tile their centroid falls in, so a cell's triangles
                // are listed together wherever they sit in the index buffer.
                foreach (var cell in Enumerable.Range(0, triangles.Length / 3).GroupBy(t => converter.WorldToPoint((vertices[triangles[t * 3]] + vertices[triangles[t * 3 + 1]] + vertices[triangles[t * 3 + 2]]) / 3f)))
                {
                    var origin = converter.PointToWorld(cell.Key);
                    var indices = cell.SelectMany(t => new[] { triangles[t * 3], triangles[t * 3 + 1], triangles[t * 3 + 2] }).ToArray();
                    // Reach is each vertex's horizontal distance from the cell's world point
                    // divided by the corner length, rounded to two decimals, with duplicates
                    // removed and values sorted. For example, 0.354 from the point with a corner
                    // length of 0.707 prints 0.50.
                    var reach = indices.Select(i => MathF.Round(math.length(new float2(vertices[i].x - origin.x, vertices[i].z - origin.z)) / corner, 2)).Distinct().OrderBy(r => r);
                    Console.WriteLine($"  cell ({cell.Key.x},{cell.Key.y}): {cell.Count()} triangles, reach {string.Join("/", reach.Select(r => r.ToString("0.00")))}, " +
                                      $"{indices.Select(i => colors[i]).Distinct().Count()} colours, first {colors[indices[0]]}");
                }
            }
        }

        private static void PrintEffectCameras(string title, params ShaderPropertyEffectCamera[] cameras)
        {
            Console.WriteLine(title);
            foreach (var c in cameras)
            {
                // The camera's GameObject name serves as the global texture name and, with "Data"
                // appended, as the global vector name, so the printout shows whether each was set.
                var name = c.Camera.gameObject.name;
                Console.WriteLine($"{name}: texture {c.Texture.width}x{c.Texture.height} (global {(Shader.GetGlobalTexture(name) == c.Texture ? "set" : "not set")}), " +
                                  $"Data {c.Data} (global {Shader.GetGlobalVector(name + "Data")}), camera at {c.Camera.transform.position} size {c.Camera.orthographicSize:0.00} mask {c.Camera.cullingMask}");
            }
        }
    }
}
