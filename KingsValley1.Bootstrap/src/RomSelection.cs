using System.IO;
using System.IO.Compression;
using KingsValley1.Extraction.Disks;

namespace KingsValley1.Bootstrap;

/// <summary>
/// Selects one verified cartridge from either a raw ROM or a ZIP containing cartridge and disk images.
/// A ZIP must contain exactly one such entry. Other entries are intentionally ignored.
/// </summary>
public static class RomSelection
{
    public static byte[] Read(string path)
    {
        // Any other extension is treated as a raw image. Validation throws if it is unsupported.
        if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            byte[] directRom = File.ReadAllBytes(path);
            // Force the same complete identity/layout validation used by the runtime.
            FirstRunCache.IdentifySupportedRom(directRom);
            return directRom;
        }

        using ZipArchive archive = ZipFile.OpenRead(path);
        List<byte[]> candidates = [];
        // Only entries whose uncompressed size is 16 KiB or 737,280 bytes are read. No other entry
        // is copied into memory.
        foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Length is 16 * 1024 or ExpandedDisk.Size))
        {
            using Stream stream = entry.Open();
            using MemoryStream copy = new();
            stream.CopyTo(copy);
            byte[] bytes = copy.ToArray();
            try { FirstRunCache.IdentifySupportedRom(bytes); candidates.Add(bytes); }
            catch (InvalidDataException) { /* Ignore documentation, decoys and unsupported images. */ }
        }
        // No supported image, or two or more, fails. Two identical copies also fail.
        if (candidates.Count != 1)
            throw new InvalidDataException("The ZIP must contain exactly one supported cartridge or expanded disk image. Select a single supported source instead.");
        return candidates[0];
    }
}
