using System;
using System.Linq;
using Fennelia.Cartography;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Does the host's and the game's part: reads a map file into the provider, creates the
    /// package's classes, drives their frames as Unity would and prints what they computed.
    /// Run: dotnet run --project example -- example/maps/square.txt
    /// </summary>
    public static partial class Program
    {
        private const int ChunkSize = 6;
        private const float FrameTime = 1f / 60f;

        public static int Main(string[] args)
        {
            var provider = new MapProvider(System.IO.File.ReadAllLines(args.Length > 0 ? args[0] : "example/maps/square.txt"));
            Console.WriteLine($"Map: {provider.Type} {provider.Width}x{provider.Height}, chunks of {ChunkSize}");

            var settings = CreateSettings(provider.Type);
            CartographyConstants.quality = CartographyQuality.High;
            var camera = CreateMainCamera(provider);
            var converter = new CartographyConverter(provider.Type, provider, ChunkSize);
            SetupTileBrushes(provider, settings);
            SetupEffectBrushes(provider, settings);
            var renderer = new CartographyRenderer(settings, provider, converter, converter);

            // Load: every chunk is rebuilt before the first picture.
            renderer.Update();
            RunUntil(renderer, renderer.ForceUpdate);
            Console.WriteLine("== Chunk meshes after loading");
            PrintDrawn();
            RunFrames(renderer, 0.5f);
            Console.WriteLine("== Statistics");
            // The whole report, less its empty rows.
            foreach (var line in renderer.Statistics.ToString().Split('\n').Where(l => !l.Contains("(Value: 0.00 %)")))
                Console.WriteLine(line);
            Console.WriteLine($"theme 0: {renderer.Statistics.GetThemePercent(0):0.00}");
            Console.WriteLine("== Minimap");
            PrintMinimap(renderer.GenerateMinimap());
            PrintTileBrushes(renderer, converter);
            PrintEffectBrushes(renderer, converter);
            RunGrid(provider, settings, converter, camera);
            RunScene(provider, renderer, converter);

            // The game raises one tile and asks for its chunk first.
            var point = new int2(1, 1);
            provider.SetElevation(point, (byte)(provider.GetElevation(point) + 2));
            renderer.Update(point);
            RunUntil(renderer, done => renderer.ForceUpdate(point, 1, done));
            Console.WriteLine($"== Meshes rebuilt after raising tile {point} to elevation {provider.GetElevation(point)}");
            PrintDrawn();

            // The player picks low quality.
            CartographyConstants.quality = CartographyQuality.Low;
            RunUntil(renderer, renderer.ForceUpdate);
            Console.WriteLine("== Chunk meshes at quality Low");
            PrintDrawn();

            renderer.Dispose();
            converter.Dispose();
            UnityEngine.Object.Destroy(camera.gameObject);
            CartographyConstants.quality = CartographyQuality.High;
            return 0;
        }

        // What each part of the package adds to the run (each in its own file).
        static partial void SetupTileBrushes(MapProvider provider, CartographySettings settings);
        static partial void PrintTileBrushes(CartographyRenderer renderer, ICartographyConverter converter);
        static partial void SetupEffectBrushes(MapProvider provider, CartographySettings settings);
        static partial void PrintEffectBrushes(CartographyRenderer renderer, ICartographyConverter converter);
        static partial void RunGrid(MapProvider provider, CartographySettings settings, ICartographyConverter converter, Camera camera);
        static partial void RunScene(MapProvider provider, CartographyRenderer renderer, ICartographyConverter converter);

        /// <summary>Frames as Unity runs them: time advances, the renderer draws, until the callback has fired.</summary>
        internal static void RunUntil(CartographyRenderer renderer, Action<Action> start)
        {
            var done = false;
            start(() => done = true);
            for (var frame = 0; frame < 600; frame++)
            {
                StandInHost.Step(FrameTime);
                renderer.Render();
                if (done)
                {
                    // One more frame, so that what is drawn is the finished picture.
                    StandInHost.Step(FrameTime);
                    renderer.Render();
                    return;
                }
            }
            throw new TimeoutException("the renderer did not finish updating");
        }

        /// <summary>Frames for the given time, as a running game has them.</summary>
        internal static void RunFrames(CartographyRenderer renderer, float seconds)
        {
            for (var time = 0f; time < seconds; time += FrameTime)
            {
                StandInHost.Step(FrameTime);
                renderer.Render();
            }
        }

        private static CartographySettings CreateSettings(TranslatorType type)
        {
            var settings = new CartographySettings
            {
                Type = type,
                ChunkHeight = 16,
                MaxElevation = 8,
                Minimap = new MinimapSettings { MapSize = 64, TextureSize = 64 },
                Terrain = new TerrainGeneratorSettings { Enabled = true, SmoothnessAngle = 40, UvScale = 1, Noise = new NoiseSettings(), Quality = CreateQuality("Terrain", 8) },
                Water = new WaterGeneratorSettings { Enabled = true, SmoothnessAngle = 60, UvScale = 1, Noise = new NoiseSettings(), Quality = CreateQuality("Water", 4) },
                Roads = new RoadGeneratorSettings { Enabled = true, SmoothnessAngle = 60, UvScale = 1, Noise = new NoiseSettings(), Quality = CreateQuality("Roads", 9) },
                TileBrush = new TileBrushSettings(),
                ChunkBrush = new ChunkBrushSettings(),
                WorldBrush = new WorldBrushSettings { Enabled = false },
                Grid = new GridSettings(),
                Lightmap = new Fennelia.Cartography.Effects.ShaderPropertyEffectCamera.Settings(),
                Decals = new Fennelia.Cartography.Effects.ShaderPropertyEffectCamera.Settings(),
            };
            settings.Terrain.TextureArray = new Texture2DArray(4, 4, 64, TextureFormat.RGBA32, false);
            settings.Water.TextureArray = settings.Terrain.TextureArray;
            settings.Roads.TextureArray = settings.Terrain.TextureArray;
            return settings;
        }

        /// <summary>Blank placeholder materials, one per quality level, and the layer each draws on.</summary>
        private static QualitySettings CreateQuality(string name, int layer)
        {
            QualitySettingsEntry Entry(string level) => new QualitySettingsEntry
            {
                Material = new Material(Shader.Find("Placeholder")) { name = $"{name} {level}" },
                Layer = layer,
            };
            return new QualitySettings
            {
                HighQuality = Entry("High"), MediumQuality = Entry("Medium"), LowQuality = Entry("Low"), LowestQuality = Entry("Lowest"),
            };
        }

        /// <summary>A camera tagged MainCamera, high above the map's centre and looking down at all of it.</summary>
        private static Camera CreateMainCamera(MapProvider provider)
        {
            var gameObject = new GameObject("Main Camera") { tag = "MainCamera" };
            var camera = gameObject.AddComponent<Camera>();
            camera.transform.position = new Vector3(provider.Width / 2f, math.max(provider.Width, provider.Height) * 1.5f, provider.Height / 2f);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            return camera;
        }

        private static readonly System.Collections.Generic.HashSet<Mesh> Printed = new();

        /// <summary>What the last frame drew (each mesh is named after its chunk); only the meshes built since the last print.</summary>
        internal static void PrintDrawn()
        {
            foreach (var d in Graphics.DrawnMeshes.Where(d => Printed.Add(d.mesh)).OrderBy(d => d.mesh.name))
                Console.WriteLine($"mesh '{d.mesh.name}' vertices {d.mesh.vertexCount} triangles {d.mesh.triangles.Length / 3} material '{d.material?.name}' layer {d.layer}");
        }

        private static void PrintMinimap(Texture2D minimap)
        {
            for (var y = minimap.height - 1; y >= 0; y--)
            {
                var row = "";
                for (var x = 0; x < minimap.width; x++)
                {
                    var c = minimap.GetPixel(x, y);
                    row += $" {(int)(c.r * 255):x2}{(int)(c.g * 255):x2}{(int)(c.b * 255):x2}";
                }
                Console.WriteLine(row);
            }
        }
    }
}
