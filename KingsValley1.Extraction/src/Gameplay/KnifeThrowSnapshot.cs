namespace KingsValley1.Extraction.Gameplay;

/// <summary>Throwing-knife wait, frame and launch state.</summary>
public sealed record KnifeThrowSnapshot(int Wait, int Frame, bool Released, bool Complete, bool FailedLaunch);
