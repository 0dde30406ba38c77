namespace KingsValley1.Desktop;

/// <summary>The pause and help screens fill the 256x192 picture.</summary>
internal static class PauseMenu
{
    public const int Width = 256, Height = 192;
}
