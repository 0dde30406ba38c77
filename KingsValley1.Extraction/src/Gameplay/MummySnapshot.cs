/*
 * Immutable record of one mummy's movement, jump, stair, animation and visibility state.
 */
namespace KingsValley1.Extraction.Gameplay;

public sealed record MummySnapshot(int JumpIndex, int Movement, int SpriteY, bool Descending, int X, int Y, int Fraction,
    int Status, int Timer, int Control, int Facing, int Frame, int Stress, int RelativeHeight, int StairDirection, bool Visible);
