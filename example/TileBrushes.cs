/*
 * Builds the game's tile brush assets and prints what they draw after loading. Setup fills the
 * provider's table, keyed by layer and value, with one brush per key. Each brush's serialized
 * fields are written by name, using generated quad and cube meshes and prefabs. Every brush built
 * through Brush, nested LOD brushes included, is recorded in BrushNames. The print step picks
 * brush meshes out of the last frame by those names and lists the instances under each brush chunk
 * object. It then narrows the area of interest to show the LOD brush and restores it. Setup must
 * run before the renderer is created, as Main does.
 */
using System;
using System.Linq;
using System.Reflection;
using Fennelia.Cartography;
using Fennelia.Cartography.Internal.TileBrushes;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;
using static Example.Game;

namespace Example
{
    /// <summary>
    /// The game's tile brush assets: one of each kind, with placeholder meshes and prefabs, returned by the
    /// provider for the layer values of the map's blocks (see the comment in the map files).
    /// </summary>
    public static partial class Program
    {
        static partial void SetupTileBrushes(MapProvider provider, CartographySettings settings)
        {
            settings.TileBrush.Enabled = true;
            var b = provider.TileBrushes;
            b["decoration:1"] = new TileBrush[] { Brush<LineSizeTileBrush>("Mountains", ("_sizes", new[] { 1, 2, 3 }.Select(size =>
                new LineSizeTileBrush.SizeMesh { Size = size, Meshes = new[] { Cube($"Mountain {size}") } }).ToArray())) };
            // Linear curves with equal ends are flat, so randomness is 0.5 and positionRandomness
            // is 0.9 at any input; the four mesh sets grow in size from 0.1 to 0.7.
            b["decoration:2"] = new TileBrush[] { Brush<TreeTileBrush>("Forest", ("_settings", Loaded(new TreeTileBrushSettings
            {
                sameTypeMultiplier = 1, roadMultiplier = -1, randomness = AnimationCurve.Linear(0, 0.5f, 1, 0.5f), spread = 0.15f,
                positionRandomness = AnimationCurve.Linear(0, 0.9f, 1, 0.9f),
                small = new float4(1, 2, 2, 3), medium = new float4(0, 1, 1, 2), large = new float4(0, 0, 1, 1), huge = new float4(0, 0, 0, 1),
            })), ("_small", Weights("Bush", 0.1f)), ("_medium", Weights("Pine", 0.3f)), ("_large", Weights("Oak", 0.5f)), ("_huge", Weights("Redwood", 0.7f))) };
            // Variant and VariantPair are not public, so they are found by name and built with
            // Activator; a renamed type makes GetNestedType return null and CreateInstance throw.
            var variant = Activator.CreateInstance(typeof(WallsMeshBrush).GetNestedType("Variant", BindingFlags.NonPublic));
            foreach (var part in new[] { "towerFront", "towerBack", "north", "south", "west", "east" })
                Set(variant, part, Set(Activator.CreateInstance(typeof(WallsMeshBrush).GetNestedType("VariantPair", BindingFlags.NonPublic)), "model", Quad($"Wall {part}"), "decals", Quad($"Wall {part} decal")));
            // The field holds an array of the non-public Variant type, which cannot be named here,
            // so Array builds one at runtime.
            b["decoration:3"] = new TileBrush[] { Brush<WallsMeshBrush>("Wall", ("_variants", Array(variant)), ("_towerPrefabs", new[] { Prefab("Tower") })) };
            b["type:2"] = new TileBrush[] { Brush<RandomMeshTypeBrush>("Ground cover", ("_randomness", new TileRandomness { randomness = 0.3f }),
                ("_water", Weights("Reed", 0)), ("_arid", Weights("Cactus", 0)), ("_dry", Weights("Shrub", 0)), ("_temperate", Weights("Grass", 0)), ("_wet", Weights("Fern", 0))) };
            b["water:2"] = new TileBrush[] { Brush<RandomMeshBrush>("Lilies", ("_randomness", new TileRandomness { randomness = 0.8f }), ("_allowMirroring", true),
                ("_count", new int2(1, 3)), ("_meshes", Weights("Lily", 0))) };
            var waterfall = typeof(WaterfallTileBrush).GetNestedType("Settings", BindingFlags.NonPublic);
            // Side fills the waterfall brush's non-public Settings type with one prefab per side
            // and the same elevation scale and offset.
            object Side(string name) => Set(Activator.CreateInstance(waterfall), "prefabs", new[] { Prefab($"Waterfall {name}") }, "elevationScale", 1f, "elevationOffset", 0.25f);
            b["standalonedecoration:1"] = new TileBrush[] { Brush<WaterfallTileBrush>("Waterfalls", ("_north", Side("north")), ("_east", Side("east")), ("_west", Side("west")), ("_south", Side("south"))) };
            b["standalonedecoration:2"] = new TileBrush[] { Brush<BlockerTileBrush>("Rocks", ("_settings", Loaded(new BlockerTileBrushSettings
            {
                sameTypeMultiplier = 0.5f, medium = new float4(1, 1, 2, 2), large = new float4(0, 1, 1, 1), huge = new float4(0, 0, 0, 1),
                standaloneDecorations = new[] { new WeightedTileBrushSettings.WeightEntry { Indexes = new byte[] { 2 }, Same = 1 } },
            })), ("_small", Weights("Pebble", 0.1f)), ("_medium", Weights("Stone", 0.3f)), ("_large", Weights("Rock", 0.5f)), ("_huge", Weights("Boulder", 0.7f))) };
            b["standalonedecoration:3"] = new TileBrush[] { Strict("Ruins") };
            b["standalonedecoration:4"] = new TileBrush[] { Brush<WeightedDistributionTileBrush>("Flowers", ("_weights", Weights("Flower", 0)), ("_settings", Loaded(new WeightedDistributionTileBrushSettings
            {
                sameTypeMultiplier = 1, spreadX = AnimationCurve.Linear(0, 0.15f, 1, 0.15f), spreadY = AnimationCurve.Linear(0, 0.15f, 1, 0.15f),
                positionRandomness = AnimationCurve.Linear(0, 0.9f, 1, 0.9f),
            }))) };
            // The edge brush reads its settings from a separate asset through _externalSettings.
            var edgeSettings = ScriptableObject.CreateInstance<TileEdgeBrushSettingsObject>();
            edgeSettings.settings = Loaded(new TileEdgeBrushSettings { edgeResolution = 2, edgeMod = 1, edgeFillChange = 1 });
            b["standalonedecoration:5"] = new TileBrush[] { Brush<TileEdgeBrush>("Edges", ("_externalSettings", edgeSettings), ("_meshes", Weights("Edge stone", 0))) };
            // Each level gets its own strict brush. Since Strict goes through Brush, names such as
            // LOD inside are recorded, and the LOD filter in the print step can find their meshes.
            object Lod(string name) => Set(new LodSettings(), "_modifier", new TileBrush.Modifier { scale = 1, amount = 1 }, "_brushes", new TileBrush[] { Strict(name) });
            b["standalonedecoration:6"] = new TileBrush[] { Brush<PlayableAreaLodBrush>("Detail", ("_inside", Lod("LOD inside")), ("_near", Lod("LOD near")), ("_far", Lod("LOD far")), ("_distance", 3f)) };
            b["effect:2"] = new TileBrush[] { Brush<PrefabTileBrush>("Banners", ("_prefabs", new[] { Prefab("Banner") }), ("_positionRandomness", new TileRandomness { randomness = 0.5f }),
                ("_count", new int2(1, 3))) };
            // One container per code from 1 to 15, each holding a prefab named after its code.
            var bridges = Enumerable.Range(1, 15).Select(code => new WangBrush.PrefabContainer { prefabs = new[] { Prefab($"Bridge {code}") } }).ToArray();
            b["bridge:1"] = new TileBrush[] { Brush<WangBrush>("Bridge", ("_containers", bridges)) };
            // The lid brush takes its material explicitly as _material.
            b["customtype:1"] = new TileBrush[] { Brush<LidTileBrush>("Lids", ("_material", BrushMaterial), ("_shortMeshes", new[] { Quad("Lid short") }), ("_tallMeshes", new[] { Cube("Lid tall") }),
                ("_randomScale", 0.1f)) };
        }

        static partial void PrintTileBrushes(CartographyRenderer renderer, ICartographyConverter converter)
        {
            Console.WriteLine("== Tile brushes after loading: meshes per chunk, then prefab instances per chunk");
            PrintBrushMeshes(_ => true);
            // Found by name prefix and ordered by name, so the output order is the same from run
            // to run.
            foreach (var container in StandInHost.GameObjects.Where(g => g.name.StartsWith("TileBrush Chunk")).OrderBy(g => g.name))
            {
                Console.WriteLine($"{container.name}:");
                // A child named Container is opened one more level and its children are listed;
                // any other child is listed itself.
                foreach (var child in Children(container.transform))
                    foreach (var instance in child.name == "Container" ? Children(child) : new[] { child })
                        Console.WriteLine($"  '{instance.name}' at {Format(instance.position)}{(instance.GetComponent<CurvedWorldTranslatorBehavior>() ? " with its curved-world translator" : "")}");
            }

            // The playable-area LOD brush: inside, near and far sets once the area of interest is the south-west.
            var area = new RectInt(0, 0, 6, 4);
            // The area is 6 by 4 at the origin; xMax and yMax are exclusive, so the heading prints
            // x 0..5, y 0..3.
            converter.SetAreaOfInterest(area);
            // The forced rebuild runs before printing, so the LOD meshes drawn in the last frame
            // belong to the narrowed area.
            renderer.Update();
            RunUntil(renderer, renderer.ForceUpdate);
            Console.WriteLine($"== LOD brush with the area of interest x {area.x}..{area.xMax - 1}, y {area.y}..{area.yMax - 1}");
            PrintBrushMeshes(name => name.Contains("LOD"));
            converter.SetAreaOfInterest(new RectInt(0, 0, converter.WorldSize.x, converter.WorldSize.y));
            renderer.Update();
            RunUntil(renderer, renderer.ForceUpdate);
            // Output goes to TextWriter.Null while PrintDrawn runs, so its set of seen meshes
            // takes in this rebuild without printing it; the real writer is then restored.
            var output = Console.Out;
            Console.SetOut(System.IO.TextWriter.Null);
            PrintDrawn(); // marks the rebuilt meshes as seen, so later prints show only their own changes
            Console.SetOut(output);
        }

        /// <summary>The tile brush meshes drawn in the last frame, by chunk (the chunk's meshes are drawn together, named after it).</summary>
        private static void PrintBrushMeshes(Func<string, bool> filter)
        {
            // Holds the last chunk mesh's name, and brush meshes drawn after it are credited to
            // it. For a mesh named X (int2(1, 0)), cutting after the opening parenthesis gives
            // int2(1, 0)). TrimEnd strips both closing parentheses, and one is added back, giving
            // int2(1, 0).
            var chunk = "";
            foreach (var drawn in Graphics.DrawnMeshes)
            {
                var name = drawn.mesh.name;
                // A brush mesh must be named exactly Tiled Brush (name) for a recorded brush name;
                // other meshes are skipped.
                if (name.Contains("(int2("))
                    chunk = name.Substring(name.IndexOf("(int2(") + 1).TrimEnd(')') + ")";
                else if (BrushNames.Any(brush => name == $"Tiled Brush ({brush})") && filter(name))
                    Console.WriteLine($"chunk {chunk}: mesh '{name}' vertices {drawn.mesh.vertexCount}");
            }
        }

        private static Transform[] Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(parent.GetChild).ToArray();

        private static string Format(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

        /// <summary>
        /// Filled by Brush and read by PrintBrushMeshes.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> BrushNames = new();
        private static readonly Material BrushMaterial = new Material(Shader.Find("Placeholder")) { name = "Brush" };

        /// <summary>A brush asset as loaded: serialized fields Unity fills, the inspector's values set.</summary>
        private static T Brush<T>(string name, params (string field, object value)[] fields) where T : TileBrush
        {
            var brush = Loaded(ScriptableObject.CreateInstance<T>());
            brush.name = name;
            BrushNames.Add(name);
            // Only types with a _materials field get the shared material, and the caller's pairs
            // are set after it.
            if (Field(typeof(T), "_materials") != null)
                Set(brush, "_materials", new[] { BrushMaterial });
            foreach (var (field, value) in fields)
                Set(brush, field, value);
            return brush;
        }

        /// <summary>
        /// A quad and a cube, named after the brush with 1 and 2.
        /// </summary>
        private static StrictRandomMeshBrush Strict(string name) =>
            Brush<StrictRandomMeshBrush>(name, ("_randomness", 0.2f), ("_meshes", new[] { Quad($"{name} 1"), Cube($"{name} 2") }));

        /// <summary>
        /// Both entries share the given size; only the quad is mirrorable, and the weights are 1
        /// against 0.5.
        /// </summary>
        private static MeshWeights Weights(string name, float size) => new MeshWeights(new[]
        {
            new MeshWeights.MeshEntry { mesh = Quad($"{name} A"), meshSize = size, weight = 1, mirrorable = true },
            new MeshWeights.MeshEntry { mesh = Cube($"{name} B"), meshSize = size, weight = 0.5f },
        });

        /// <summary>A prefab asset: an inactive root with a model child.</summary>
        private static GameObject Prefab(string name)
        {
            var prefab = StandInHost.CreatePrefab(name);
            new GameObject("Model").transform.SetParent(prefab.transform);
            return prefab;
        }

        /// <summary>
        /// A flat 0.2 by 0.2 square on y = 0 around the origin, split into two triangles along the
        /// diagonal from corner 0 to corner 2.
        /// </summary>
        private static Mesh Quad(string name) => Shape(name, new[] { new Vector3(-0.1f, 0, -0.1f), new Vector3(-0.1f, 0, 0.1f), new Vector3(0.1f, 0, 0.1f), new Vector3(0.1f, 0, -0.1f) },
            new[] { 0, 1, 2, 0, 2, 3 });

        /// <summary>
        /// The bits of i pick the corner: bit 0 is x, bit 1 is y and bit 2 is z, scaled by 0.2 and
        /// shifted by -0.1 in x and z. Index 5, binary 101, gives (0.2, 0, 0.2) - (0.1, 0, 0.1) =
        /// (0.1, 0, 0.1). The cube stands on y = 0 and is 0.2 tall, and its 36 indices make 12
        /// triangles.
        /// </summary>
        private static Mesh Cube(string name) => Shape(name, Enumerable.Range(0, 8).Select(i => new Vector3(i & 1, (i >> 1) & 1, i >> 2) * 0.2f - new Vector3(0.1f, 0, 0.1f)).ToArray(),
            new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });

        /// <summary>
        /// Every vertex is white with an upward normal, the cube's sides included, and its UV is
        /// its x and z.
        /// </summary>
        private static Mesh Shape(string name, Vector3[] vertices, int[] triangles) => new Mesh
        {
            name = name, vertices = vertices, triangles = triangles, colors = vertices.Select(_ => Color.white).ToArray(),
            normals = vertices.Select(_ => Vector3.up).ToArray(), uv = vertices.Select(v => new Vector2(v.x, v.z)).ToArray(),
        };

        /// <summary>
        /// The array's element type is the item's runtime type, so a value of a non-public type
        /// goes into a correctly typed array.
        /// </summary>
        private static Array Array(object item)
        {
            var array = System.Array.CreateInstance(item.GetType(), 1);
            array.SetValue(item, 0);
            return array;
        }
    }
}
