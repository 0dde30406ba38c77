using System;

namespace KingsValley1.Bootstrap;

/// <summary>
/// The window's opening size. The game's presentation is 256 by 212; the default is four times
/// that, 1024 by 848, when it fits within <see cref="MaxScreenFraction"/> of each screen axis.
/// A smaller screen gets the largest whole multiple of 256 by 212 that fits within that fraction;
/// below a multiple of one the fraction itself is the limit.
/// </summary>
public static class WindowSizing
{
    public const int DesignWidth = 256;
    public const int DesignHeight = 212;

    public const int DefaultWidth = DesignWidth * 4;
    public const int DefaultHeight = DesignHeight * 4;

    public const float MaxScreenFraction = 0.8f;

    public static (int Width, int Height) InitialSize(int screenWidth, int screenHeight)
    {
        // No real window (tests, headless tools): never return a degenerate size.
        if (screenWidth <= 0 || screenHeight <= 0)
            return (DefaultWidth, DefaultHeight);

        // Otherwise the largest whole multiple of the design size that fits, or the
        // fraction itself below one.
        float maxWidth = screenWidth * MaxScreenFraction;
        float maxHeight = screenHeight * MaxScreenFraction;
        // For example, a 1920 by 1080 screen allows 1536 by 864, which fits 1024 by 848.
        if (DefaultWidth <= maxWidth && DefaultHeight <= maxHeight)
            return (DefaultWidth, DefaultHeight);

        // For example, a 1366 by 768 screen allows 1092.8 by 614.4. The factor is min(4.27, 2.90),
        // which floors to 2, giving 512 by 424.
        float factor = Math.Min(maxWidth / DesignWidth, maxHeight / DesignHeight);
        // For example, a 160 by 1000 screen gives a factor of min(0.5, 3.77) = 0.5, producing 128
        // by 106.
        float whole = factor >= 1f ? MathF.Floor(factor) : factor;
        // Keeps each side at least 1 pixel even when the scaled size truncates to 0.
        return (Math.Max(1, (int)(DesignWidth * whole)), Math.Max(1, (int)(DesignHeight * whole)));
    }
}
