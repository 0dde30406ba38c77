/*
 * Shows a native open-file dialog by starting a helper program and reading the chosen path from
 * its standard output. The work runs on a thread-pool task, so the caller is not blocked while the
 * dialog is open. A platform check picks the helper and its arguments. A non-zero exit code or
 * empty output is treated as a cancel.
 */
using System.Diagnostics;

namespace KingsValley1.Desktop;

/// <summary>
/// The operating system's own file dialog for a ROM, DSK or ZIP: PowerShell's on Windows,
/// AppleScript's on macOS, zenity's elsewhere. Cancelling gives null.
/// </summary>
internal static class CartridgePicker
{
    public static Task<string?> SelectAsync() => Task.Run(async () =>
    {
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell" : OperatingSystem.IsMacOS() ? "osascript" : "zenity")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        if (OperatingSystem.IsWindows())
        {
            // -STA runs PowerShell in a single-threaded apartment, which the Windows Forms dialog
            // needs. The script prints the file name only when OK is pressed, so a cancel leaves
            // the output empty.
            foreach (var argument in new[] { "-NoProfile", "-STA", "-Command",
                "Add-Type -AssemblyName System.Windows.Forms; $d = New-Object System.Windows.Forms.OpenFileDialog; " +
                "$d.Filter = 'ROM, DSK or ZIP|*.rom;*.dsk;*.zip|All files|*.*'; if ($d.ShowDialog() -eq 'OK') { $d.FileName }" })
                start.ArgumentList.Add(argument);
        }
        else if (OperatingSystem.IsMacOS())
        {
            start.ArgumentList.Add("-e");
            start.ArgumentList.Add("POSIX path of (choose file with prompt \"Select a ROM, DSK or ZIP\")");
        }
        else
        {
            // Each extension is listed in both cases so that upper-case file names still pass the
            // pattern filter.
            foreach (var argument in new[] { "--file-selection", "--title=Select a ROM, DSK or ZIP",
                "--file-filter=ROM, DSK or ZIP | *.rom *.ROM *.dsk *.DSK *.zip *.ZIP", "--file-filter=All files | *" })
                start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The file dialog could not be started.");
        // Output is read to the end before waiting for exit, so the child cannot stall on a full
        // pipe.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        var path = output.Trim();
        // Trim removes the trailing newline the helpers print after the path.
        return process.ExitCode == 0 && path.Length > 0 ? path : null;
    });
}
