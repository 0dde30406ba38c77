namespace KingsValley1.Extraction.Gameplay;

/// <summary>The values of <see cref="PlayerMotion.Status"/>: 0 on foot, 1 jumping.</summary>
public static class PlayerStatus
{
    public const int Idle = 0, Jumping = 1;
}
