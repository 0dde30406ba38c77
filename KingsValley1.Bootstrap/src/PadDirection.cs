namespace KingsValley1.Bootstrap;

/// <summary>Maps an analog stick and DPad onto the native MSX STICK bitmask.</summary>
public static class PadDirection
{
    public const int Up = 1, Down = 2, Left = 4, Right = 8;
    public const float DeadZone = 0.35f, HorizontalShare = 0.30f, VerticalShare = 0.50f;

    /// <summary>Y is positive for the controller's upper direction. Diagonals are enabled only near corners.</summary>
    public static int Read(float stickX, float stickY, bool padUp, bool padDown, bool padLeft, bool padRight)
    {
        bool up = padUp, down = padDown, left = padLeft, right = padRight;
        float magnitude = MathF.Sqrt(stickX * stickX + stickY * stickY);
        if (magnitude >= DeadZone)
        {
            // The thresholds differ: 30% of magnitude for horizontal and 50% for vertical. A 45°
            // stick, about 71% on each axis, gives a diagonal. x=0.9, y=0.4 has y at about 41%, so
            // it gives Right only.
            if (MathF.Abs(stickX) >= magnitude * HorizontalShare) { left |= stickX < 0; right |= stickX > 0; }
            if (MathF.Abs(stickY) >= magnitude * VerticalShare) { up |= stickY > 0; down |= stickY < 0; }
        }
        // Up beats Down and Left beats Right, so opposing bits never combine.
        return (up ? Up : down ? Down : 0) | (left ? Left : right ? Right : 0);
    }
}
