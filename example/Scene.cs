/*
 * Exercises the scene features the game sets up on map load and prints each result. A sky renderer
 * is switched to an evening colour and reset. Curved-world settings are applied while a placed
 * tower's translator follows them over frames. A fog plane behaviour builds its mesh from fields
 * written before activation. A texture stamp is written into the road layer, its points go back to
 * the renderer, and chunk meshes are compared by vertex count before and after the rebuild.
 */
using System;
using System.Linq;
using System.Reflection;
using Fennelia.Cartography;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Rendering;
using Fennelia.Cartography.Sky;
using Packages.Cartography.Fog;
using Unity.Mathematics;
using UnityEngine;
using static Example.Game;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// The game's scene on map load: the sky and the curved world are set, a fog plane is placed,
        /// a prefab is bent by the curve, and one stamp is applied to the map.
        /// </summary>
        static partial void RunScene(MapProvider provider, CartographyRenderer renderer, ICartographyConverter converter)
        {
            // Serialized fields, as Unity's asset loading fills them.
            static void Set(object target, string field, object value) =>
                target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
            static string C(Color c) => $"({c.r:0.00}, {c.g:0.00}, {c.b:0.00}, {c.a:0.00})";

            // Sky: the default colour is an asset, the evening one is built in code.
            var day = ScriptableObject.CreateInstance<SkyColor>();
            // Set looks fields up by name, public or not; a misspelt name makes GetField return
            // null, and SetValue then throws a NullReferenceException.
            Set(day, "_dark", new Color(0.2f, 0.4f, 0.8f)); Set(day, "_bright", new Color(0.6f, 0.8f, 1f));
            Set(day, "_cloudDark", new Color(0.7f, 0.7f, 0.8f)); Set(day, "_cloudBright", Color.white);
            Set(day, "_fog", new Color(0.8f, 0.85f, 0.9f)); Set(day, "_wind", 0.5f);
            var skyMaterial = new Material(Shader.Find("Sky")) { name = "Sky" };
            var sky = new SkyRenderer(new SkySettings { Material = skyMaterial, DefaultColor = day });
            // Reads from sky.material, not skyMaterial, so each printed line shows what the
            // renderer applied; RenderSettings.fogColor is the global fog colour, printed beside
            // it.
            void PrintSky(string when) => Console.WriteLine(
                $"{when}: sky {C(sky.material.GetColor("_SkyColorShadow"))} {C(sky.material.GetColor("_SkyColorHighlight"))}" +
                $" clouds {C(sky.material.GetColor("_CloudColorShadow"))} {C(sky.material.GetColor("_CloudColorHighlight"))}" +
                $" fog {C(sky.material.GetColor("_FogColor"))} speed {sky.material.GetFloat("_Speed"):0.00}; RenderSettings.fogColor {C(RenderSettings.fogColor)}");
            Console.WriteLine("== Sky");
            PrintSky("default");
            sky.SetColor(new SkyColorStruct(new Color(0.3f, 0.1f, 0.2f), new Color(1f, 0.5f, 0.2f), new Color(0.4f, 0.2f, 0.3f), new Color(1f, 0.7f, 0.5f), new Color(0.9f, 0.5f, 0.3f), 2f));
            PrintSky("evening");
            // Reading skyMaterial after SetColor, together with the reference check, shows whether
            // the evening colour reached the shared material or only the renderer's own.
            Console.WriteLine($"shared material untouched: sky {C(skyMaterial.GetColor("_SkyColorShadow"))}, is the copy: {!ReferenceEquals(sky.material, skyMaterial)}");
            sky.ResetColor();
            PrintSky("reset");

            // Curved world: set on load, a placed prefab follows the curve as frames pass.
            Console.WriteLine("== Curved world");
            var updates = 0;
            // Kept in a variable so the same delegate instance can be removed at the end; a fresh
            // lambda there would not match, and the handler would stay subscribed.
            Action counter = () => updates++;
            // Subscribed before the first Update, so the printed count covers both calls with
            // identical settings.
            CurvedWorld.OnUpdated += counter;
            var curve = new CurvedWorld.Settings { enable = true, start = 2, stop = 10, curve = 4 };
            CurvedWorld.Update(curve);
            CurvedWorld.Update(curve);
            Console.WriteLine($"keyword {CurvedWorld.Enabled}, _GlobalCurvedWorld {Shader.GetGlobalVector("_GlobalCurvedWorld")}, OnUpdated fired {updates} time(s) for two equal updates");
            var prefab = StandInHost.CreatePrefab("Tower");
            var tower = UnityEngine.Object.Instantiate(prefab);
            // The position is set before the translator is added, so the next output shows what
            // adding it does to a point on row Height - 1.
            tower.transform.position = new Vector3(3, 1, provider.Height - 1);
            var bent = tower.AddComponent<CurvedWorldTranslatorBehavior>();
            Console.WriteLine($"tower placed at (3, 1, {provider.Height - 1}), bent to {tower.transform.position}");
            // The 0.25 s here and the 1.5 s below make the 1.75 s printed later.
            RunFrames(renderer, 0.25f);
            CurvedWorld.Update(new CurvedWorld.Settings { enable = true, start = 0, stop = 8, curve = 2 });
            Console.WriteLine($"curve changed: _GlobalCurvedWorld {Shader.GetGlobalVector("_GlobalCurvedWorld")}, tower at {tower.transform.position}");
            RunFrames(renderer, 1.5f);
            // bent != null uses Unity's object comparison, which is false once the component is
            // destroyed.
            Console.WriteLine($"after 1.75 s: translator kept: {bent != null}, tower at {tower.transform.position}, Translate(0, 0, 4) = {CurvedWorld.Translate(new Vector3(0, 0, 4))}");
            CurvedWorld.Update(new CurvedWorld.Settings { enable = false, start = 0, stop = 8, curve = 2 });
            Console.WriteLine($"curve off: keyword {CurvedWorld.Enabled}, OnUpdated fired {updates} time(s), Translate(0, 0, 4) = {CurvedWorld.Translate(new Vector3(0, 0, 4))}");
            CurvedWorld.OnUpdated -= counter;
            UnityEngine.Object.Destroy(tower);
            UnityEngine.Object.Destroy(prefab);

            // A fog plane placed in the scene.
            Console.WriteLine("== Fog plane");
            var fogSettings = ScriptableObject.CreateInstance<FogSettings>();
            fogSettings.textureScale = new float2(1, 1); fogSettings.tilt = 0.5f; fogSettings.fill = 0.75f; fogSettings.padding = new float2(0.25f, 0);
            fogSettings.instanceCount = 2; fogSettings.instanceDensity = 0.5f; fogSettings.groundOffset = 0.1f; fogSettings.animationSpeed = 1;
            fogSettings.color1 = new Color(1, 1, 1, 0.5f); fogSettings.color2 = new Color(0.6f, 0.7f, 0.8f, 0.25f);
            var fog = new GameObject("Fog plane");
            // Unity defers Awake and OnEnable of a component added to an inactive object until
            // activation, so _settings and _tileSize are written before the behaviour first runs.
            // No MeshFilter is added here, yet one is read after activation.
            fog.SetActive(false);
            var plane = fog.AddComponent<SimpleFogPlaneBehavior>();
            Set(plane, "_settings", fogSettings);
            Set(plane, "_tileSize", new float2(2, 2));
            fog.SetActive(true);
            var fogMesh = fog.GetComponent<MeshFilter>().mesh;
            // The triangle count is the index count over three, so 12 indices make 4 triangles.
            Console.WriteLine($"vertices {fogMesh.vertexCount}, triangles {fogMesh.triangles.Length / 3}, bounds center {fogMesh.bounds.center} size {fogMesh.bounds.size}");
            Console.WriteLine("vertices: " + string.Join(" ", fogMesh.vertices.Select(v => v.ToString())));
            Console.WriteLine("triangles: " + string.Join(" ", fogMesh.triangles));
            Console.WriteLine("colours: " + string.Join(" ", fogMesh.colors.Select(C).Distinct()));
            UnityEngine.Object.Destroy(fog);

            // A stamp: dark pixels lay road 1, bright ones road 2, transparent ones nothing.
            Console.WriteLine("== Stamp");
            var texture = new Texture2D(5, 3) { name = "Crossing" };
            string[] rows = { "..#..", "#####", "..o.." }; // top row first
            for (var y = 0; y < 3; y++)
            for (var x = 0; x < 5; x++)
            {
                // Texture rows count from the bottom, so y = 0 takes rows[2], '..o..', and y = 2
                // takes rows[0], keeping the array's first row on top.
                var c = rows[2 - y][x];
                texture.SetPixel(x, y, c == '#' ? new Color(0.1f, 0.1f, 0.1f) : c == 'o' ? Color.white : new Color(0, 0, 0, 0));
            }
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0, 0, 5, 3), new Vector2(0.5f, 0.5f));
            // Integer halves, so a 7 by 5 map gives (3, 2).
            var center = new int2(provider.Width / 2, provider.Height / 2);
            // The value and blocking arrays are parallel, one entry per road value; the printed
            // list marks the updates that came out blocking.
            var stamp = CartographyStamps.Create(sprite, CartographyValueType.Road, center, new byte[] { 1, 2 }, new[] { true, false }, CartographyValueUpdateMode.Overwrite, null);
            Console.WriteLine($"stamp at {center}: {stamp.Length} updates " + string.Join(" ", stamp.Select(u => $"{u}{(u.isBlocking ? " blocking" : "")}")));
            // Copied so the comparison below keeps the old values even if Layer returns the live
            // layer.
            var before = provider.Layer("road").ToArray();
            // Vertex counts per chunk mesh name before the stamp; a name drawn twice keeps its
            // first entry, since ToDictionary throws on duplicate keys.
            var drawnBefore = Graphics.DrawnMeshes.Where(d => d.mesh.name.Contains("int2(")).GroupBy(d => d.mesh.name).ToDictionary(g => g.Key, g => g.First().mesh.vertexCount);
            var points = CartographyStamps.Apply(provider, stamp).ToArray();
            var road = provider.Layer("road");
            // Indexes become coordinates row by row, so with width 8, index 19 is (3, 2).
            var changed = Enumerable.Range(0, road.Length).Where(i => road[i] != before[i]).Select(i => $"({i % provider.Width}, {i / provider.Width}) {before[i]}->{road[i]}");
            Console.WriteLine($"road tiles changed: {string.Join(", ", changed)}");
            // Only the returned points that lie inside the map are passed to the renderer.
            renderer.Update(points.Where(converter.IsWithinMap).ToArray());
            RunUntil(renderer, done => renderer.ForceUpdate(done));
            // A mesh counts as changed when its name was seen before the stamp and its vertex
            // count now differs; DefaultIfEmpty prints none rather than an empty list.
            var grown = Graphics.DrawnMeshes.Where(d => drawnBefore.TryGetValue(d.mesh.name, out var n) && n != d.mesh.vertexCount)
                .Select(d => $"'{d.mesh.name}' {drawnBefore[d.mesh.name]}->{d.mesh.vertexCount}").DefaultIfEmpty("none").ToArray();
            Console.WriteLine("chunk meshes whose vertex count changed: " + string.Join(", ", grown));
            Console.WriteLine("meshes rebuilt for the stamp:");
            PrintDrawn();
        }
    }
}
