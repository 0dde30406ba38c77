/*
 * Builds a complete cartridge generation folder so the cache, validation and report tests have
 * real content to read. WriteCartridge writes room captures, presentation captures with their
 * audit JSON, and an audio library, and tags each with the given SHA-1. Only after all of that
 * does it ask GameContentExtractor to write the manifest, so the manifest covers every file
 * written before it. Calling it twice on one folder overwrites the earlier files in place.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;
using KingsValley1.Bootstrap;
using KingsValley1.Extraction.Presentation;

namespace KingsValley1.Tests;

/// <summary>A generation folder laid out as the cartridge extractors write it, audits in their shapes.</summary>
internal static class BootstrapContent
{
    /// <summary>
    /// Gives lowercase hex; tests use it both as the source identity and as the cache's hasher.
    /// </summary>
    public static string Sha1(byte[] bytes) => Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Convert.ToHexString yields uppercase; the world-map audit lowercases the result at its call
    /// site, while the room audit keeps it as is.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static void Json(string path, object value) => File.WriteAllText(path, JsonSerializer.Serialize(value));
    /// <summary>
    /// One shared register block is written beside every VRAM capture and passed to every frame
    /// stream, so files from different extractors hash alike.
    /// </summary>
    public static readonly byte[] Registers = [2, 0xe2, 6, 0xff, 3, 0x36, 7, 1];

    public static void WriteCartridge(string directory, string sha1)
    {
        var rooms = Directory.CreateDirectory(Path.Combine(directory, "Rooms")).FullName;
        var files = new Dictionary<string, byte[]>
        {
            ["first-room-native-sat.bin"] = [.. Enumerable.Repeat((byte)208, 128)],
            ["first-room-native-sprite-patterns.bin"] = new byte[2048],
            ["first-room-native-sprites.indices.bin"] = new byte[256 * 192],
        };
        // Fifteen pyramids, each with a single room-00 capture of 0x4000 (16,384) bytes; the
        // report test expects a StageCount of 15 from these.
        for (int pyramid = 1; pyramid <= 15; pyramid++)
        {
            files[$"pyramid-{pyramid:D2}-room-00.vram.bin"] = new byte[0x4000];
            files[$"pyramid-{pyramid:D2}-room-00.registers.bin"] = Registers;
        }
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(rooms, name), bytes);
        // RoomCaptureExtractor's room-audit.json.
        Json(Path.Combine(rooms, "room-audit.json"), new
        {
            SourceSha1 = sha1, Passed = true,
            Files = files.Keys.Order().Select(name => new { File = name, Sha256 = Sha256(files[name]) }),
            Results = Enumerable.Range(1, 15).Select(p => new { Pyramid = p, room = 0, MapDifferences = 0, PixelDifferences = 0 }),
        });

        var presentation = Directory.CreateDirectory(Path.Combine(directory, "Presentation")).FullName;
        var vram = new byte[0x4000];
        File.WriteAllBytes(Path.Combine(presentation, "world-map.vram.bin"), vram);
        File.WriteAllBytes(Path.Combine(presentation, "world-map.registers.bin"), Registers);
        // MapCaptureExtractor's world-map-audit.json.
        Json(Path.Combine(presentation, "world-map-audit.json"), new
        {
            SourceSha1 = sha1, Passed = true, GoalPositionPassed = true, GoalMusicGateCall = 88,
            VramSha256 = Sha256(vram).ToLowerInvariant(), RegistersSha256 = Sha256(Registers).ToLowerInvariant(),
        });
        EndingFrame[] frames = [new([new(0, [1])], Registers), new([new(1, [2])], Registers)];
        new EndingPresentation(vram, Registers, frames, 0, 1).Save(presentation);
        // EndingCaptureExtractor's ending-audit.json.
        Json(Path.Combine(presentation, EndingPresentation.AuditName), new { SourceSha1 = sha1, Passed = true, calls = 2 });
        // The same two frames are saved under the intro, start and demo stems, and each stem gets
        // its own audit; deleting one audit is how a test proves that every stem is required.
        foreach (var stem in new[] { TitleCaptureExtractor.IntroStem, TitleCaptureExtractor.StartStem, TitleCaptureExtractor.DemoStem })
        {
            new NativeFrameStream(vram, Registers, frames, 1, 0, 0).Save(presentation, stem);
            // TitleCaptureExtractor's audit.
            Json(Path.Combine(presentation, NativeFrameStream.AuditName(stem)), new { SourceSha1 = sha1, Passed = true, frames = 2 });
        }

        Directory.CreateDirectory(Path.Combine(directory, "Audio"));
        using var library = new MsxAudioLibrary("test");
        library.Manifest.Identity = new() { RomSha1 = sha1, Complete = true };
        // Fifteen clips of 4,410 samples each, 0.1 s at 44,100 a second, plus the one song below,
        // make the 16 sounds that the report test counts.
        foreach (var id in new[] { 1, 3, 4, 5, 6, 7, 8, 9, 10, 13, 15, 17, 20, 26, 29 })
            library.AddClip($"sound-{id}", $"sound {id}", VgmFile.FromEvents([new(0, VgmEventKind.Psg, 8, 15)], 4410, VgmFile.DefaultAyClock, "s"), id, ["test"]);
        // 44,100 samples is one second, and the second write lands at 22,050, half way through.
        var song = VgmFile.FromEvents([new(0, VgmEventKind.Psg, 8, 15), new(22050, VgmEventKind.Psg, 8, 0)], 44100, VgmFile.DefaultAyClock, "ingame");
        // A loop that starts at 0.5 s and runs 0.5 s ends at exactly 1.0 s, which SetLoop accepts
        // because it allows start plus length up to Seconds plus 1e-9.
        song.SetLoop(0.5, 0.5);
        library.AddSong("ingame", "ingame", song, true, 0.5, 0.5, 11, null);
        library.Save(Path.Combine(directory, "Audio", "native.msxaudio"));

        // This must come last: the manifest records the files as they stand now, and later edits
        // then show up as changed or missing.
        GameContentExtractor.WriteManifest(directory, sha1);
    }
}
