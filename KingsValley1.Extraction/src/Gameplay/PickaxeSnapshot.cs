namespace KingsValley1.Extraction.Gameplay;

/// <summary>PickaxeSnapshot holds pickaxe and hole coordinates, remaining ticks, wait, frame, and visual tiles.</summary>
public sealed record PickaxeSnapshot(int X, int Y, int HoleX, int HoleY, int Remaining, int Wait, int Frame, bool Complete, int Version, int[][] VisualTiles);
