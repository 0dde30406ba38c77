using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace KingsValley1.Editor;

/// <summary>
/// The skeletons a level starts from: a room of empty sand ringed with the engine's walls,
/// and its exit door.
/// </summary>
public static class LevelTemplates
{
    /// <summary>The engine's hard wall.</summary>
    public const byte Brick = 0x12;

    /// <summary>
    /// Only these two rows are solid right across; any other row holds brick only at a wall column.
    /// </summary>
    public const int CeilingRow = 1;
    public const int FloorRow = 21;

    /// <summary>What a room shell is made of at one cell.</summary>
    public static byte ShellTile(int x, int y, bool leftWall, bool rightWall) =>
        y is CeilingRow or FloorRow || (leftWall && x == 0) || (rightWall && x == 31)
            ? Brick
            : (byte)0;

    /// <summary>
    /// An empty room: no terrain between the walls, one exit gate.
    /// </summary>
    public static CustomLevel Blank(
        LevelEdition edition, string sourceSha1, int templatePyramid, int pyramidCount,
        string name = "New level")
    {
        var rooms = new byte[LevelCodec.RoomWidth * LevelCodec.RoomHeight];
        for (var y = 0; y < LevelCodec.RoomHeight; y++)
        {
            for (var x = 0; x < LevelCodec.RoomWidth; x++)
            {
                // Both walls are on because a lone room has no neighbour to open into; the grid is
                // row-major.
                rooms[y * LevelCodec.RoomWidth + x] = ShellTile(x, y, leftWall: true, rightWall: true);
            }
        }

        // The gate points onward. In a pyramid that does not exist yet it would be a loose end
        // the validator flags, so it points back to the first one instead.
        var door = new LevelDoor(
            Slot: 0,
            Room: 0,
            X: 32,
            Y: 152,
            Destination: templatePyramid + 2 > pyramidCount ? 1 : templatePyramid + 2,
            Direction: 1);

        // Objects start empty. The door aims two pyramids ahead and wraps to 1 past the end, so
        // template 2 of 4 leads to 4 and template 3 of 4 leads to 1.
        return new CustomLevel(
            Name: name,
            Author: "",
            Edition: edition,
            SourceSha1: sourceSha1,
            TemplatePyramid: templatePyramid,
            DerivedFrom: null,
            Terrain: new TerrainGrid(LevelCodec.RoomWidth, rooms),
            Doors: [door],
            Objects: ImmutableCollectionsMarshal.AsImmutableArray(Array.Empty<LevelObject>()));
    }
}
