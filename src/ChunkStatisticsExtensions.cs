/*
 * Bounds-checked reads of ChunkStatistics counters and of their shares of the total. Each count
 * getter returns 0 for an index at or past its limit instead of throwing. Each percent getter
 * divides that count by Count and returns 0 when Count is zero.
 */
namespace Fennelia.Cartography
{
    public static class ChunkStatisticsExtensions
    {
        /// <summary>
        /// Only the upper bound is checked, against the constant maximum, so the index must be
        /// non-negative.
        /// </summary>
        public static int GetThemeCount(this ChunkStatistics statistics, int theme)
        {
            if (theme >= ChunkStatistics.MaxThemeCount)
            {
                return 0;
            }
            
            return statistics.ThemeCounts[theme];
        }
        
        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage: 30 of 120 tiles gives 0.25. The
        /// zero-Count guard avoids a float result of NaN or infinity.
        /// </summary>
        public static float GetThemePercent(this ChunkStatistics statistics, int theme)
        {
            if (statistics.Count == 0)
            {
                return 0;
            }
            
            return (float) statistics.GetThemeCount(theme) / statistics.Count;
        }
        
        /// <summary>
        /// Checks against the array's own dimensions rather than the constants, so it follows
        /// whatever shape the arrays were created with.
        /// </summary>
        public static int GetTypeCount(this ChunkStatistics statistics, int theme, int type)
        {
            if (theme >= statistics.TypeCounts.GetLength(0) || type >= statistics.TypeCounts.GetLength(1))
            {
                return 0;
            }
            
            return statistics.TypeCounts[theme, type];
        }

        public static float GetTypePercent(this ChunkStatistics statistics, int theme, int type)
        {
            if (statistics.Count == 0)
            {
                return 0;
            }
            
            return (float) statistics.GetTypeCount(theme, type) / statistics.Count;
        }
        
        public static int GetDecorationCount(this ChunkStatistics statistics, int theme, int decoration)
        {
            if (theme >= statistics.DecorationCounts.GetLength(0) || decoration >= statistics.DecorationCounts.GetLength(1))
            {
                return 0;
            }
            
            return statistics.DecorationCounts[theme, decoration];
        }

        public static float GetDecorationPercent(this ChunkStatistics statistics, int theme, int decoration)
        {
            if (statistics.Count == 0)
            {
                return 0;
            }
            
            return (float) statistics.GetDecorationCount(theme, decoration) / statistics.Count;
        }

        /// <summary>
        /// Like the theme getter, this is bounded by the constant rather than the array length.
        /// </summary>
        public static int GetEffectCount(this ChunkStatistics statistics, int effect)
        {
            if (effect >= ChunkStatistics.MaxEffectCount)
            {
                return 0;
            }
            
            return statistics.EffectCounts[effect];
        }

        public static float GetEffectPercent(this ChunkStatistics statistics, int effect)
        {
            if (statistics.Count == 0)
            {
                return 0;
            }
            
            return (float) statistics.GetEffectCount(effect) / statistics.Count;
        }
        
        public static int GetStandaloneDecorationCount(this ChunkStatistics statistics, int decoration)
        {
            if (decoration >= ChunkStatistics.MaxStandaloneDecorationCount)
            {
                return 0;
            }
            
            return statistics.StandaloneDecorationCounts[decoration];
        }

        public static float GetStandaloneDecorationPercent(this ChunkStatistics statistics, int decoration)
        {
            if (statistics.Count == 0)
            {
                return 0;
            }
            
            return (float) statistics.GetStandaloneDecorationCount(decoration) / statistics.Count;
        }
        
        /// <summary>
        /// Bounded by the array's own length.
        /// </summary>
        public static int GetCustomTypeCount(this ChunkStatistics statistics, int customType)
        {
            if (customType >= statistics.CustomTypeCounts.Length)
            {
                return 0;
            }
            
            return statistics.CustomTypeCounts[customType];
        }
        
        public static float GetCustomTypePercent(this ChunkStatistics statistics, int customType)
        {
            if (statistics.Count == 0)
            {
                return 0;
            }
            
            return (float) statistics.GetCustomTypeCount(customType) / statistics.Count;
        }
    }
}
