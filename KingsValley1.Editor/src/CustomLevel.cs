/*
 * Immutable level model holding metadata, a terrain grid whose width spans its rooms, and the
 * level's doors and objects.
 */
using System.Collections.Immutable;

namespace KingsValley1.Editor;

public sealed record CustomLevel(
    string Name,
    string Author,
    LevelEdition Edition,
    string SourceSha1,
    int TemplatePyramid,
    string? DerivedFrom,
    TerrainGrid Terrain,
    ImmutableArray<LevelDoor> Doors,
    ImmutableArray<LevelObject> Objects)
{
    public const int MaxRooms = 3;

    /// <summary>
    /// Cartridge levels allow two rooms, every other edition three.
    /// </summary>
    public static int MaxRoomsFor(LevelEdition edition) =>
        edition == LevelEdition.Cartridge ? 2 : MaxRooms;

    public int Rooms => Terrain.Width / LevelCodec.RoomWidth;
}
