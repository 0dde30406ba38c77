namespace KingsValley1.Editor;

/// <summary>An object of a level; X and Y are pixels within its room, (CellX, CellY) its anchor cell.</summary>
public sealed record LevelObject(string Kind, int Room, int X, int Y, int Variant)
{
    public int CellX => X / 8;
    public int CellY => Y / 8;
}
