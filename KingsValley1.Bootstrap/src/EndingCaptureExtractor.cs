/*
 * Boots the cartridge in an emulated machine, presses a key to start a game, then overwrites stage
 * bytes and the status byte so the game's own stage-clear logic runs until the status reaches the
 * ending value. While the ending plays, each frame is stored as VRAM difference spans from Diff
 * plus the first eight VDP registers, until the status returns to stage clear. The sub-status
 * order, the music and bonus frames, and the score and lives gains are then checked, and replaying
 * the spans must rebuild the last VRAM. The presentation and a JSON audit are then written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction.Presentation;
using Garmetix.MsxAudio.Extraction;

namespace KingsValley1.Bootstrap;

public static class EndingCaptureExtractor
{
    const ushort GameStatus = 0xE000;
    const ushort SubStatus = 0xE001;
    const ushort Lives = 0xE050;
    const int EndingStatus = 10, StageClearStatus = 8;
    const int MaxFrames = 2000;

    public static void Extract(byte[] rom, string outputDirectory, Action<string>? log = null)
    {
        // Sound capture is off; only memory, VRAM and VDP registers are read.
        var m = new MiniMsx(rom) { CapturePsg = false, CaptureScc = false };
        m.Boot();

        // A single start-key pulse begins a new game.
        for (var frame = 0; frame <= 900; frame++)
        {
            // Row 8, bit 0 is held for frames 420 to 479, a 60-frame press, and released on every
            // other frame.
            m.PressKey(8, 0, frame >= 420 && frame < 480);
            m.Frame();
        }
        m.ReleaseAllKeys();
        // Require a living first-stage board, then patch the stage state and force stage clear.
        if (m.Memory(GameStatus) != 5 || m.Memory(0xE054) != 1 || m.Memory(0xE053) != 1)
            throw new InvalidDataException("Native ending capture did not reach a living first-stage gate.");
        m.Write(0xE054, 15); m.Write(0xE055, 1); m.Write(0xE056, 4); m.Write(0xE057, 8);
        // Status 8 with sub-status 0 lets the native stage-clear code run from its first step.
        m.Write(GameStatus, StageClearStatus); m.Write(SubStatus, 0);
        var calls = 0;
        while (m.Memory(GameStatus) != EndingStatus)
        {
            // Frames before the ending are counted in calls; more than 2000 throws.
            if (++calls > MaxFrames)
                throw new InvalidDataException("The native GOAL map did not reach the ending state.");
            m.Frame();
        }

        // Array range slicing copies, so this first-frame snapshot is not changed by later frames.
        var firstVram = m.Vram[..0x4000];
        var registers = m.VdpRegisters[..8];
        var score0 = Score(m);
        var lives0 = m.Memory(Lives);
        var previous = firstVram.ToArray();
        var frames = new List<EndingFrame>();
        var subStatuses = new List<int>();
        var musicStart = -1;
        var bonusStart = -1;
        var lifeDelta = 0;
        var scoreDelta = 0;

        while (true)
        {
            if (frames.Count >= MaxFrames)
                throw new InvalidDataException("The native ending did not return to stage clear.");
            // Sub-status, lives and score are read before the frame so each change can be tied to
            // the frame that made it.
            var substate = m.Memory(SubStatus);
            var lives = m.Memory(Lives);
            var score = Score(m);
            m.Frame();
            // The frame that leaves the ending state is not stored, and its status must be 8.
            if (m.Memory(GameStatus) != EndingStatus)
            {
                if (m.Memory(GameStatus) != 8) // native stage-clear continuation
                    throw new InvalidDataException($"The native ending left to state {m.Memory(GameStatus)}, not stage clear.");
                break;
            }

            var current = m.Vram[..0x4000];
            // Each stored frame holds only the bytes that differ from the previously stored VRAM.
            frames.Add(new(Diff(previous, current), m.VdpRegisters[..8]));
            previous = current;
            var next = m.Memory(SubStatus);
            subStatuses.Add(next);
            // Stored frame indices are zero-based; if the 0 to 1 change happens on the fifth
            // stored frame, musicStart is 4.
            if (substate == 0 && next == 1) musicStart = frames.Count - 1;
            // Score and lives gains are measured across this one frame only.
            if (substate == 4 && next == 5) { bonusStart = frames.Count - 1; lifeDelta = m.Memory(Lives) - lives; scoreDelta = Score(m) - score; }
        }

        // Collapses repeats, so 0,0,1,1,2 becomes 0,1,2.
        var distinct = subStatuses.Where((s, i) => i == 0 || s != subStatuses[i - 1]).ToArray();
        // The six sub-states must appear once each in order, the bonus must follow the music, and
        // the bonus frame must add exactly 10000 points and at least one life.
        if (!distinct.SequenceEqual(new[] { 0, 1, 2, 3, 4, 5 }) || musicStart < 0 || bonusStart <= musicStart ||
            scoreDelta != 10000 || lifeDelta < 1 || frames.Count <= bonusStart)
            throw new InvalidDataException($"Native ending audit failed: substates {string.Join(",", distinct)}, music {musicStart}, bonus {bonusStart}, score +{scoreDelta}, lives +{lifeDelta}.");
        var ending = new EndingPresentation(firstVram, registers, frames.ToArray(), musicStart, bonusStart);
        // Replaying every span from the first snapshot must equal the last stored VRAM.
        if (!ending.VramAt(frames.Count - 1).AsSpan().SequenceEqual(previous))
            throw new InvalidDataException("The ending stream does not rebuild the native final frame.");

        Directory.CreateDirectory(outputDirectory);
        ending.Save(outputDirectory);
        File.WriteAllText(Path.Combine(outputDirectory, "ending-audit.json"), JsonSerializer.Serialize(
            new { SourceSha1 = Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant(), Passed = true,
              calls, screens = frames.Count, substateOrder = distinct,
              substateStarts = distinct.Select(s => subStatuses.IndexOf(s)).ToArray(),
              musicCallIndex = musicStart, musicSeconds = 11,
              bonusCallIndex = bonusStart,
              status = EndingStatus, scoreDelta, lifeDelta, score = score0, lives = (int)lives0,
              encodedBytes = frames.Sum(f => f.Spans.Sum(s => s.Bytes.Length)),
              firstSha256 = Convert.ToHexString(SHA256.HashData(firstVram)).ToLowerInvariant(),
              finalSha256 = Convert.ToHexString(SHA256.HashData(previous)).ToLowerInvariant(),
              contract = "Native cartridge GOAL map, ending state 10 and its return to stage clear inside MiniMsx; one stored frame per native logic call." },
            new JsonSerializerOptions { WriteIndented = true }));
        log?.Invoke($"Validated native ending: {frames.Count} calls, bonus on call {bonusStart + 1}.");
    }

    /// <summary>
    /// Three packed-decimal bytes, two digits each; bytes 0x01, 0x23, 0x45 at 0xE04B, 0xE04A,
    /// 0xE049 give 12345.
    /// </summary>
    static int Score(MiniMsx m)
    {
        static int Bcd(byte b) => (b >> 4) * 10 + (b & 15);
        return Bcd(m.Memory(0xE04B)) * 10000 + Bcd(m.Memory(0xE04A)) * 100 + Bcd(m.Memory(0xE049));
    }

    // Contiguous byte spans with short unchanged bridges.
    internal static EndingSpan[] Diff(byte[] before, byte[] after)
    {
        // A span opens at a differing byte and grows until four equal bytes in a row, then
        // trailing equal bytes are trimmed; before 00 00 00 00 00 00 00 00 and after 00 11 00 00
        // 22 00 00 00 gives one span at offset 1 holding 11 00 00 22.
        var result = new List<EndingSpan>();
        for (var start = 0; start < after.Length; start++)
        {
            if (before[start] == after[start]) continue;
            int end = start, gap = 0;
            while (++end < after.Length)
                if (before[end] == after[end]) { if (++gap >= 4) break; }
                else gap = 0;
            while (before[end - 1] == after[end - 1]) end--;
            // Byte end is equal or past the array, so the loop increment can skip it.
            result.Add(new EndingSpan(start, after[start..end])); start = end;
        }
        return result.ToArray();
    }
}
