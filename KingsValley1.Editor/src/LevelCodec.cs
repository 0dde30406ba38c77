namespace KingsValley1.Editor;

/// <summary>The size of one room of level terrain, in cells.</summary>
public static class LevelCodec
{
    public const int RoomWidth = 32, RoomHeight = 22;
}
