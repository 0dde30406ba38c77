namespace KingsValley1.Editor;

/// <param name="Message">Says what is wrong and, where it can, how to fix it.</param>
/// <param name="Room">-1 when the issue concerns the level as a whole.</param>
public sealed record LevelIssue(IssueSeverity Severity, string Message, int Room,
    int CellX, int CellY);

/// <summary>
/// What decides whether a design is worth clearing, not whether its numbers are tidy: a level
/// only counts as cleared at its end door, so everything here serves reaching it — alive, with
/// the means to go on, in a passage wide enough to stand in.
/// </summary>
public sealed record ValidationContext(
    int PyramidCount,
    IReadOnlySet<int> DrawableTiles,
    int MaxMummies);
