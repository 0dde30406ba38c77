/*
 * Works out, for the start menus, which of the two editions can be played and from where. Discover
 * first reads every .rom, .dsk or .zip file in the program's folder and its ROMS subfolder, and
 * keeps the first readable image of each kind. Then, for each edition, a validated cache
 * generation for any known source hash takes priority over an image found in a folder.
 * LoadSourceBytes later turns the chosen entry back into source bytes: from the cache for Ready
 * entries and from the file for FoundInFolder ones.
 */
using System.Security.Cryptography;
using KingsValley1.Extraction.Disks;

namespace KingsValley1.Bootstrap;

/// <summary>
/// One edition as the menus show it. Ready means the cache holds validated content for
/// <see cref="SourceSha1"/>; FoundInFolder means a supported image lies at <see cref="SourcePath"/>.
/// </summary>
public sealed class EditionEntry(EditionKind kind, EditionAvailability availability, string? sourceSha1 = null, string? sourcePath = null)
{
    public EditionKind Kind => kind;
    public EditionAvailability Availability => availability;
    public string? SourceSha1 => sourceSha1;
    public string? SourcePath => sourcePath;
    public bool IsAvailable => availability != EditionAvailability.NotFound;
    private bool Disk => kind == EditionKind.ExpandedDisk;
    public string ShortTitle => Disk ? "EXPANDED 60" : "ORIGINAL 15";
    public string StatusTag => availability switch
    {
        EditionAvailability.Ready => "READY",
        EditionAvailability.FoundInFolder => "FOUND",
        _ => "MISSING",
    };
    public string ReleaseHint => Disk ? "1988 DISK - 60 PYRAMIDS" : "1985 CARTRIDGE - 15 PYRAMIDS";
    public string FormatHint => Disk ? "720 KB .DSK OR .ZIP" : "16 KB .ROM OR .ZIP";
    /// <summary>
    /// Hashes set by Discover are 40 lower-case hex digits, so the hint shows the first 16 of them
    /// in upper case.
    /// </summary>
    public string HashHint => sourceSha1 is null ? "CHECKED BY SHA-1" : "SHA-1 " + sourceSha1[..16].ToUpperInvariant();
}

/// <summary>
/// The two editions, original cartridge first, each marked from the cache or from a supported
/// image in the program's folder or its ROMS folder.
/// </summary>
public static class EditionCatalog
{
    /// <summary>
    /// Known SHA-1 hashes of the cartridge image. The cache is checked for each in this order, so
    /// the first one with a validated, loadable generation becomes the Ready entry.
    /// </summary>
    private static readonly string[] CartridgeSha1s =
    [
        "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242", "bbbb29b2b4e627e874107faed8445843380b0414",
        "43dc3911b9a336bb7b17bdbe6e48464e01f2c425", "a4383f789482a9e868a9f136aa722129673c2a81",
    ];

    public static EditionEntry[] Discover(FirstRunCache cache)
    {
        var found = new Dictionary<EditionKind, EditionEntry>();
        foreach (var path in Candidates())
        {
            // A file that cannot be read or is not a supported image is skipped rather than ending
            // the scan.
            try
            {
                var bytes = RomSelection.Read(path);
                var kind = ExpandedDisk.Matches(bytes) ? EditionKind.ExpandedDisk : EditionKind.OriginalCartridge;
                // ExpandedDisk.Matches decides the kind, and every other readable image is filed
                // as the cartridge. TryAdd keeps the first image of each kind in candidate order,
                // so later files of the same kind are ignored.
                found.TryAdd(kind, new(kind, EditionAvailability.FoundInFolder, Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant(), path));
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        // The returned order fixes the menu order: cartridge first, disk second. The disk edition
        // has a single known hash.
        return [Entry(EditionKind.OriginalCartridge, CartridgeSha1s), Entry(EditionKind.ExpandedDisk, [ExpandedDisk.Sha1])];

        // Ready needs both a validated generation and cached source bytes for the hash. Otherwise
        // the folder find is used, or NotFound when there is none.
        EditionEntry Entry(EditionKind kind, string[] hashes) =>
            hashes.FirstOrDefault(sha1 => cache.HasValidatedGeneration(sha1) && cache.LoadCachedBytes(sha1) is not null) is { } cached
                ? new(kind, EditionAvailability.Ready, cached)
                : found.GetValueOrDefault(kind) ?? new(kind, EditionAvailability.NotFound);
    }

    /// <summary>
    /// FoundInFolder entries read the file again here; their bytes are not kept from Discover. A
    /// Ready entry whose cached copy has gone since Discover ran throws instead of returning null.
    /// </summary>
    public static byte[] LoadSourceBytes(FirstRunCache cache, EditionEntry entry) => entry.Availability switch
    {
        EditionAvailability.Ready => cache.LoadCachedBytes(entry.SourceSha1!) ?? throw new InvalidDataException("The cached source image is no longer available."),
        EditionAvailability.FoundInFolder => RomSelection.Read(entry.SourcePath!),
        _ => throw new InvalidDataException("No supported image of this edition was found."),
    };

    /// <summary>
    /// Files in the base folder come before those in ROMS. Within each folder, ordinal name order
    /// makes the first-of-each-kind pick repeatable. The extension test ignores case.
    /// </summary>
    private static IEnumerable<string> Candidates() =>
        new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "ROMS") }
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder).Order(StringComparer.Ordinal))
            .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".rom" or ".dsk" or ".zip");
}
