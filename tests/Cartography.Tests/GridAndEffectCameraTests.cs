/*
 * Tests grid drawing and the shader-property effect camera. GridRenderer is fed through Cells, a
 * dictionary-backed provider whose OnReload and OnPositionChanged hooks the renderer sets and the
 * test invokes, and each Frame's non-empty drawn meshes are read back. One theory runs
 * GridGeneratorJob directly on native buffers to check each grid type's geometry. The camera tests
 * place a tagged main camera and check that the effect camera follows it, fits its ground
 * footprint, publishes its texture and data globally, and resizes with quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Effects;
using Fennelia.Cartography.Grid;
using Fennelia.Cartography.Grid.Internal;
using Fennelia.Grid;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Cartography.Tests
{
    /// <summary>
    /// xUnit builds a fresh instance per test, so the constructor and Dispose run around every
    /// test.
    /// </summary>
    public class GridAndEffectCameraTests : IDisposable
    {
        private sealed class Cells : ICartographyGridProvider
        {
            private readonly ICartographyConverter _converter;
            public Cells(ICartographyConverter converter) => _converter = converter;
            public readonly Dictionary<int2, GridEntry> Map = new();
            /// <summary>
            /// The renderer assigns these hooks, the test calls them to trigger rebuilds, and
            /// grid.Dispose is expected to leave both null.
            /// </summary>
            public Action OnReload { get; set; }
            public Action<int2[]> OnPositionChanged { get; set; }
            /// <summary>
            /// Points without an entry give a default GridEntry.
            /// </summary>
            public GridEntry GetGrid(int2 point) => Map.TryGetValue(point, out var e) ? e : default;
            /// <summary>
            /// The world position comes from the converter, so each cell sits on its tile.
            /// </summary>
            public void Set(int2 point, GridType type, GridBlend blend, Material material = null) =>
                Map[point] = new GridEntry { material = material, point = new GridPoint { Type = type, Blend = blend, WorldPosition = _converter.PointToWorld(point), Color = Color.white, scale = 1, secondaryScale = 1, alphaModifier = 1 } };
        }

        /// <summary>
        /// Blend index to layer: Normal 16, Decal 17, Lightmap 18, LightmapGround 19, as Settings
        /// assigns them.
        /// </summary>
        private static readonly int[] Layers = { 16, 17, 18, 19 };

        /// <summary>
        /// Only blend 1, Decal, casts shadows; the material names carry the blend so drawn meshes
        /// can be told apart by material.
        /// </summary>
        private static GridSettings.BlendSettings Blend(int blend) => new() { layer = Layers[blend], castShadows = blend == 1, materials = new[] { new Material(Shader.Find("Grid")) { name = $"blend {blend}" } } };

        /// <summary>
        /// The fill reaches 0.9 of the corner distance, the mark 0.4 and the outline 1, as the
        /// generator theory's reach strings show.
        /// </summary>
        private static GridSettings Settings() => new()
        {
            Normal = Blend(0), Decal = Blend(1), Lightmap = Blend(2), LightmapGround = Blend(3),
            generatorSettings = new GridSettings.GeneratorSettings { FillSize = 0.9f, MarkSize = 0.4f, OutlineSize = 1, OutlineThickness = 0.1f, outlineColor = Color.black, defaultColor = Color.white, lightColor = Color.white, darkColor = Color.black },
        };

        /// <summary>
        /// The MainCamera tag is what lets Camera.main find it; pitch 90 looks straight down, and
        /// aspect 1 makes the view square.
        /// </summary>
        private static Camera MainCamera(Vector3 position, float pitch = 90)
        {
            var camera = new GameObject("Main") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.transform.position = position;
            camera.transform.rotation = Quaternion.Euler(pitch, 0, 0);
            camera.aspect = 1;
            return camera;
        }

        /// <summary>
        /// Steps one frame of time before rendering, so each call is a separate frame.
        /// </summary>
        private static List<Graphics.DrawnMesh> Frame(GridRenderer grid)
        {
            StandInHost.Step(1f / 60f);
            grid.Render();
            // Chunks also draw empty meshes: one for their None cells and one per material seen in another chunk.
            return Graphics.DrawnMeshes.Where(d => d.mesh.triangles.Length > 0).ToList();
        }

        // A frame's rebuild budget is one refresh: a slow refresh lets every chunk rebuild in the first frame.
        public GridAndEffectCameraTests() => StandInHost.SetScreen(Screen.width, Screen.height, 0.1);

        /// <summary>
        /// Restores the 60 Hz refresh the constructor lowered, then resets the host.
        /// </summary>
        public void Dispose()
        {
            StandInHost.SetScreen(Screen.width, Screen.height, 60);
            StandInHost.Reset();
        }

        [Fact]
        public void GridRendererDrawsAMeshPerChunkBlendAndMaterialAndRebuildsOnProviderEvents()
        {
            MainCamera(new Vector3(5, 20, 2));
            var map = new MapProvider("square 10 4");
            // Chunk size 6 splits the 10-wide map into columns 0 to 5 and 6 to 9, so (9,2) sits
            // alone in the second chunk.
            var converter = new CartographyConverter(map.Type, map, 6);
            var cells = new Cells(converter);
            var extra = new Material(Shader.Find("Grid")) { name = "extra" };
            cells.Set(new int2(1, 1), GridType.Simple, GridBlend.Normal);
            cells.Set(new int2(2, 2), GridType.Filled, GridBlend.Normal, extra);
            cells.Set(new int2(9, 2), GridType.Filled, GridBlend.Decal);
            var settings = Settings();
            settings.LightmapGround.materials = null; // a blend with no cells needs no material
            var grid = new GridRenderer(settings, cells, converter, null, null);

            var drawn = Frame(grid);
            // Simple gives 2 triangles per square corner and Filled 1, so (1,1) yields 8 and each
            // filled cell 4; the extra material gets its own mesh on the Normal layer.
            Assert.Equal(new[] { ("blend 0", 16, 8), ("blend 1", 17, 4), ("extra", 16, 4) },
                drawn.Select(d => (d.material.name, d.layer, d.mesh.triangles.Length / 3)).OrderBy(d => d.name));
            Assert.True(drawn.Single(d => d.layer == 17).castShadows);
            // The decal mesh holds only cell (9,2), so its bounds centre on x 9.
            Assert.Equal(9f, drawn.Single(d => d.layer == 17).mesh.bounds.center.x, 3);
            // A second frame with no changes draws the same number of meshes.
            Assert.Equal(drawn.Count, Frame(grid).Count);

            // Disabling the settings stops all drawing; they are enabled again before the rebuild
            // checks.
            settings.Enabled = false;
            Assert.Empty(Frame(grid));
            settings.Enabled = true;

            // Removing the cell and reporting its point rebuilds that chunk: the decal mesh is no
            // longer drawn, and the old mesh object is destroyed.
            var old = drawn.Single(d => d.layer == 17).mesh;
            cells.Map.Remove(new int2(9, 2));
            cells.OnPositionChanged(new[] { new int2(9, 2) });
            drawn = Frame(grid);
            Assert.DoesNotContain(drawn, d => d.layer == 17);
            Assert.True(old == null);

            // A reload picks up the new Lightmap cell without any position event; Simple gives 8
            // triangles on layer 18.
            cells.Set(new int2(5, 3), GridType.Simple, GridBlend.Lightmap);
            cells.OnReload();
            Assert.Equal(8, Frame(grid).Single(d => d.layer == 18).mesh.triangles.Length / 3);

            grid.Dispose();
            Assert.Null(cells.OnReload);
            Assert.Null(cells.OnPositionChanged);
            converter.Dispose();
        }

        [Theory]
        [InlineData(GridType.None, 0, "")]
        [InlineData(GridType.Simple, 2, "0.9 1")]
        [InlineData(GridType.Marked, 3, "0 0.4 0.9 1")]
        [InlineData(GridType.Filled, 1, "0 0.9")]
        [InlineData(GridType.Outlined, 3, "0 0.9 1")]
        [InlineData(GridType.BattleGrid, 3, "0 0.9 1")]
        [InlineData(GridType.Faded, 3, "0 0.8 1")]
        public void GridGeneratorJobDrawsTheShapeOfEachTypeUpwardOnTheCell(GridType type, int trianglesPerCorner, string reach)
        {
            // A square translator gives four corners, so the vertex count is triangles per corner
            // x 4 x 3, and None gives none.
            var translator = new Translator { type = TranslatorType.Square };
            var corners = new NativeArray<float3>(translator.cornerCount, Allocator.Persistent);
            for (var i = 0; i < corners.Length; i++)
                corners[i] = translator.GetWorldSpaceCorner(i);
            var origin = new float3(3, 1, 2);
            var faded = type == GridType.Faded;
            var cell = new GridPoint { Type = type, WorldPosition = origin, WorldOrigin = origin, Color = new Color(1, 0, 0), scale = faded ? 0.8f : 1, secondaryScale = faded ? 0.2f : 1, alphaModifier = 0.5f };
            // A copy on the Decal blend must be skipped because the job filters on Normal, so the
            // vertex count covers one cell.
            var other = cell;
            other.Blend = GridBlend.Decal;
            var points = new NativeList<GridPoint>(Allocator.Persistent);
            points.Add(cell);
            points.Add(other);
            var mesh = new NativeMesh(64, Allocator.Persistent);
            new GridGeneratorJob { FilterBlend = GridBlend.Normal, GridPoints = points.AsArray(), Corners = corners, Settings = Settings().generatorSettings, Mesh = mesh }.Execute();

            var v = mesh.Vertices.ToArray();
            Assert.Equal(trianglesPerCorner * corners.Length * 3, v.Length);
            Assert.Equal(v.Length, mesh.Colors.Length);
            var corner = math.length(corners[0]);
            // Each distinct vertex distance from the cell centre, as a fraction of the corner
            // distance: Simple is a ring from 0.9 to 1, Filled a fan out to 0.9, and Faded's scale
            // of 0.8 pulls its outer edge in.
            Assert.Equal(reach, string.Join(" ", v.Select(p => MathF.Round(math.length(new float2(p.x - origin.x, p.z - origin.z)) / corner, 2)).Distinct().OrderBy(r => r)));
            // Every vertex sits 0.02 above the origin's y of 1.
            Assert.All(v, p => Assert.Equal(1.02f, p.y, 4));
            for (var t = 0; t < v.Length; t += 3)
                Assert.True(math.cross(v[t + 1] - v[t], v[t + 2] - v[t]).y > 0, "clockwise seen from above");
            // Uv2 carries the origin's x, y and z, plus z again, on every vertex.
            Assert.All(mesh.Uv2, o => Assert.Equal(new float4(origin, origin.z), o));
            var colors = mesh.Colors.ToArray();
            // BattleGrid's last vertex takes the outline colour, black.
            if (type == GridType.BattleGrid)
                Assert.Equal(Color.black, colors[^1]);
            // Faded shows alphaModifier 0.5 on some vertices; Filled applies it to all of them.
            if (type == GridType.Faded)
                Assert.Contains(colors, c => c.a == 0.5f);
            if (type == GridType.Filled)
                Assert.All(colors, c => Assert.Equal(0.5f, c.a));
            // Persistent native buffers must be freed by hand.
            mesh.Dispose();
            points.Dispose();
            corners.Dispose();
        }

        /// <summary>
        /// Layer 18 is both the camera's layer and the only bit in its culling mask.
        /// </summary>
        private static ShaderPropertyEffectCamera.Settings EffectSettings(int textureSize) => new()
        {
            MapSize = 32, TextureSize = textureSize, LayerMask = 1 << 18, Layer = 18, BackgroundColor = Color.black,
        };

        [Fact]
        public void EffectCameraRendersItsLayersIntoAGlobalTextureFollowingTheMainCamera()
        {
            var main = MainCamera(new Vector3(10, 20, 5));
            var settings = EffectSettings(64);
            // The given name becomes the global texture property, and the same name with Data
            // appended becomes the global vector property.
            var effect = new ShaderPropertyEffectCamera(settings, "_T8Effect");
            var camera = effect.Camera;
            Assert.True(camera.orthographic);
            Assert.Equal(1 << 18, camera.cullingMask);
            Assert.Same(effect.Texture, camera.targetTexture);
            Assert.Same(effect.Texture, Shader.GetGlobalTexture("_T8Effect"));
            Assert.False(camera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderShadows);

            effect.Update();
            // The default 60 degree view from height 20, looking down, covers 20 tan 30, about
            // 11.55, on each side; padding each corner one unit along its diagonal adds sqrt(0.5),
            // about 0.71, so the width is 2 x 12.25 = 24.51.
            var width = 2 * (20 * MathF.Tan(MathF.PI / 6) + MathF.Sqrt(0.5f));
            Assert.Equal(width, effect.Data.z, 3);
            Assert.Equal(width / 2, camera.orthographicSize, 3);
            Assert.Equal(effect.Data, Shader.GetGlobalVector("_T8EffectData"));
            // Positions compare to 0 decimals because snapping to texels moves the centre slightly
            // off the main camera.
            Assert.Equal(10, camera.transform.position.x, 0);
            Assert.Equal(5, camera.transform.position.z, 0);

            main.transform.position = new Vector3(30, 20, -4);
            effect.Update();
            Assert.Equal(30, camera.transform.position.x, 0);
            Assert.Equal(-4, camera.transform.position.z, 0);

            // The settings' background colour applies on Update until BackgroundColor is set on
            // the effect, which then wins over later settings changes.
            settings.BackgroundColor = Color.white;
            effect.Update();
            Assert.Equal(Color.white, camera.backgroundColor);
            effect.BackgroundColor = Color.clear;
            settings.BackgroundColor = Color.black;
            effect.Update();
            Assert.Equal(Color.clear, camera.backgroundColor);

            var gameObject = camera.gameObject;
            // Dispose destroys the camera object and drops the texture.
            effect.Dispose();
            Assert.True(gameObject == null);
            Assert.Null(effect.Texture);
        }

        [Theory]
        [InlineData(90f)]
        [InlineData(60f)]
        public void EffectCameraCoversWhatTheMainCameraSeesSnappedToTexels(float pitch)
        {
            var main = MainCamera(new Vector3(7, 12, 3), pitch);
            var effect = new ShaderPropertyEffectCamera(EffectSettings(128), "_T8Fit");
            effect.Update();

            // Each viewport corner ray is extended to y 0, where t = -origin.y / direction.y,
            // giving the four ground points the main camera sees.
            var hits = new[] { new Vector3(0, 0), new Vector3(0, 1), new Vector3(1, 1), new Vector3(1, 0) }.Select(p =>
            {
                var ray = main.ViewportPointToRay(p);
                return ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            }).ToArray();
            var center = hits.Aggregate(Vector3.zero, (a, b) => a + b) / 4;
            // Each hit is pushed one unit outward from the centre in x and z, the padding the
            // width assertion expects.
            var padded = hits.Select(h => h + new Vector3(h.x - center.x, 0, h.z - center.z).normalized).ToArray();
            // The texture is square, so its width is the larger footprint extent; at pitch 60 the
            // footprint is a trapezoid, and its wider side sets the width.
            var width = Math.Max(padded.Max(p => p.x) - padded.Min(p => p.x), padded.Max(p => p.z) - padded.Min(p => p.z));
            var data = effect.Data;
            Assert.Equal(width, data.z, 2);
            var texel = width / 128;
            // Every padded corner falls inside the covered square, allowing one texel for
            // snapping; data.x and data.y are the square's lower corner.
            Assert.All(padded, p => Assert.InRange(p.x, data.x - texel, data.x + data.z + texel));
            Assert.All(padded, p => Assert.InRange(p.z, data.y - texel, data.y + data.z + texel));
            // The covered centre in texel units is a whole number, so the camera moves in
            // whole-texel steps.
            var snapped = (data.x + data.z / 2) / texel;
            Assert.Equal(MathF.Round(snapped), snapped, 2);
            effect.Dispose();
        }

        [Theory]
        [InlineData(ShaderPropertyEffectCamera.Quality.High, 64)]
        [InlineData(ShaderPropertyEffectCamera.Quality.Medium, 32)]
        [InlineData(ShaderPropertyEffectCamera.Quality.Low, 16)]
        [InlineData(ShaderPropertyEffectCamera.Quality.Off, 1)]
        public void EffectTextureSizeFollowsQuality(ShaderPropertyEffectCamera.Quality quality, int size)
        {
            var main = MainCamera(new Vector3(4, 10, 4));
            // Quality passed to the constructor sizes the first texture, from 64 at High down to 1
            // when Off.
            var initial = new ShaderPropertyEffectCamera(EffectSettings(64), "_T8Initial", quality);
            Assert.Equal(size, initial.Texture.width);
            Assert.Same(initial.Texture, initial.Camera.targetTexture);
            Assert.Same(initial.Texture, Shader.GetGlobalTexture("_T8Initial"));
            initial.Dispose();

            var effect = new ShaderPropertyEffectCamera(EffectSettings(64), "_T8Quality");
            // SetQuality replaces the texture afterwards, and the global property points to the
            // new one.
            effect.SetQuality(quality);
            Assert.Equal((size, size), (effect.Texture.width, effect.Texture.height));
            Assert.Same(effect.Texture, Shader.GetGlobalTexture("_T8Quality"));
            // Off also empties the culling mask, and after that Update stops changing Data as the
            // main camera moves.
            Assert.Equal(quality == ShaderPropertyEffectCamera.Quality.Off ? 0 : 1 << 18, effect.Camera.cullingMask);
            var data = effect.Data;
            main.transform.position = new Vector3(20, 10, 20);
            effect.Update();
            Assert.Equal(quality == ShaderPropertyEffectCamera.Quality.Off, data == effect.Data);

            // Going back to High restores the full texture size and the layer mask.
            effect.SetQuality(ShaderPropertyEffectCamera.Quality.High);
            Assert.Equal(64, effect.Texture.width);
            Assert.Equal(1 << 18, effect.Camera.cullingMask);
            effect.Dispose();
        }
    }
}
