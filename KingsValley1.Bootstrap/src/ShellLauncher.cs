using System.Diagnostics;
using System.Runtime.InteropServices;

namespace KingsValley1.Bootstrap;

/// <summary>Opens a path with the host OS's default shell handler.</summary>
public static class ShellLauncher
{
    /// <summary>Open <paramref name="path"/> — a folder or any file — with the host default
    /// application without waiting on it. Returns false when the shell handler could not be
    /// started.</summary>
    public static bool Open(string path)
    {
        try
        {
            using(Process.Start(CreateStartInfo(path,CurrentOs())))
            {
                return true;
            }
        }
        catch(Exception e)
        {
            // Any failure, including the blank-path ArgumentException, becomes false with a
            // console line.
            Console.WriteLine($"[ShellLauncher] Cannot open '{path}': {e.Message}");
            return false;
        }
    }

    /// <summary>Argument-list form of the opener: the path travels as a separate argument, never
    /// concatenated into a shell command line, so a folder with spaces or punctuation reaches
    /// the handler intact on every OS. Resolved per <paramref name="os"/> so each branch is
    /// testable on any host OS.</summary>
    public static ProcessStartInfo CreateStartInfo(string path,HostOs os)
    {
        if(string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A path is required.",nameof(path));
        string opener=os switch
        {
            HostOs.Windows=>"explorer.exe",
            HostOs.MacOs=>"open",
            _=>"xdg-open",
        };
        // UseShellExecute stays false because ArgumentList is only honoured without shell
        // execution.
        return new ProcessStartInfo(opener)
        {
            UseShellExecute=false,
            CreateNoWindow=true,
            ArgumentList={path},
        };
    }

    /// <summary>
    /// Every OS other than Windows and macOS is treated as Linux and gets xdg-open.
    /// </summary>
    static HostOs CurrentOs()=>OperatingSystem.IsWindows()?HostOs.Windows:OperatingSystem.IsMacOS()?HostOs.MacOs:HostOs.Linux;

    public enum HostOs{Windows,MacOs,Linux}
}
