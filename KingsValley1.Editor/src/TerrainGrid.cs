namespace KingsValley1.Editor;

/// <summary>
/// A level's terrain: 22 rows of Width columns, rooms side by side 32 columns apart, stored row by
/// row so cell (column, y) is at y * Width + column. Edits return a new grid.
/// </summary>
public sealed class TerrainGrid
{
    private readonly byte[] _cells;

    public TerrainGrid(int width, byte[] cells)
    {
        if (width <= 0 || cells.Length != width * LevelCodec.RoomHeight)
            throw new ArgumentException("Terrain must hold 22 rows of the given width.", nameof(cells));
        Width = width;
        _cells = [.. cells];
    }

    public int Width { get; }

    public byte this[int column, int y] => _cells[y * Width + column];

    /// <summary>Returns this same grid when the cell already holds the tile.</summary>
    public TerrainGrid With(int column, int y, byte tile) =>
        this[column, y] == tile ? this : WithCells([(column, y, tile)]);

    public TerrainGrid WithCells(IEnumerable<(int Column, int CellY, byte Tile)> changes)
    {
        var cells = _cells.ToArray();
        foreach (var (column, y, tile) in changes) cells[y * Width + column] = tile;
        return new(Width, cells);
    }

    /// <summary>Inserts a room before room <paramref name="at"/>, its cells given by shellTile(x, y).</summary>
    public TerrainGrid WithRoomInserted(int at, Func<int, int, byte> shellTile)
    {
        int width = Width + LevelCodec.RoomWidth, first = at * LevelCodec.RoomWidth;
        var cells = new byte[width * LevelCodec.RoomHeight];
        for (int y = 0; y < LevelCodec.RoomHeight; y++)
            for (int x = 0; x < width; x++)
                cells[y * width + x] = x < first ? this[x, y]
                    : x < first + LevelCodec.RoomWidth ? shellTile(x - first, y)
                    : this[x - LevelCodec.RoomWidth, y];
        return new(width, cells);
    }

    public TerrainGrid WithRoomRemoved(int room)
    {
        int width = Width - LevelCodec.RoomWidth, first = room * LevelCodec.RoomWidth;
        var cells = new byte[width * LevelCodec.RoomHeight];
        for (int y = 0; y < LevelCodec.RoomHeight; y++)
            for (int x = 0; x < width; x++)
                cells[y * width + x] = this[x < first ? x : x + LevelCodec.RoomWidth, y];
        return new(width, cells);
    }
}
