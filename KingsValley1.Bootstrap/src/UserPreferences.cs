/*
 * Holds the player's audio, display and developer-shortcut settings as an immutable record, loaded
 * from and saved to preferences.json under a given root. The audio profile is kept to one of the
 * supported names: matched case-insensitively, otherwise "Original", both on load and on save.
 * Changes such as cycling the profile return a new record rather than altering this one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace KingsValley1.Bootstrap;

public sealed record UserPreferences(
    bool MusicEnabled = true,
    bool SoundEffectsEnabled = true,
    string AudioProfile = "Original",
    bool Fullscreen = false,
    bool DevShortcuts = false)
{
    /// <summary>
    /// Returns the list's own spelling of the profile, so "stereo" yields "Stereo"; a null or
    /// unknown name yields "Original".
    /// </summary>
    public string NormalizedAudioProfile =>
        SupportedAudioProfiles.FirstOrDefault(p => p.Equals(AudioProfile, StringComparison.OrdinalIgnoreCase))
        ?? "Original";

    public UserPreferences CycleAudioProfile(int delta = 1)
    {
        int index = Array.IndexOf(SupportedAudioProfiles, NormalizedAudioProfile);
        int count = SupportedAudioProfiles.Length;
        // Taking delta modulo count and adding count keeps the sum non-negative before the final
        // modulo: from "Original" (index 0) with delta -1, (0 + -1 + 3) % 3 = 2, giving
        // "Remaster"; from index 2 with delta 1, (2 + 1 + 3) % 3 = 0.
        int next = ((index + delta % count) + count) % count;
        return this with { AudioProfile = SupportedAudioProfiles[next] };
    }

    public static UserPreferences Load(string root)
    {
        string path = Path.Combine(Path.GetFullPath(root), "preferences.json");
        try
        {
            if (!File.Exists(path)) return new UserPreferences();
            // A file holding the JSON literal null deserializes to null and falls back to defaults
            // on the next line.
            var loaded = JsonSerializer.Deserialize<UserPreferences>(File.ReadAllBytes(path));
            return loaded is null ? new UserPreferences() :
                loaded with { AudioProfile = loaded.NormalizedAudioProfile };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged preference file falls back to the default experience.
            return new UserPreferences();
        }
    }

    public void Save(string root)
    {
        string full = Path.GetFullPath(root);
        Directory.CreateDirectory(full);
        string path = Path.Combine(full, "preferences.json");
        // Writing to a uniquely named temporary file and then moving it over preferences.json
        // means the file is replaced in one move rather than rewritten in place.
        string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(
            this with { AudioProfile = NormalizedAudioProfile },
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }

    // The developer shortcut keys and what each does.
    public static readonly (string Key, string Does)[] DevShortcutKeys =
    [
        ("P", "ROOM VIEWER ON/OFF"),
        ("PGUP / PGDN", "SKIP PYRAMID"),
        ("R", "NEW GAME AT ONCE"),
        ("VIEWER < >", "CHANGE ROOM"),
        ("VIEWER G R A", "ITEMS / ACTORS")
    ];

    // The audio profiles, in the order they cycle.
    public static readonly string[] SupportedAudioProfiles = ["Original", "Stereo", "Remaster"];
}
