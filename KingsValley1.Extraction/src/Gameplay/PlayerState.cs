/*
 * Declares immutable positional records that capture player state and a thrown knife's flight
 * state as plain values.
 */
namespace KingsValley1.Extraction.Gameplay;

/// <summary>
/// Equality compares every field, and the nested PickaxeSnapshot and KnifeThrowSnapshot values by
/// their own Equals.
/// </summary>
public sealed record PlayerSnapshot(
    int DoorPush, int BlockingTile,
    int Previous, int Control, int JumpIndex, int Movement, int Tick,
    int ActionWait, bool Descending, bool VerticalJump, int StairDirection,
    bool KnifeReleased, bool ToolConsumed,
    int X, int Y, int Fraction, int Facing, int Status, int Frame,
    PickaxeSnapshot Digging, KnifeThrowSnapshot Throwing);

/// <summary>
/// Record equality compares VisualTiles by array reference, not contents, so equal tiles held in
/// separate arrays make two snapshots unequal.
/// </summary>
public sealed record KnifeFlightSnapshot(
    int LaunchX, int LaunchY, int LaunchFraction, int Status, int Facing,
    int X, int Y, int Fraction, int Counter, int Backing, int BackingRight,
    bool SpriteVisible, int SpriteX, int SpriteY, int SpritePattern,
    int Version, int[][] VisualTiles);
