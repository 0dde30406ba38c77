namespace KingsValley1.Editor;

/// <summary>
/// A rectangle of cells. A shift selection, a copied area, the outline of a template that is
/// about to replace one — they are the same shape and the same little piece of arithmetic.
/// </summary>
public sealed record CellArea(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and bottom edges are exclusive: an area at X 2 with Width 3 holds columns 2, 3 and 4,
    /// not 5.
    /// </summary>
    public bool Contains(int x, int y) =>
        x >= X && x < X + Width && y >= Y && y < Y + Height;

    /// <summary>
    /// The smallest area holding both corners — whichever way the drag went.
    /// </summary>
    public static CellArea Between(int x0, int y0, int x1, int y1) =>
        new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0) + 1, Math.Abs(y1 - y0) + 1);
}
