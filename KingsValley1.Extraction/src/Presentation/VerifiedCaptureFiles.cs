/*
 * Loads every file listed in a passed capture manifest whose source SHA-1 matches the cartridge,
 * checks each one against its SHA-256 and keeps it in memory; Read then serves copies by exact
 * name.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace KingsValley1.Extraction.Presentation;

public sealed class VerifiedCaptureFiles
{
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);

    public static VerifiedCaptureFiles Open(string directory, string sourceSha1)
    {
        var bytes=File.ReadAllBytes(Path.Combine(directory,"room-audit.json"));
        using var document=JsonDocument.Parse(bytes);
        var root=document.RootElement;
        // Both the pass flag and the source hash, compared ignoring case, must hold before any
        // listed file is read.
        if(!root.GetProperty("Passed").GetBoolean()||
            !string.Equals(root.GetProperty("SourceSha1").GetString(),sourceSha1,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The successful capture manifest must match the supplied cartridge.");

        var result=new VerifiedCaptureFiles();
        foreach(var file in root.GetProperty("Files").EnumerateArray())
        {
            var name=file.GetProperty("File").GetString()??string.Empty;
            // Only bare file names are accepted, so each entry resolves inside the given
            // directory.
            if(string.IsNullOrWhiteSpace(name)||name is "."or".."||name.IndexOfAny(['/','\\',':'])>=0||
                name!=Path.GetFileName(name))
                throw new InvalidDataException("Capture file names must remain inside the manifest directory.");
            var content=File.ReadAllBytes(Path.Combine(directory,name));
            if(!string.Equals(Convert.ToHexString(SHA256.HashData(content)),
                file.GetProperty("Sha256").GetString(),StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Capture checksum mismatch: {name}");
            // Names are compared ordinally, so entries that differ only in letter case are kept as
            // separate files.
            if(!result._files.TryAdd(name,content))
                throw new InvalidDataException("Duplicate capture filename.");
        }
        return result;
    }

    public byte[] Read(string name)
    {
        if(!_files.TryGetValue(name,out var content)) throw new InvalidDataException($"Capture is missing required file: {name}");
        // A fresh array is returned, so callers cannot alter the stored bytes.
        return [..content];
    }
}
