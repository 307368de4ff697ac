/*
 * Builds the game's effect brushes and prints what they produce. SetupEffectBrushes creates each
 * brush as an asset whose serialized fields are filled by reflection, gives the particle brushes
 * prefabs from CreateParticlePrefab, and registers them in the provider's ChunkBrushes and
 * WorldBrushes dictionaries. It uses the "layer:value" keys that MapProvider's lookups build.
 * PrintEffectBrushes runs once the map is loaded. It updates the renderer and adds the drawn
 * meshes to Printed. It then reads the fog meshes back into tile spans and lists the particle
 * clones right after loading and again after a second of frames.
 */
using System;
using System.Linq;
using System.Reflection;
using Fennelia.Cartography;
using Fennelia.Cartography.Internal.ChunkBrushes;
using Fennelia.Cartography.Internal.WorldBrushes;
using Fennelia.Cartography.Rendering;
using Packages.Cartography.Fog;
using Packages.Cartography.Utilities;
using Unity.Mathematics;
using UnityEngine;
using static Example.Game;

namespace Example
{
    /// <summary>
    /// The game's chunk and world brushes: fog and fireflies on the "effect" block, a background
    /// haze along the northern rows, motes over the eastern type and rain over the whole map.
    /// </summary>
    public static partial class Program
    {
        static partial void SetupEffectBrushes(MapProvider provider, CartographySettings settings)
        {
            // Both brush kinds are switched on here because Game.CreateSettings leaves WorldBrush
            // disabled.
            settings.ChunkBrush.Enabled = true;
            settings.WorldBrush.Enabled = true;

            var fogSettings = ScriptableObject.CreateInstance<FogSettings>();
            fogSettings.textureScale = new float2(0.25f, 0.25f);
            fogSettings.tilt = 0.5f;
            fogSettings.fill = 0.8f;
            fogSettings.padding = new float2(0.1f, 0.1f);
            fogSettings.instanceCount = 2;
            fogSettings.instanceDensity = 0.1f;
            fogSettings.groundOffset = 0.2f;
            fogSettings.animationSpeed = 1f;
            fogSettings.color1 = new Color(0.8f, 0.85f, 0.9f, 0.5f);
            fogSettings.color2 = new Color(0.6f, 0.65f, 0.7f, 0.5f);

            // Each pair names a field of the brush, looked up on its type and then its base
            // classes by Game.Field. A name found on none of them makes Set throw, since Field
            // then returns null.
            var fog = Asset<FogChunkBrush>("Fog", ("_material", new Material(Shader.Find("Placeholder")) { name = "Fog" }),
                ("_settings", fogSettings), ("_noiseSettings", new NoiseSettings()));
            var fireflies = Asset<ParticleEffectChunkBrush>("Fireflies", ("Prefab", CreateParticlePrefab("Fireflies", 4, 3f)),
                ("Offset", new Vector3(0f, 0.3f, 0f)));
            var haze = Asset<BackgroundParticleEffectChunkBrush>("Haze", ("Prefab", CreateParticlePrefab("Haze", 2, 1f)),
                ("DistanceFromPlayableArea", -2), ("Thickness", 1));
            var motes = Asset<ParticleEffectWorldBrush>("Motes", ("Prefab", CreateParticlePrefab("Motes", 3, 0.5f)),
                ("Offset", new Vector3(0f, 0.5f, 0f)));
            var rain = Asset<ParticleEffectWorldBrushBox>("Rain", ("Prefab", CreateParticlePrefab("Rain", 1, 0.2f)),
                ("Offset", new Vector3(0f, 6f, 0f)), ("CountMultiplier", 0.5f));

            // Keys must match what MapProvider's getters format. Effect values 1 and 2 reach
            // GetEffectChunkBrushes, and theme 0 reaches GetThemeChunkBrushes. Type 2 reaches
            // GetTypeWorldBrushes for every theme, because the theme is not part of that key.
            // "permanent" reaches GetPermanentWorldBrushes. Assigning replaces whatever was stored
            // under a key.
            provider.ChunkBrushes["effect:1"] = new ChunkBrush[] { fog };
            provider.ChunkBrushes["effect:2"] = new ChunkBrush[] { fireflies };
            provider.ChunkBrushes["theme:0"] = new ChunkBrush[] { haze };
            provider.WorldBrushes["type:2"] = new WorldBrush[] { motes };
            provider.WorldBrushes["permanent"] = new WorldBrush[] { rain };
        }

        /// <summary>An asset as Unity loads it: created, then its serialized fields filled.</summary>
        private static T Asset<T>(string name, params (string field, object value)[] fields) where T : ScriptableObject
        {
            // Fields are set in the order given, so a later pair for the same field overwrites an
            // earlier one.
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            foreach (var (field, value) in fields)
                Set(asset, field, value);
            return asset;
        }

        /// <summary>A placeholder prefab: a particle system with a child system, carrying the two components.</summary>
        private static ParticleSystem CreateParticlePrefab(string name, int maxPerTile, float ratePerTile)
        {
            var prefab = StandInHost.CreatePrefab(name);
            var system = prefab.AddComponent<ParticleSystem>();
            // The main and emission modules are struct accessors that write through to the system,
            // so setting properties on these local copies changes the particle system itself.
            var main = system.main;
            main.maxParticles = maxPerTile;
            main.startLifetime = 2f;
            main.startSpeed = 0.2f;
            var emission = system.emission;
            emission.rateOverTime = ratePerTile;
            // The child is a second system under the prefab with the same particle cap;
            // PrintClones reaches it through GetComponentsInChildren.
            var child = new GameObject(name + " Sparks").AddComponent<ParticleSystem>();
            child.transform.SetParent(prefab.transform);
            var childMain = child.main;
            childMain.maxParticles = maxPerTile;
            prefab.AddComponent<ParticleRandomSeedSync>();
            Set(prefab.AddComponent<ParticlePositionRandomizer>(), "_randomness", new Vector3(0.2f, 0.1f, 0.2f));
            // GetComponent returns the randomizer added on the line above; both of its fields are
            // set by name through reflection.
            Set(prefab.GetComponent<ParticlePositionRandomizer>(), "_maxParticleModifier", 0.5f);
            // The ParticleSystem, not its GameObject, is returned, and that is what the brushes'
            // Prefab fields receive.
            return system;
        }

        static partial void PrintEffectBrushes(CartographyRenderer renderer, ICartographyConverter converter)
        {
            // World brushes are drawn on Update from the statistics of the chunks' last build: the
            // game updates once more after loading so that they see the loaded map.
            // The rebuilt chunks are the same as the loaded ones: they count as printed.
            renderer.Update();
            // ForceUpdate is given RunUntil's completion callback. Frames are stepped and rendered
            // until it fires, plus one more frame, or a TimeoutException is thrown after 600
            // frames.
            RunUntil(renderer, renderer.ForceUpdate);
            Printed.UnionWith(Graphics.DrawnMeshes.Select(d => d.mesh));

            // Fog: the lowest layer of each quad (two layers per segment) read back as the tiles it spans.
            Console.WriteLine("== Fog meshes per chunk (segments: tiles of a row at one elevation)");
            // Each segment takes twelve indices, two quads of six, so a mesh with 48 triangle
            // indices yields four segments; only the first six of every twelve are read.
            foreach (var mesh in Graphics.DrawnMeshes.Select(d => d.mesh).Where(m => m.name.StartsWith("Tiled Brush (Fog")).Distinct())
            {
                var v = mesh.vertices;
                var segments = Enumerable.Range(0, mesh.triangles.Length / 12).Select(q =>
                {
                    var quad = Enumerable.Range(q * 12, 6).Select(i => v[mesh.triangles[i]]).ToArray();
                    float y = quad[0].y, z = quad.Average(p => p.z), minX = quad.Min(p => p.x), maxX = quad.Max(p => p.x);
                    // The x ends are pulled 0.6 world units inward before WorldToPoint, and y is
                    // the first vertex's height, so each segment prints as a tile range on one row
                    // at one elevation.
                    return (from: converter.WorldToPoint(new float3(minX + 0.6f, y, z)), to: converter.WorldToPoint(new float3(maxX - 0.6f, y, z)), y);
                }).ToArray();
                // segments[0] picks the chunk to print, so each matched fog mesh needs at least
                // one segment of twelve indices.
                Console.WriteLine($"fog mesh '{mesh.name}' chunk {ChunkOf(converter, segments[0].from)} vertices {mesh.vertexCount} triangles {mesh.triangles.Length / 3}: "
                    + string.Join(" ", segments.Select(s => $"({s.from.x}..{s.to.x}, {s.from.y}) y {s.y:0.00}")));
            }

            Console.WriteLine("== Particle clones after loading");
            PrintClones(converter);
            // The clones are listed again after one second's worth of FrameTime steps, so their
            // seeds and particle counts can be compared with the listing made right after loading.
            RunFrames(renderer, 1f);
            Console.WriteLine("== Particle clones after 1 s");
            PrintClones(converter);
        }

        /// <summary>
        /// Floored division keeps negative points in negative chunks. With ChunkSize 6, x = -1
        /// gives chunk -1 and x = 7 gives chunk 1, whereas integer division would put -1 in chunk
        /// 0.
        /// </summary>
        private static int2 ChunkOf(ICartographyConverter converter, int2 point) =>
            new int2((int)math.floor(point.x / (float)converter.ChunkSize), (int)math.floor(point.y / (float)converter.ChunkSize));

        /// <summary>Every clone under the generators' containers; the tiles of a mesh emitter are read back from its triangles.</summary>
        private static void PrintClones(ICartographyConverter converter)
        {
            // Generators are found by GameObject name, and the list is copied with ToArray before
            // iterating. Each generator holds containers and each container holds clones, hence
            // the two nested loops.
            foreach (var root in StandInHost.GameObjects.Where(g => g.name == "ChunkBrush Generator" || g.name == "WorldBrush Generator").ToArray())
            for (var c = 0; c < root.transform.childCount; c++)
            for (var n = 0; n < root.transform.GetChild(c).childCount; n++)
            {
                var clone = root.transform.GetChild(c).GetChild(n);
                var system = clone.GetComponent<ParticleSystem>();
                var shape = system.shape;
                // Box emitters report their x and z scale. Mesh emitters replace this with the
                // tiles their triangles cover, each triangle mapped by its centroid.
                var where = $"box {shape.scale.x}x{shape.scale.z}";
                if (shape.shapeType == ParticleSystemShapeType.Mesh)
                {
                    var v = shape.mesh.vertices;
                    var t = shape.mesh.triangles;
                    var tiles = Enumerable.Range(0, t.Length / 3).Select(i => converter.WorldToPoint((v[t[i * 3]] + v[t[i * 3 + 1]] + v[t[i * 3 + 2]]) / 3f)).Distinct().ToArray();
                    where = tiles.Length == 0 ? "no emitter triangles" : $"emitter triangles {t.Length / 3} over {tiles.Length} tiles "
                        + $"x {tiles.Min(p => p.x)}..{tiles.Max(p => p.x)} y {tiles.Min(p => p.y)}..{tiles.Max(p => p.y)}";
                }
                // GetComponentsInChildren includes the clone's own system first, so Skip(1) leaves
                // only the child systems.
                var children = clone.GetComponentsInChildren<ParticleSystem>().Skip(1).Select(s => $"seed {s.randomSeed} particles {s.particleCount}");
                Console.WriteLine($"{root.transform.GetChild(c).name} / {clone.name}: position {clone.position} max particles {system.main.maxParticles} {where} "
                    + $"shape position {shape.position} seed {system.randomSeed} particles {system.particleCount}; child {string.Join(", ", children)}");
            }
        }
    }
}
