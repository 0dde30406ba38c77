/*
 * Captures each listed sound from a disk machine, running the native driver once per frame. For
 * each sound, a fresh machine is set up and the sound is requested through the routine at 0x8EB5.
 * The routine at 0x8F4E is then called each frame, and a DriverStateObserver reads driver memory
 * until it reports the sound finished or a repeating cycle. The captured PSG writes become a VGM,
 * cut to one checked loop when a cycle is found. The VGM is rendered to reject silence and added
 * to the library as a song or clip. The library and a diagnostics file are saved at the end.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction.Disks;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace KingsValley1.Bootstrap;

public static class ExpandedAudioExtractor
{
    public static void Extract(ExpandedDisk disk, string output, Action<string>? log = null)
    {
        using var library = new MsxAudioLibrary("King's Valley expanded disk PSG audio");
        // Complete stays false until every category has been captured.
        library.Manifest.Identity = new() { GameId = "kings-valley-1", Variant = "expanded-disk", RomSha1 = ExpandedDisk.Sha1, ProfileId = "kv1-disk-native-psg", ProfileVersion = "1", Complete = false };
        library.Manifest.Source = "User disk; isolated original Z80 PSG sequencer at 60 Hz";
        var specs = new Dictionary<int, string>
        {
            [1] = "fall", [3] = "door_spin", [4] = "pickup", [5] = "pickaxe", [6] = "knife_throw",
            [7] = "mummy_appear", [8] = "mummy_hit", [9] = "gem", [10] = "extra_life",
            [11] = "ingame", [13] = "door_close", [15] = "pyramid_bell", [17] = "map_fanfare",
            [20] = "stage_clear", [23] = "start_game", [26] = "game_over", [29] = "death",
            [19] = "ending", [22] = "ending_chime",
        };
        var diagnostics = new List<object>();
        foreach (var (category, name) in specs)
        {
            // A new machine per sound keeps driver state from one capture out of the next.
            var m = ExpandedDiskMachine.Create(disk);
            m.CapturePsg = true;
            // These three addresses, the observer's active addresses, and 0xD83B are zeroed, then
            // capture is reset so the request starts from a clean log.
            foreach (var vibrato in new ushort[] { 0xD812, 0xD820, 0xD82E }) m.Write(vibrato, 0);
            m.Write(0xD83B, 0);
            m.ResetCapture(true);
            // Some categories request a different number; category 15 requests 17, and an unlisted
            // category requests itself.
            var requested = category switch { 15 => 17, 17 => 28, 20 => 31, 23 => 28, 26 => 37, 29 => 40, _ => category };
            // Bit 6 is set only for category 5 and bit 7 for the listed categories; category 15
            // sends 17 | 128 = 145.
            var requestedByte = (byte)((requested | (category == 5 ? 64 : 0)) | (category is 7 or 10 or 11 or 13 or 15 or 17 or 19 or 20 or 23 or 26 ? 128 : 0));
            m.CallRoutine(0x8EB5, requestedByte, 0, 0, 0, 200000);
            // The watched range 0xD810 to 0xD83E covers 47 bytes.
            var observer = new DriverStateObserver(new DriverObservationOptions { Required = true, ActiveAddresses = [0xD812, 0xD820, 0xD82E], StateRanges = [new() { Address = 0xD810, Length = 47 }] });
            DriverLoop? cycleLoop = null; var finished = false; var calls = 0;
            for (var frame = 1; frame <= 20000; frame++)
            {
                m.CallAddress(0x8F4E, 50000); m.Advance();
                calls = frame;
                // Time is passed in samples, frame times samples per frame.
                var observation = observer.Observe(a => m.Memory((ushort)a), (long)frame * m.SamplesPerFrame);
                if (observation.Finished) { finished = true; break; }
                if (observation.Loop is { } loop) { cycleLoop = loop; break; }
            }
            if (!finished && cycleLoop is null) throw new InvalidDataException($"Expanded sound {category} exceeded its native capture bound.");

            var captured = m.BuildVgm(name, calls * m.SamplesPerFrame)!;
            var loopedVgm = captured;
            if (cycleLoop is { } cycle)
            {
                // Offsets are relative to each period's start, so two identical cycles give equal
                // arrays.
                var onePeriod = Period(captured, cycle.StartSample, cycle.DurationSamples);
                var secondEvents = Period(captured, cycle.StartSample + cycle.DurationSamples, cycle.DurationSamples);
                if (onePeriod.Length == 0 || !onePeriod.SequenceEqual(secondEvents))
                    throw new InvalidDataException("Expanded audio cycle did not repeat identical PSG events.");
                // Events from the second cycle onward are dropped, and the file ends at the end of
                // the first cycle.
                loopedVgm = VgmFile.FromEvents(captured.Events.Where(e => e.Sample < cycle.StartSample + cycle.DurationSamples), cycle.StartSample + cycle.DurationSamples, captured.AyClock, name);
                // Samples convert at 44100 per second; a start of 88200 samples is a loop start of
                // 2.0 seconds.
                loopedVgm.SetLoop(cycle.StartSample / 44100.0, cycle.DurationSamples / 44100.0);
            }
            var render = MsxSoundRenderer.Render(loopedVgm, new() { Oversample = 1 }, 8000, 0, 0);
            if (render.Peak <= 0) throw new InvalidDataException($"Expanded sound {category} was silent.");
            var derivativeOk = true;
            // Category 1 also requests sound 2 on the same machine and runs one driver call;
            // 0xD82E must then be zero and the first capture must have looped.
            if (category == 1)
            {
                m.CallRoutine(0x8EB5, 2, 0, 0, 0, 200000);
                m.CallAddress(0x8F4E, 50000);
                derivativeOk = m.Memory(0xD82E) == 0 && cycleLoop is not null;
                if (!derivativeOk) throw new InvalidDataException("Expanded native falling/landing contract failed.");
            }
            // Category 29 is stored as a song even though its request byte lacks bit 7.
            var isSong = category is 11 or 13 or 15 or 17 or 19 or 20 or 23 or 26 or 29;
            if (isSong) library.AddSong(name, name, loopedVgm, cycleLoop is not null, loopedVgm.LoopStartSeconds, loopedVgm.LoopSeconds, category, ["native-disk-psg"]);
            else library.AddClip(name, name, loopedVgm, category, ["native-disk-psg"]);
            diagnostics.Add(new { category, requestedByte = (int)requestedByte, calls, render.Peak, looped = cycleLoop is not null, derivativeOk, endedBy = finished ? "driver-stopped" : "driver-cycle" });
            log?.Invoke(FormattableString.Invariant($"Expanded audio {name}: {calls} native calls; peak {render.Peak:F4}."));
        }
        library.Manifest.Identity.Complete = true;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        library.Save(output);
        File.WriteAllText(output + ".diagnostics.json", JsonSerializer.Serialize(new { romSha1 = ExpandedDisk.Sha1, complete = true, diagnostics }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Lists only PSG events in the window from start to start plus count, with times relative to
    /// start.
    /// </summary>
    static (long Sample, byte P0, byte P1)[] Period(VgmFile vgm, long start, long count) =>
        vgm.Events.Where(e => e.Sample >= start && e.Sample < start + count && e.Kind == VgmEventKind.Psg)
            .Select(e => (e.Sample - start, e.P0, e.P1)).ToArray();
}
