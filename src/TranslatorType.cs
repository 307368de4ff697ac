namespace Fennelia.Grid
{
    /// <summary>
    /// Grid layout of a map. SQUARE and Pointy are the names some callers use for the same two layouts.
    /// </summary>
    public enum TranslatorType
    {
        Square = 0,
        Hexagonal = 1,
        SQUARE = Square,
        Pointy = Hexagonal
    }
}
