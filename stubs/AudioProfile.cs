// Stand-in for the outside MSX library's mixing settings and rendered sound
// (Garmetix.MsxAudio.Mixing, also imported as Wagenheimer.MsxAudio.Mixing): small working types.
namespace Garmetix.MsxAudio.Mixing;

public sealed class AudioProfile
{
    public string Name { get; init; } = "Original";
    public int Oversample { get; set; } = 4;
    public static AudioProfile Original => new();
    private static readonly string[] Names = ["Original", "Stereo", "Remaster"];

    /// <summary>Finds a profile by name, ignoring case.</summary>
    public static AudioProfile ByName(string name) =>
        new() { Name = Names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Unknown audio profile: " + name, nameof(name)) };
    public AudioProfile WithOversample(int oversample) => new() { Name = Name, Oversample = oversample };
}

/// <summary>16-bit PCM, channels interleaved.</summary>
public sealed class RenderedAudio(short[] samples, int sampleRate, int channels)
{
    public IReadOnlyList<short> Samples => samples;
    public int SampleRate => sampleRate;
    public int Channels => channels;
    public float Peak { get; } = samples.Length == 0 ? 0 : samples.Max(s => Math.Abs((int)s)) / 32768f;

    public byte[] ToPcmBytes()
    {
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), samples[i]);
        return bytes;
    }
}
