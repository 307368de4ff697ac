namespace Fennelia.Cartography.Internal.Generators.Square
{
    /// <summary>
    /// Flat indices of a point and its eight neighbours in an array laid out in rows of width
    /// (north = index + width, east = index + 1). Neighbours past the array's edges are clamped
    /// to the last row or column, so every index stays inside [0, length).
    /// </summary>
    public struct Coordinate
    {
        public int center;
        public int north;
        public int northEast;
        public int east;
        public int southEast;
        public int south;
        public int southWest;
        public int west;
        public int northWest;

        public Coordinate(int index, int width, int length)
        {
            int x = index % width;
            int y = index / width;
            int maxX = width - 1;
            int maxY = (length - 1) / width;
            int left = x > 0 ? x - 1 : 0;
            int right = x < maxX ? x + 1 : maxX;
            int below = (y > 0 ? y - 1 : 0) * width;
            int above = (y < maxY ? y + 1 : maxY) * width;
            int row = y * width;
            int last = length - 1;

            center = index;
            north = Clamp(above + x, last);
            northEast = Clamp(above + right, last);
            east = Clamp(row + right, last);
            southEast = Clamp(below + right, last);
            south = Clamp(below + x, last);
            southWest = Clamp(below + left, last);
            west = Clamp(row + left, last);
            northWest = Clamp(above + left, last);
        }

        private static int Clamp(int index, int last)
        {
            return index < last ? index : last;
        }
    }
}
