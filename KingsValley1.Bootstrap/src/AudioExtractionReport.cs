using Garmetix.MsxAudio.Extraction;

namespace KingsValley1.Bootstrap;

/// <summary>Machine-readable native-audio extraction result retained beside the sound backup.</summary>
public sealed record AudioExtractionReport(string RomSha1, string ProfileVersion, bool Complete, IReadOnlyList<SoundCaptureDiagnostic> Sounds, IReadOnlyList<int> UnsupportedIds, IReadOnlyList<int> NativeSilentIds, IReadOnlyDictionary<int, int> NativeCommands, NativeFallAudioReport? Fall = null);
