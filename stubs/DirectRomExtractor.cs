// Plain stand-in for the outside MSX library's ROM sound extractor (Garmetix.MsxAudio.Extraction):
// it would run the cartridge's Z80 sound driver, and no MSX machine is emulated here, so Extract
// fails with a clear error. The profile and result types carry what the callers set and read.
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Extraction;

public sealed class SoundCaptureDiagnostic
{
    public int Id { get; init; }
    public bool Silent { get; init; }
    public float Peak { get; init; }
    public bool ReachedCaptureLimit { get; init; }
    public string Termination { get; init; } = "";
}

public sealed class RomExtractionProfile
{
    public string Name { get; set; } = "";
    public string GameId { get; set; } = "";
    public string Variant { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string ProfileVersion { get; set; } = "";
    public string RomType { get; set; } = "";
    public string[] RomSha1 { get; set; } = [];
    public bool BootCartridge { get; set; }
    public bool BlockGameSoundCalls { get; set; }
    public int SoundCallAddress { get; set; }
    public int PlayerAddress { get; set; }
    public int StopId { get; set; }
    public int IdMask { get; set; }
    public int[] ResetAddresses { get; set; } = [];
    public int[] Ids { get; set; } = [];
    public int[] RequiredIds { get; set; } = [];
    public int[] MusicIds { get; set; } = [];
    public int[] OneShotMusicIds { get; set; } = [];
    public int[] RequiredLoopIds { get; set; } = [];
    public IReadOnlyDictionary<int, string> Names { get; set; } = new Dictionary<int, string>();
    public int SecondsPerId { get; set; }
    public int SecondsPerSong { get; set; }
    public double RefreshRate { get; set; }
    public IReadOnlyDictionary<int, string?> NameSources { get; set; } = new Dictionary<int, string?>();
    public DriverObservationOptions? DriverObservation { get; set; }
}

public sealed class RomExtractionOptions
{
    public string RomPath { get; set; } = "";
    public RomExtractionProfile Profile { get; set; } = new();
    public bool CapturePsg { get; set; }
    public bool CaptureScc { get; set; }
}

public sealed record RomExtraction(MsxAudioLibrary Library, IReadOnlyList<SoundCaptureDiagnostic> Diagnostics);

public static class DirectRomExtractor
{
    public static RomExtraction Extract(RomExtractionOptions options, Action<string>? log) => throw new NotSupportedException(
        "No MSX machine is emulated in this build: capturing the cartridge's sound driver needs the outside MSX library.");
}
