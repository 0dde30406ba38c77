/*
 * Runs the expanded disk's own Z80 routines inside MiniMsx to capture every room, the title
 * screens, the map and the ending, and checks each room against rooms assembled separately from
 * the same stage data. Extract builds one machine with ExpandedDiskMachine.Create and reuses it
 * for all stages. Setup reloads each stage's terrain and metadata before a disk routine draws each
 * room. Room failures are only counted during the loop, so every room, presentation and profile
 * file is written before the final exception. Create must run before Setup or the Prepare methods,
 * because only Create loads the program bytes and applies the patches.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Rooms;
using KingsValley1.Extraction.Stages;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley1.Bootstrap;

/// <summary>
/// Runs the expanded disk's gameplay routines in an emulated machine and
/// extracts its rooms, title screens, map, and ending.
/// </summary>
public static class ExpandedContentExtractor
{
    public static void Extract(byte[] image, string output, Action<string>? log = null)
    {
        var disk = ExpandedDisk.Open(image);
        var profile = new ExpandedProfiles(disk);
        var native = profile.Inventory;
        // One machine serves every stage, so Setup must clear and reload all stage state before
        // each stage's rooms are captured.
        MiniMsx machine = ExpandedDiskMachine.Create(disk);
        var rooms = Path.Combine(output, "Rooms");
        Directory.CreateDirectory(rooms);
        List<object> results = new();
        int failures = 0;
        for (int stageIndex = 0; stageIndex < disk.Stages.Length; stageIndex++)
        {
            var stage = disk.Stages[stageIndex];
            log?.Invoke($"Extracting expanded pyramid {stage.Number} of 60.");
            ExpandedDiskMachine.Setup(machine, stage);
            var clean = NativeRoomAssembler.Assemble(native.Stages[stageIndex]);
            var cleanLayers = clean.Compose();
            int terrainDifferences = 0;
            // The machine's room map is 23 rows of 96 bytes from 0xCF00, and each room is a
            // 32-byte slice of every row. For example, room 1 of row 2 starts at 0xCF00 + 192 + 32
            // = 0xCFE0. The count covers the whole stage, so every room of a stage reports the
            // same MapDifferences.
            for (int relative = 0; relative < 23; relative++)
                for (int operand = 0; operand < stage.RoomCount * 32; operand++)
                    if (machine.Memory((ushort)(0xCF00 + relative * 96 + operand)) != cleanLayers[relative][operand]) terrainDifferences++;
            // The first stage also dumps native sprites. First throws if the stage has no existing
            // door. Setup then reruns, so this stage's rooms start from the same state as every
            // other stage.
            if (stageIndex == 0)
            {
                machine.Write(0xD856, (byte)(1 << stage.Doors.First(d => d.Exists).Slot));
                machine.CallRoutine(0xB23A, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
                machine.CallRoutine(0x9754, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
                // Table bases follow the TMS9918 register formulas: R5 & 0x7F shifted left 7 for
                // attributes, and R6 & 0x07 shifted left 11 for patterns. For example, R6 = 7
                // gives 0x3800. 128 bytes hold 32 four-byte sprite entries.
                int satTable = (machine.VdpRegisters[5] & 0x7F) << 7;
                int patternTable = (machine.VdpRegisters[6] & 0x07) << 11;
                Write("first-room-native-sat.bin", machine.Vram[satTable..(satTable + 128)]);
                Write("first-room-native-sprite-patterns.bin", machine.Vram[patternTable..(patternTable + 2048)]);
                Write("first-room-native-sprites.indices.bin", Tms9918.DecodeSprites(machine.Vram, machine.VdpRegisters, true));
                ExpandedDiskMachine.Setup(machine, stage);
            }
            for (int room = 0; room < stage.RoomCount; room++)
            {
                // DE points at this room's slice in row 1 of the map (0xCF00 + 96), so room 2
                // passes 0xCFA0.
                machine.CallRoutine(0xA926, b: 0, bc: 0, de: (ushort)(0xCF60 + room * 32), hl: 0, maxCycles: 500_000);
                var nativeVram = machine.Vram[..0x4000].ToArray();
                var registers = machine.VdpRegisters[..8].ToArray();
                // The backdrop register must equal the program byte that PrepareGameplayVideo also
                // checks; any other value means the capture is not gameplay video.
                if (registers[7] != disk.Program[0x8467]) throw new InvalidDataException("Expanded room capture retained a non-gameplay video state.");
                var composed = NativeRoomRenderer.BuildVram(nativeVram, registers, cleanLayers, room, profile.Tiles);
                // Both VRAM images are decoded to pixels and compared position by position. A
                // nonzero count means the clean layers do not reproduce the screen the disk drew.
                int differences = Tms9918.DecodeScreen2(nativeVram, registers, true).Zip(Tms9918.DecodeScreen2(composed, registers, true)).Count(p => p.First != p.Second);
                var cleanTileAssembly = NativeRoomAssembler.Assemble(native.Stages[stageIndex], true);
                string stem = $"pyramid-{stageIndex + 1:D2}-room-{room:D2}";
                // Three VRAM files are written per room: the tile-assembly layers composed over
                // native VRAM, the registers, and a variant with only the clean background.
                File.WriteAllBytes(Path.Combine(rooms, stem + ".vram.bin"), NativeRoomRenderer.BuildVram(nativeVram, registers, cleanTileAssembly.Compose(), room, profile.Tiles));
                File.WriteAllBytes(Path.Combine(rooms, stem + ".registers.bin"), registers);
                File.WriteAllBytes(Path.Combine(rooms, stem + "-clean.vram.bin"), NativeRoomRenderer.BuildVram(nativeVram, registers, clean.Background, room, profile.Tiles));
                File.WriteAllText(Path.Combine(rooms, $"{stem}-layers.json"), JsonSerializer.Serialize(cleanTileAssembly.Layers));
                // Failures counts rooms, not pixels. A stage-wide terrain mismatch therefore adds
                // one failure for each room of that stage.
                if (terrainDifferences != 0 || differences != 0) failures++;
                results.Add(new { Pyramid = stageIndex + 1, room, MapDifferences = terrainDifferences, PixelDifferences = differences, backdrop = registers[7] });
            }
        }
        // Hashes every file in Rooms, including the first-room sprite dumps, but not a
        // room-audit.json from an earlier run.
        var roomFiles = Directory.GetFiles(rooms).Where(path => Path.GetFileName(path) != "room-audit.json").Select(path => new { File = Path.GetFileName(path), Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) }).ToArray();
        // Passed is false if any room failed. The file is still written so the hashes and per-room
        // counts stay available.
        File.WriteAllText(Path.Combine(rooms, "room-audit.json"), JsonSerializer.Serialize(new { SourceSha1 = ExpandedDisk.Sha1, Passed = failures == 0, Results = results, Files = roomFiles }, new JsonSerializerOptions { WriteIndented = true }));
        string presentation = Path.Combine(output, "Presentation");
        Directory.CreateDirectory(presentation);
        ExtractTitleScreens(disk, presentation);
        ExpandedMapExtractor.Extract(disk, presentation, log);
        ExpandedEndingExtractor.Extract(disk, presentation, log);
        File.WriteAllText(Path.Combine(output, "expanded-profile.json"), JsonSerializer.Serialize(new { romSha256 = ExpandedDisk.Sha1, codeBasePage = 8, gameplayVideo = 33894, variant = disk.Program[0x8467], tiles = 34496, cycleFrames = 34284 }));
        File.WriteAllText(Path.Combine(output, "expanded-stage-inventory.json"), JsonSerializer.Serialize(disk.Stages));
        // This throw comes only after the title, map, ending and profile outputs have been
        // written.
        if (failures != 0) throw new InvalidDataException($"Expanded native room comparisons failed in {failures} rooms.");

        // Writes into the Rooms directory, which is why the first-room sprite dumps appear in the
        // audit's hash list.
        void Write(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(rooms, name), bytes);
    }

    /// <summary>Captures the logo and title screens through the disk's own routines.</summary>
    private static void ExtractTitleScreens(ExpandedDisk disk, string output)
    {
        // This machine is separate from the gameplay one. It gets the same slot value, program
        // copy and patches as Create, but none of Create's gameplay setup calls.
        var machine = new MiniMsx(new byte[0x4000])
        {
            CapturePsg = false,
            CaptureScc = false
        };
        machine.WritePort(0xA8, 0xFC);
        // Copies program bytes 0x8000 through 0xCED7 inclusive into the machine's memory at the
        // same addresses.
        for (int address = 0x8000; address <= 0xCED7; address++)
            machine.Write((ushort)address, disk.Program[address]);
        machine.Write(0x96AA, 0x7E);
        machine.Write(0x96AB, 0xC9);
        machine.Write(0x96CD, 0xED);
        machine.Write(0x96CE, 0xB0);
        machine.Write(0x96CF, 0xC9);
        machine.CallRoutine(0x878C, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.CallRoutine(0x87A0, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.CallRoutine(0x8499, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        // The logo is captured only after 14 calls of this routine, and the title calls below
        // continue from that state.
        for (int i = 0; i < 14; i++)
            machine.CallRoutine(0x8A9B, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        File.WriteAllBytes(Path.Combine(output, "konami-logo.vram.bin"), machine.Vram[..0x4000]);
        File.WriteAllBytes(Path.Combine(output, "konami-logo.registers.bin"), machine.VdpRegisters[..8]);
        // These three calls run on the state left by the logo sequence, so their order must not
        // change.
        machine.CallRoutine(0x8692, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.CallRoutine(0x8466, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.CallRoutine(0x8584, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        File.WriteAllBytes(Path.Combine(output, "title.vram.bin"), machine.Vram[..0x4000]);
        File.WriteAllBytes(Path.Combine(output, "title.registers.bin"), machine.VdpRegisters[..8]);
    }
}

/// <summary>Native machine setup shared by the disk-backed extractors.</summary>
public static class ExpandedDiskMachine
{
    /// <summary>
    /// Builds the gameplay machine in a fixed order: load the program, patch it, run 0x878C, set up
    /// and verify gameplay video, then run 0x86C0 and 0x9BA8.
    /// </summary>
    public static MiniMsx Create(ExpandedDisk disk)
    {
        var machine = new MiniMsx(new byte[0x4000])
        {
            CapturePsg = false,
            CaptureScc = false
        };
        machine.WritePort(0xA8, 0xFC);
        for (int address = 0x8000; address <= 0xCED7; address++)
            machine.Write((ushort)address, disk.Program[address]);
        machine.Write(0x96AA, 0x7E);
        machine.Write(0x96AB, 0xC9);
        machine.Write(0x96CD, 0xED);
        machine.Write(0x96CE, 0xB0);
        machine.Write(0x96CF, 0xC9);
        machine.CallRoutine(0x878C, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        PrepareGameplayVideo(machine);
        machine.CallRoutine(0x86C0, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.CallRoutine(0x9BA8, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        return machine;
    }

    /// <summary>Runs the gameplay video setup and checks its black backdrop.</summary>
    public static void PrepareGameplayVideo(MiniMsx machine)
    {
        machine.CallRoutine(0x8466, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 200_000);
        // Throws unless register 7 matches program byte 0x8467 and its low nibble is zero.
        if (machine.VdpRegisters[7] != machine.Memory(0x8467) || (machine.VdpRegisters[7] & 0x0F) != 0)
            throw new InvalidDataException("Expanded gameplay did not establish its native black backdrop.");
    }

    /// <summary>Prepares the video state used by the map screen.</summary>
    public static void PrepareMapVideo(MiniMsx machine)
    {
        // Ends with the same 0xD850 write and 0x85EC call that Setup ends with.
        machine.CallRoutine(0x8499, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        machine.Write(0xD850, 0x04);
        machine.CallRoutine(0x85EC, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
    }

    public static void Setup(MiniMsx m, ExpandedStage stage)
    {
        // Clears 0xCF00 through 0xDCFF, so map and state bytes from the previous stage cannot leak
        // into this one.
        for (int a = 0xCF00; a < 0xDD00; a++) m.Write((ushort)a, 0);
        m.CallRoutine(0xBB77, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 200_000);
        // Source terrain is room-major, 736 (23 × 32) bytes per room, while the map interleaves
        // rooms inside 96-byte rows. For example, room 2, row 1, byte 0 is read from 2 × 736 + 32
        // = 1504 and written to 0xCF00 + 96 + 64 = 0xCFA0.
        for (int room = 0; room < stage.RoomCount; room++)
            for (int relative = 0; relative < 23; relative++)
                for (int operand = 0; operand < 32; operand++)
                    m.Write((ushort)(0xCF00 + relative * 96 + room * 32 + operand), stage.Terrain[room * 736 + relative * 32 + operand]);
        for (int i = 0; i < stage.Metadata.Length; i++) m.Write((ushort)(0x4000 + i), stage.Metadata[i]);
        // The stage number goes to both 0xD855 and 0xD854.
        m.Write(0xD855, (byte)stage.Number);
        m.Write(0xD854, (byte)stage.Number);
        // Extract overwrites this value for the first stage with a bit for the first existing
        // door's slot.
        m.Write(0xD856, 0x04);
        m.Write(0xD803, 1);
        m.CallRoutine(0xAA55, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
        // DE is 0x4003, three bytes into the metadata copied to 0x4000 above.
        m.CallRoutine(0xB9D9, b: 0, bc: 0, de: 0x4003, hl: 0, maxCycles: 500_000);
        m.Write(0xD850, 0x04);
        m.CallRoutine(0x85EC, b: 0, bc: 0, de: 0, hl: 0, maxCycles: 500_000);
    }
}
