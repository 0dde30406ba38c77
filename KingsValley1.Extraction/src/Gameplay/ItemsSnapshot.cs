namespace KingsValley1.Extraction.Gameplay;

/// <summary>Captured knife queue and backing positions.</summary>
public sealed record ItemsSnapshot(
    int[][] KnifeBacking,
    int[] Pending,
    int? HeldKnifeIndex,
    int Version,
    int[][] KnifePositions);
