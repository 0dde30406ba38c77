using KingsValley1.Extraction.Rooms;
using System.IO;

namespace KingsValley1.Editor;

/// <summary>
/// A level in miniature: every room side by side, doors and objects marked.
/// </summary>
/// <remarks>
/// Built on <see cref="RoomDrawing"/>'s tile classification but kept width-unaware — a thumbnail
/// must show a room as the serpent-laid grid it is, exactly as the validator reasons about it.
/// </remarks>
public sealed record LevelThumbnail(int Width, int Height, ThumbnailPixel[] Pixels)
{
    public const int RoomWidth = LevelCodec.RoomWidth;
    public const int RoomHeight = LevelCodec.RoomHeight;

    public ThumbnailPixel At(int x, int y) => Pixels[y * Width + x];

    public static LevelThumbnail Of(CustomLevel level)
    {
        ArgumentNullException.ThrowIfNull(level);

        var rooms = level.Rooms;
        // Rooms sit RoomWidth + 1 apart with no gap after the last, so a three-room level is 3 ×
        // RoomWidth + 2 columns wide.
        var width = rooms * (RoomWidth + 1) - 1;   // one blank column between rooms
        var thumbnail = new LevelThumbnail(width, RoomHeight, new ThumbnailPixel[width * RoomHeight]);

        // What the game draws, walls included — a wall is a wall wherever it sits. When the
        // assembler cannot run (a level that breaks its layout) the terrain is drawn as made.
        int[][]? background = null;
        // Only these three failures fall back to raw terrain; any other exception still escapes.
        try
        {
            background = NativeRoomAssembler.Assemble(LevelConverter.ToNative(level), false).Background;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            // leave background null
        }

        for (var room = 0; room < rooms; room++)
        {
            for (var y = 0; y < RoomHeight; y++)
            {
                for (var x = 0; x < RoomWidth; x++)
                {
                    // The level's terrain runs rooms edge to edge without gaps; only Set inserts
                    // the blank column between them.
                    var column = room * RoomWidth + x;
                    var tile = background is null ? level.Terrain[column, y] : background[y][column];
                    thumbnail.Set(room, x, y, Classify(tile, x));
                }
            }
        }

        foreach (var obj in level.Objects)
        {
            var (kind, w, h, offset) = obj.Kind switch
            {
                "gem"          => (ThumbnailPixel.Gem, 2, 2, -1),   // sits on the cell below
                "mummy"        => (ThumbnailPixel.Mummy, 2, 2, 0),
                "knife" or "pickaxe" => (ThumbnailPixel.Tool, 1, 1, 0),
                "rotatingDoor" or "trapWall" => (ThumbnailPixel.Mechanism, 2, 2, 0),
                _ => (ThumbnailPixel.Empty, 0, 0, 0),
            };
            // Unknown kinds have zero size and draw nothing. A gem's offset lifts it one row, and
            // Mark clips anything above row 0.
            thumbnail.Mark(obj.Room, obj.CellX, obj.CellY + offset, w, h, kind);
        }

        foreach (var door in level.Doors)
        {
            thumbnail.Mark(door.Room, door.Left, door.Top, 5, 3, ThumbnailPixel.Door);
        }

        return thumbnail;
    }

    /// <summary>
    /// What a tile looks like at one cell of a level — <see cref="RoomDrawing"/>'s decision, with
    /// its width rule relaxed: an ordinary soft tile at a room's edge column is background, but a
    /// thumbnail reads it the way the game's width 32 does — wall, across every row it spans, so
    /// no seam opens where one room meets the next serpent-laid.
    /// </summary>
    public static ThumbnailPixel Classify(int tile, int roomColumn) => tile switch
    {
        0 => ThumbnailPixel.Empty,
        >= 0x15 and <= 0x18
            or >= 0x20 and <= 0x23
                => ThumbnailPixel.Stair,
        _ when (tile & 0xF0) == 0x10
                && (tile & 0x0F) < 4
                && roomColumn > 0 && roomColumn < RoomWidth - 1
                => ThumbnailPixel.Soft,
        _ when (tile & 0xF0) is 0x10 or 0x50
                => ThumbnailPixel.Wall,
        _ => ThumbnailPixel.Empty,
    };

    /// <summary>
    /// Each <paramref name="factor"/>-by-<paramref name="factor"/> block shrunk to one pixel —
    /// the list's zoom control. The highest kind in the block wins, so a gem hides nowhere.
    /// </summary>
    public LevelThumbnail Reduce(int factor)
    {
        if (factor < 1)
            throw new ArgumentOutOfRangeException(nameof(factor));

        // Round up so a partial last block still gets a pixel: width 65 at factor 4 gives 17.
        var width = (Width + factor - 1) / factor;
        var height = (Height + factor - 1) / factor;
        var pixels = new ThumbnailPixel[width * height];
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                ref var cell = ref pixels[y / factor * width + x / factor];
                // This compares ThumbnailPixel by numeric value, so reordering that enum changes
                // which kind survives.
                if (At(x, y) > cell)
                    cell = At(x, y);
            }
        }

        return new LevelThumbnail(width, height, pixels);
    }

    private void Set(int room, int x, int y, ThumbnailPixel value) =>
        Pixels[y * Width + room * (RoomWidth + 1) + x] = value;

    /// <summary>Draws a <paramref name="width"/>-by-<paramref name="height"/> block, clipped to the room.</summary>
    private void Mark(int room, int left, int top, int width, int height, ThumbnailPixel kind)
    {
        // Rooms past the thumbnail's last one are skipped, so anything placed in a room the
        // terrain lacks draws nothing.
        if (room < 0 || room * (RoomWidth + 1) >= Width)
            return;

        // Clipping to the room keeps a block out of the gap column and the next room.
        for (var y = Math.Max(0, top); y < Math.Min(RoomHeight, top + height); y++)
        {
            for (var x = Math.Max(0, left); x < Math.Min(RoomWidth, left + width); x++)
                Set(room, x, y, kind);
        }
    }
}
