/*
 * Expands a placed object into the tiles it draws, each given as a cell position and a tile
 * number. For takes the kind, the variant bits and the anchor cell, and returns a fixed pattern
 * for gems, tools and rotating doors. Stairs are traced step by step and may stop where an
 * optional solid test reports ground. Unknown kinds draw nothing.
 */
namespace KingsValley1.Editor;

public readonly record struct ObjectTile(int X, int Y, int Tile);

public static class ObjectTiles
{
    public const int IconSteps = 3;

    public static IReadOnlyList<ObjectTile> For(
        string kind, int variant, int cellX, int cellY,
        Func<int, int, bool>? solid = null)
    {
        int x = cellX, y = cellY;
        switch (kind)
        {
            case "gem":
                return new[]
                {
                    new ObjectTile(x, y - 1, 64),
                    new ObjectTile(x - 1, y, 65),
                    new ObjectTile(x, y, 64 + ((variant & 255) >> 4)),
                    new ObjectTile(x + 1, y, 66),
                };
            case "pickaxe":
                return new[] { new ObjectTile(cellX, cellY, 128) };
            case "knife":
                return new[] { new ObjectTile(cellX, cellY, 48) };
            case "rotatingDoor":
                {
                    // Variant bits 1–2 add to a base of 2, giving 2 to 5 rows; bit 8 selects tiles
                    // 82/83 instead of 80/81.
                    int rows = ((variant >> 1) & 3) + 2;
                    int tile = ((variant >> 8) & 1) != 0 ? 82 : 80;
                    var door = new List<ObjectTile>();
                    door.AddRange(Enumerable.Range(0, rows).SelectMany(
                        row => new[]
                        {
                            new ObjectTile(x, y + row, tile),
                            new ObjectTile(x + 1, y + row, tile + 1),
                        }));
                    return door;
                }
            case "stair":
                return Stair((variant & 1) != 0, cellX, cellY, solid);
        }
        return Array.Empty<ObjectTile>();
    }

    private static List<ObjectTile> Stair(
        bool right, int x, int y, Func<int, int, bool>? solid)
    {
        var tiles = new List<ObjectTile>();
        for (int guard = 0; ; guard++)
        {
            // Without a solid test the stair is four steps long (guard 0 to 3); with one, it ends
            // on the first solid cell. Either way it ends sooner at the top row or a room edge.
            bool end = solid is null ? guard == 3 : solid(x, y);
            // End steps use tiles 21/22 and other steps use 32/33; right-facing stairs add 2 to
            // each.
            int tile = (end ? 21 : 32) + (right ? 2 : 0);
            tiles.Add(new ObjectTile(x, y, tile));
            tiles.Add(new ObjectTile(x + 1, y, tile + 1));
            x += right ? 1 : -1;
            y--;
            if (end || y < 1 || x < 0 || x + 1 >= LevelCodec.RoomWidth) break;
        }
        return tiles;
    }
}
