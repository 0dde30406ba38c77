namespace KingsValley1.Extraction.Gameplay;

/// <summary>Player life / wipe state.</summary>
public sealed record LifeSnapshot(
    PlayerLifeState State,
    int Reserves,
    int MusicRemaining,
    int WipeColumns,
    int Version);
