/*
 * Boots the cartridge in MiniMsx and records three title sequences as frame streams: the intro
 * from power-on to the menu, the start from a key press to the first game frame, and the idle menu
 * running into the demo. Each stored frame is a VRAM diff plus the eight VDP registers, tagged
 * with a state built from two status bytes. Each recording's collapsed state order must match an
 * expected list, and its stream must rebuild the final VRAM. The intro and start share one
 * emulator in turn; the demo boots afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction.Presentation;
using Garmetix.MsxAudio.Extraction;
namespace KingsValley1.Bootstrap;

/// <summary>
/// Observes the original cartridge as it presents its title: the KONAMI and SOFTWARE screens,
/// the title holding quietly, the PLAY START blink and the wipe that follows either path into
/// the game. Each stream starts from a real state and is validated back against it.
/// </summary>
public static class TitleCaptureExtractor
{
    public const string IntroStem = "title-intro";
    public const string StartStem = "title-start";
    public const string DemoStem = "title-demo";

    /// <summary>
    /// These two bytes form each frame's state number as GameStatus * 10 + SubStatus, so status 3
    /// with sub-status 1 is recorded as 31.
    /// </summary>
    private const ushort GameStatus = 0xE000;
    private const ushort SubStatus = 0xE001;
    /// <summary>
    /// Caps each recording, and the demo's unrecorded wait for the menu, so a cartridge that never
    /// reaches the expected state throws instead of looping forever.
    /// </summary>
    private const int MaxFrames = 2000;
    // Frames run on the menu before the start key is pressed.
    private const int MenuSettleFrames = 30;

    public static void Extract(
        byte[] rom, string outputDirectory, Action<string>? log = null)
    {
        // Lowercase hex SHA-1 of the whole ROM, written into every audit file.
        string romSha1 = Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant();

        // Sound capture is off; the streams hold only VRAM and VDP registers.
        var native = new MiniMsx(rom)
        {
            CapturePsg = false,
            CaptureScc = false
        };
        native.Boot();
        if (native.Memory(GameStatus) != 0)
        {
            throw new InvalidDataException(
                "The cartridge did not boot into its KONAMI logo state.");
        }

        // Boot to the menu: the KONAMI logo, SOFTWARE, the wait, the clear and the
        // title drawing (logo states 0..3, then state 10).
        Recording intro = Record(native, () => native.Memory(GameStatus) == 1, stopBefore: false);
        // With stopBefore false the frame that first shows GameStatus 1 is stored, so the intro's
        // order ends on state 10.
        int[] introOrder = Order(intro.States);
        if (!introOrder.SequenceEqual([0, 1, 2, 3, 10]))
        {
            throw new InvalidDataException(
                $"Native title intro audit failed: states {string.Join(",", introOrder)}");
        }
        // The fourth argument is the index of the first frame in state 3; the audit above
        // guarantees that state is present, so IndexOf cannot return -1 here.
        var introStream = new NativeFrameStream(
            intro.Start, intro.Registers, intro.Frames,
            intro.States.IndexOf(3), intro.StartTimer, intro.EndTimer);
        Check(introStream, intro.Final, IntroStem);

        // Let the menu settle before the start key, and make sure it is still
        // on the title.
        for (int i = 0; i < MenuSettleFrames; i++) native.Frame();
        if (native.Memory(GameStatus) != 1)
        {
            throw new InvalidDataException(
                "The native menu did not stay on the title.");
        }

        // The menu to the end of the wipe and the game's first frame.
        native.PressKey(8);
        // The key stays held until GameStatus leaves 1, then onFrame releases it on every later
        // frame; stopBefore true leaves the first frame in state 41 out, so the stream ends on the
        // frame before it.
        Recording start = Record(native,
            () => native.Memory(GameStatus) == 4 && native.Memory(SubStatus) == 1,
            stopBefore: true,
            onFrame: () =>
            {
                if (native.Memory(GameStatus) != 1)
                {
                    native.ReleaseAllKeys();
                }
            });
        native.ReleaseAllKeys();
        int[] startOrder = Order(start.States);
        // Must be above zero so at least one frame of the PLAY START and wipe states precedes the
        // first game frame.
        int firstGame = start.States.FindIndex(s => s == 40);
        if (!startOrder.SequenceEqual([30, 31, 40]) || firstGame <= 0)
        {
            throw new InvalidDataException(
                $"Native title start audit failed: states {string.Join(",", startOrder)}");
        }
        var startStream = new NativeFrameStream(
            start.Start, start.Registers, start.Frames,
            firstGame, start.StartTimer, start.EndTimer);
        Check(startStream, start.Final, StartStem);

        // The idle menu through SetDemo's wipe, and on to the demo's title,
        // from a fresh boot so nothing of the start capture carries over.
        native = new MiniMsx(rom)
        {
            CapturePsg = false,
            CaptureScc = false
        };
        native.Boot();
        for (int i = 0; i < MaxFrames && native.Memory(GameStatus) != 1; i++)
        {
            native.Frame();
        }
        if (native.Memory(GameStatus) != 1)
        {
            throw new InvalidDataException(
                "The native menu was not reached for the demo capture.");
        }
        // No key is pressed, so the menu runs idle into the demo; expected order is 10, 20, 40.
        Recording demo = Record(native,
            () => native.Memory(GameStatus) == 4 && native.Memory(SubStatus) == 1,
            stopBefore: true);
        int[] demoOrder = Order(demo.States);
        int firstDemoGame = demo.States.FindIndex(s => s == 40);
        if (!demoOrder.SequenceEqual([10, 20, 40]) || firstDemoGame <= 0)
        {
            throw new InvalidDataException(
                $"Native title demo audit failed: states {string.Join(",", demoOrder)}");
        }
        var demoStream = new NativeFrameStream(
            demo.Start, demo.Registers, demo.Frames,
            firstDemoGame, demo.StartTimer, demo.EndTimer);
        Check(demoStream, demo.Final, DemoStem);

        // Saving comes only after all three checks have passed, so a failed audit leaves no stream
        // or audit files.
        introStream.Save(outputDirectory, IntroStem);
        startStream.Save(outputDirectory, StartStem);
        demoStream.Save(outputDirectory, DemoStem);
        WriteAudit(outputDirectory, DemoStem, romSha1, demo, demoOrder,
            "Idle menu to the end of the wipe: the menu wait (state 1), " +
            "SetDemo (state 2) and InitStage's wipe of the title (state 4, sub-state 0).");
        WriteAudit(outputDirectory, IntroStem, romSha1, intro, introOrder,
            "Boot to menu: KONAMI logo, SOFTWARE, wait, clear and title drawing " +
            "(state 0, sub-states 0..3).");
        WriteAudit(outputDirectory, StartStem, romSha1, start, startOrder,
            "Menu key to the end of the wipe: start music, PLAY START blinking " +
            "(state 3) and InitStage's wipe (state 4, sub-state 0).");
        log?.Invoke(
            $"Validated native title presentation: intro {intro.Frames.Length} frames, " +
            $"start {start.Frames.Length} frames, demo {demo.Frames.Length} frames.");
    }

    /// <summary>
    /// Start and Registers are the snapshot before the first recorded frame, States holds one raw
    /// state per stored frame, Final is the VRAM after the last stored frame, and the timers are
    /// the byte at 0xE003 at start and after the last stored frame.
    /// </summary>
    private sealed record Recording(
        byte[] Start,
        byte[] Registers,
        EndingFrame[] Frames,
        List<int> States,
        byte[] Final,
        int StartTimer,
        int EndTimer);

    /// <summary>
    /// Runs until <paramref name="done"/> and records every intervening frame.
    /// </summary>
    private static Recording Record(
        MiniMsx native, Func<bool> done, bool stopBefore, Action? onFrame = null)
    {
        // Slicing an array with a range yields a new array, so these snapshots do not follow later
        // emulation.
        byte[] start = native.Vram[..0x4000];
        byte[] registers = native.VdpRegisters[..8];
        // A separate copy so the first diff is taken against the starting VRAM without sharing
        // Start.
        byte[] previous = [.. start];
        int startTimer = native.Memory(0xE003);
        int timer = startTimer;
        var frames = new List<EndingFrame>();
        var states = new List<int>();
        bool reached;
        do
        {
            // Checked before each frame, so the throw comes once MaxFrames frames are stored
            // without reaching the end condition.
            if (frames.Count >= MaxFrames)
            {
                throw new InvalidDataException(
                    "The native title presentation did not reach its end state.");
            }
            native.Frame();
            // Runs after the frame but before the end test, letting the caller change input in
            // response to the state just produced.
            onFrame?.Invoke();
            reached = done();
            // With stopBefore the frame that meets the condition is neither stored nor diffed, and
            // previous stays on the last stored frame.
            if (reached && stopBefore)
            {
                break;
            }
            byte[] current = native.Vram[..0x4000];
            // Only the bytes that changed since the previous frame are kept, so replaying the
            // diffs in order from Start rebuilds each frame's VRAM.
            frames.Add(new EndingFrame(EndingCaptureExtractor.Diff(previous, current),
                native.VdpRegisters[..8]));
            states.Add(native.Memory(GameStatus) * 10 + native.Memory(SubStatus));
            timer = native.Memory(0xE003);
            previous = current;
        }
        while (!reached);

        // previous is the VRAM after the last stored frame, which Check compares against the
        // rebuilt stream.
        return new Recording(start, registers, frames.ToArray(),
            states, previous, startTimer, timer);
    }

    /// <summary>Consecutive duplicates removed, ordering only.</summary>
    private static int[] Order(List<int> states) =>
        states.Where((s, i) => i == 0 || s != states[i - 1]).ToArray();

    private static void Check(NativeFrameStream stream, byte[] final, string stem)
    {
        // Rebuilds the VRAM at the last stored frame from the stream's start and diffs and
        // requires it to match the recorded final VRAM byte for byte.
        if (!stream.VramAt(stream.Frames.Count - 1).AsSpan().SequenceEqual(final))
        {
            throw new InvalidDataException(
                $"The {stem} stream does not rebuild the native final frame.");
        }
    }

    private static void WriteAudit(
        string directory, string stem, string sha1, Recording recording,
        int[] order, string evidence)
    {
        // stateFrame gives, per ordered state, the index of its first raw frame, and
        // vramChangedBytes totals the diff bytes over all frames; Passed is written as true
        // because this runs only after every check.
        File.WriteAllText(Path.Combine(directory,
            NativeFrameStream.AuditName(stem)),
            JsonSerializer.Serialize(new
            {
                SourceSha1 = sha1,
                Passed = true,
                frames = recording.Frames.Length,
                states = order,
                startTimer = recording.StartTimer,
                endTimer = recording.EndTimer,
                stateFrame = order.Select(s => recording.States.IndexOf(s)).ToArray(),
                vramChangedBytes = recording.Frames.Sum(
                    f => f.Spans.Sum(s => s.Bytes.Length)),
                startSha256 = Convert.ToHexString(
                    SHA256.HashData(recording.Start)).ToLowerInvariant(),
                finalSha256 = Convert.ToHexString(
                    SHA256.HashData(recording.Final)).ToLowerInvariant(),
                evidence = "Native cartridge inside MiniMsx, one stored frame per " +
                    "emulated frame. " + evidence
            }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
