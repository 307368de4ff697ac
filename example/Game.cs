using System;
using System.Reflection;
using Fennelia.Cartography;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's set-up and the host's frames, shared by the example and the tests: settings with
    /// placeholder materials, a camera tagged MainCamera over the map, and frames driven as Unity would.
    /// </summary>
    public static class Game
    {
        public const int ChunkSize = 6;
        public const float FrameTime = 1f / 60f;

        /// <summary>Frames as Unity runs them: time advances, the renderer draws, until the callback has fired.</summary>
        public static void RunUntil(ICartographyRenderer renderer, Action<Action> start)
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
        public static void RunFrames(ICartographyRenderer renderer, float seconds)
        {
            for (var time = 0f; time < seconds; time += FrameTime)
            {
                StandInHost.Step(FrameTime);
                renderer.Render();
            }
        }

        /// <summary>Settings as a game's asset holds them: every generator on, placeholder materials per quality level.</summary>
        public static CartographySettings CreateSettings(TranslatorType type = TranslatorType.Square)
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
        public static QualitySettings CreateQuality(string name, int layer)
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
        public static Camera CreateMainCamera(MapProvider provider)
        {
            var gameObject = new GameObject("Main Camera") { tag = "MainCamera" };
            var camera = gameObject.AddComponent<Camera>();
            camera.transform.position = new Vector3(provider.Width / 2f, math.max(provider.Width, provider.Height) * 1.5f, provider.Height / 2f);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            return camera;
        }

        /// <summary>Sets fields by name (private ones of base classes too), as deserialization does; returns the (boxed) target.</summary>
        public static object Set(object target, params object[] namesAndValues)
        {
            for (var i = 0; i < namesAndValues.Length; i += 2)
                Field(target.GetType(), (string)namesAndValues[i]).SetValue(target, namesAndValues[i + 1]);
            return target;
        }

        public static FieldInfo Field(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
                if (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is { } field)
                    return field;
            return null;
        }

        /// <summary>
        /// What Unity's asset loading leaves in serialized fields it has no value for: never null for strings,
        /// arrays, curves, gradients and [Serializable] classes (asset references stay null).
        /// </summary>
        public static T Loaded<T>(T target)
        {
            for (var type = target.GetType(); type != null && type != typeof(ScriptableObject); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var t = field.FieldType;
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) || field.GetValue(target) != null || typeof(UnityEngine.Object).IsAssignableFrom(t))
                        continue;
                    if (t == typeof(string))
                        field.SetValue(target, "");
                    else if (t.IsArray)
                        field.SetValue(target, System.Array.CreateInstance(t.GetElementType(), 0));
                    else if (t == typeof(AnimationCurve) || t == typeof(Gradient))
                        field.SetValue(target, t == typeof(Gradient) ? new Gradient() : new AnimationCurve());
                    else if (t.IsClass && t.IsDefined(typeof(SerializableAttribute)))
                        field.SetValue(target, Loaded(t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                            ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t)));
                }
            return target;
        }
    }
}
