/*
 * Identifies a cartridge image by hashing it and matching its size and SHA-1 against a fixed
 * catalog of known dumps. Inspect computes lowercase hex SHA-1 and SHA-256, checks the first two
 * bytes for an AB header, and looks up a profile. The inspection's Status text then depends only
 * on whether a profile matched.
 */
using System.Security.Cryptography;

namespace KingsValley1.Extraction;

public sealed record CartridgeProfile(string Id, string Sha1, int Size, string Description, bool ExtractionValidated);
public static class CartridgeCatalog
{
    private static readonly CartridgeProfile[] Profiles =
    [
        new("kingval","07448ffb20f260df159a19df2cae1ee5545a0aef",16384,"King's Valley (Europe, Japan)",false),
        new("kingvala","0cf26bf02c5b94df118129a681a7f14add708177",16384,"King's Valley (Europe, Japan, alt)",false),
        new("local-dda0","dda0d1bf4da8b159d08add8b7f4dc75da3e6e242",16384,"King's Valley; openMSX catalog entry without status classification",false),
        new("local-bbbb","bbbb29b2b4e627e874107faed8445843380b0414",16384,"King's Valley; openMSX catalog entry without status classification",false),
        new("local-43dc","43dc3911b9a336bb7b17bdbe6e48464e01f2c425",16384,"King's Valley; protection removed according to openMSX",false),
        new("local-a438","a4383f789482a9e868a9f136aa722129673c2a81",16384,"King's Valley; protection removed according to openMSX",false)
    ];
    /// <summary>
    /// A match needs both size and SHA-1, and the hash comparison ignores case, so uppercase hex
    /// also matches. Returns null when nothing matches; a 32768-byte image, for example, never
    /// matches because every entry is 16384 bytes.
    /// </summary>
    public static CartridgeProfile? Find(string sha1,int size)=>Profiles.FirstOrDefault(p=>p.Size==size&&string.Equals(p.Sha1,sha1,StringComparison.OrdinalIgnoreCase));
}
public sealed record CartridgeInspection(int Size,string Sha1,string Sha256,bool HasMsxHeader,CartridgeProfile? Profile)
{
    public string Status=>Profile is null ? "Unknown image; extraction is not available." : "Catalog identity recognized; extraction is not validated.";
}
public static class CartridgeInspector
{
    public static CartridgeInspection Inspect(ReadOnlySpan<byte> image)
    {
        string sha1=Convert.ToHexString(SHA1.HashData(image)).ToLowerInvariant();
        string sha256=Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant();
        // The length check makes a zero- or one-byte image report false instead of reading past
        // its end.
        bool header=image.Length>=2&&image[0]==(byte)'A'&&image[1]==(byte)'B';
        return new(image.Length,sha1,sha256,header,CartridgeCatalog.Find(sha1,image.Length));
    }
}
