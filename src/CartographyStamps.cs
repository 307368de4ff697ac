/*
 * Turns a sprite into a list of per-cell map updates and applies such lists to a cartography
 * provider. Create samples every opaque pixel of the sprite's rect and centres the rect on a
 * target cell. It picks one of several values by pixel brightness and collects the results in a
 * shared static list that is copied out with ToArray. Apply walks the updates in order and reads
 * the current layer value through the provider. It decides from each update's mode whether to
 * write, and returns every position it visited.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using int2 = Unity.Mathematics.int2;

namespace Fennelia.Cartography
{
    public static class CartographyStamps
    {
        /// <summary>
        /// Reused by every Create call: it is cleared at the start and copied out at the end, so
        /// each returned array is independent, but overlapping calls would mix their entries. The
        /// capacity of 1024 only presizes it.
        /// </summary>
        private static List<CartographyValueUpdate> _cachedNodes = new List<CartographyValueUpdate>(1024);

        /// <summary>
        /// Single-value form: with one value the only brightness bound is 255, so each opaque pixel
        /// becomes one Overwrite update carrying that value, with no mode data.
        /// </summary>
        public static CartographyValueUpdate[] Create(Sprite sprite, CartographyValueType type, int2 position, byte value, bool isBlocking)
        {
            return Create(sprite, type, position, new[] { value }, new[] { isBlocking }, CartographyValueUpdateMode.Overwrite, null);
        }

        /// <summary>
        /// Builds at most one update per opaque sprite pixel. values are ordered from the darkest
        /// brightness band to the brightest. blockers is matched to values by index and may be null
        /// or shorter; missing entries count as not blocking. mode and modeData are copied
        /// unchanged onto every update for Apply to interpret.
        /// </summary>
        public static CartographyValueUpdate[] Create(Sprite sprite, CartographyValueType type, int2 position, byte[] values, bool[] blockers, CartographyValueUpdateMode mode, byte[] modeData)
        {
            _cachedNodes.Clear();
            
            // A null sprite logs a warning and yields an empty array rather than throwing.
            if (sprite == null)
            {
                Debug.LogWarning("Missing stamp sprite detected");
                return _cachedNodes.ToArray();
            }
            
            // Splits 0..255 into equal brightness bands, one upper bound per value. For three
            // values the bounds are round(85), round(170) and round(255), which gives 85, 170 and
            // 255. The last bound comes out at 255, so it also catches the brightest pixels.
            var divisor = values.Select((v, index) => (byte) math.round(1f / values.Length * (index + 1) * 255)).ToArray();
            
            // textureRect is in texture pixels, so the loop reads only the sprite's region inside
            // a possibly larger texture.
            var rect = sprite.textureRect;
            var offset = new int2((int)rect.min.x, (int)rect.min.y);
            // Centre of the rect, truncated to ints; subtracting it below centres the stamp on
            // position. For a 4x4 rect at (10,20) the centre is (12,22), so the rect's bottom-left
            // pixel lands at position + (-2,-2).
            var center = new int2((int) rect.center.x, (int) rect.center.y);

            for (var x = 0; x < rect.width; x++)
            for (var y = 0; y < rect.height; y++)
            {
                var texturePixel = offset + new int2(x, y);
                var sample = sprite.texture.GetPixel(texturePixel.x, texturePixel.y);

                // Only pixels with alpha of zero or less are skipped; any partly opaque pixel
                // still produces an update.
                if (sample.a <= 0f)
                {
                    continue; // if transparent, no updates required
                }

                var targetPixel = position + (texturePixel - center);
                // Average of the RGB channels scaled to 0..255 and truncated by the byte cast. A
                // grey of 0.5 gives 127.5, which truncates to 127.
                var brightness = (byte) (255 * ((sample.r + sample.g + sample.b) / 3));

                // Takes the first band whose upper bound is at least the brightness. With bounds
                // 85, 170 and 255, a brightness of 127 skips index 0 and picks values[1], while
                // black picks values[0].
                for (var index = 0; index < values.Length; index++)
                {
                    if (brightness > divisor[index])
                    {
                        continue;
                    }
                    
                    _cachedNodes.Add(new CartographyValueUpdate
                    {
                        position = targetPixel,
                        value = values[index],
                        isBlocking = blockers != null && index < blockers.Length && blockers[index],
                        type = type,
                        mode = mode,
                        modeData = modeData
                    });
                    // Stopping at the first matching band keeps each pixel to one update.
                    break;
                }
            }

            // ToArray copies the shared list, so the caller's array survives the next Clear.
            return _cachedNodes.ToArray();
        }

        /// <summary>
        /// Applies updates in array order, so a later update at the same cell sees the effect of
        /// earlier ones. Each position is appended to the result before any check, so skipped
        /// updates and duplicate cells are included. Modes not tested in a case, such as Overwrite,
        /// write unconditionally. An exception for an invalid mode or type leaves the earlier
        /// updates already applied.
        /// </summary>
        public static List<int2> Apply(ICartographyProvider provider, CartographyValueUpdate[] values)
        {
            List<int2> positions = new List<int2>();
            
            // A cell counts as empty when its decoration, road and standalone decoration are all
            // zero. The same test serves IfEmpty and IfNotEmpty for every layer, including Effects
            // and Water.
            bool IsEmpty(int2 pos)
            {
                return provider.GetDecoration(pos) == 0 && provider.GetRoad(pos) == 0 && provider.GetStandaloneDecoration(pos) == 0;
            }
            
            for (var index = 0; index < values.Length; index++)
            {
                var data = values[index];
                positions.Add(data.position);

                switch (data.type)
                {
                    case CartographyValueType.Theme:
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                            case CartographyValueUpdateMode.IfNotEmpty:
                                // Theme and Type have no emptiness test of their own, so the
                                // presence-based modes are rejected outright.
                                throw new System.InvalidOperationException(
                                    $"The {data.mode}-mode is not applicable to the {data.type}-type");
                            case CartographyValueUpdateMode.IfSpecific:
                                // IfSpecific writes only when the cell's current value is one of
                                // the bytes in modeData, so modeData must be set for this mode.
                                if (!data.modeData.Contains(provider.GetTheme(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }
                        provider.SetTheme(data.position, data.value);
                        break;
                    case CartographyValueType.Type:
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                            case CartographyValueUpdateMode.IfNotEmpty:
                                throw new System.InvalidOperationException(
                                    $"The {data.mode}-mode is not applicable to the {data.type}-type");
                            case CartographyValueUpdateMode.IfSpecific:
                                if (!data.modeData.Contains(provider.GetType(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }
                        provider.SetType(data.position, data.value);
                        break;
                    case CartographyValueType.Decoration:
                        // Only decoration value 6 is held back by water; other decoration values
                        // are written over water cells. Here break skips the write just as
                        // continue would, because nothing follows the switch in the loop body.
                        if (data.value == 6 && provider.GetWater(data.position) > 0)
                        {
                            break; // avoid replacing anything in the real water
                        }
                        
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                                if (!IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfNotEmpty:
                                if (IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfSpecific:
                                if (!data.modeData.Contains(provider.GetDecoration(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }
                        
                        provider.SetDecoration(data.position, data.value);
                        break;
                    case CartographyValueType.Road:
                        // Roads are refused on any cell with water or with decoration 6, before
                        // the mode is considered.
                        if (provider.GetWater(data.position) > 0 || provider.GetDecoration(data.position) == 6)
                        {
                            continue; // avoid replacing anything in the water / puddles
                        }
                        
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                                if (!IsEmpty(data.position))
                                {
                                    continue;
                                }

                                break;
                            case CartographyValueUpdateMode.IfNotEmpty:
                                if (IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfSpecific:
                                if (!data.modeData.Contains(provider.GetRoad(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }

                        provider.SetRoad(data.position, data.value);
                        break;
                    case CartographyValueType.StandaloneDecorations:
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                                if (!IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfNotEmpty:
                                if (IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfSpecific:
                                if (!data.modeData.Contains(provider.GetStandaloneDecoration(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }
                        provider.SetStandaloneDecoration(data.position, data.value);
                        break;
                    case CartographyValueType.Effects:
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                                if (!IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfNotEmpty:
                                if (IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfSpecific:
                                if (!data.modeData.Contains(provider.GetEffect(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }
                        provider.SetEffect(data.position, data.value);
                        break;
                    case CartographyValueType.Water:
                        switch (data.mode)
                        {
                            case CartographyValueUpdateMode.IfEmpty:
                                if (!IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfNotEmpty:
                                if (IsEmpty(data.position))
                                {
                                    continue;
                                }
                                break;
                            case CartographyValueUpdateMode.IfSpecific:
                                if (!data.modeData.Contains(provider.GetWater(data.position)))
                                {
                                    continue;
                                }
                                break;
                        }
                        provider.SetWater(data.position, data.value);
                        break;
                    // Any type without a case here throws, after the earlier updates in the array
                    // have already been applied.
                    default:
                        throw new System.NotImplementedException($"Missing implementation for {data.type}");
                }
            }

            return positions;
        }
    }
}
