// Stand-in for the outside MSX library's VGM stream (Garmetix.MsxAudio.Vgm): a small working
// replacement holding timed sound-chip register writes at 44,100 samples a second, with a loop.
namespace Garmetix.MsxAudio.Vgm;

public enum VgmEventKind { Psg, Scc }

/// <summary>One register write: for the PSG, P0 is the register and P1 the value.</summary>
public sealed record VgmEvent(long Sample, VgmEventKind Kind, byte P0, byte P1);

public sealed class VgmFile
{
    public const int SampleRate = 44_100, DefaultAyClock = 1_789_772;

    private VgmFile(string name, VgmEvent[] events, long totalSamples, int ayClock)
    {
        Name = name; Events = events; TotalSamples = totalSamples; AyClock = ayClock;
    }

    public string Name { get; }
    public IReadOnlyList<VgmEvent> Events { get; }
    public long TotalSamples { get; }
    public int AyClock { get; }
    public double Seconds => TotalSamples / (double)SampleRate;
    public double LoopStartSeconds { get; private set; }
    public double LoopSeconds { get; private set; }

    /// <summary>Events are kept in time order; each must fall inside the stream.</summary>
    public static VgmFile FromEvents(IEnumerable<VgmEvent> events, long totalSamples, int ayClock, string name)
    {
        var ordered = events.OrderBy(e => e.Sample).ToArray();
        if (totalSamples < 0 || ordered.Any(e => e.Sample < 0 || e.Sample > totalSamples))
            throw new ArgumentException("VGM events must lie inside the stream.", nameof(events));
        return new(name, ordered, totalSamples, ayClock);
    }

    public void SetLoop(double startSeconds, double loopSeconds)
    {
        if (startSeconds < 0 || loopSeconds <= 0 || startSeconds + loopSeconds > Seconds + 1e-9)
            throw new ArgumentOutOfRangeException(nameof(loopSeconds), "The loop must lie inside the stream.");
        LoopStartSeconds = startSeconds; LoopSeconds = loopSeconds;
    }
}
