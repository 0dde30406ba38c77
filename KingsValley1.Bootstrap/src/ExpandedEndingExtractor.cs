/*
 * Steps the disk's world-map routine from a pyramid-60 state until the state byte reaches the
 * ending status. It then calls the disk's per-frame ending routine until the state returns to
 * stage clear. Before the frame loop, the entry of the disk's sound routine is overwritten to
 * reach bytes placed at Trampoline. After each call, the byte count at SoundCount and the bytes
 * after SoundLog are read as that call's sound commands. Each call stores a VRAM diff, the
 * registers, the sub-state, the timer and the sounds. The result is saved only if audits pass on
 * sub-state order, music timing, known sounds and an exact rebuild of the final frame.
 */
using System.Text.Json;
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Presentation;
using Garmetix.MsxAudio.Extraction;

namespace KingsValley1.Bootstrap;

/// <summary>
/// Produces the ending's native route trace from the disk's own GOAL
/// destination and its per-frame ending routine. Placement, state, timing,
/// music, and requested sounds all come from that machine run.
/// </summary>
public static class ExpandedEndingExtractor
{
    private const ushort State = 0xD800, SubState = 0xD801, Timer = 0xD803, FrameRoutine = 0x81B6;
    private const ushort SoundRoutine = 0x8EB5, SoundLog = 0xDF00, SoundCount = 0xDFF0, Trampoline = 0xDF20;
    /// <summary>
    /// State 10 is the ending and state 8 is stage clear. MaxFrames caps the frame loop so a
    /// routine that never leaves the ending still fails.
    /// </summary>
    private const int EndingStatus = 10, StageClearStatus = 8, MaxFrames = 2000;
    public const int EndingMusic = 19;
    /// <summary>
    /// Expected order of distinct sub-state runs once repeated consecutive values are collapsed.
    /// </summary>
    private static readonly int[] SubStates = [0, 1, 2, 3, 4, 5, 6, 7];

    /// <summary>
    /// Maps a sound identifier to the disk's command byte. RemakeSound searches this in reverse, so
    /// a command byte of 0 can never be mapped.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, int> Sounds = new Dictionary<int, int>
    {
        [5] = 0x45, [19] = 0x93, [22] = 0x16,
    };

    public static void Extract(ExpandedDisk disk, string output, Action<string>? log = null)
    {
        var map = new ExpandedProfiles(disk).WorldMap;
        MiniMsx machine = ExpandedDiskMachine.Create(disk);

        machine.Write(0xD854, 60);
        machine.Write(0xD855, 1);
        machine.Write(0xD856, 1);
        machine.Write(0xD857, 8);
        machine.CallRoutine(0xBBFC, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        // Sets 0xD930 to one below map.DestinationUpdateCall before a single map tick.
        machine.Write(0xD930, (byte)(map.DestinationUpdateCall - 1));
        machine.Write(State, 5);
        machine.CallRoutine(map.TickRoutine, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        // These direct calls use the unpatched sound routine, so their requests are never logged.
        machine.CallRoutine(0x8EB5, b: 0x20, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.CallRoutine(0x8F4E, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        foreach (ushort address in new ushort[] { 0xD812, 0xD820, 0xD82E }) machine.Write(address, 0);
        machine.CallRoutine(0x8EB5, b: 156, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.Write(0xD854, 60);
        machine.Write(0xD855, 1);
        machine.Write(0xD930, 0);
        machine.Write(0xD940, 0);
        machine.Write(State, 5);
        machine.Write(0xD80D, 0);
        // Each step writes the step number into Timer before ticking the map. After 1200 steps
        // without reaching state 10, extraction fails.
        for (int advance = 1; machine.Memory(State) != EndingStatus; advance++)
        {
            if (advance > 1200)
                throw new InvalidDataException("The disk's GOAL map did not reach the ending state.");
            machine.CallRoutine(0x8F4E, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
            machine.Write(Timer, (byte)advance);
            machine.CallRoutine(map.TickRoutine, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        }

        // Copied to Trampoline, and the three bytes written at SoundRoutine's entry point there;
        // the last two are 0xDF20, low byte first.
        byte[] trampoline = [0xF3, 0xE5, 0x21, 0xF0, 0xDF, 0x34, 0x6E, 0x26, 0xDF, 0x77, 0xD5, 0xC3, 0xB8, 0x8E];
        for (int i = 0; i < trampoline.Length; i++) machine.Write((ushort)(Trampoline + i), trampoline[i]);
        machine.Write(0x8EB5, 0xC3);
        machine.Write(0x8EB6, 0x20);
        machine.Write(0x8EB7, 0xDF);

        // These are the baseline for the first diff, taken after reaching state 10 but before any
        // frame call.
        byte[] initialVram = machine.Vram[..0x4000];
        byte[] initialRegisters = machine.VdpRegisters[..8];
        byte[] previous = initialVram.ToArray();
        var frames = new List<EndingFrame>();
        var frameSounds = new Dictionary<int, int[]>();
        var subStates = new List<int>();
        var timers = new List<int>();
        int initialTimer = machine.Memory(Timer), firstEventFrame = -1, musicFrame = -1;
        while (true)
        {
            if (frames.Count >= MaxFrames) throw new InvalidDataException("The disk's ending did not return to stage clear.");
            byte advance = machine.Memory(Timer);
            // Resetting the count makes the logged sounds belong to this call only.
            machine.Write(SoundCount, 0);
            machine.CallRoutine(FrameRoutine, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 3_000_000);
            // A Pc of 1 is what this code treats as a normal return from the routine.
            if (machine.Pc != 1) throw new InvalidDataException($"The disk's ending call {frames.Count + 1} did not return.");
            byte currentState = machine.Memory(State);
            if (currentState != EndingStatus)
            {
                // The call that reaches stage clear ends the loop without storing a frame.
                if (currentState == StageClearStatus) break;
                throw new InvalidDataException($"The disk's ending left to state {currentState}, not stage clear.");
            }
            byte[] current = machine.Vram[..0x4000].ToArray();
            frames.Add(new(EndingCaptureExtractor.Diff(previous, current), machine.VdpRegisters[..8].ToArray()));
            previous = current;
            subStates.Add(machine.Memory(SubState));
            timers.Add(machine.Memory(Timer));
            int count = machine.Memory(SoundCount);
            if (count > 0)
            {
                var models = Enumerable.Range(1, count).Select(i => RemakeSound(machine.Memory((ushort)(SoundLog + i)))).ToArray();
                // Sounds are keyed by zero-based frame index, and only frames that requested at
                // least one sound get an entry.
                frameSounds[frames.Count - 1] = models;
                if (musicFrame < 0 && models.Contains(EndingMusic)) musicFrame = frames.Count - 1;
            }
            // Records the first call whose routine changed Timer itself.
            if (firstEventFrame < 0 && machine.Memory(Timer) != advance) firstEventFrame = frames.Count - 1;
        }

        // Collapses consecutive repeats, for example [0,0,1,1,2] becomes [0,1,2].
        int[] observed = [.. subStates.Where((s, i) => i == 0 || s != subStates[i - 1])];
        // Passes only if the sub-states run exactly 0 through 7, the music starts before the first
        // timer change, and every logged sound is known.
        if (!(observed.SequenceEqual(SubStates) && musicFrame >= 0 && firstEventFrame > musicFrame &&
            frameSounds.Values.SelectMany(v => v).All(Sounds.ContainsKey)))
            throw new InvalidDataException($"Disk ending audit failed: substates {string.Join(",", observed)}, music {musicFrame}, timer {firstEventFrame}, sounds {string.Join(",", frameSounds.Values.SelectMany(v => v).Distinct())}.");
        var reconstructed = new EndingPresentation(initialVram, initialRegisters, frames.ToArray(), musicFrame, -1)
        {
            Events = new(firstEventFrame, frameSounds)
        };

        // Replaying every stored diff from the initial VRAM must reproduce the last captured VRAM
        // byte for byte.
        if (!reconstructed.VramAt(frames.Count - 1).AsSpan().SequenceEqual(previous))
            throw new InvalidDataException("The disk ending stream does not rebuild the native final frame.");
        Directory.CreateDirectory(output);
        reconstructed.Save(output);
        File.WriteAllText(Path.Combine(output, "ending-audit.json"), JsonSerializer.Serialize(new
        {
            SourceSha1 = ExpandedDisk.Sha1,
            Passed = true,
            calls = frames.Count,
            substates = observed, substateOffsets = observed.Select(s => subStates.IndexOf(s)).ToArray(),
            musicCall = musicFrame,
            musicId = EndingMusic,
            eventCall = firstEventFrame,
            initialTimer,
            timers,
            remakeEventFrames = frameSounds.Count,
            soundIds = frameSounds.Values.SelectMany(v => v).Distinct().OrderBy(id => id).ToArray(),
            storedVramDiffBytes = frames.Sum(f => f.Spans.Sum(s => s.Bytes.Length)),
            note = "Disk GOAL map of pyramid 60, then the disk's per-frame routine $81B6 in state 10 ($C83F) inside MiniMsx until stage clear; one stored frame per native logic call."
        }, new JsonSerializerOptions { WriteIndented = true }));
        // The music call is reported 1-based, so a zero-based frame 4 is logged as call 5.
        log?.Invoke($"Validated the disk's native ending: {frames.Count} calls, music on call {musicFrame + 1}.");
    }

    /// <summary>Converts the disk ROM's MSX sound command to its sound identifier.</summary>
    private static int RemakeSound(int command)
    {
        // FirstOrDefault returns a pair with Value 0 when no command matches, and that case is
        // turned into an exception.
        var pair = Sounds.FirstOrDefault(pair => pair.Value == command);
        if (pair.Value == 0) throw new InvalidDataException($"The disk's ending requested an unknown sound command {command:X2}.");
        return pair.Key;
    }
}
