/*
 * Drives the cartridge in an emulated MSX until it reaches the world-map setup, then checks the
 * cartridge's own map routine against values predicted from a WorldMapProfile built from the same
 * ROM. It writes the setup VRAM, the VDP registers and a JSON audit only if every check passes.
 * The single MiniMsx instance is shared state that passes through four steps in order: boot and
 * title frames, memory pokes that start the departure path, a capture of video state, and repeated
 * direct calls into the tick routine with pokes before each call. Each later check starts from the
 * memory left by the one before it, so reordering the steps changes what gets measured. Any
 * mismatch throws InvalidDataException before anything is written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction.Gameplay;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley1.Bootstrap;

public static class MapCaptureExtractor
{
    public static void Extract(byte[] rom, string outputDirectory, Action<string>? log = null)
    {
        WorldMapProfile profile = WorldMapProfile.FromCartridge(rom);
        // Sound capture is off because only memory and video state are read from here on.
        var native = new MiniMsx(rom) { CapturePsg = false, CaptureScc = false };
        native.Boot(200_000);
        // Enter the real title menu.
        for (int frame = 0; frame <= 900; frame++)
        {
            // Holds the key at row 8, bit 0 down only during frames 420 to 479, which is a
            // 60-frame press. It stays released on every other frame.
            native.PressKey(8, 0, frame is >= 420 and < 480);
            native.Frame();
        }

        native.ReleaseAllKeys();
        // The run must stop with these three bytes at exactly these values, or every later step
        // would start from an unknown state.
        if (native.Memory(0xE000) != 0x05
            || native.Memory(0xE054) != 1 || native.Memory(0xE053) != 1)
        {
            throw new InvalidDataException("Native world-map capture did not reach a living first-stage gate.");
        }

        // These pokes set four map bytes, then mode 8 with subphase 0, so the cartridge's own
        // departure and wipe code runs from a fixed start.
        native.Write(0xE054, 1);
        native.Write(0xE055, 2);
        native.Write(0xE056, 4);
        native.Write(0xE057, 8);
        native.Write(0xE000, 8);
        native.Write(0xE001, 0);
        int sweep = 0;
        var departureRoutine = new List<object>();
        bool routineLeftGate = false;
        // Runs at most 180 frames and logs the watched bytes after each one. It stops at the first
        // frame where all three conditions hold.
        for (; sweep < 180; sweep++)
        {
            native.Frame();
            departureRoutine.Add(new
            {
                Call = sweep + 1,
                Mode = native.Memory(0xE000),
                Subphase = native.Memory(0xE001),
                World = native.Memory(0xE003),
                Mask = native.Memory(0xE004),
                GateColor = native.Memory(0xE005)
            });
            if (native.Memory(0xE000) == 0x05
                && (native.Memory(0xE051) & 1) == 0
                && native.Memory(0xE130) == 0)
            {
                // A break skips the loop's own increment, so the counter is bumped here to count
                // frames run. For example, stopping on the twelfth frame (sweep 11) reports 12.
                sweep++;
                routineLeftGate = true;
                break;
            }
        }

        if (!routineLeftGate || native.Memory(0xE053) != 1)
        {
            throw new InvalidDataException("The native departure/wipe did not reach the clean world-map setup gate.");
        }

        // Range slicing copies into new arrays, so the ticks below do not change this snapshot.
        byte[] setupVram = native.Vram[..0x4000];
        byte[] setupRegisters = native.VdpRegisters[..8];
        byte clockBeforeTick = native.Memory(0xE003);
        // Attribute table base from register 5: (r5 & 0x7F) << 7, so 0x36 gives 0x1B00. The +76
        // used below is sprite slot 19 (19 × 4 bytes), followed by slot 20.
        int spriteAttributeThirdPage = (setupRegisters[5] & 0x7F) << 7;

        // Builds two 4-byte sprite attribute entries: the outline at the 1-based node, and the
        // arrow at the node plus the direction's offset, using the incoming or outgoing pattern.
        byte[] Sprites(int pyramid, int direction, bool incoming, byte color)
        {
            MapPoint node = profile.Nodes[pyramid - 1];
            int arrow = profile.ArrowIndex(direction);
            MapArrowOffset offset = profile.ArrowOffsets[arrow];
            return new byte[]
            {
                node.Y, node.X, profile.OutlinePattern, color,
                (byte)(node.Y + offset.Y), (byte)(node.X + offset.X),
                (incoming ? profile.IncomingPatterns : profile.OutgoingPatterns)[arrow], color
            };
        }

        var ticks = new List<object>();
        int tickComparisonFailures = 0;
        int tickPixelDifferences = 0;
        // Before each call the clock is set to its value at setup plus the call number, and the
        // colour comes from its low 3 bits. RAM switches to pyramid 2 with incoming direction 4 on
        // DestinationUpdateCall, and VRAM follows one call later. If that call is 88, call 88
        // expects new RAM but old VRAM, and call 89 expects both to be new.
        for (int call = 1; call <= profile.CompletionCall; call++)
        {
            byte clockBeforeCall = (byte)(clockBeforeTick + call);
            native.Write(0xE003, clockBeforeCall);
            native.CallRoutine(profile.TickRoutine, 0);
            byte color = profile.Colors[clockBeforeCall & 7];
            bool visible = call > profile.DestinationUpdateCall;
            bool incomingOnly = call >= profile.DestinationUpdateCall;
            byte[] displayed = Sprites(visible ? 2 : 1, visible ? 4 : 8, visible, color);
            byte[] ram = Sprites(incomingOnly ? 2 : 1, incomingOnly ? 4 : 8, incomingOnly, color);
            bool stateMatches = Enumerable.Range(0, 8).All(i =>
                native.Memory((ushort)(0xE0FC + i)) == ram[i]
                && native.Vram[spriteAttributeThirdPage + 76 + i] == displayed[i]);
            // The counter must equal the call number, and the flag must be non-zero only on the
            // completion call.
            stateMatches &= native.Memory(0xE130) == call
                && (native.Memory(0xE00D) != 0) == (call == profile.CompletionCall);
            if (!stateMatches)
            {
                tickComparisonFailures++;
            }

            // Builds the expected picture by patching slots 19–20 into the setup copy and decoding
            // it with the setup registers. It then counts every pixel that differs from the decode
            // of live VRAM.
            byte[] combined = [.. setupVram];
            displayed.CopyTo(combined, spriteAttributeThirdPage + 76);
            var renderedSprites = Tms9918.DecodeSprites(combined, setupRegisters);
            byte[] actualPixels = Tms9918.DecodeSprites(native.Vram, native.VdpRegisters);
            int comparedPixels = renderedSprites.Where((value, index) => value != actualPixels[index]).Count();
            tickPixelDifferences += comparedPixels;
            ticks.Add(new
            {
                Call = call,
                NativeClock = clockBeforeCall,
                Color = clockBeforeCall & 7,
                IncomingOnlyRam = call >= profile.DestinationUpdateCall,
                VisibleSprites = call > profile.DestinationUpdateCall,
                StateMatches = stateMatches,
                ComparedSpritePixels = comparedPixels
            });
        }
        // Covers 15 pyramids × 4 directions, 60 cases. Each case sets the counter one short of the
        // update call, so a single tick performs the destination update. A case counts one failure
        // if any of its 8 RAM bytes differs.
        int failures = 0;
        for (int pyramid = 1; pyramid <= 15; pyramid++)
        {
            foreach (int direction in new[] { 1, 2, 4, 8 })
            {
                native.Write(0xE054, 1);
                native.Write(0xE055, (byte)pyramid);
                native.Write(0xE056, (byte)direction);
                native.Write(0xE130, (byte)(profile.DestinationUpdateCall - 1));
                native.Write(0xE00D, 0);
                native.CallRoutine(profile.TickRoutine, 0);
                byte[] expected = Sprites(pyramid, direction, true, profile.Colors[native.Memory(0xE003) & 7]);
                failures += Enumerable.Range(0, 8).Any(i => native.Memory((ushort)(0xE0FC + i)) != expected[i]) ? 1 : 0;
            }
        }

        // Moves from 15 to 1 to check the goal handoff. The outline Y must become
        // GoalHiddenOutlineY, and the second entry must sit at the goal plus the first arrow
        // offset with incoming pattern 0. The byte casts wrap the sums the same way sprite
        // coordinates do.
        native.Write(0xE054, 15);
        native.Write(0xE055, 1);
        native.Write(0xE130, (byte)(profile.DestinationUpdateCall - 1));
        native.CallRoutine(profile.TickRoutine, 0);
        int removedOutlineY = (byte)(profile.GoalPoint.Y + profile.ArrowOffsets[0].Y);
        int removedOutlineX = (byte)(profile.GoalPoint.X + profile.ArrowOffsets[0].X);
        bool handoffMatches = native.Memory(0xE0FC) == profile.GoalHiddenOutlineY
            && native.Memory(0xE100) == removedOutlineY && native.Memory(0xE101) == removedOutlineX
            && native.Memory(0xE102) == profile.IncomingPatterns[0];
        if (!handoffMatches)
        {
            failures++;
        }

        // One specific ROM hash selects a different pair of entry addresses for the two routines
        // called below.
        bool frogsIncludeEditedState = profile.SourceSha1 == "bbbb29b2b4e627e874107faed8445843380b0414";
        ushort addFrogRoutine = frogsIncludeEditedState ? (ushort)0x7A9E : (ushort)0x7AA9;
        ushort collectshotRoutine = frogsIncludeEditedState ? (ushort)0x7B37 : (ushort)0x7B36;
        // Brings the cartridge into the goal state by calling these routines with the shown
        // arguments and zeroing three bytes between the calls.
        native.CallRoutine(addFrogRoutine, 32);
        native.CallRoutine(collectshotRoutine, 0);
        foreach (ushort address in new ushort[] { 0xE012, 0xE020, 0xE02E })
        {
            native.Write(address, 0);
        }

        native.CallRoutine(addFrogRoutine, 145);
        native.Write(0xE054, 15);
        native.Write(0xE055, 1);
        native.Write(0xE130, 0);
        native.Write(0xE140, 0);
        native.Write(0xE000, 5);
        native.Write(0xE00D, 0);
        int nextPyramidCall = 0;
        int conveyorCall = 0;
        // Each of up to 1200 steps runs the collect routine first and records the first step where
        // 0xE010 reads 0. It then advances the clock and ticks, and stops once the mode becomes
        // 0x0A.
        for (int call = 1; call <= 1200; call++)
        {
            native.CallRoutine(collectshotRoutine, 0);
            if (nextPyramidCall == 0 && native.Memory(0xE010) == 0)
            {
                nextPyramidCall = call;
            }
            native.Write(0xE003, (byte)(clockBeforeTick + call));
            native.CallRoutine(profile.TickRoutine, 0);
            if (native.Memory(0xE000) == 0x0A)
            {
                conveyorCall = call;
                break;
            }
        }
        // Completion must land exactly GoalPauseCalls − 1 steps after that gate. With the gate at
        // 300 and a pause of 129, it must land at 428.
        if (nextPyramidCall == 0 || conveyorCall != nextPyramidCall + profile.GoalPauseCalls - 1)
        {
            failures++;
        }

        // Repeats the pause with 0xE010 already cleared and the counter preset, counting ticks
        // until mode 0x0A with a cap of 140. The count must equal GoalPauseCalls exactly.
        native.Write(0xE054, 15);
        native.Write(0xE055, 1);
        native.Write(0xE010, 0);
        native.Write(0xE140, 0);
        native.Write(0xE130, (byte)profile.DestinationUpdateCall);
        native.Write(0xE000, 5);
        int finalPause = 0;
        for (; finalPause < 140 && native.Memory(0xE000) != 0x0A; finalPause++)
        {
            native.CallRoutine(profile.TickRoutine, 0);
        }

        if (finalPause != profile.GoalPauseCalls || native.Memory(0xE000) != 0x0A)
        {
            failures++;
        }

        // Per-tick state mismatches and case failures are added together in the message, and pixel
        // differences are reported separately.
        if (failures != 0 || tickComparisonFailures != 0 || tickPixelDifferences != 0)
        {
            throw new InvalidDataException($"Native world-map audit failed: {failures + tickComparisonFailures} state mismatches " +
                $"and {tickPixelDifferences} sprite pixel differences; goal gate {nextPyramidCall}, completion {conveyorCall}, pause {finalPause}.");
        }

        // Nothing is written unless every check above passed, which is why Passed is the constant
        // true.
        Directory.CreateDirectory(outputDirectory);
        File.WriteAllBytes(Path.Combine(outputDirectory, "world-map.vram.bin"), setupVram);
        File.WriteAllBytes(Path.Combine(outputDirectory, "world-map.registers.bin"), setupRegisters);
        File.WriteAllText(Path.Combine(outputDirectory, "world-map-audit.json"), JsonSerializer.Serialize(new
        {
            SourceSha1 = profile.SourceSha1,
            Passed = true,
            Width = 256,
            Height = 192,
            VramBytes = setupVram.Length,
            VdpRegistersBytes = setupRegisters.Length,
            NativeDepartureRoutine = departureRoutine,
            DepartureFrames = sweep,
            NativeClockBeforeTick = clockBeforeTick,
            NativeColor = clockBeforeTick & 7,
            FirstTickIncomingOnlyRam = 0,
            FirstTickSpriteRam = 2,
            DestinationLoaderCall = profile.DestinationUpdateCall,
            DirectionResetCall = profile.DestinationUpdateCall + 1,
            ConveyorCall = profile.CompletionCall,
            FailedDirections = failures,
            ComparedSpritePixels = tickPixelDifferences,
            GoalFrame = profile.GoalPoint,
            GoalHiddenMask = profile.GoalHiddenOutlineY,
            profile.GoalPauseCalls,
            GoalPositionPassed = handoffMatches,
            FinalPauseCalls = finalPause,
            GoalMusicGateCall = nextPyramidCall,
            FinalConveyorNativeCall = conveyorCall,
            Timing = "Destination marker updates on call 88; final pause is 129 native calls after the music-ended prerequisite. Total duration depends on native music playback.",
            DirectionCases = 60,
            MapSpriteSlots = new[] { 19, 20 },
            VramSha256 = Convert.ToHexString(SHA256.HashData(setupVram)).ToLowerInvariant(),
            RegistersSha256 = Convert.ToHexString(SHA256.HashData(setupRegisters)).ToLowerInvariant(),
            Provenance = "Native cartridge stage-clear/wipe/setup path and map routine inside MiniMsx; independent hardware and runtime presentation validation remain separate.",
            Ticks = ticks
        }, new JsonSerializerOptions { WriteIndented = true }));
        log?.Invoke("Validated native world-map setup, 224 map calls, 60 node/direction cases and sprite pixels.");
    }
}
