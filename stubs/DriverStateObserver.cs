// Plain stand-in for the outside MSX library's sound-driver observer (Garmetix.MsxAudio.Extraction).
// It watches the driver's memory each frame: the driver has finished when every active address
// reads zero, and it loops when its whole state repeats an earlier frame.
namespace Garmetix.MsxAudio.Extraction;

public sealed class DriverMemoryRange
{
    public int Address { get; set; }
    public int Length { get; set; }
}

public sealed class DriverObservationOptions
{
    public bool Required { get; set; }
    public int[] ActiveAddresses { get; set; } = [];
    public DriverMemoryRange[] StateRanges { get; set; } = [];
}

public readonly record struct DriverLoop(long StartSample, long DurationSamples);

public sealed record DriverObservation(bool Finished, DriverLoop? Loop);

public sealed class DriverStateObserver(DriverObservationOptions options)
{
    private readonly Dictionary<string, long> _states = [];
    private bool _active;

    public DriverObservation Observe(Func<int, byte> readMemory, long samplePosition)
    {
        bool active = options.ActiveAddresses.Any(address => readMemory(address) != 0);
        _active |= active;
        if (!active) return new(_active || !options.Required, null);
        var state = Convert.ToHexString(options.StateRanges
            .SelectMany(range => Enumerable.Range(range.Address, range.Length)).Select(readMemory).ToArray());
        if (_states.TryGetValue(state, out var first)) return new(false, new DriverLoop(first, samplePosition - first));
        _states[state] = samplePosition;
        return new(false, null);
    }
}
