/*
 * Builds an HTML and JSON review of one extraction run. Build checks the extracted folder against
 * its manifest, decodes VRAM snapshots and the first room's sprite table into 4-bit previews,
 * reads the room audit, renders each sound in the audio package to a cached WAV, and lists the
 * extracted files with their SHA-256. Each step appends checks, pictures, sounds, files or notices
 * to one shared ExtractionReportDocument. Listed exception types are caught inside a step and
 * become notices or invalid checks, so the later steps still run. The JSON, the HTML and each WAV
 * are written to a temporary file first and then moved over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using KingsValley1.Extraction.Disks;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxGraphics.Formats;
using Garmetix.MsxGraphics.Reports;
using Garmetix.MsxGraphics.Video;

namespace KingsValley1.Bootstrap;

/// <summary>Builds this build's self-contained extraction review.</summary>
public static class ExtractionReportBuilder {
    /// <summary>
    /// Variant labels written into the report; Build picks one from the source SHA-1.
    /// </summary>
    public const string CartridgeVariant = "1985 cartridge";
    public const string DiskVariant = "1988 disk";
    /// <summary>
    /// Sample rate of the preview WAVs, in Hz.
    /// </summary>
    const int PreviewSampleRate = 22_050;
    /// <summary>
    /// Longest preview, in seconds, that CollectAudio will render; longer durations are rejected.
    /// </summary>
    const double MaxPreviewSeconds = 600.0;

    /// <summary>
    /// Sprite palette in which index 0 gets alpha 0, so the pixels around a sprite show as
    /// transparent.
    /// </summary>
    static readonly byte[] TmsPaletteRgba = Tms9918.Palette.SelectMany((c, i) => new[] { c.R, c.G, c.B, i == 0 ? (byte)0 : (byte)255 }).ToArray();
    /// <summary>
    /// Palette with every entry opaque, used for full-screen SCREEN 2 previews where colour 0 is
    /// drawn.
    /// </summary>
    static readonly byte[] OpaquePaletteRgba = Tms9918.Palette.SelectMany(c => new[] { c.R, c.G, c.B, (byte)255 }).ToArray();

    /// <summary>
    /// Reports are keyed by source SHA-1, so each source gets its own folder under
    /// cacheRoot/Reports.
    /// </summary>
    public static string DirectoryFor(string cacheRoot, string sourceSha1) =>
        Path.Combine(cacheRoot, "Reports", sourceSha1);

    /// <summary>
    /// Returns the path of index.html. A source counts as the disk only when its SHA-1 equals
    /// ExpandedDisk.Sha1; any other hash is reported as the cartridge.
    /// </summary>
    public static string Build(ExtractionAttempt attempt, string reportDirectory, Action<string>? log = null) {
        ArgumentNullException.ThrowIfNull(attempt);
        var disk = attempt.SourceSha1 == ExpandedDisk.Sha1;
        var report = new ExtractionReportDocument {
            GameTitle = "King's Valley",
            Variant = disk ? DiskVariant : CartridgeVariant,
            RomName = disk ? "Konami Game Collection Vol. 1 (1988), expanded disk" : "King's Valley (1985), original 16 KiB cartridge",
            RomSha1 = attempt.SourceSha1,
            Outcome = attempt.Outcome,
            ElapsedSeconds = attempt.ElapsedSeconds
        };
        // Created before collection because CollectAudio writes its WAV files into a media
        // subfolder here.
        Directory.CreateDirectory(reportDirectory);
        if (!string.IsNullOrWhiteSpace(attempt.Failure)) report.Notices.Add("The run did not finish: " + attempt.Failure);
        // With no output folder the report carries only notices and empty lists.
        if (!Directory.Exists(attempt.Directory)) report.Notices.Add("No extracted content was found for this run.");
        else {
            CollectValidation(attempt, report);
            CollectPictures(attempt.Directory, report);
            CollectRoomAudit(attempt.Directory, report, disk);
            CollectAudio(attempt, report, reportDirectory, log);
            CollectFiles(attempt.Directory, report);
        }
        // Limitations are added on every run, including failed ones.
        AddLimitations(report, disk);
        var html = HtmlExtractionReport.Render(report);
        AtomicWrite(Path.Combine(reportDirectory, "report.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        var indexPath = Path.Combine(reportDirectory, "index.html");
        AtomicWrite(indexPath, html);
        log?.Invoke($"Extraction report: {report.Pictures.Count} previews, {report.Sounds.Count} sounds, {report.Files.Count} files.");
        return indexPath;
    }

    /// <summary>
    /// Exceptions outside the four listed types are not caught here and leave Build without writing
    /// a report.
    /// </summary>
    static void CollectValidation(ExtractionAttempt attempt, ExtractionReportDocument report) {
        try {
            GameContentExtractor.Validate(attempt.Directory, attempt.SourceSha1);
            report.Checks.Add(new("content-manifest", "valid", "Every file matches its recorded size and SHA-256; required rooms, screens and sounds are present."));
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) {
            report.Checks.Add(new("content-manifest", "invalid", ex.Message));
            report.Notices.Add("This content did not pass the readiness checks, so the game does not use it. The previews below show what was produced.");
        }
    }

    /// <summary>
    /// Each *.vram.bin is paired with the .registers.bin of the same stem, so "room-03.vram.bin"
    /// needs "room-03.registers.bin". Ordinal sorting keeps the preview order stable between runs.
    /// </summary>
    static void CollectPictures(string root, ExtractionReportDocument report) {
        foreach (var (folder, subject) in new[] { ("Presentation", "Screens"), ("Rooms", "Rooms") }) {
            var folderPath = Path.Combine(root, folder);
            if (!Directory.Exists(folderPath)) continue;
            foreach (var vram in Directory.EnumerateFiles(folderPath, "*.vram.bin").Order(StringComparer.Ordinal)) {
                var name = Path.GetFileName(vram)[..^".vram.bin".Length];
                // Item-free "-clean" snapshots are skipped as previews but still appear in the
                // file list.
                if (name.EndsWith("-clean", StringComparison.Ordinal)) continue;
                try {
                    var registers = File.ReadAllBytes(Path.Combine(folderPath, name + ".registers.bin"));
                    var indexes = Tms9918.DecodeScreen2(File.ReadAllBytes(vram), registers, true);
                    // 256 by 192 is the SCREEN 2 resolution.
                    report.Pictures.Add(new(name, subject, 256, 192, Convert.ToBase64String(Packed4Bpp.Pack(indexes)), OpaquePaletteRgba));
                } catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException) {
                    report.Notices.Add($"Could not preview {folder}/{name}: {ex.Message}");
                }
            }
        }
        CollectSprites(Path.Combine(root, "Rooms"), report);
    }

    /// <summary>
    /// Expects a 128-byte sprite attribute table (32 entries of 4 bytes) and a 2048-byte pattern
    /// table (256 patterns of 8 bytes). Without both files there are no sprite previews and no
    /// notice.
    /// </summary>
    static void CollectSprites(string rooms, ExtractionReportDocument report) {
        var satPath = Path.Combine(rooms, "first-room-native-sat.bin");
        var patternsPath = Path.Combine(rooms, "first-room-native-sprite-patterns.bin");
        if (!File.Exists(satPath) || !File.Exists(patternsPath)) return;
        try {
            var sat = File.ReadAllBytes(satPath);
            var patterns = File.ReadAllBytes(patternsPath);
            if (sat.Length != 32 * 4 || patterns.Length != 256 * 8) {
                throw new InvalidDataException("Unexpected sprite table size.");
            }
            var firstRegister = Directory.EnumerateFiles(rooms, "*-room-00.registers.bin").Order(StringComparer.Ordinal).FirstOrDefault();
            // Bit 1 of VDP register 1 selects 16 by 16 sprites. The register comes from the first
            // "-room-00" register file by ordinal order; when there is none, large sprites are
            // assumed.
            bool large = firstRegister is null || (File.ReadAllBytes(firstRegister)[1] & 0x02) != 0;
            int size = large ? 16 : 8;
            // A Y value of 208 ends the TMS9918 sprite list, so the loop stops there or after all
            // 32 entries.
            for (int slot = 0; slot < sat.Length / 4 && sat[slot * 4] != 208; slot++) {
                // Large sprites use four consecutive 8 by 8 patterns, so the low two bits are
                // cleared: pattern 0x17 becomes 0x14.
                int pattern = sat[slot * 4 + 2] & (large ? 0xfc : 0xff);
                int color = sat[slot * 4 + 3] & 0x0f;
                // Colour 0 is transparent, so such an entry would draw nothing and gets no
                // preview.
                if (color == 0) continue;
                var indexes = SpritePixels(patterns, pattern, large, (byte)color);
                report.Pictures.Add(new($"sprite-{slot:D2}-pattern-{pattern:D3}", "Sprites · first room", size, size,
                    Convert.ToBase64String(Packed4Bpp.Pack(indexes)), TmsPaletteRgba,
                    FilledPixels: indexes.Count(p => p != 0)));
            }
            // A 128 by 128 sheet with the 256 patterns in a 16 by 16 grid. Pattern 17 sits in grid
            // row 1 and column 1, so its pixel (x, y) lands at index (8 + y) * 128 + 8 + x. Set
            // bits are painted with colour 15.
            var table = new byte[16384];
            for (int pattern = 0; pattern < 256; pattern++) {
                for (int y = 0; y < 8; y++) {
                    for (int x = 0; x < 8; x++) {
                        if ((patterns[pattern * 8 + y] & (0x80 >> x)) != 0) {
                            table[((pattern / 16) * 8 + y) * 128 + (pattern % 16) * 8 + x] = 15;
                        }
                    }
                }
            }
            report.Pictures.Add(new("sprite-pattern-table", "Sprites · first room", 128, 128,
                Convert.ToBase64String(Packed4Bpp.Pack(table)), TmsPaletteRgba,
                FilledPixels: table.Count(p => p != 0)));
        } catch (Exception ex) when (ex is IOException or InvalidDataException or IndexOutOfRangeException) {
            report.Notices.Add("Could not preview the native sprite table: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns one byte per pixel, either color or 0. For large sprites the quadrant is (x / 8) * 2
    /// + y / 8, so blocks go top-left, bottom-left, top-right, bottom-right: pixel (10, 3) reads
    /// pattern + 2. "source &amp; 2047" wraps reads past the end of the 2048-byte table back to its
    /// start.
    /// </summary>
    public static byte[] SpritePixels(byte[] patterns, int pattern, bool large, byte color) {
        int size = large ? 16 : 8;
        var indexes = new byte[size * size];
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                int quadrant = large ? (x / 8) * 2 + y / 8 : 0;
                int source = (pattern + quadrant) * 8 + (y & 7);
                if ((patterns[source & 2047] & (0x80 >> (x & 7))) != 0) {
                    indexes[y * size + x] = color;
                }
            }
        }
        return indexes;
    }

    static void CollectRoomAudit(string root, ExtractionReportDocument report, bool disk) {
        var audit = Path.Combine(root, "Rooms", "room-audit.json");
        // The disk holds 60 pyramids and the cartridge 15.
        int expected = disk ? 60 : 15;
        if (!File.Exists(audit)) { report.Notices.Add($"No room audit was found. Expected {expected} pyramids."); return; }
        try {
            using var document = JsonDocument.Parse(File.ReadAllBytes(audit));
            var results = document.RootElement.GetProperty("Results").EnumerateArray().ToArray();
            // StageCount counts distinct Pyramid values, while ReferencedRoomCount counts every
            // result entry.
            report.StageCount = results.Select(r => r.GetProperty("Pyramid").GetInt32()).Distinct().Count();
            report.ReferencedRoomCount = results.Length;
            int differences = results.Count(r => r.GetProperty("MapDifferences").GetInt32() != 0 || r.GetProperty("PixelDifferences").GetInt32() != 0);
            // The audit passes only when its own Passed flag is true and no room reports map or
            // pixel differences.
            bool passed = document.RootElement.GetProperty("Passed").GetBoolean() && differences == 0;
            report.Checks.Add(new("room-audit", passed ? "valid" : "invalid",
                $"{results.Length} rooms in {report.StageCount} pyramids rebuilt from native bytes and compared with the cartridge's own rendering; {differences} differ."));
            // Only a shortfall is reported; more pyramids than expected add no notice.
            if (report.StageCount < expected) report.Notices.Add($"Found {report.StageCount} of {expected} pyramids.");
        } catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException) {
            report.Checks.Add(new("room-audit", "invalid", "The room audit could not be read: " + ex.Message));
        }
    }

    static void CollectAudio(ExtractionAttempt attempt, ExtractionReportDocument report, string reportDirectory, Action<string>? log) {
        var path = Path.Combine(attempt.Directory, "Audio", "native.msxaudio");
        if (!File.Exists(path)) { report.Notices.Add("The audio package was not produced in this run."); return; }
        try {
            using var library = MsxAudioLibrary.Load(path);
            // When the package identity is missing or its ROM SHA-1 differs (compared
            // case-insensitively), none of its sounds are listed.
            if (library.Manifest.Identity is null || !string.Equals(library.Manifest.Identity.RomSha1, attempt.SourceSha1, StringComparison.OrdinalIgnoreCase)) {
                report.Notices.Add("The audio package does not match this cartridge. It was not included in the catalog."); return;
            }
            // An incomplete package is still listed, with a notice.
            if (library.Manifest.Identity?.Complete != true) {
                report.Notices.Add("This audio package is a partial extraction.");
            }
            // The first 16 hex digits of the package's SHA-256 prefix every WAV name, so a changed
            // package yields new file names instead of reusing older previews.
            var packageHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Substring(0, 16).ToLowerInvariant();
            var media = Path.Combine(reportDirectory, "media");
            Directory.CreateDirectory(media);
            // Songs and clips are merged and sorted by OriginalId; sounds without one go last.
            foreach (var sound in library.Songs.Concat(library.Clips).OrderBy(s => s.OriginalId ?? int.MaxValue)) {
                string? mediaPath = null;
                try {
                    // Hashing the Id gives a fixed-length hex name whatever characters the Id
                    // contains.
                    var idHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sound.Id))).Substring(0, 16).ToLowerInvariant();
                    var wav = packageHash + "_" + idHash + ".wav";
                    var wavPath = Path.Combine(media, wav);
                    // An existing WAV is reused unless it is 44 bytes or smaller, which is only
                    // the header with no samples.
                    if (!File.Exists(wavPath) || new FileInfo(wavPath).Length <= 44) {
                        log?.Invoke("Audio preview: " + sound.Name);
                        // Looping sounds render the intro plus one pass of the loop: LoopStart 2.5
                        // and LoopSeconds 8 give 10.5 seconds.
                        var renderSeconds = sound.Loop ? sound.LoopStart + sound.LoopSeconds : sound.Seconds;
                        // Rejects NaN, infinity, zero, negative values and anything over 600
                        // seconds.
                        if (!double.IsFinite(renderSeconds) || renderSeconds <= 0.0 || renderSeconds > MaxPreviewSeconds) {
                            throw new InvalidDataException("Preview duration is outside the supported limit.");
                        }
                        var pcm = MsxSoundRenderer.Render(library.LoadVgm(sound), AudioProfile.Original.WithOversample(1), PreviewSampleRate, 0.0, renderSeconds);
                        // A render whose peak is zero is treated as a failure.
                        if (pcm.Peak <= 0.0f) {
                            throw new InvalidDataException("The preview produced no audio.");
                        }
                        WriteWave(wavPath, pcm);
                    }
                    // The path is relative to the report folder so the HTML can link it. On
                    // failure it stays null, and the sound is still listed without a preview.
                    mediaPath = "media/" + wav;
                } catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or InvalidOperationException) {
                    report.Notices.Add("The preview for " + sound.Name + " could not be generated: " + ex.Message);
                }
                report.Sounds.Add(new(sound.Id, sound.Name, sound.OriginalId, sound.Music, sound.Seconds, sound.Loop, sound.LoopStart, sound.LoopSeconds, mediaPath,
                    "Captured from the native sound driver · " + string.Join(" · ", sound.Tags ?? [])));
            }
        } catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or InvalidOperationException or JsonException) {
            report.Notices.Add("Could not open the audio catalog: " + ex.Message);
        }
    }

    /// <summary>
    /// Walks the output tree recursively and skips reparse points. Paths use forward slashes so
    /// Category and Detail can match them. Only IOException from opening or hashing a file is
    /// turned into a notice.
    /// </summary>
    static void CollectFiles(string root, ExtractionReportDocument report) {
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)) {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            try {
                using var stream = File.OpenRead(path);
                report.Files.Add(new(relative, Category(relative), stream.Length,
                    Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), Detail(relative)));
            } catch (IOException ex) {
                report.Notices.Add("Could not read " + relative + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The category comes from the first path segment; files at the root fall into the default
    /// category.
    /// </summary>
    static string Category(string relative) => relative.Split('/')[0] switch {
        "Presentation" => "Screens",
        "Rooms" => "Rooms and sprites",
        "Audio" => "Audio",
        _ => "Inventory and metadata"
    };

    /// <summary>
    /// Order matters: "-clean.vram.bin" must be tested before ".vram.bin", which would also match
    /// it. "content-manifest.json" matches only at the root, because it is an exact comparison.
    /// </summary>
    static string Detail(string relative) => relative switch {
        _ when relative.EndsWith("-clean.vram.bin", StringComparison.Ordinal) => "Room background without items · 16 KiB VRAM snapshot",
        _ when relative.EndsWith(".vram.bin", StringComparison.Ordinal) => "SCREEN 2 VRAM snapshot · 16 KiB",
        _ when relative.EndsWith(".registers.bin", StringComparison.Ordinal) => "VDP registers 0 to 7",
        _ when relative.EndsWith("-layers.json", StringComparison.Ordinal) => "Room layers: terrain, stairs, gems, tools and doors",
        _ when relative.EndsWith(".msxaudio", StringComparison.Ordinal) => "Audio package captured from the native driver",
        _ when relative.EndsWith("audit.json", StringComparison.Ordinal) => "Comparison against the cartridge's own routines",
        "content-manifest.json" => "Inventory with sizes and SHA-256 for every file",
        _ => ""
    };

    static void AddLimitations(ExtractionReportDocument report, bool disk) {
        report.Notices.Add("Previews decode the extracted VRAM snapshots with an independent SCREEN 2 decoder. A matching preview does not by itself establish pixel fidelity to the original hardware.");
        report.Notices.Add("Sprites come from the first room's native sprite table. Other poses appear only while playing and are not captured here.");
        report.Notices.Add(disk
            ? "The 1988 disk's native level editor and part of its inter-stage presentation are not extracted yet."
            : "The 1985 cartridge's title, PLAY START and demo wipes are replayed from native frame captures. The remake adds its own main menu between the title and PLAY START.");
    }

    /// <summary>
    /// Writes a 44-byte PCM WAV header. The RIFF size is 36 plus the data length, and the byte rate
    /// is rate times channels times 2 for 16-bit samples: 22050 Hz mono gives 44100.
    /// </summary>
    static void WriteWave(string path, RenderedAudio pcm) {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // The using block closes the file before the move below.
            using (var stream = new BinaryWriter(File.Create(temporary))) {
                var data = pcm.ToPcmBytes();
                stream.Write("RIFF"u8); stream.Write(36 + data.Length); stream.Write("WAVE"u8);
                stream.Write("fmt "u8); stream.Write(16); stream.Write((short)1);
                stream.Write((short)pcm.Channels); stream.Write(pcm.SampleRate);
                stream.Write(pcm.SampleRate * pcm.Channels * 2); stream.Write((short)(pcm.Channels * 2)); stream.Write((short)16);
                stream.Write("data"u8); stream.Write(data.Length); stream.Write(data);
            }
            // The finally block deletes the temporary file only if the move did not take place.
            File.Move(temporary, path, overwrite: true);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark, then replaces the target in one move.
    /// </summary>
    static void AtomicWrite(string path, string contents) {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, contents, new UTF8Encoding(false)); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

}
