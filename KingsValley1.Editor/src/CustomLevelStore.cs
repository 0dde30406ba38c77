/*
 * Keeps level files in a Levels folder under the given root and a recovery copy in
 * Levels/Recovery. Every write passes through CustomLevelFormat.Write and then a
 * temp-file-then-move step. Paths from callers are used for overwrite, delete or recovery only
 * when IsInside places them directly in that folder.
 */
namespace KingsValley1.Editor;

public sealed record StoredLevel(string Path, string Name, DateTime ModifiedUtc);

public sealed class CustomLevelStore
{
    public CustomLevelStore(string root)
    {
        Directory = System.IO.Path.Combine(System.IO.Path.GetFullPath(root), "Levels");
    }

    public string Directory { get; }

    public IReadOnlyList<StoredLevel> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var result = new List<StoredLevel>();
        // Only the top folder is searched, so the recovery copy is not listed. Files that fail to
        // read or validate are skipped, and results come newest first.
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*" + CustomLevelFormat.Extension))
        {
            try { result.Add(new StoredLevel(path, Load(path).Name, File.GetLastWriteTimeUtc(path))); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return [.. result.OrderByDescending(l => l.ModifiedUtc)];
    }

    public CustomLevel Load(string path)
    {
        var info = new FileInfo(path);
        // Size is checked from file metadata first, so an oversized file is never read into
        // memory.
        if (info.Length > CustomLevelFormat.MaxBytes) throw new InvalidDataException("The level file is larger than 1 MiB.");
        return CustomLevelFormat.Read(File.ReadAllBytes(path));
    }

    public string Save(CustomLevel level, string? existingPath = null)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // An existing path is reused only if it lies directly in the folder and has the level
        // extension. Otherwise a new unique name is derived from the level's name.
        var path = existingPath is not null && IsInside(existingPath) ? System.IO.Path.GetFullPath(existingPath) : UniquePath(level.Name, CustomLevelFormat.Extension);
        WriteAtomic(path, CustomLevelFormat.Write(level));
        return path;
    }

    public void Delete(string path)
    {
        if (!IsInside(path)) throw new InvalidDataException("Only levels in the level folder can be deleted.");
        File.Delete(path);
    }

    public string RecoveryPath => System.IO.Path.Combine(Directory, "Recovery", "recovery.kv1level");
    private string RecoverySourcePath => System.IO.Path.Combine(Directory, "Recovery", "source.txt");

    public void SaveRecovery(CustomLevel level, string? sourcePath)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecoveryPath)!);
        WriteAtomic(RecoveryPath, CustomLevelFormat.Write(level));
        WriteAtomic(RecoverySourcePath, System.Text.Encoding.UTF8.GetBytes(sourcePath is not null && IsInside(sourcePath) ? sourcePath : ""));
    }

    public (CustomLevel Level, string? SourcePath)? LoadRecovery()
    {
        try
        {
            if (!File.Exists(RecoveryPath)) return null;
            var level = Load(RecoveryPath);
            var path = File.Exists(RecoverySourcePath) ? File.ReadAllText(RecoverySourcePath).Trim() : "";
            // The remembered source path is returned only if it still names an existing level in
            // the folder. Any read failure yields no recovery.
            return (level, path.Length > 0 && IsInside(path) && File.Exists(path) ? path : null);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    public void ClearRecovery()
    {
        if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath);
        if (File.Exists(RecoverySourcePath)) File.Delete(RecoverySourcePath);
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // The temp file sits beside the target, so if writing it fails, the target keeps its
        // earlier contents.
        var temporary = path + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }

    public static string SafeFileName(string name)
    {
        // For example, "My Level #2!" lowercases to "my-level--2-", and dropping empty parts gives
        // "my-level-2". An empty result becomes "level", and results are cut to 48 characters.
        var chars = name.Trim().ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray();
        var value = string.Join('-', new string(chars).Split('-', StringSplitOptions.RemoveEmptyEntries));
        return value.Length == 0 ? "level" : value[..Math.Min(value.Length, 48)];
    }

    private string UniquePath(string name, string extension)
    {
        var stem = SafeFileName(name);
        var path = System.IO.Path.Combine(Directory, stem + extension);
        // Tries stem.kv1level first, then stem-2 and stem-3, and so on until a name is free.
        for (var n = 2; File.Exists(path); n++) path = System.IO.Path.Combine(Directory, $"{stem}-{n}{extension}");
        return path;
    }

    private bool IsInside(string path, string extension = CustomLevelFormat.Extension)
    {
        var full = System.IO.Path.GetFullPath(path);
        // The parent folder must equal Directory exactly, ignoring case, so files in subfolders
        // such as Recovery do not count.
        return string.Equals(System.IO.Path.GetDirectoryName(full), Directory, StringComparison.OrdinalIgnoreCase)
            && full.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
    }
}
