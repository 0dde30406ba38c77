namespace KingsValley1.Editor;

/// <summary>
/// An exit door. X and Y are the native door position in pixels; the 5 by 3 cell doorway starts
/// at cell (Left, Top), as the game lays it into the map. Destination is the 1-based pyramid it
/// leads to, Direction the entry side there (1, 2, 4 or 8).
/// </summary>
public sealed record LevelDoor(int Slot, int Room, int X, int Y, int Destination, int Direction)
{
    public int Left => (X - 16) / 8;
    public int Top => (Y - 8) / 8;
}
