using System.Collections.Immutable;

namespace KingsValley1.Editor;

/// <summary>
/// Terrain and objects lifted out of a level, ready to be dropped back into one — possibly a
/// different one, which is the whole point. Doors do not come along: they belong to a room of
/// the level they were lifted from, and a copied gate with no room of its own matches nothing.
/// </summary>
public sealed record LevelClipboard(
    int Width,
    int Height,
    ImmutableArray<byte> Tiles,
    ImmutableArray<LevelObject> Objects);
