/*
 * Parses a text map into one byte array per layer and answers the rendering package's queries from
 * them. The constructor creates every named layer zero-filled, fills the blocks the file gives
 * with rows flipped so that y grows northward, and paints a small colour texture per theme. Point
 * getters clamp to the map edge, index getters read the array directly, and setters drop writes
 * outside the map. Brush getters look up the public dictionaries by "layer:value" keys and return
 * an empty array when nothing is registered. The grid overlay shares this storage through Layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography;
using Fennelia.Cartography.Internal.ChunkBrushes;
using Fennelia.Cartography.Internal.TileBrushes;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's part: the map read from a text file, handed to the package as its provider.
    /// File: a line "square|hexagonal WIDTH HEIGHT", then per layer a line with the layer's name
    /// followed by HEIGHT rows of WIDTH characters, the first row being the northern edge.
    /// A character is a value: '.' or '0' is 0, '1'..'9', then 'a'..'z' for 10..35. A layer
    /// that is not given is all 0. Lines starting with '#' are comments.
    /// </summary>
    public class MapProvider : ICartographyVisualProvider
    {
        /// <summary>
        /// Each name gets a zeroed Width * Height array in the constructor, so the getters for a
        /// layer missing from the file read 0.
        /// </summary>
        public static readonly string[] LayerNames =
        {
            "elevation", "theme", "type", "customtype", "decoration", "effect", "water",
            "standalonedecoration", "variation", "road", "bridge",
        };

        /// <summary>
        /// Two themes of eight types fix the texture layout at 2 * 8 * 4 = 64 slices, the depth of
        /// the array Game.CreateSettings builds.
        /// </summary>
        public const int Themes = 2;
        public const int TypesPerTheme = 8;

        /// <summary>
        /// Keyed by lower-case block name. Each array is row-major with index y * Width + x, and y
        /// = 0 is the southern row.
        /// </summary>
        private readonly Dictionary<string, byte[]> _layers = new();
        private readonly Texture2D[] _themeTextures;
        /// <summary>
        /// Read by GetCustomTypeColor; its length is customTypeCount, so only indices 0 and 1 are
        /// valid.
        /// </summary>
        private readonly Color[] _customTypeColors = { new Color(0.8f, 0.2f, 0.8f), new Color(1f, 0.6f, 0f) };

        public TranslatorType Type { get; }
        public int Width { get; }
        public int Height { get; }
        public Action OnReload { get; set; }
        public Action<int2[]> OnPositionChanged { get; set; }

        /// <summary>Brushes per layer value, filled by the game's assets (empty unless set).</summary>
        public readonly Dictionary<string, TileBrush[]> TileBrushes = new();
        public readonly Dictionary<string, ChunkBrush[]> ChunkBrushes = new();
        public readonly Dictionary<string, WorldBrush[]> WorldBrushes = new();

        public MapProvider(params string[] fileLines)
        {
            // Lines are trimmed before the '#' test, so indented comments are dropped too. Blank
            // lines are skipped everywhere, including between the rows of a block.
            var lines = fileLines.Select(l => l.Trim()).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToList();
            var header = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only "hexagonal", in any letter case, selects the hexagonal translator; any other
            // word gives Square. A header of fewer than three words throws.
            Type = header[0].ToLowerInvariant() == "hexagonal" ? TranslatorType.Hexagonal : TranslatorType.Square;
            Width = int.Parse(header[1]);
            Height = int.Parse(header[2]);
            foreach (var name in LayerNames)
                _layers[name] = new byte[Width * Height];
            // Each block is its name line plus Height rows, hence the step of Height + 1. A block
            // cut short by the end of the file throws when its missing rows are read.
            for (var i = 1; i < lines.Count; i += Height + 1)
            {
                // Layer creates the array for a name not in LayerNames, which is how a block such
                // as "grid" gets stored.
                var layer = Layer(lines[i].ToLowerInvariant());
                for (var row = 0; row < Height; row++)
                {
                    var text = lines[i + 1 + row].Trim();
                    // Characters past Width are ignored and a shorter row throws. File row 0 goes
                    // to y = Height - 1, so with Height 3, rows 0, 1 and 2 fill y = 2, 1 and 0.
                    for (var x = 0; x < Width; x++)
                        layer[(Height - 1 - row) * Width + x] = Parse(text[x]);
                }
            }

            // Placeholder theme art: one colour per type (rows) and decoration (columns).
            _themeTextures = new Texture2D[Themes];
            for (var theme = 0; theme < Themes; theme++)
            {
                _themeTextures[theme] = new Texture2D(4, TypesPerTheme);
                // Pixel (decoration, type) gets red 0.2 + 0.6 * theme, green 0.1 * type and blue
                // 0.2 * decoration; theme 1, type 3, decoration 2 is (0.8, 0.3, 0.4). Apply
                // uploads the pixels once all 32 are set.
                for (var type = 0; type < TypesPerTheme; type++)
                for (var decoration = 0; decoration < 4; decoration++)
                    _themeTextures[theme].SetPixel(decoration, type, new Color(0.2f + 0.6f * theme, 0.1f * type, 0.2f * decoration));
                _themeTextures[theme].Apply();
            }
        }

        /// <summary>
        /// Only '.', digits and lower-case letters give 0..35; any other character is not rejected,
        /// and its offset from 'a' is cast to byte. Format inverts 0..35: 0 gives '.', 10 gives 'a'
        /// and 35 gives 'z'.
        /// </summary>
        public static byte Parse(char c) => c == '.' ? (byte)0 : char.IsDigit(c) ? (byte)(c - '0') : (byte)(c - 'a' + 10);
        public static char Format(int value) => value == 0 ? '.' : value < 10 ? (char)('0' + value) : (char)('a' + value - 10);

        /// <summary>A block of the file by name (the layers above, or any other block a game adds).</summary>
        public byte[] Layer(string name) => _layers.TryGetValue(name, out var layer) ? layer : _layers[name] = new byte[Width * Height];

        /// <summary>
        /// Each coordinate is clamped separately. On a 4 by 3 map, (-1, 5) reads tile (0, 2) at
        /// index 8, and (9, 1) reads tile (3, 1) at index 7.
        /// </summary>
        private int Index(int2 point) => math.clamp(point.y, 0, Height - 1) * Width + math.clamp(point.x, 0, Width - 1);
        /// <summary>
        /// Index overloads go straight to the array, so an index outside 0..Width * Height - 1
        /// throws.
        /// </summary>
        private byte Get(string layer, int index) => _layers[layer][index];
        // Reads beyond the edges give the edge tile (the package reads there); writes there are ignored.
        private void Set(string layer, int2 point, byte value) { if (point.x >= 0 && point.y >= 0 && point.x < Width && point.y < Height) _layers[layer][Index(point)] = value; }

        /// <summary>
        /// All eleven layers follow one pattern: the int2 getter clamps through Index, the int
        /// getter does not clamp, and the setter ignores points off the map.
        /// </summary>
        public byte GetElevation(int2 point) => Get("elevation", Index(point));
        public byte GetElevation(int index) => Get("elevation", index);
        public void SetElevation(int2 point, byte value) => Set("elevation", point, value);
        public byte GetTheme(int2 point) => Get("theme", Index(point));
        public byte GetTheme(int index) => Get("theme", index);
        public void SetTheme(int2 point, byte value) => Set("theme", point, value);
        public byte GetType(int2 point) => Get("type", Index(point));
        public byte GetType(int index) => Get("type", index);
        public void SetType(int2 point, byte value) => Set("type", point, value);
        public byte GetCustomType(int2 point) => Get("customtype", Index(point));
        public byte GetCustomType(int index) => Get("customtype", index);
        public void SetCustomType(int2 point, byte value) => Set("customtype", point, value);
        public byte GetDecoration(int2 point) => Get("decoration", Index(point));
        public byte GetDecoration(int index) => Get("decoration", index);
        public void SetDecoration(int2 point, byte value) => Set("decoration", point, value);
        public byte GetEffect(int2 point) => Get("effect", Index(point));
        public byte GetEffect(int index) => Get("effect", index);
        public void SetEffect(int2 point, byte value) => Set("effect", point, value);
        public byte GetWater(int2 point) => Get("water", Index(point));
        public byte GetWater(int index) => Get("water", index);
        public void SetWater(int2 point, byte value) => Set("water", point, value);
        public byte GetStandaloneDecoration(int2 point) => Get("standalonedecoration", Index(point));
        public byte GetStandaloneDecoration(int index) => Get("standalonedecoration", index);
        public void SetStandaloneDecoration(int2 point, byte value) => Set("standalonedecoration", point, value);
        public byte GetVariation(int2 point) => Get("variation", Index(point));
        public byte GetVariation(int index) => Get("variation", index);
        public void SetVariation(int2 point, byte value) => Set("variation", point, value);
        public byte GetRoad(int2 point) => Get("road", Index(point));
        public byte GetRoad(int index) => Get("road", index);
        public void SetRoad(int2 point, byte value) => Set("road", point, value);
        public byte GetBridge(int2 point) => Get("bridge", Index(point));
        public byte GetBridge(int index) => Get("bridge", index);
        public void SetBridge(int2 point, byte value) => Set("bridge", point, value);
        /// <summary>
        /// Tint, colour index, brush permission and seed offset are constants: white, 0, allowed
        /// everywhere and zero. Their setters store nothing.
        /// </summary>
        public float3 GetTintColor(int2 point) => new float3(1, 1, 1);
        public float3 GetTintColor(int index) => new float3(1, 1, 1);
        public void SetTintColor(int2 point, float3 value) { }
        public int GetColorIndex(int2 point) => 0;
        public int GetColorIndex(int index) => 0;
        public void SetColorIndex(int2 point, int value) { }
        public bool GetAllowBrushes(int index) => true;
        public int2 GetSeedOffset() => int2.zero;

        // Texture array: four slices per theme/type slot (ground, lower ground, cliff, lower cliff), then the
        // custom types; roads and water reuse the lower slices.
        public int TypesPerThemeCount => TypesPerTheme;
        /// <summary>
        /// Example: theme 1, type 2 gives (1 * 8 + 2) * 4 = 40, so its four slices are 40..43.
        /// </summary>
        public int GetTerrainTextureIndex(byte theme, byte type) => (theme * TypesPerTheme + type) * 4;
        /// <summary>
        /// Custom type 1 maps to slice 0 and custom type 2 to slice 1.
        /// </summary>
        public int GetTerrainCustomTextureIndex(byte customType) => customType - 1;
        public TextureSet GetTextureSet(byte theme, byte type, byte road)
        {
            // The road value is not used. The set is built from the slot and its next three
            // slices, with slot + 3 passed twice.
            var slot = GetTerrainTextureIndex(theme, type);
            return new TextureSet(slot, slot + 2, slot + 1, slot + 3, slot + 3);
        }

        // Minimap
        public int themeCount => Themes;
        public int maxThemeCount => Themes;
        public Texture2D GetThemeTexture(int theme) => _themeTextures[theme];
        /// <summary>
        /// Reads go through the clamping point getters, so a point off the map describes the
        /// nearest edge tile.
        /// </summary>
        public MinimapTile GetTile(int2 point) => new MinimapTile
        {
            theme = GetTheme(point), type = GetType(point), decoration = GetDecoration(point), customType = GetCustomType(point),
        };
        public int customTypeCount => _customTypeColors.Length;
        public Color GetCustomTypeColor(int index) => _customTypeColors[index];

        // Brushes: looked up by "layer:value" keys that the game fills.
        private T[] Find<T>(Dictionary<string, T[]> brushes, string key) => brushes.TryGetValue(key, out var found) ? found : Array.Empty<T>();
        /// <summary>
        /// Each key joins a layer name and a byte value, so effect 1 becomes "effect:1". The type,
        /// decoration and water lookups leave the theme, and for decorations the type, out of the
        /// key, so one registration serves them all. Stored arrays are returned as they are.
        /// </summary>
        public ChunkBrush[] GetThemeChunkBrushes(byte theme) => Find(ChunkBrushes, $"theme:{theme}");
        public WorldBrush[] GetThemeWorldBrushes(byte theme) => Find(WorldBrushes, $"theme:{theme}");
        public TileBrush[] GetTypeTileBrushes(byte theme, byte type) => Find(TileBrushes, $"type:{type}");
        public TileBrush[] GetCustomTypeTileBrushes(byte customType) => Find(TileBrushes, $"customtype:{customType}");
        public ChunkBrush[] GetTypeChunkBrushes(byte theme, byte type) => Find(ChunkBrushes, $"type:{type}");
        public WorldBrush[] GetTypeWorldBrushes(byte theme, byte type) => Find(WorldBrushes, $"type:{type}");
        public TileBrush[] GetDecorationTileBrushes(byte theme, byte type, byte decoration) => Find(TileBrushes, $"decoration:{decoration}");
        public ChunkBrush[] GetDecorationChunkBrushes(byte theme, byte type, byte decoration) => Find(ChunkBrushes, $"decoration:{decoration}");
        public WorldBrush[] GetDecorationWorldBrushes(byte theme, byte type, byte decoration) => Find(WorldBrushes, $"decoration:{decoration}");
        public TileBrush[] GetEffectTileBrushes(byte effect) => Find(TileBrushes, $"effect:{effect}");
        public TileBrush[] GetBridgeTileBrushes(byte bridge) => Find(TileBrushes, $"bridge:{bridge}");
        public ChunkBrush[] GetEffectChunkBrushes(byte effect) => Find(ChunkBrushes, $"effect:{effect}");
        public WorldBrush[] GetEffectWorldBrushes(byte effect) => Find(WorldBrushes, $"effect:{effect}");
        public TileBrush[] GetWaterTileBrushes(byte theme, byte water) => Find(TileBrushes, $"water:{water}");
        public ChunkBrush[] GetWaterChunkBrushes(byte theme, byte water) => Find(ChunkBrushes, $"water:{water}");
        public WorldBrush[] GetWaterWorldBrushes(byte theme, byte water) => Find(WorldBrushes, $"water:{water}");
        public TileBrush[] GetStandaloneDecorationTileBrushes(byte decoration) => Find(TileBrushes, $"standalonedecoration:{decoration}");
        public ChunkBrush[] GetStandaloneDecorationChunkBrushes(byte decoration) => Find(ChunkBrushes, $"standalonedecoration:{decoration}");
        public WorldBrush[] GetStandaloneDecorationWorldBrushes(byte decoration) => Find(WorldBrushes, $"standalonedecoration:{decoration}");
        public ChunkBrush[] GetPermanentChunkBrushes() => Find(ChunkBrushes, "permanent");
        public WorldBrush[] GetPermanentWorldBrushes() => Find(WorldBrushes, "permanent");
        public ChunkBrush[] GetCustomTypeChunkBrushes(byte customType) => Find(ChunkBrushes, $"customtype:{customType}");
        public WorldBrush[] GetCustomTypeWorldBrushes(byte customType) => Find(WorldBrushes, $"customtype:{customType}");
    }
}
