/*
 * Tests scene-level pieces: sky colour presets and scene fog, curved-world shader globals and the
 * behaviour that bends placed objects, stamps that turn sprite pixels into value updates and apply
 * them to a provider, the fog plane mesh, the baked noise texture, the map position cache, and the
 * frame-rate and layer helpers. Many of these write global state (RenderSettings, shader globals,
 * CurvedWorld), so the tests restore it in finally blocks. Set, imported from Game, fills objects
 * by field name, and Step advances StandInHost in 0.1 s ticks.
 */
using System;
using System.Linq;
using System.Reflection;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Sky;
using Packages.Cartography.Fog;
using Packages.Cartography.Runtime.Common.Internal;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using static Example.Game;

namespace Cartography.Tests
{
    public class SceneTests
    {
        private static CurvedWorld.Settings Curve(bool on, float curve, float stop = 10) => new() { enable = on, stop = stop, curve = curve };

        private static void Step(float seconds)
        {
            // The loop runs until the sum passes seconds, so Step(2.1f) takes about 21 or 22
            // ticks, depending on float rounding.
            for (var t = 0f; t < seconds; t += 0.1f) StandInHost.Step(0.1f);
        }

        [Fact]
        public void SkyRendererWritesPresetsIntoItsOwnMaterialAndTheSceneFog()
        {
            var fog = RenderSettings.fogColor;
            Color blue = new(0, 0, 1), gray = new(0.5f, 0.5f, 0.5f);
            // Five distinct colours, red 0.125 to 0.625, so each shader property can be told
            // apart.
            var c = Enumerable.Range(1, 5).Select(i => new Color(i / 8f, 1, 0)).ToArray();
            try
            {
                var day = ScriptableObject.CreateInstance<SkyColor>();
                Set(day, "_dark", blue); Set(day, "_cloudBright", Color.white); Set(day, "_fog", gray); Set(day, "_wind", 0.5f);
                var shared = new Material(Shader.Find("Sky"));
                var sky = new SkyRenderer(new SkySettings { Material = shared, DefaultColor = day });
                // The default preset is applied on construction: _dark goes to _SkyColorShadow and
                // _fog goes to the scene fog.
                Assert.Equal(blue, sky.material.GetColor("_SkyColorShadow"));
                Assert.Equal(gray, RenderSettings.fogColor);

                sky.SetColor(new SkyColorStruct(c[0], c[1], c[2], c[3], c[4], 2f));
                var m = sky.material;
                // SetColor fills the five colour properties in the order of its arguments, and the
                // sixth argument becomes _Speed.
                Assert.Equal(c, new[] { "_SkyColorShadow", "_SkyColorHighlight", "_CloudColorShadow", "_CloudColorHighlight", "_FogColor" }.Select(m.GetColor));
                Assert.Equal(2f, m.GetFloat("_Speed"));
                Assert.Equal(c[4], RenderSettings.fogColor);
                // The material given in the settings stays untouched, so the renderer writes into
                // a material of its own.
                Assert.False(shared.HasProperty("_SkyColorShadow"));

                // ResetColor reapplies the default preset, including its _wind value as _Speed.
                sky.ResetColor();
                Assert.Equal(blue, m.GetColor("_SkyColorShadow"));
                Assert.Equal(0.5f, m.GetFloat("_Speed"));
                Assert.Equal(gray, RenderSettings.fogColor);
            }
            finally { RenderSettings.fogColor = fog; }
        }

        [Fact]
        public void CurvedWorldTogglesTheKeywordAndPublishesOnlyChangedCurves()
        {
            var fired = 0;
            Action count = () => fired++;
            CurvedWorld.OnUpdated += count;
            try
            {
                var curve = Curve(true, 2);
                // A second Update with equal settings publishes nothing, which is why fired stays
                // at 1.
                CurvedWorld.Update(curve);
                CurvedWorld.Update(curve);
                Assert.Equal(1, fired);
                Assert.True(Shader.IsKeywordEnabled("_CURVEDWORLD"));
                // The global vector carries (0, stop, curve, 0).
                Assert.Equal(new Vector4(0, 10, 2, 0), Shader.GetGlobalVector("_GlobalCurvedWorld"));
                // The asserted drops, 0.5 at z 5 and 0.08 at z 2 with curve 2, both equal curve ·
                // z² / 100. A point behind (z −3) does not move.
                Assert.Equal(new Vector3(1, 1 - 0.5f, 5), CurvedWorld.Translate(new Vector3(1, 1, 5)));
                Assert.Equal(-0.08f, CurvedWorld.Translate(new Vector3(0, 0, 2)).y, 5);
                Assert.Equal(0f, CurvedWorld.Translate(new Vector3(0, 0, -3)).y);

                curve.enable = false;
                // Turning the curve off clears the keyword and makes Translate the identity, but
                // with an unchanged curve nothing is published.
                CurvedWorld.Update(curve);
                Assert.False(Shader.IsKeywordEnabled("_CURVEDWORLD"));
                Assert.Equal(new Vector3(0, 0, 10), CurvedWorld.Translate(new Vector3(0, 0, 10)));
                Assert.Equal(1, fired);

                // A changed curve is published and written to the global vector even while the
                // curve is off.
                CurvedWorld.Update(Curve(false, 4));
                Assert.Equal(2, fired);
                Assert.Equal(new Vector4(0, 10, 4, 0), Shader.GetGlobalVector("_GlobalCurvedWorld"));
            }
            finally
            {
                CurvedWorld.OnUpdated -= count;
                // Puts the curve back to off with curve 0 and stop 1 for later tests.
                CurvedWorld.Update(Curve(false, 0, 1));
            }
        }

        [Fact]
        public void TranslatorKeepsAPlacedObjectBentAndLeavesWhenTheCurveIsOff()
        {
            var prefab = StandInHost.CreatePrefab("Tree");
            var bent = UnityEngine.Object.Instantiate(prefab);
            var flat = UnityEngine.Object.Instantiate(prefab);
            try
            {
                CurvedWorld.Update(Curve(true, 2));
                bent.transform.position = new Vector3(1, 1, 5);
                bent.AddComponent<CurvedWorldTranslatorBehavior>().Offset = 0.25f;
                // Adding the behaviour bends the object at once: 1 − 2 · 25 / 100 = 0.5. The
                // offset is not applied yet.
                Assert.Equal(new Vector3(1, 0.5f, 5), bent.transform.position);
                Step(2.1f);
                // With curve 4 the drop at z 5 is 4 · 25 / 100 = 1, so 1 − 1 + 0.25 = 0.25.
                CurvedWorld.Update(Curve(true, 4));
                Assert.Equal(new Vector3(1, 0.25f, 5), bent.transform.position); // dropped 1, then lifted by its offset

                CurvedWorld.Update(Curve(false, 2));
                // With the curve off the object goes back to its height plus the offset: 1 + 0.25.
                Assert.Equal(new Vector3(1, 1.25f, 5), bent.transform.position);

                flat.transform.position = new Vector3(2, 3, 8);
                flat.AddComponent<CurvedWorldTranslatorBehavior>().Offset = 0.5f;
                Step(2.1f);
                // With no curve active the behaviour removes itself after the steps and leaves the
                // object raised by its offset: 3 + 0.5.
                Assert.Null(flat.GetComponent<CurvedWorldTranslatorBehavior>());
                Assert.Equal(new Vector3(2, 3.5f, 8), flat.transform.position);
            }
            finally
            {
                CurvedWorld.Update(Curve(false, 0, 1));
                UnityEngine.Object.Destroy(bent);
                UnityEngine.Object.Destroy(flat);
                UnityEngine.Object.Destroy(prefab);
            }
        }

        // A 6x4 texture; the sprite is its 3x2 part at (2, 1): dark, mid and white pixels, one transparent.
        private static Sprite CreateStampSprite()
        {
            var texture = new Texture2D(6, 4);
            for (var x = 0; x < 6; x++)
            for (var y = 0; y < 4; y++)
                texture.SetPixel(x, y, Color.black);
            texture.SetPixel(2, 1, new Color(0.2f, 0.2f, 0.2f));
            texture.SetPixel(3, 1, new Color(0.5f, 0.5f, 0.5f));
            texture.SetPixel(4, 1, Color.white);
            texture.SetPixel(2, 2, new Color(1, 1, 1, 0));
            // The rect covers x 2 to 4 and y 1 to 2, so five of its six pixels are opaque: row 1
            // holds dark, mid and white, and row 2 holds one transparent pixel and two black ones.
            return Sprite.Create(texture, new Rect(2, 1, 3, 2), new Vector2(0.5f, 0.5f));
        }

        [Fact]
        public void StampsTurnOpaquePixelsIntoUpdatesAroundAPosition()
        {
            var sprite = CreateStampSprite();
            var single = CartographyStamps.Create(sprite, CartographyValueType.Road, new int2(5, 5), 7, true);
            // Sprite pixel x 2 to 4 maps to 4 to 6 and y 1 to 2 maps to 4 to 5 around (5,5). (4,5)
            // is missing because it is the transparent pixel.
            Assert.Equal(new[] { new int2(4, 4), new int2(5, 4), new int2(5, 5), new int2(6, 4), new int2(6, 5) }, single.Select(u => u.position));
            Assert.All(single, u => Assert.True(u.value == 7 && u.isBlocking && u.mode == CartographyValueUpdateMode.Overwrite && u.type == CartographyValueType.Road));

            var data = new byte[] { 4 };
            var graded = CartographyStamps.Create(sprite, CartographyValueType.Decoration, new int2(5, 5), new byte[] { 1, 2, 3 }, new[] { true }, CartographyValueUpdateMode.IfSpecific, data);
            // Brightness picks the entry: black and dark take 1, mid takes 2 and white takes 3.
            Assert.Equal(new byte[] { 1, 2, 1, 3, 1 }, graded.Select(u => u.value));
            // The blocking array has one entry, so only pixels that take the first value block;
            // the rest do not.
            Assert.Equal(new[] { true, false, true, false, true }, graded.Select(u => u.isBlocking));
            Assert.All(graded, u => Assert.True(u.modeData == data && u.mode == CartographyValueUpdateMode.IfSpecific));
            // A null sprite yields no updates rather than an exception.
            Assert.Empty(CartographyStamps.Create(null, CartographyValueType.Road, int2.zero, 1, false));

            // Through the provider: water and puddles keep roads out, a puddle decoration stays out of water.
            var provider = new MapProvider("square 8 8");
            provider.SetWater(new int2(6, 4), 1);
            provider.SetDecoration(new int2(5, 5), 6);
            var touched = CartographyStamps.Apply(provider, single);
            // Apply reports every position it was given, including those where the road was
            // refused.
            Assert.Equal(single.Select(u => u.position), touched);
            // Road stays 0 at (5,5), which holds decoration 6, and at (6,4), which holds water.
            Assert.Equal(new byte[] { 7, 7, 0, 0, 7 }, single.Select(u => provider.GetRoad(u.position)));
            CartographyStamps.Apply(provider, new[] { new CartographyValueUpdate { type = CartographyValueType.Decoration, position = new int2(6, 4), value = 6 } });
            // Decoration 6 is refused on the wet tile.
            Assert.Equal(0, provider.GetDecoration(new int2(6, 4)));
        }

        // Value 5 in each mode (Overwrite, IfEmpty, IfSpecific {3}, IfNotEmpty, InheritTheme) on an empty tile and a
        // filled one (the layer at 3, decoration 1); X: the mode is refused.
        [Theory]
        [InlineData(CartographyValueType.Theme, "5X0X5", "5X5X5")]
        [InlineData(CartographyValueType.Type, "5X0X5", "5X5X5")]
        [InlineData(CartographyValueType.Decoration, "55005", "53555")]
        [InlineData(CartographyValueType.Road, "55005", "53555")]
        [InlineData(CartographyValueType.StandaloneDecorations, "55005", "53555")]
        [InlineData(CartographyValueType.Effects, "55005", "53555")]
        [InlineData(CartographyValueType.Water, "55005", "53555")]
        public void ApplyFollowsTheUpdateModeForEachLayer(CartographyValueType type, string onEmpty, string onFilled)
        {
            // Layer names are indexed in the enum's order, so the cast picks the matching layer.
            var layer = new[] { "theme", "type", "decoration", "road", "standalonedecoration", "effect", "water" }[(int)type];
            foreach (var (filled, expected) in new[] { (false, onEmpty), (true, onFilled) })
            {
                var actual = "";
                for (var mode = 0; mode < 5; mode++)
                {
                    // A fresh provider for each mode keeps one mode's result from leaking into the
                    // next.
                    var provider = new MapProvider("square 2 2");
                    if (filled)
                    {
                        provider.SetDecoration(new int2(1, 0), 1);
                        // Index 1 is (1,0) in the row-major 2 × 2 layout.
                        provider.Layer(layer)[1] = 3;
                    }
                    var update = new CartographyValueUpdate { type = type, mode = (CartographyValueUpdateMode)mode, position = new int2(1, 0), value = 5, modeData = new byte[] { 3 } };
                    var error = Record.Exception(() => CartographyStamps.Apply(provider, new[] { update }));
                    // A refused mode records X, otherwise the digit left in the layer. For
                    // example, decoration on a filled tile gives 53555: IfEmpty keeps 3, and
                    // IfSpecific {3} replaces the 3.
                    actual += error is InvalidOperationException ? 'X' : (char)('0' + provider.Layer(layer)[1]);
                }
                Assert.Equal(expected, actual);
            }
        }

        [Fact]
        public void FogPlaneBuildsItsTileMeshFromTheSettingsWhenEnabled()
        {
            var settings = ScriptableObject.CreateInstance<FogSettings>();
            settings.textureScale = new float2(1, 1); settings.padding = new float2(0.5f, 0); settings.fill = 0.75f;
            settings.instanceCount = 3; settings.instanceDensity = 0.5f; settings.groundOffset = 0.1f;
            settings.color1 = settings.color2 = new Color(1, 1, 1, 0.8f);
            var fog = new GameObject("Fog");
            try
            {
                // Fields are set while the object is inactive, so enabling it builds the mesh from
                // them.
                fog.SetActive(false);
                var plane = fog.AddComponent<SimpleFogPlaneBehavior>();
                Set(plane, "_settings", settings);
                Set(plane, "_alphaMultiplier", 0.5f);
                Set(plane, "_densityMultiplier", 2f);
                fog.SetActive(true);

                var mesh = fog.GetComponent<MeshFilter>().mesh;
                // Three instances of 6 vertices and 2 triangles each give 18 and 6.
                Assert.Equal(18, mesh.vertexCount);
                Assert.Equal(6, mesh.triangles.Length / 3);
                Assert.True(Vector3.Distance(new Vector3(0, 1.1f, 0), mesh.bounds.center) < 1e-5f);
                Assert.True(Vector3.Distance(new Vector3(2, 2, 1), mesh.bounds.size) < 1e-5f);
                // Vertex alpha is the colour's 0.8 times the alpha multiplier 0.5.
                Assert.All(mesh.colors, c => Assert.Equal(0.4f, c.a, 5));
            }
            finally { UnityEngine.Object.Destroy(fog); }
        }

        [Fact]
        public void NoiseGeneratorBakesFourLayersAndSamplesThemAsSignedOffsets()
        {
            var settings = new NoiseSettings();
            Set(settings, "_resolution", 8); Set(settings, "_globalScale", 1f); Set(settings, "_globalStrength", 2f);
            var strengths = new[] { 1, 0.5f, 0, 2 };
            for (var i = 0; i < 4; i++) Set(settings, $"_noise{i + 1}", new NoiseLayerSettings { Scale = i < 3 ? 3 : 5, Strength = strengths[i] });
            var generator = new NoiseGenerator(settings);
            var texture = (Texture2D)generator.Texture;
            var texel = texture.GetPixel(3, 5);
            // Red is layer 1 sampled at pixel × scale / resolution: (3 · 3 / 8, 5 · 3 / 8).
            Assert.Equal(Mathf.PerlinNoise(3 * 3 / 8f, 5 * 3 / 8f), texel.r, 0.003f);
            // Layers 1 and 2 share a scale; the offset keeps them apart.
            Assert.Equal(Mathf.PerlinNoise(0.5f + 3 * 3 / 8f, 5 * 3 / 8f), texel.g, 0.003f);
            Assert.Equal(Mathf.PerlinNoise(0.25f + 3 * 5 / 8f, 0.75f + 5 * 5 / 8f), texel.a, 0.003f);

            var sample = generator.Sample(new Vector3(3.5f, 9, 5.5f));
            // Each channel becomes (texel − 0.5) × layer strength × global strength: 1 × 2, 0.5 ×
            // 2, 0, 2 × 2. World y is ignored.
            Assert.Equal(new Vector4((texel.r - 0.5f) * 2, (texel.g - 0.5f) * 1, 0, (texel.a - 0.5f) * 4), sample);
            Assert.Equal(sample, generator.Sample(new Vector2(3.5f, 5.5f)));
            // Shifting by the resolution of 8 in either direction samples the same texel, so the
            // texture repeats.
            Assert.Equal(sample, generator.Sample(3.5f + 8, 5.5f - 8));

            Set(settings, "_resolution", 0);
            // A resolution of 0 still gives a 2-pixel-wide texture.
            Assert.Equal(2, new NoiseGenerator(settings).Texture.width);
        }

        [Fact]
        public void MapPositionCacheKeepsOneValuePerCellAndTracksChanges()
        {
            var cache = new MapPositionCache(4, 3);
            var cost = cache.TravelCost;
            Assert.True(cost.IsDirty);
            // A new layer starts dirty; the flag is cleared so the writes below can be seen to set
            // it.
            cost.IsDirty = false;
            cost.SetValue(new Vector2Int(1, 2), 5f);
            cost.SetValue(new Vector2Int(2, 1), 7f);
            Assert.True(cost.IsDirty);
            Assert.Equal(5f, cost.GetValue(new Vector2Int(1, 2)));

            cost.IsDirty = false;
            cost.SetValue(new Vector2Int(4, 0), 9f);
            // x 4 lies outside width 4, so the write is dropped and does not mark the layer dirty.
            Assert.False(cost.IsDirty);
            // Reads outside the map give 0.
            Assert.Equal(0f, cost.GetValue(new Vector2Int(-1, 0)));

            cache.SetMapSize(new Vector2Int(4, 3));
            // Resizing to the same size keeps the layer instance and its values.
            Assert.Same(cost, cache.TravelCost);
            Assert.Equal(7f, cost.GetValue(new Vector2Int(2, 1)));
            cost.SetMapSize(new Vector2Int(6, 2));
            // After the layer is resized to 6 × 2, (3,1) reads 0.
            Assert.Equal(0f, cost.GetValue(new Vector2Int(3, 1)));

            cache.SetMapSize(new Vector2Int(5, 5));
            // A different size replaces the layer with a new instance.
            Assert.NotSame(cost, cache.TravelCost);
            Assert.Equal((5, 5), (cache.TravelCost.Width, cache.Height));
        }

        [Fact]
        public void FrameRateAndLayerHelpers()
        {
            try
            {
                Application.targetFrameRate = 30;
                Assert.Equal(30, FramerateTools.targetFramerate);
                // The frame time is in milliseconds: 1000 / 30 ≈ 33.333.
                Assert.Equal(1000f / 30f, FramerateTools.targetFrametime, 3);
                Application.targetFrameRate = 0;
                StandInHost.SetScreen(1920, 1080, 144);
                // With no target set (0), the screen refresh rate of 144 is used.
                Assert.Equal(144, FramerateTools.targetFramerate);
            }
            finally
            {
                Application.targetFrameRate = -1;
                StandInHost.SetScreen(1920, 1080, 60);
            }
            // ConvertToLayer gives the index of the highest set bit: 1 gives 0, 8 gives 3, 256
            // gives 8 and 0b1010 gives 3. −8 has the sign bit set and gives 31, and 0 also gives
            // 31.
            Assert.Equal(new[] { 0, 3, 8, 3, 31, 31 }, new[] { 1, 8, 256, 0b1010, 0, -8 }.Select(SingleLayerUtility.ConvertToLayer));
        }
    }
}
