namespace KingsValley1.Extraction.Gameplay;

/// <summary>Captured trap-wall state and current visual Y.</summary>
public sealed record TrapWallSnapshot(int State, int Y);
