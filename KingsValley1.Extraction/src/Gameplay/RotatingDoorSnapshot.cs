namespace KingsValley1.Extraction.Gameplay;

/// <summary>Captured rotating trap door.</summary>
public sealed record RotatingDoorSnapshot(
    int Direction,
    int Frame,
    bool Active,
    int[][] VisualTiles);
