/*
 * Immutable, value-compared record of the world-map phase, timers, wipe progress, destination
 * flags, color and goal wait.
 */
namespace KingsValley1.Extraction.Gameplay;
public sealed record WorldMapSnapshot(int InitialTimer, int SourcePyramid, WorldMapPhase Phase,
 int Timer, int Calls, int WipeColumns, bool DisplayDestination, bool BackgroundDestination,
 byte Color, int GoalWait);
