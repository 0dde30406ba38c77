// Stand-in for the outside MSX library's audio package (Garmetix.MsxAudio.Songs, also imported as
// Wagenheimer.MsxAudio.Songs): a small working replacement. A package holds songs and clips, each
// with its VGM stream, and an identity naming the source image; Save and Load keep all of it in
// one JSON file.
using System.Text.Json;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Songs;

public sealed class MsxAudioIdentity
{
    public string GameId { get; set; } = "";
    public string Variant { get; set; } = "";
    public string RomSha1 { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string ProfileVersion { get; set; } = "";
    public bool Complete { get; set; }
}

public sealed class MsxAudioManifest
{
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public MsxAudioIdentity? Identity { get; set; }
}

public sealed record MsxAudioEntry(string Id, string Name, bool Music, bool Loop, double LoopStart, double LoopSeconds,
    double Seconds, int? OriginalId, IReadOnlyList<string>? Tags);

public sealed class MsxAudioLibrary : IDisposable
{
    private const string Format = "msxaudio/1";
    private readonly List<MsxAudioEntry> _songs = [], _clips = [];
    private readonly Dictionary<string, VgmFile> _streams = new(StringComparer.Ordinal);

    public MsxAudioLibrary(string title) => Manifest = new() { Title = title };

    public MsxAudioManifest Manifest { get; private init; }
    public IReadOnlyList<MsxAudioEntry> Songs => _songs;
    public IReadOnlyList<MsxAudioEntry> Clips => _clips;

    public MsxAudioEntry? Find(string id) => _songs.Concat(_clips).FirstOrDefault(e => e.Id == id);
    public MsxAudioEntry? FindByOriginalId(int id) => _songs.Concat(_clips).FirstOrDefault(e => e.OriginalId == id);
    public VgmFile LoadVgm(MsxAudioEntry entry) =>
        _streams.TryGetValue(entry.Id, out var vgm) ? vgm : throw new InvalidDataException("The audio package has no stream for " + entry.Id);

    public void AddSong(string id, string name, VgmFile vgm, bool loop, double loopStart, double loopSeconds, int? originalId, IReadOnlyList<string>? tags) =>
        Add(_songs, new(id, name, true, loop, loopStart, loopSeconds, vgm.Seconds, originalId, tags), vgm);

    public void AddClip(string id, string name, VgmFile vgm, int? originalId, IReadOnlyList<string>? tags) =>
        Add(_clips, new(id, name, false, false, 0, 0, vgm.Seconds, originalId, tags), vgm);

    private void Add(List<MsxAudioEntry> list, MsxAudioEntry entry, VgmFile vgm)
    {
        if (!_streams.TryAdd(entry.Id, vgm)) throw new ArgumentException("The audio package already holds " + entry.Id);
        list.Add(entry);
    }

    public void Save(string path) => File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new Package(Format, Manifest, _songs, _clips,
        _streams.ToDictionary(s => s.Key, s => new StreamData(s.Value.Name, s.Value.TotalSamples, s.Value.AyClock, s.Value.LoopStartSeconds, s.Value.LoopSeconds, [.. s.Value.Events])))));

    public static MsxAudioLibrary Load(string path)
    {
        var package = JsonSerializer.Deserialize<Package>(File.ReadAllBytes(path));
        if (package is not { Format: Format, Manifest: not null, Songs: not null, Clips: not null, Streams: not null })
            throw new InvalidDataException("Not an MSX audio package.");
        var library = new MsxAudioLibrary(package.Manifest.Title) { Manifest = package.Manifest };
        foreach (var (list, entries) in new[] { (library._songs, package.Songs), (library._clips, package.Clips) })
            foreach (var entry in entries)
            {
                if (!package.Streams.TryGetValue(entry.Id, out var s)) throw new InvalidDataException("The audio package has no stream for " + entry.Id);
                var vgm = VgmFile.FromEvents(s.Events, s.TotalSamples, s.AyClock, s.Name);
                if (s.LoopSeconds > 0) vgm.SetLoop(s.LoopStartSeconds, s.LoopSeconds);
                library.Add(list, entry, vgm);
            }
        return library;
    }

    public void Dispose() { }

    private sealed record StreamData(string Name, long TotalSamples, int AyClock, double LoopStartSeconds, double LoopSeconds, VgmEvent[] Events);
    private sealed record Package(string Format, MsxAudioManifest Manifest, List<MsxAudioEntry> Songs, List<MsxAudioEntry> Clips, Dictionary<string, StreamData> Streams);
}
