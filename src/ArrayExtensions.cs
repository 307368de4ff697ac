namespace Fennelia.Cartography
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Picks one element from the seed alone, so the same seed always gives the same element.
        /// The seed is read as unsigned, so negative seeds pick too.
        /// </summary>
        public static void GetRandom<T>(this T[] array, out T value, int seed)
        {
            value = array[(uint)seed % (uint)array.Length];
        }
    }
}
