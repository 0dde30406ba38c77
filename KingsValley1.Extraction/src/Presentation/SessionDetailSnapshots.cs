/*
 * Immutable records gather one session's detailed gameplay state into a single value for
 * presentation.
 */
using KingsValley1.Extraction.Gameplay;

namespace KingsValley1.Extraction.Presentation;

/// <summary>
/// EndingCalls may be omitted and then stays null; as a record its equality compares the arrays by
/// reference, not element by element.
/// </summary>
public sealed record SessionDetailSnapshot(
    int PlayerJumpControl,
    bool StageClearSoundPlayed,
    bool GameComplete,
    PlayerSnapshot Player,
    ItemsSnapshot Items,
    MummySnapshot[] Mummies,
    ThrownKnifeSnapshot[] Knives,
    ExitDoorSnapshot[] Exits,
    int? ActiveExit,
    ExitTransitSnapshot Transit,
    WorldMapSnapshot WorldMap,
    TrapWallSnapshot[] TrapWalls,
    RotatingDoorSnapshot[] RotatingDoors,
    LifeSnapshot Life,
    ExtraLifeSnapshot ExtraLife,
    int? EndingCalls = null);

/// <summary>
/// Links a knife's object index to its flight state.
/// </summary>
public sealed record ThrownKnifeSnapshot(int ObjectIndex, KnifeFlightSnapshot Flight);
