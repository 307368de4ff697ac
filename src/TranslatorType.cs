namespace Fennelia.Grid
{
    /// <summary>
    /// Grid layout of a map. SQUARE and Pointy are older names of the same two layouts.
    /// </summary>
    public enum TranslatorType
    {
        Square = 0,
        Hexagonal = 1,
        SQUARE = Square,
        Pointy = Hexagonal
    }
}
