using KingsValley1.Bootstrap;

namespace KingsValley1.Desktop;

/// <summary>Opens the extraction report in the system's browser.</summary>
internal static class ReportLauncher
{
    public static void Open(string? path)
    {
        if (path is not null) ShellLauncher.Open(path);
    }
}
