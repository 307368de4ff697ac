using System;
using System.Linq;
using Fennelia.Cartography;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;
using static Example.Game;

namespace Example
{
    /// <summary>
    /// Does the host's and the game's part: reads a map file into the provider, creates the
    /// package's classes, drives their frames as Unity would and prints what they computed.
    /// Run: dotnet run --project example -- example/maps/square.txt
    /// </summary>
    public static partial class Program
    {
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
