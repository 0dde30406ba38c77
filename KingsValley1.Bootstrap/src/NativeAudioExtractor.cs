/*
 * Checks the cartridge's SHA-1, then extracts its 16 original sounds by running the cartridge's
 * own sound driver three times over a temporary copy of the ROM, once per command-mask group. Each
 * run produces a library whose songs and clips are copied into one combined library, and its
 * diagnostics are kept for a completeness check. Only after that check passes is the fall audio
 * appended and the manifest marked complete. A JSON diagnostics report is then written beside the
 * output and the library is saved, and the temporary ROM is deleted on success or failure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Songs;

namespace KingsValley1.Bootstrap;

/// <summary>
/// Extracts the cartridge's original PSG sounds by running its native Z80 sound driver at the game's 60 Hz frame rate.
/// </summary>
public static class NativeAudioExtractor
{
    /// <summary>
    /// The same value goes into the manifest identity, every per-group profile and the returned
    /// report.
    /// </summary>
    public const string ProfileVersion = "2";

    /// <summary>ROM hashes verified against the reference disassembly and bank-specific native driver addresses.</summary>
    private static readonly HashSet<string> Supported = new(StringComparer.Ordinal)
    {
        "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242", "bbbb29b2b4e627e874107faed8445843380b0414",
        "43dc3911b9a336bb7b17bdbe6e48464e01f2c425", "a4383f789482a9e868a9f136aa722129673c2a81",
    };

    /// <summary>
    /// The 16 keys are exactly the ids extracted by the three groups, and they also seed the
    /// report's command table.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [3] = "door_spin", [4] = "pickup", [5] = "pickaxe", [6] = "knife_throw", [7] = "mummy_appear",
        [8] = "mummy_hit", [9] = "gem", [10] = "extra_life", [11] = "ingame", [13] = "door_close",
        [15] = "pyramid_bell", [17] = "map_fanfare", [20] = "stage_clear", [23] = "start_game",
        [26] = "game_over", [29] = "death",
    };

    /// <summary>
    /// Records the cartridge driver's PSG writes while executing a command in an isolated ROM copy.
    /// </summary>
    /// <param name="rom">Unpatched verified cartridge bytes.</param>
    /// <param name="outputFile">Backup destination owned by the caller.</param>
    /// <param name="log">Optional progress callback.</param>
    /// <returns>The diagnostic extraction result.</returns>
    public static AudioExtractionReport Extract(byte[] rom, string outputFile, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // The hash is written in lower-case hex so the ordinal lookup matches the lower-case
        // hashes in Supported.
        var sha1 = Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant();
        // Unknown dumps are rejected before any temporary file or library is created.
        if (!Supported.Contains(sha1)) { throw new InvalidDataException("No verified native audio profile matches this cartridge."); }
        // A fresh GUID on each call stops concurrent extractions from sharing one temporary ROM.
        var cartridgeFile = Path.Combine(Path.GetTempPath(), "kv1-audio-" + Guid.NewGuid().ToString("N") + ".rom");
        var sources = new List<SoundCaptureDiagnostic>();
        using var library = new MsxAudioLibrary("King's Valley original PSG audio");
        // Stays incomplete until every check below succeeds.
        library.Manifest.Identity = new MsxAudioIdentity { GameId = "kings-valley-1", Variant = "msx1", RomSha1 = sha1, ProfileId = "kv1-native-psg", ProfileVersion = ProfileVersion, Complete = false };
        library.Manifest.Source = "User cartridge; isolated native Z80 PSG sequencer at 60 Hz";
        try
        {
            // The extractor reads the ROM from a path, so the bytes are written to the temporary
            // file first.
            File.WriteAllBytes(cartridgeFile, rom);
            (int Mask, int[] Ids)[] groups = [(0, [3, 4, 6, 8, 9, 29]), (64, [5]), (128, [7, 10, 11, 13, 15, 17, 20, 23, 26])];
            // Each group runs a separate extraction with its mask OR'd into the command byte. For
            // example, id 5 in the 64 group is named as 0x45, and id 7 in the 128 group as 0x87.
            // The groups hold 6, 1 and 9 ids, 16 in all.
            foreach (var (mask, ids) in groups)
            {
                // This one hash selects different sound-call and player addresses from the other
                // three supported dumps.
                var firstCartridge = sha1 == "bbbb29b2b4e627e874107faed8445843380b0414";
                var isolatedProfile = new RomExtractionProfile
                {
                    Name = "King's Valley native PSG", GameId = "kings-valley-1", Variant = "msx1", ProfileId = "kv1-native-psg", ProfileVersion = ProfileVersion,
                    RomSha1 = [sha1], RomType = "linear", BootCartridge = false, BlockGameSoundCalls = false,
                    SoundCallAddress = firstCartridge ? 0x7A9E : 0x7AA9, PlayerAddress = firstCartridge ? 0x7B37 : 0x7B36,
                    StopId = 32, ResetAddresses = [0xE012, 0xE020, 0xE02E],
                    IdMask = mask, Ids = [.. ids], RequiredIds = [.. ids],
                    MusicIds = [11, 13, 15, 17, 20, 23, 26, 29], OneShotMusicIds = [23, 29],
                    RequiredLoopIds = ids.Contains(11) ? [11] : [],
                    Names = Names, SecondsPerId = 30, SecondsPerSong = 180, RefreshRate = 60,
                    NameSources = ids.ToDictionary(id => id, id => (string?)$"native SetMusic command 0x{id | mask:X2}; reference disassembly call sites"),
                    DriverObservation = new DriverObservationOptions { Required = true, ActiveAddresses = [0xE012, 0xE020, 0xE02E], StateRanges = [new DriverMemoryRange { Address = 0xE010, Length = 43 }] },
                };
                // Only the PSG is captured; SCC capture is turned off.
                var extracted = DirectRomExtractor.Extract(new RomExtractionOptions { RomPath = cartridgeFile, Profile = isolatedProfile, CapturePsg = true, CaptureScc = false }, log);
                // Disposed at the end of each iteration, after its VGM data has been copied into
                // the combined library.
                using var source = extracted.Library;
                sources.AddRange(extracted.Diagnostics);
                foreach (var song in source.Songs.Concat(source.Clips))
                {
                    var vgm = source.LoadVgm(song);
                    // The Music flag decides whether an entry keeps its loop data as a song or
                    // becomes a clip.
                    if (song.Music) { library.AddSong(song.Id, song.Name, vgm, song.Loop, song.LoopStart, song.LoopSeconds, song.OriginalId, song.Tags); }
                    else { library.AddClip(song.Id, song.Name, vgm, song.OriginalId, song.Tags); }
                }
            }
            // Requires exactly 16 diagnostics, each audible with a positive peak, not cut off by
            // the capture limit, and ending because the driver stopped or cycled. It also needs
            // original id 11 to loop. Any failure aborts before anything is saved.
            if (sources.Count != 16 || sources.Any(diagnostic => diagnostic.Silent || diagnostic.Peak <= 0 || diagnostic.ReachedCaptureLimit || diagnostic.Termination is not ("driver-stopped" or "driver-cycle")) || library.FindByOriginalId(11)?.Loop != true) { throw new InvalidDataException("Native audio extraction did not satisfy the complete 16-sound contract."); }
            var fall = NativeFallAudioExtractor.Append(rom, library, CancellationToken.None, log);
            library.Manifest.Identity.Complete = true;
            // Maps each named id, plus id 1, to its native command. For example, 5 maps to 69, 20
            // maps to 148, and 3 stays 3.
            var report = new AudioExtractionReport(sha1, ProfileVersion, true, [.. sources.OrderBy(diagnostic => diagnostic.Id)], [], [2], Names.Keys.Append(1).ToDictionary(id => id, id => id | (id == 5 ? 64 : id is 7 or 10 or 11 or 13 or 15 or 17 or 20 or 23 or 26 ? 128 : 0)), fall);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputFile))!);
            File.WriteAllText(outputFile + ".diagnostics.json", JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            library.Save(outputFile);
            return report;
        }
        finally { File.Delete(cartridgeFile); }
    }
}
