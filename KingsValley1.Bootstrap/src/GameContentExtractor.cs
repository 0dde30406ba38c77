/*
 * Builds and checks a generation folder of extracted game content. Extract picks the expanded-disk
 * or cartridge pipeline by the source's content, writes rooms, presentation captures and the audio
 * package, and writes the manifest last so that it lists what the extractors left. Validate first
 * proves that the schema and source hash match and that each listed file still has its recorded
 * size and SHA-256. Then it loads the rooms, presentation and audio the game needs for that
 * edition, checking exact sizes and sound ids. Lookup and JSON-shape failures during validation
 * are rethrown as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxAudio.Songs;
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Presentation;

namespace KingsValley1.Bootstrap;

/// <summary>
/// Fills a generation folder from a supported source (Rooms/, Presentation/, Audio/native.msxaudio)
/// and ends with content-manifest.json; Validate checks a folder against that manifest and the
/// content the game loads.
/// </summary>
public static class GameContentExtractor
{
    /// <summary>Raised whenever the generation layout changes, so older caches are rebuilt.</summary>
    public const int SchemaRevision = 1;
    /// <summary>
    /// Written at the generation root and left out of its own file list.
    /// </summary>
    public const string ManifestName = "content-manifest.json";

    /// <summary>The original sound ids the game asks for; a missing one would fail at play time.</summary>
    private static readonly int[] RequiredSounds = [1, 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 20, 26, 29];
    /// <summary>
    /// Sound ids the disk edition needs on top of RequiredSounds.
    /// </summary>
    private static readonly int[] RequiredDiskSounds = [19, 22];

    /// <summary>
    /// source is the whole image. The manifest records its SHA-1 as lower-case hex, the same form
    /// Validate compares against.
    /// </summary>
    public static void Extract(byte[] source, string outputDirectory, Action<string>? log)
    {
        string audio = Path.Combine(outputDirectory, "Audio", "native.msxaudio");
        // The disk pipeline writes its own rooms and presentation layout; its audio is taken from
        // the opened disk image rather than the raw bytes.
        if (ExpandedDisk.Matches(source))
        {
            ExpandedContentExtractor.Extract(source, outputDirectory, log);
            ExpandedAudioExtractor.Extract(ExpandedDisk.Open(source), audio, log);
        }
        else
        {
            // The room audit hashes everything in its folder, so Rooms/ holds nothing else.
            RoomCaptureExtractor.Extract(source, Path.Combine(outputDirectory, "Rooms"), log);
            string presentation = Path.Combine(outputDirectory, "Presentation");
            TitleCaptureExtractor.Extract(source, presentation, log);
            MapCaptureExtractor.Extract(source, presentation, log);
            EndingCaptureExtractor.Extract(source, presentation, log);
            NativeAudioExtractor.Extract(source, audio, log);
        }
        // Writing the manifest last means a run that throws earlier leaves no manifest, and a
        // later Validate then fails when reading it.
        WriteManifest(outputDirectory, Convert.ToHexString(SHA1.HashData(source)).ToLowerInvariant());
    }

    /// <summary>Lists every file below the folder with its size and SHA-256, reparse points left out.</summary>
    public static void WriteManifest(string directory, string sourceSha1)
    {
        // Paths are made relative with forward slashes and sorted ordinally, so the listing does
        // not depend on the platform's separator or enumeration order. Excluding the manifest's
        // own name keeps a rewrite from listing an older manifest.
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/'))
            .Where(relative => relative != ManifestName)
            .Order(StringComparer.Ordinal)
            .Select(relative => Describe(directory, relative))
            .ToArray();
        File.WriteAllBytes(Path.Combine(directory, ManifestName),
            JsonSerializer.SerializeToUtf8Bytes(new ContentManifest(SchemaRevision, sourceSha1, files), new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Length and SHA-256 come from the same open stream; the hash is lower-case hex.
    /// </summary>
    private static ContentFile Describe(string directory, string relative)
    {
        using var stream = File.OpenRead(Path.Combine(directory, relative));
        return new(relative, stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
    }

    /// <summary>
    /// Manifest checks run first, so the content loaders only ever see files whose size and hash
    /// still match. Validate returns normally only if both stages pass.
    /// </summary>
    public static void Validate(string directory, string sourceSha1)
    {
        try
        {
            ValidateManifest(directory, sourceSha1);
            ValidateContent(directory, sourceSha1);
        }
        // Missing JSON keys and values of the wrong kind mean damaged content, like any other.
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("The extracted content is damaged: " + e.Message, e);
        }
    }

    private static void ValidateManifest(string directory, string sourceSha1)
    {
        // Resolved to a full path so the containment test below compares full path with full path.
        var root = Path.GetFullPath(directory);
        var manifest = JsonSerializer.Deserialize<ContentManifest>(File.ReadAllBytes(Path.Combine(root, ManifestName)))
            ?? throw new InvalidDataException("The content manifest is empty.");
        if (manifest.SchemaRevision != SchemaRevision) throw new InvalidDataException("The content was extracted for another layout.");
        if (manifest.SourceSha1 != sourceSha1) throw new InvalidDataException("The content belongs to another source image.");
        // A null or empty file list counts as damage.
        if (manifest.Files is not { Length: > 0 }) throw new InvalidDataException("The content manifest lists no files.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            // The ?? fallback only lets the path resolve; a null or empty path is still rejected
            // by the test below.
            var full = Path.GetFullPath(Path.Combine(root, file.Path ?? ""));
            // Each entry must be a plain relative path: not rooted, no backslash or colon, no
            // empty, '.' or '..' segment, resolving inside root, not the manifest itself, and
            // listed once. For example, 'Rooms/../x' fails the segment test even though it would
            // resolve inside root.
            if (string.IsNullOrEmpty(file.Path) || Path.IsPathRooted(file.Path) || file.Path.IndexOfAny(['\\', ':']) >= 0
                || file.Path.Split('/').Any(part => part is "" or "." or "..") || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || file.Path == ManifestName || !seen.Add(file.Path))
                throw new InvalidDataException("The content manifest names an unsafe or repeated path: " + file.Path);
            // Reparse points count as missing, matching WriteManifest, which never lists them.
            if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Extracted file is missing: " + file.Path);
            var actual = Describe(root, file.Path);
            // The length must match exactly; the hash comparison ignores case.
            if (actual.Length != file.Length || !string.Equals(actual.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Extracted file has changed: " + file.Path);
        }
    }

    private static void ValidateContent(string directory, string sourceSha1)
    {
        // The edition is told apart by source hash. Only the disk's known SHA-1 selects the
        // 60-pyramid and disk-only checks.
        bool disk = sourceSha1 == ExpandedDisk.Sha1;
        var rooms = VerifiedCaptureFiles.Open(Path.Combine(directory, "Rooms"), sourceSha1);
        // Exact sizes are required: 128 bytes for the first file and 2048 for the second.
        if (rooms.Read("first-room-native-sat.bin").Length != 128 || rooms.Read("first-room-native-sprite-patterns.bin").Length != 2048)
            throw new InvalidDataException("The first room's sprite tables are incomplete.");
        // Read only to prove the file is there and readable; its length is not checked.
        rooms.Read("first-room-native-sprites.indices.bin");
        // Every pyramid's room 00 needs a 0x4000-byte .vram.bin and an 8-byte .registers.bin.
        // Names use two digits, e.g. pyramid-07-room-00.vram.bin, and the disk edition checks 60
        // pyramids instead of 15.
        for (int pyramid = 1; pyramid <= (disk ? 60 : 15); pyramid++)
            if (rooms.Read($"pyramid-{pyramid:D2}-room-00.vram.bin").Length != 0x4000 || rooms.Read($"pyramid-{pyramid:D2}-room-00.registers.bin").Length != 8)
                throw new InvalidDataException($"Pyramid {pyramid} has an incomplete room capture.");

        var presentation = Path.Combine(directory, "Presentation");
        // These loaders are called for their checks; their results are discarded.
        WorldMapPresentation.Load(presentation, sourceSha1);
        EndingPresentation.Load(presentation, sourceSha1);
        if (disk)
        {
            // The disk's two screens are checked by size only. A missing file makes
            // FileInfo.Length throw FileNotFoundException, which Validate's filter does not wrap.
            foreach (var stem in new[] { "konami-logo", "title" })
                if (new FileInfo(Path.Combine(presentation, stem + ".vram.bin")).Length != 0x4000 || new FileInfo(Path.Combine(presentation, stem + ".registers.bin")).Length != 8)
                    throw new InvalidDataException($"The {stem} screen is incomplete.");
        }
        else
        {
            foreach (var stem in new[] { TitleCaptureExtractor.IntroStem, TitleCaptureExtractor.StartStem, TitleCaptureExtractor.DemoStem })
                NativeFrameStream.Load(presentation, stem, sourceSha1);
        }

        using var audio = MsxAudioLibrary.Load(Path.Combine(directory, "Audio", "native.msxaudio"));
        // The package must mark itself complete and name this same source hash.
        if (audio.Manifest.Identity is not { Complete: true } identity || identity.RomSha1 != sourceSha1)
            throw new InvalidDataException("The audio package is incomplete or belongs to another source image.");
        // The disk edition needs every cartridge sound plus 19 and 22.
        foreach (var id in disk ? RequiredSounds.Concat(RequiredDiskSounds) : RequiredSounds)
            if (audio.FindByOriginalId(id) is null) throw new InvalidDataException($"The audio package lacks sound {id}.");
    }
}
