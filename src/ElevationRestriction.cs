namespace Fennelia.Cartography
{
    /// <summary>
    /// None is 0, so a default GridPoint applies no elevation restriction.
    /// </summary>
    public enum ElevationRestriction
    {
        None,

        /// <summary>
        /// Restricts the line of height from the first tile encountered.
        /// </summary>
        FromFirst,

        /// <summary>
        /// Restricts the line of height from the highest tile encountered.
        /// </summary>
        FromHighest,

        /// <summary>
        /// Restricts the line of height from the lowest tile encountered.
        /// </summary>
        FromLowest,
    }
}
