/*
 * Prepares cached, validated game content from a supplied cartridge or disk image, keyed by its
 * SHA-1. The image is copied into a Cartridges folder, and its extracted content lives in per-hash
 * generation folders selected by a current.json pointer. Prepare either reuses the pointed-to
 * generation once it passes validation, or extracts into a fresh staging folder, validates it,
 * moves it into generations and only then rewrites the pointer, so a failed run leaves the old
 * pointer in place. A root-level last-rom.json records the latest successful hash, which
 * LoadLastRomBytes follows back to the cached image.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction;
using KingsValley1.Extraction.Disks;

namespace KingsValley1.Bootstrap;
public sealed record ContentFile(string Path, long Length, string Sha256);
public sealed record ContentManifest(int SchemaRevision, string SourceSha1, ContentFile[] Files);
public sealed class FirstRunCache
{
    private readonly string root;
    private readonly Action<byte[],string,Action<string>> extract;
    private readonly Action<string,string> validate;
    private readonly Func<byte[],string> identify;
    private readonly Func<ExtractionAttempt,string> report;
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KingsValley1");
    /// <summary>
    /// The root is made absolute once, so every derived path stays the same even if the working
    /// directory changes; a null identify falls back to IdentifySupportedRom, while a null report
    /// turns reporting off.
    /// </summary>
    public FirstRunCache(string root, Action<byte[],string,Action<string>> extract, Action<string,string> validate, Func<byte[],string>? identify=null, Func<ExtractionAttempt,string>? report=null){this.root=Path.GetFullPath(root);this.extract=extract;this.validate=validate;this.identify=identify??IdentifySupportedRom;this.report=report;}
    public static FirstRunCache CreateDefault(string root)=>new(root,GameContentExtractor.Extract,GameContentExtractor.Validate,null,attempt=>ExtractionReportBuilder.Build(attempt,ExtractionReportBuilder.DirectoryFor(Path.GetFullPath(root),attempt.SourceSha1)));
    public string? LastReportPath { get; private set; }
    public static string IdentifySupportedRom(byte[] rom)
    {
        // Expanded disk images are recognised by ExpandedDisk.Matches and answered with a fixed
        // hash; any other image must inspect as one of four allowed cartridge profiles, or
        // InvalidDataException is thrown.
        if(ExpandedDisk.Matches(rom)) return "906f91a8e86dfaf2d2321c27b5b5565b4a67c090";
        var inspection=CartridgeInspector.Inspect(rom);
        if(inspection.Profile?.Id is not ("local-dda0" or "local-bbbb" or "local-43dc" or "local-a438")) throw new InvalidDataException("Unsupported cartridge image. Select a supported original 16 KiB cartridge or the identified Konami Game Collection expanded disk image.");
        return inspection.Sha1;
    }
    public CachedGame Prepare(byte[] rom, Action<string>? log=null)
    {
        // The input is copied so later changes by the caller cannot alter what is hashed and
        // written; the identified hash must equal the real SHA-1, which rejects an identifier that
        // returns a hash the bytes do not have.
        rom=rom.ToArray();LastReportPath=null;string sha1=identify(rom);if(sha1!=Hash(rom))throw new InvalidDataException("Cartridge identity does not match its SHA-1.");
        // FileShare.None makes a second open of the lock file fail while this one is held, so
        // Prepare calls on the same root cannot run their cache updates at the same time.
        Directory.CreateDirectory(root);using(new FileStream(Path.Combine(root,".prepare.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
            // The cached image is rewritten only when it is missing or no longer hashes to sha1;
            // the extension is .dsk only for the expanded disk hash.
            string cart=Path.Combine(root,"Cartridges");Directory.CreateDirectory(cart);string cachedPrimary=Path.Combine(cart,sha1+(sha1==ExpandedDisk.Sha1?".dsk":".rom"));if(!File.Exists(cachedPrimary)||Hash(File.ReadAllBytes(cachedPrimary))!=sha1)AtomicWrite(cachedPrimary,rom);
            string gameRoot=Path.Combine(root,"Graphics",sha1);string generations=Path.Combine(gameRoot,"generations");Directory.CreateDirectory(generations);string pointer=Path.Combine(gameRoot,"current.json");var current=ReadPointer(pointer);
            // Reuse needs the pointer to name this hash and a 32-digit hex generation, which keeps
            // the folder name inside generations; a validation failure of the listed kinds falls
            // through to a fresh extraction, while other exceptions propagate.
            if(current is not null&&current.SourceSha1==sha1&&SafeGeneration(current.Generation)){string candidate=Path.Combine(generations,current.Generation);try{validate(candidate,sha1);PublishLast(sha1);log?.Invoke("Reusing validated cartridge content.");return new(cachedPrimary,candidate,sha1);}catch(Exception e) when(e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException){log?.Invoke("Cached content requires repair: "+e.Message);}}
            // Each attempt gets a new GUID folder, so a half-written staging tree never collides
            // with an existing generation; the stopwatch and failure message feed the report
            // written in finally, which names final if the move happened and staging otherwise.
            string generation=Guid.NewGuid().ToString("N");string staging=Path.Combine(gameRoot,"staging",generation);string final=Path.Combine(generations,generation);Directory.CreateDirectory(staging);var timer=System.Diagnostics.Stopwatch.StartNew();string? failure=null;
            // Validation runs again after the move to check the content at its final path, and the
            // pointer is written last so it never names unvalidated content.
            try{extract(rom,staging,log);validate(staging,sha1);Directory.Move(staging,final);validate(final,sha1);AtomicWrite(pointer,JsonSerializer.SerializeToUtf8Bytes(new Pointer(sha1,generation)));PublishLast(sha1);return new(cachedPrimary,final,sha1);}
            catch(Exception e){failure=e.Message;throw;}
            finally{WriteReport(new ExtractionAttempt(sha1,failure is null?final:Directory.Exists(final)?final:staging,failure is null?"completed":"failed",timer.Elapsed.TotalSeconds,failure),log);}
        }
    }
    private void WriteReport(ExtractionAttempt attempt,Action<string>? log)
    {
        if(report is null)return;
        // Reporting errors of the listed kinds are only logged, so they cannot turn a successful
        // extraction into a failure; LastReportPath then stays null.
        try{LastReportPath=report(attempt);log?.Invoke("Extraction report: "+LastReportPath);}catch(Exception e) when(e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException){log?.Invoke("Could not write the extraction report: "+e.Message);}
    }
    public byte[]? LoadLastRomBytes()
    {
        var pointer=ReadPointer(Path.Combine(root,"last-rom.json"));
        // The hash must be 40 lowercase hex digits before it is used to build a file path.
        if(pointer is null||!SafeSha1(pointer.SourceSha1))return null;
        return LoadCachedBytes(pointer.SourceSha1);
    }
    public byte[]? LoadCachedBytes(string sha1)
    {
        if(!SafeSha1(sha1))return null;
        string path=Path.Combine(root,"Cartridges",sha1+(sha1==ExpandedDisk.Sha1?".dsk":".rom"));
        // Returns null unless the file both hashes to sha1 and is still accepted by identify, so
        // altered or unsupported files are ignored.
        try{if(!File.Exists(path))return null;byte[] bytes=File.ReadAllBytes(path);return Hash(bytes)==sha1&&identify(bytes)==sha1?bytes:null;}
        catch(Exception e) when(e is IOException or InvalidDataException or UnauthorizedAccessException){return null;}
    }
    public bool HasValidatedGeneration(string sha1)
    {
        // Applies the same checks as the reuse path in Prepare, without extracting or publishing
        // anything.
        if(!SafeSha1(sha1))return false;
        string gameRoot=Path.Combine(root,"Graphics",sha1);
        var pointer=ReadPointer(Path.Combine(gameRoot,"current.json"));
        if(pointer is null||pointer.SourceSha1!=sha1||!SafeGeneration(pointer.Generation))return false;
        string generation=Path.Combine(gameRoot,"generations",pointer.Generation);
        try{validate(generation,sha1);return true;}
        catch(Exception e) when(e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException){return false;}
    }
    /// <summary>
    /// last-rom.json reuses the Pointer shape with an empty generation; only its hash is read back.
    /// </summary>
    private void PublishLast(string sha1)=>AtomicWrite(Path.Combine(root,"last-rom.json"),JsonSerializer.SerializeToUtf8Bytes(new Pointer(sha1,"")));
    private static bool SafeSha1(string? value)=>value is not null&&value.Length==40&&value.All(c=>c is>='0'and<='9'||c is>='a'and<='f');
    private static bool SafeGeneration(string? value)=>value is not null&&value.Length==32&&value.All(c=>c is>='0'and<='9'||c is>='a'and<='f');
    /// <summary>
    /// Lowercase hex matches the form SafeSha1 accepts.
    /// </summary>
    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// A missing, unreadable or malformed pointer file yields null, which callers treat as no
    /// cached state.
    /// </summary>
    private static Pointer? ReadPointer(string path){try{return JsonSerializer.Deserialize<Pointer>(File.ReadAllBytes(path));}catch(Exception e) when(e is IOException or JsonException or UnauthorizedAccessException){return null;}}
    /// <summary>
    /// The bytes go to a uniquely named temp file that is flushed to disk and then moved over the
    /// target, so the target holds either the old bytes or the complete new ones.
    /// </summary>
    private static void AtomicWrite(string path,byte[] bytes){string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}File.Move(temp,path,true);}    
    private sealed record Pointer(string SourceSha1,string Generation);
}
