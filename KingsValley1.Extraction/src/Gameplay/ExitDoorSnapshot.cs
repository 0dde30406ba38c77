namespace KingsValley1.Extraction.Gameplay;

/// <summary>Captured exit door state.</summary>
public sealed record ExitDoorSnapshot(
    int Status,
    int Frame,
    bool Entered,
    bool Entering);

/// <summary>Captured exit transit state.</summary>
public sealed record ExitTransitSnapshot(
    int X,
    int Y,
    int Fraction,
    int Frame,
    bool Visible,
    int Phase,
    int Wait,
    bool Incoming);
