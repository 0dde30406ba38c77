/*
 * Parses the command line, tees console output into a log file under the cache root, loads the
 * source image and runs the game. If the cache already holds a validated generation for the image,
 * the room session and audio path come from the cache straight away. Otherwise the raw bytes are
 * handed to the game for its startup flow to extract. The exit code is 2 for bad arguments, 1 for
 * an unreadable source and 0 after a normal run.
 */
using KingsValley1.Bootstrap;
using KingsValley1.Extraction.Presentation;

namespace KingsValley1.Desktop;

/// <summary>
/// Starts the game: kingsvalley1 [source] [options]. The source is the player's own ROM, DSK or
/// ZIP; without one the last source the cache prepared is used. A source whose content the cache
/// already holds opens at once; any other is extracted from the startup dialog.
/// </summary>
internal static class Program
{
    private const string Usage =
        "usage: kingsvalley1 [source.rom|.dsk|.zip] [--cache-root DIR] [--evidence DIR] [--motion-smoke] [--stair-smoke]\n" +
        "       [--item-smoke KIND] [--start-lab true|false] [--audio-path FILE] [--show-startup-menu]\n" +
        "       [--open-report true|false] [--start-editor] [--editor-smoke DIR]";

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        string? source = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Any argument without "--" is the source; a later one replaces an earlier one.
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) { source = args[i]; continue; }
            // Flags take no value and are stored as "true"; every other known option consumes the
            // next argument.
            bool flag = args[i] is "--motion-smoke" or "--stair-smoke" or "--show-startup-menu" or "--start-editor";
            // An unknown option, or a value option at the very end with nothing after it, prints
            // the usage text.
            if (args[i] is not ("--cache-root" or "--evidence" or "--item-smoke" or "--start-lab" or "--audio-path" or "--open-report" or "--editor-smoke") && !flag
                || !flag && i + 1 >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            options[args[i]] = flag ? "true" : args[++i];
        }
        // The root is created before the log opens there; append: false overwrites the log each
        // run.
        string root = Path.GetFullPath(options.GetValueOrDefault("--cache-root") ?? FirstRunCache.DefaultRoot);
        Directory.CreateDirectory(root);
        using var log = new StreamWriter(Path.Combine(root, RoomViewerGame.LogFileName), append: false) { AutoFlush = true };
        // From here on, Console.Out writes go to both the console and the log; Console.Error is
        // not teed.
        Console.SetOut(new TeeWriter(Console.Out, log));

        var cache = FirstRunCache.CreateDefault(root);
        byte[]? bytes;
        // Without a source the cache's last image is tried, and this can give null when there is
        // none.
        try { bytes = source is null ? cache.LoadLastRomBytes() : RomSelection.Read(source); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        RoomViewerSession? session = null;
        string? audioPath = options.GetValueOrDefault("--audio-path");
        // Only a validated cache hit builds the session here; Prepare is then used to reach the
        // generation folder.
        if (bytes is not null && cache.HasValidatedGeneration(FirstRunCache.IdentifySupportedRom(bytes)))
        {
            var cached = cache.Prepare(bytes, Console.WriteLine);
            session = new RoomViewerSession(bytes, Path.Combine(cached.GenerationDirectory, "Rooms"));
            // An explicit --audio-path takes priority over the cached package.
            audioPath ??= Path.Combine(cached.GenerationDirectory, "Audio", "native.msxaudio");
        }
        // --start-lab and --open-report are on unless given the literal value false. The bytes go
        // to auto-extraction only when no cached session was built.
        using var game = new RoomViewerGame(session, options.GetValueOrDefault("--evidence"),
            motionSmoke: options.ContainsKey("--motion-smoke"),
            startLab: options.GetValueOrDefault("--start-lab") != "false",
            stairSmoke: options.ContainsKey("--stair-smoke"),
            itemSmoke: options.GetValueOrDefault("--item-smoke"),
            audioPath: audioPath,
            cache: cache,
            cacheRoot: root,
            showStartupMenu: options.ContainsKey("--show-startup-menu"),
            autoExtractSource: session is null ? bytes : null,
            openReport: options.GetValueOrDefault("--open-report") != "false",
            startEditor: options.ContainsKey("--start-editor"),
            editorSmoke: options.GetValueOrDefault("--editor-smoke"));
        game.Run();
        return 0;
    }
}
