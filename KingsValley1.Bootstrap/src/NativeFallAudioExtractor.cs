/*
 * Checks that the ROM bytes are one of a fixed set of cartridges, then replays that cartridge's
 * own falling-sound routine on an emulated MSX to record its PSG output, and adds the result to
 * the audio library as a looping clip. The machine is first primed and cleared, then the falling
 * command is started and stepped one frame at a time while a state observer watches driver memory
 * until the state repeats. The recording is accepted only if two back-to-back periods hold
 * identical PSG events, the looped clip renders above silence, and the landing command clears the
 * falling channel. It returns a report of these checks.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace KingsValley1.Bootstrap;

/// <summary>
/// Most fields are filled from constants or checks that must pass, because any failed check throws
/// instead of returning a report.
/// </summary>
public sealed record NativeFallAudioReport(
    string RomSha1,
    string EntryId,
    int OriginalId,
    int StopCommand,
    int CapturedTicks,
    int CycleTicks,
    double LoopStartSeconds,
    double LoopSeconds,
    float Peak,
    bool RepeatedPsgEventsMatch,
    bool LandingStopsChannel,
    string Termination,
    string InitialState);

public static class NativeFallAudioExtractor
{
    /// <summary>
    /// Hashes are lowercase hex and compared ordinally, so the computed hash has to be lowercased
    /// before lookup.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.Ordinal)
    {
        "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242",
        "bbbb29b2b4e627e874107faed8445843380b0414",
        "43dc3911b9a336bb7b17bdbe6e48464e01f2c425",
        "a4383f789482a9e868a9f136aa722129673c2a81"
    };

    public static NativeFallAudioReport Append(byte[] rom, MsxAudioLibrary library,
        System.Threading.CancellationToken cancellationToken = default,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(library);
        cancellationToken.ThrowIfCancellationRequested();
        string sha1 = Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant();
        if (!Supported.Contains(sha1))
            throw new InvalidDataException("No verified native falling-audio profile matches this cartridge.");
        // A library with no identity is accepted; a stated identity must match, ignoring case.
        string? librarySha1 = library.Manifest.Identity?.RomSha1;
        if (librarySha1 is not null && !string.Equals(librarySha1, sha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The falling stream and audio library must use the same cartridge.");

        // One listed cartridge places the update and finish routines at different addresses from
        // the others.
        bool firstCartridge = sha1 == "bbbb29b2b4e627e874107faed8445843380b0414";
        ushort update = firstCartridge ? (ushort)0x7A9E : (ushort)0x7AA9;
        ushort finish = firstCartridge ? (ushort)0x7B37 : (ushort)0x7B36;
        MiniMsx machine = new(rom, RomMapper.Konami, null)
        {
            CapturePsg = true, CaptureScc = false, RefreshRate = 60.0
        };
        // Runs command 0x20 and three frames, zeroes the three channel-active bytes and 0xE03B,
        // then drops captured output, so the recording begins at the 0x01 command.
        machine.TriggerSound(update, 0x20, 200_000);
        for (int i = 0; i < 3; i++)
        {
            machine.CallAddress(finish, 50_000);
            machine.Advance(-1);
        }
        ushort[] active = [0xE012, 0xE020, 0xE02E];
        foreach (var address in active) machine.Write(address, 0);
        machine.Write(0xE03B, 0);
        machine.ResetCapture(skipPendingFrames: true);
        machine.TriggerSound(update, 0x01, 200_000);
        DriverStateObserver observer = new(new DriverObservationOptions
        {
            ActiveAddresses = [0xE012, 0xE020, 0xE02E],
            StateRanges = [new DriverMemoryRange { Address = 0xE010, Length = 0x2F }],
            Required = true
        });
        DriverLoop? loop = null;
        string initialState = string.Empty;
        int renderedFrames = 0;
        // Each frame calls the finish routine, then advances; at most 20,000 frames run before the
        // search gives up.
        for (int frame = 1; frame <= 20_000; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            machine.CallAddress(finish, 50_000);
            machine.Advance(-1);
            renderedFrames = frame;
            // Records four bytes from 0xE03B after the first frame as hex, for example "00010203".
            if (frame == 1)
                initialState = Convert.ToHexString(Enumerable.Range(0xE03B, 4)
                    .Select(a => machine.Memory((ushort)a)).ToArray());
            // The sample position is the end of the current frame, so the detected loop bounds are
            // in the same sample units as the VGM.
            var observation = observer.Observe(a => machine.Memory((ushort)a),
                (long)frame * machine.SamplesPerFrame);
            if (observation.Finished)
                throw new InvalidDataException("The native falling stream unexpectedly terminated before a verified cycle.");
            if (observation.Loop is { } value) { loop = value; break; }
        }
        if (loop is not { } detected)
            throw new InvalidDataException("The native falling stream did not repeat its complete state within the extraction bound.");

        VgmFile raw = machine.BuildVgm("fall", renderedFrames * machine.SamplesPerFrame);
        // Event times are made relative to each period's start, so identical cycles compare equal:
        // with start 1,000 and duration 735, an event at 1,010 and one at 1,745 both become 10.
        var first = Period(raw, detected.StartSample, detected.DurationSamples);
        var second = Period(raw, detected.StartSample + detected.DurationSamples, detected.DurationSamples);
        // An empty first period is rejected even though it would equal an empty second one.
        if (first.Length == 0 || !first.SequenceEqual(second))
            throw new InvalidDataException("Repeated falling-driver states did not produce identical native PSG event cycles.");
        long end = detected.StartSample + detected.DurationSamples;
        // Events after the first cycle are dropped, so the clip ends where its loop ends.
        VgmFile vgm = VgmFile.FromEvents(raw.Events.Where(e => e.Sample < end), end, raw.AyClock, "fall");
        // Sample counts become seconds at 44,100 per second; a start of 88,200 becomes 2.0.
        vgm.SetLoop(detected.StartSample / 44_100.0, detected.DurationSamples / 44_100.0);
        cancellationToken.ThrowIfCancellationRequested();
        RenderedAudio rendered = MsxSoundRenderer.Render(vgm,
            new AudioProfile { Oversample = 1 }, 8_000, 0, 0);
        cancellationToken.ThrowIfCancellationRequested();
        // Needs a positive peak and at least one sample whose magnitude is above 2.
        if (rendered.Peak <= 0 || !rendered.Samples.Any(s => Math.Abs(s) > 2))
            throw new InvalidDataException("The native falling stream produced no audible PSG output.");

        // The landing command is judged after a single frame, by whether 0xE02E has been cleared.
        machine.TriggerSound(update, 0x02, 200_000);
        machine.CallAddress(finish, 50_000);
        machine.Advance(-1);
        bool landingStops = machine.Memory(0xE02E) == 0;
        if (!landingStops)
            throw new InvalidDataException("Native landing command did not stop the falling channel.");
        cancellationToken.ThrowIfCancellationRequested();
        // Checked after the capture and just before adding, so an existing clip with id 1 or name
        // "fall" is never overwritten.
        if (library.FindByOriginalId(1) is not null || library.Find("fall") is not null)
            throw new InvalidDataException("The audio library already contains a falling stream.");
        library.AddClip("fall", "fall", vgm, 1, ["sfx", "native-dynamic-ram",
            "termination:driver-cycle", "stop:native-command-2", "rom:setProtaCae/updateSfxCaer"]);
        var report = new NativeFallAudioReport(sha1, "fall", 1, 2, renderedFrames,
            checked((int)(detected.DurationSamples / machine.SamplesPerFrame)),
            vgm.LoopStartSeconds, vgm.LoopSeconds, rendered.Peak,
            true, landingStops, "driver-cycle", initialState);
        log?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"AUDIO: fall, native cycle={report.CycleTicks} ticks, peak={report.Peak:F4}, landing stop verified"));
        return report;
    }

    /// <summary>
    /// Keeps only PSG writes in [start, start + length) and returns each write as (offset from
    /// start, register, value).
    /// </summary>
    private static (long Sample, byte Register, byte Value)[] Period(VgmFile vgm, long start, long length) =>
        vgm.Events.Where(e => e.Sample >= start && e.Sample < start + length && e.Kind == VgmEventKind.Psg)
           .Select(e => (e.Sample - start, e.P0, e.P1)).ToArray();
}
