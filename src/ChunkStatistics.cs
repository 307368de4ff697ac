/*
 * Holds tile counts for a chunk, split by theme, by type and decoration within each theme, by
 * effect, by standalone decoration and by custom type. A total Count serves as the divisor for the
 * percentage getters. Create allocates all arrays at their fixed maximum sizes. Clear zeroes them
 * in place and Add accumulates another instance, so one instance can serve as a running total.
 * ToString renders every counter with its share of Count.
 */
using System;
using System.Text;

namespace Fennelia.Cartography
{
    /// <summary>
    /// The counters live in arrays, so copies of this struct share the same arrays, and Clear or
    /// Add on a copy changes the original. A default instance has null arrays, so it must come from
    /// Create before Clear, Add or ToString is used.
    /// </summary>
    [Serializable]
    public struct ChunkStatistics
    {
        /// <summary>
        /// Total tiles counted; it is set separately from the per-category sums.
        /// </summary>
        public int Count;
        
        public int[] ThemeCounts;
        /// <summary>
        /// Indexed [theme, type], so types are counted separately within each theme;
        /// DecorationCounts uses the same [theme, decoration] layout.
        /// </summary>
        public int[,] TypeCounts;
        public int[,] DecorationCounts;
        public int[] EffectCounts;
        public int[] StandaloneDecorationCounts;
        public int[] CustomTypeCounts;

        public const int MaxThemeCount = 8;
        public const int MaxTypeCount = 16;
        public const int MaxDecorationCount = 16;
        public const int MaxEffectCount = 16;
        public const int MaxStandaloneDecorationCount = 16;
        public const int MaxCustomTypeCount = 16;
        
        /// <summary>
        /// count only seeds Count; every counter starts at zero.
        /// </summary>
        public static ChunkStatistics Create(int count = 0)
        {
            return new ChunkStatistics
            {
                Count = count,
                ThemeCounts = new int[MaxThemeCount],
                TypeCounts = new int[MaxThemeCount, MaxTypeCount],
                DecorationCounts = new int[MaxThemeCount, MaxDecorationCount],
                EffectCounts = new int[MaxEffectCount],
                StandaloneDecorationCounts = new int[MaxStandaloneDecorationCount],
                CustomTypeCounts = new int[MaxCustomTypeCount]
            };
        }

        /// <summary>
        /// Resets in place instead of reallocating, so the arrays stay shared with any copies.
        /// </summary>
        public void Clear()
        {
            Count = 0;
            for (var theme = 0; theme < MaxThemeCount; theme++)
            {
                ThemeCounts[theme] = 0;
                
                for (var type = 0; type < MaxTypeCount; type++)
                    TypeCounts[theme, type] = 0;
                
                for (var decoration = 0; decoration < MaxDecorationCount; decoration++)
                    DecorationCounts[theme, decoration] = 0;
            }

            for (var effect = 0; effect < MaxEffectCount; effect++)
                EffectCounts[effect] = 0;
            
            for (var decoration = 0; decoration < MaxStandaloneDecorationCount; decoration++)
                StandaloneDecorationCounts[decoration] = 0;
            
            for (var customType = 0; customType < MaxCustomTypeCount; customType++)
                CustomTypeCounts[customType] = 0;
        }

        /// <summary>
        /// Reads a's counters through the bounds-checked getters, so any of a's indices past the
        /// maxima read as zero. Totals of 100 and 50 give a Count of 150, and every share is then
        /// computed against 150.
        /// </summary>
        public void Add(ChunkStatistics a)
        {
            Count += a.Count;
            
            for (var theme = 0; theme < MaxThemeCount; theme++)
            {
                ThemeCounts[theme] += a.GetThemeCount(theme);
                
                for (var type = 0; type < MaxTypeCount; type++)
                    TypeCounts[theme, type] += a.GetTypeCount(theme, type);

                for (var decoration = 0; decoration < MaxDecorationCount; decoration++)
                    DecorationCounts[theme, decoration] += a.GetDecorationCount(theme, decoration);
            }

            for (int index = 0; index < MaxEffectCount; index++)
                EffectCounts[index] += a.GetEffectCount(index);

            for (var decoration = 0; decoration < MaxStandaloneDecorationCount; decoration++)
                StandaloneDecorationCounts[decoration] += a.GetStandaloneDecorationCount(decoration);

            for (var customType = 0; customType < MaxCustomTypeCount; customType++)
                CustomTypeCounts[customType] += a.GetCustomTypeCount(customType);
        }

        /// <summary>
        /// Each share is count divided by Count, shown with two decimals; 50 of 200 shows as 25.00
        /// percent.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("===== Chunk Statistics ====");
            builder.AppendLine($"Count: {Count}");

            // These loops use the arrays' actual lengths, so they follow whatever shape Create
            // allocated.
            for (var theme = 0; theme < ThemeCounts.Length; theme++)
            {
                builder.AppendLine($">> Theme {theme}");
                builder.AppendLine($"Count: {this.GetThemeCount(theme)} (Value: {this.GetThemePercent(theme):P2})");

                for (var type = 0; type < TypeCounts.GetLength(1); type++)
                {
                    builder.AppendLine(
                        $"Type {type}: {this.GetTypeCount(theme, type)} (Value: "
                        + $"{this.GetTypePercent(theme, type):P2})"
                    );
                }

                for (var decoration = 0; decoration < DecorationCounts.GetLength(1); decoration++)
                {
                    builder.AppendLine(
                        $"Decoration {decoration}: {this.GetDecorationCount(theme, decoration)} (Value:"
                        + $" {this.GetDecorationPercent(theme, decoration):P2})"
                    );
                }
            }

            builder.AppendLine(">> Effects");
            for (var effect = 0; effect < EffectCounts.Length; effect++)
            {
                builder.AppendLine(
                    $"Effect {effect}: {this.GetEffectCount(effect)} (Value:"
                    + $" {this.GetEffectPercent(effect):P2})"
                );
            }

            builder.AppendLine(">> Standalone Decorations");
            for (var decoration = 0; decoration < StandaloneDecorationCounts.Length; decoration++)
            {
                builder.AppendLine(
                    $"Decoration {decoration}: {this.GetStandaloneDecorationCount(decoration)} (Value:"
                    + $" {this.GetStandaloneDecorationPercent(decoration):P2})"
                );
            }

            builder.AppendLine(">> Custom Type");
            for (var customType = 0; customType < CustomTypeCounts.Length; customType++)
            {
                builder.AppendLine(
                    $"Custom Type {customType}: {this.GetCustomTypeCount(customType)} (Value:"
                    + $" {this.GetCustomTypePercent(customType):P2})"
                );
            }

            return builder.ToString();
        }
    }
}
