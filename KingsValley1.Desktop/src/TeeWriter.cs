/*
 * Copies each write and flush to a console writer and then to a file writer, holding one lock so
 * both get the same order when several threads write. Console failures reach the caller, while
 * file failures from IO or disposal are dropped.
 */
using System;
using System.IO;
using System.Text;

namespace KingsValley1.Desktop;

/// <summary>File logging is best-effort so a bad log path does not break the game.</summary>
internal sealed class TeeWriter : TextWriter
{
    private readonly object _lock;
    private TextWriter _console;
    private TextWriter _file;

    /// <summary>
    /// Runs one file operation and discards IOException or ObjectDisposedException; any other
    /// exception still reaches the caller.
    /// </summary>
    private static void TryWrite(Action write)
    {
        try
        {
            write();
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public TeeWriter(TextWriter console, TextWriter file)
    {
        _console = console;
        _file = file;
        _lock = new object();
    }

    /// <summary>
    /// Reports the console's encoding, not the file's.
    /// </summary>
    public override Encoding Encoding => _console.Encoding;

    public override void Write(char value)
    {
        lock (_lock)
        {
            _console.Write(value);
            TryWrite(() => _file.Write(value));
        }
    }

    public override void Write(string value)
    {
        lock (_lock)
        {
            _console.Write(value);
            TryWrite(() => _file.Write(value));
        }
    }

    public override void WriteLine(string value)
    {
        lock (_lock)
        {
            _console.WriteLine(value);
            TryWrite(() => _file.WriteLine(value));
        }
    }

    public override void Flush()
    {
        lock (_lock)
        {
            _console.Flush();
            TryWrite(_file.Flush);
        }
    }
}
