/*
 * Exercises the extraction library on small hand-built inputs. It covers stage decoders for disk
 * banks and cartridge images, room assembly, image inspection, presentation files checked against
 * JSON audit records, and gameplay rules for motion, items, knives, lives and contact.
 * StageDecodingTests exposes DiskBank and Cartridge as internal builders. PresentationFileTests
 * works in a temporary directory that Dispose deletes. GameRuleTests shares Motion and Floor. Most
 * tests pair a working case with inputs the library must refuse by throwing InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction;
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Presentation;
using KingsValley1.Extraction.Rooms;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Tests;

public class StageDecodingTests
{
    /// <summary>One disk stage of one room: an exit to pyramid 2, a mummy, a floor on row 21.</summary>
    internal static byte[] DiskBank(byte destination = 2)
    {
        var metadata = new List<byte> { 1, 2, 3 };
        // First door record of five bytes. The test decodes it as Y 152 (0x98), X 32 (0x20),
        // direction 1, and the fourth byte is the destination that the refusal test sets to 0.
        metadata.AddRange([0x98, 0x20, 0, destination, 1]);
        // Three more door records starting with 0xff, which the test expects to decode with Exists
        // false.
        for (int i = 0; i < 3; i++) metadata.AddRange([0xff, 0, 0, 0, 0]);
        // Object record that decodes as one mummy at X 0x48, Y 0x60, so Y precedes X here.
        metadata.AddRange([1, 0x60, 0x48, 0, 1]);
        // The test expects the final two bytes, 0xaa and 0xbb, to come back as ExtraMetadata.
        metadata.AddRange([0, 0, 0, 0, 0, 0xaa, 0xbb]);
        // 0x2e0 bytes is 23 rows of 32 tiles, stored row by row so tile (x, y) sits at y * 32 + x.
        var terrain = new byte[0x2e0];
        for (int x = 0; x < 32; x++) terrain[21 * 32 + x] = 18;
        // The metadata starts 0xf2 bytes into the bank, and the terrain follows it directly.
        var data = new byte[0xf2 + metadata.Count + terrain.Length];
        // Little-endian total length; DiskBankRefusesBadLengthAndBadLinks bumps data[0] so this no
        // longer matches the real size.
        data[0] = (byte)data.Length; data[1] = (byte)(data.Length >> 8);
        // Little-endian offsets of the metadata (0xf2, with the high byte left 0) and of the
        // terrain after it.
        data[2] = 0xf2; data[4] = (byte)(0xf2 + metadata.Count); data[5] = (byte)((0xf2 + metadata.Count) >> 8);
        metadata.CopyTo(data, 0xf2);
        terrain.CopyTo(data, 0xf2 + metadata.Count);
        return data;
    }

    /// <summary>A cartridge holding one two-half-map stage at 0x4100 with a door, a gem and a stair.</summary>
    internal static (byte[] Image, ushort[] HalfMaps, int End) Cartridge()
    {
        // The image is based at address 0x4000, so address A is stored at image[A - 0x4000].
        var image = new byte[0x4000];
        ushort[] halfMaps = [0x5000, 0x5100, 0x5200, 0x5300];
        byte[] stage =
        [
            0x00, 0x30,                // half-map 0 of bank 0, then the last one from bank 3
            0x98, 0x20, 0x21,          // door 0: y 152, x 32, to pyramid 2 entering from side 1
            255, 255, 255,
            0,                         // no mummies
            1, 0x05, 0x90, 0x40,       // one gem at y 144, x 64
            0, 0, 0, 0,                // knives, pickaxes, rotating doors, trap walls
            1, 0xa0, 0x81,             // a rising stair at y 160, x 128
        ];
        // Puts the stage at address 0x4100.
        stage.CopyTo(image, 0x100);
        // Writes 0xff at bytes 42 and 43 of the two half-maps the stage names, 0x5000 and 0x5300
        // less the image base. The decode test expects row 21 to come out as tile 18 in every
        // column.
        foreach (var bank in new[] { 0x1000, 0x1300 }) { image[bank + 21 * 2] = 0xff; image[bank + 21 * 2 + 1] = 0xff; }
        // The 20 stage bytes make End 0x4114; the decoder is expected to stop exactly there.
        return (image, halfMaps, 0x4100 + stage.Length);
    }

    [Fact]
    public void DiskBankDecodesDoorsObjectsAndTerrain()
    {
        // The second argument becomes the stage Number, here 7.
        var stage = Assert.Single(ExpandedStageDecoder.DecodeBank(DiskBank(), 7));
        Assert.Equal((7, 1), (stage.Number, stage.RoomCount));
        var door = stage.Doors[0];
        Assert.True(door.Exists);
        Assert.Equal((152, 32, 2, 1), (door.Y, door.X, door.Destination, door.Direction));
        Assert.All(stage.Doors.Skip(1), d => Assert.False(d.Exists));
        var mummy = Assert.Single(stage.Objects);
        Assert.Equal(("mummy", 0x48, 0x60), (mummy.Kind, mummy.X, mummy.Y));
        // Row 21, column 5 of the flat 32-wide terrain.
        Assert.Equal(18, stage.Terrain[21 * 32 + 5]);
        Assert.Equal(new byte[] { 0xaa, 0xbb }, stage.ExtraMetadata);
    }

    [Fact]
    public void DiskBankRefusesBadLengthAndBadLinks()
    {
        var bank = DiskBank();
        // The declared length is now one more than the real length.
        bank[0]++;
        Assert.Throws<InvalidDataException>(() => ExpandedStageDecoder.DecodeBank(bank, 1));
        Assert.Throws<InvalidDataException>(() => ExpandedStageDecoder.DecodeBank(DiskBank(destination: 0), 1));
    }

    [Fact]
    public void CartridgeStageDecodesAndAssemblesIntoARoom()
    {
        var (image, halfMaps, end) = Cartridge();
        // Decodes from 0x4100 up to End, resolving half-map references through halfMaps.
        var stage = NativeStageDecoder.Decode(image, 0x4100, end, halfMaps);
        Assert.Equal((32, end), (stage.Width, stage.EndAddress));
        Assert.All(stage.Terrain[21], tile => Assert.Equal(18, tile));
        var door = stage.Doors[0];
        // Door byte 0x21 yields pyramid 2 and direction 1.
        Assert.Equal((2, 1, 152, 32), (door.DestinationPyramid, door.Direction, door.Position.Y, door.Position.X));
        // Zero counts add no objects, so only the gem and then the stair remain.
        Assert.Equal(["gem", "stair"], stage.Objects.Select(o => o.Kind));

        var room = stage.Assemble(true);
        var map = room.Compose();
        // The composed map is 24 rows by 96 columns, wider than the 32-column stage.
        Assert.Equal((24, 96), (map.Length, map[0].Length));
        // The gem at cell (8, 18) sits in its own layer; the template keeps the terrain under it.
        Assert.Equal([64, 65, 64, 66], new[] { map[17][8], map[18][7], map[18][8], map[18][9] });
        Assert.Equal(0, room.Background[18][8]);
        // With 0 in the set, the composed cell at (8, 18) reads 0, the same as the background.
        Assert.Equal(0, room.Compose(new HashSet<int> { 0 })[18][8]);
        // The rising stair starts unsupported at (16, 20) and climbs right until it meets the
        // filler beyond the stage's 32 columns.
        Assert.Equal((34, 23), (room.Background[20][16], room.Background[4][32]));
    }

    [Fact]
    public void CartridgeStageRefusesBadBoundsAndOverruns()
    {
        var (image, halfMaps, end) = Cartridge();
        // A 100-byte image cannot hold address 0x4100.
        Assert.Throws<InvalidDataException>(() => NativeStageDecoder.Decode(new byte[100], 0x4100, end, halfMaps));
        // An end one byte short of the stage must be refused.
        Assert.Throws<InvalidDataException>(() => NativeStageDecoder.Decode(image, 0x4100, end - 1, halfMaps));
        // Changes the second half-map reference from 0x30 to 0x20; the decoder must refuse the
        // result.
        image[0x101] = 0x20;
        Assert.Throws<InvalidDataException>(() => NativeStageDecoder.Decode(image, 0x4100, end, halfMaps));
    }

    [Fact]
    public void AssemblerRefusesBadDimensionsAndObjectsOutsideTheMap()
    {
        var terrain = Enumerable.Range(0, 22).Select(_ => new int[32]).ToArray();
        // The width of 40 does not match the 32-column terrain.
        var bad = new NativeStage(0, 0, 40, [], terrain, [], []);
        Assert.Throws<InvalidDataException>(() => bad.Assemble(false));
        var gem = new NativeObject("gem", [0, 0, 0], new NativePosition(0, 0, 0));
        // A gem at position (0, 0) counts as outside the map and is refused.
        Assert.Throws<InvalidDataException>(() => new NativeStage(0, 0, 32, [], terrain, [], [gem]).Assemble(false));
    }

    [Fact]
    public void UnsupportedImagesAreRefusedOrReportedUnknown()
    {
        // A zero-filled disk image of the right size is still not recognised.
        var image = new byte[ExpandedDisk.Size];
        Assert.False(ExpandedDisk.Matches(image));
        Assert.Throws<InvalidDataException>(() => ExpandedDisk.Open(image));
        // Starts the ROM with the "AB" header so HasMsxHeader is true, while the content matches
        // no known profile.
        var rom = new byte[0x4000]; rom[0] = (byte)'A'; rom[1] = (byte)'B';
        var inspection = CartridgeInspector.Inspect(rom);
        Assert.True(inspection.HasMsxHeader);
        Assert.Null(inspection.Profile);
        // Sha1 is the lowercase hex SHA-1 of the whole image.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant(), inspection.Sha1);
        Assert.StartsWith("Unknown image", inspection.Status);
        Assert.Throws<InvalidDataException>(() => NativeStageExtractor.Extract(rom));
    }
}

public class PresentationFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kv1-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);
    private const string Sha1 = "0123456789abcdef0123456789abcdef01234567";

    /// <summary>
    /// Writes an audit record with the SourceSha1 and Passed fields that loads check.
    /// </summary>
    private void Audit(string name, string sha1 = Sha1, bool passed = true) =>
        File.WriteAllText(Path.Combine(_dir, name), JsonSerializer.Serialize(new { SourceSha1 = sha1, Passed = passed }));

    /// <summary>
    /// Each frame holds VRAM writes as address and bytes, plus eight register values. Frame 1
    /// overwrites address 0x11 and writes 0x3fff.
    /// </summary>
    private static EndingFrame[] Frames() =>
    [
        new([new(0x10, [1, 2, 3])], [0, 2, 6, 0xff, 3, 0x36, 7, 1]),
        new([new(0x11, [9]), new(0x3fff, [5])], [0, 2, 6, 0xff, 3, 0x36, 7, 4]),
    ];

    [Fact]
    public void FrameStreamSavesAndLoadsBack()
    {
        new NativeFrameStream(new byte[0x4000], new byte[8], Frames(), 1, 300, 12).Save(_dir, "title-intro");
        // Saved data is not reported as existing until its audit file is written.
        Assert.False(NativeFrameStream.Exists(_dir, "title-intro"));
        Audit(NativeFrameStream.AuditName("title-intro"));
        Assert.True(NativeFrameStream.Exists(_dir, "title-intro"));
        var loaded = NativeFrameStream.Load(_dir, "title-intro", Sha1);
        // The start timer keeps only its low byte: 300 & 0xff is 44.
        Assert.Equal((2, 1, 300 & 0xff, 12), (loaded.Frames.Count, loaded.Marker, loaded.StartTimer, loaded.EndTimer));
        // Writes build up across frames: frame 0 puts 1, 2, 3 at 0x10, and frame 1 replaces 0x11
        // with 9.
        Assert.Equal(new byte[] { 1, 9, 3 }, loaded.VramAt(1)[0x10..0x13]);
        Assert.Equal(4, loaded.RegistersAt(1)[7]);
        // An audit for a different source hash is refused.
        Assert.Throws<InvalidDataException>(() => NativeFrameStream.Load(_dir, "title-intro", Sha1.Replace('0', 'f')));
        // An audit marked failed is refused even with the right hash.
        Audit(NativeFrameStream.AuditName("title-intro"), passed: false);
        Assert.Throws<InvalidDataException>(() => NativeFrameStream.Load(_dir, "title-intro", Sha1));
    }

    [Fact]
    public void FrameStreamRefusesTrailingData()
    {
        new NativeFrameStream(new byte[0x4000], new byte[8], Frames(), 0, 0, 0).Save(_dir, "s");
        Audit(NativeFrameStream.AuditName("s"));
        // One extra byte after the frame data makes the load fail.
        File.AppendAllText(Path.Combine(_dir, "s.frames.bin"), "x");
        Assert.Throws<InvalidDataException>(() => NativeFrameStream.Load(_dir, "s", Sha1));
    }

    [Fact]
    public void EndingSavesAndLoadsWithEvents()
    {
        // Music at frame 0 and bonus at frame 1, with sound lists keyed by frame.
        var ending = new EndingPresentation(new byte[0x4000], new byte[8], Frames(), 0, 1)
        { Events = new(1, new() { [0] = [19], [1] = [22] }) };
        ending.Save(_dir);
        Assert.False(EndingPresentation.Exists(_dir));
        Audit(EndingPresentation.AuditName);
        var loaded = EndingPresentation.Load(_dir, Sha1);
        Assert.Equal((0, 1, 2), (loaded.MusicFrame, loaded.BonusFrame, loaded.Frames.Count));
        Assert.Equal([22], loaded.Events!.Sounds[1]);
        Assert.Equal(5, loaded.VramAt(1)[0x3fff]);
        // A bonus frame of -1 means no bonus is awarded.
        Assert.False(new EndingSequence(new EndingPresentation(new byte[0x4000], new byte[8], Frames(), 0, -1)).BonusAwarded);
        // A bonus frame before the music frame is refused.
        new EndingPresentation(new byte[0x4000], new byte[8], Frames(), 1, 0).Save(_dir);
        Assert.Throws<InvalidDataException>(() => EndingPresentation.Load(_dir, Sha1));
    }

    /// <summary>
    /// Writes each file plus room-audit.json listing its name and uppercase hex SHA-256.
    /// </summary>
    private void RoomAudit(string sha1, params (string Name, byte[] Bytes)[] files)
    {
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(_dir, name), bytes);
        File.WriteAllText(Path.Combine(_dir, "room-audit.json"), JsonSerializer.Serialize(new
        {
            Passed = true, SourceSha1 = sha1,
            Files = files.Select(f => new { File = f.Name, Sha256 = Convert.ToHexString(SHA256.HashData(f.Bytes)) })
        }));
    }

    [Fact]
    public void CaptureFilesServeListedFilesAndRefuseChangesAndOtherSources()
    {
        RoomAudit(Sha1, ("a.bin", [1, 2]));
        // Opening succeeds with the hash in uppercase, so the hash match ignores case.
        var files = VerifiedCaptureFiles.Open(_dir, Sha1.ToUpperInvariant());
        Assert.Equal(new byte[] { 1, 2 }, files.Read("a.bin"));
        Assert.Throws<InvalidDataException>(() => files.Read("b.bin"));
        Assert.Throws<InvalidDataException>(() => VerifiedCaptureFiles.Open(_dir, Sha1.Replace('0', 'e')));
        // Changing a listed file's content breaks its recorded SHA-256.
        File.WriteAllBytes(Path.Combine(_dir, "a.bin"), [1, 3]);
        Assert.Throws<InvalidDataException>(() => VerifiedCaptureFiles.Open(_dir, Sha1));
        // A listed name that climbs out of the directory is refused.
        RoomAudit(Sha1, ("../a.bin", [1]));
        Assert.Throws<InvalidDataException>(() => VerifiedCaptureFiles.Open(_dir, Sha1));
    }
}

public class GameRuleTests
{
    /// <summary>
    /// Speed 168 is added in 1/256ths, and the list holds the per-step rise of a jump, starting at
    /// 6.
    /// </summary>
    internal static MotionProfile Motion => new(168, [6, 5, 4, 3, 2, 2, 1, 1, 1, 0, 0, 0], new byte[10]);

    internal static int[][] Floor()
    {
        var map = Enumerable.Range(0, 24).Select(_ => new int[96]).ToArray();
        for (int x = 0; x < 96; x++) map[21][x] = 18;
        return map;
    }

    [Fact]
    public void PlayerWalksJumpsAndFalls()
    {
        var player = new PlayerMotion(Floor(), Motion, 40, 152);
        for (int i = 0; i < 12; i++) player.Step(8);
        Assert.Equal((0, 2), (player.Status, player.Facing));
        // Twelve steps at 168/256 each: 2016 / 256 is 7 by integer division, so X goes from 40 to
        // 47.
        Assert.Equal(40 + 12 * 168 / 256, player.X);

        player.Step(0);
        player.Step(16);
        Assert.Equal(PlayerStatus.Jumping, player.Status);
        player.Step(0);
        // The first jump step rises by 6, the first list entry: 152 - 6 = 146.
        Assert.Equal(146, player.Y);
        // Capped at 40 steps so a broken jump ends the loop rather than hanging.
        for (int i = 0; i < 40 && player.Status != PlayerStatus.Idle; i++) player.Step(0);
        Assert.Equal((PlayerStatus.Idle, 152), (player.Status, player.Y));

        var pit = Floor();
        // Removes the floor under columns 5 and 6, the cells below X 40.
        pit[21][5] = pit[21][6] = 0;
        var faller = new PlayerMotion(pit, Motion, 40, 152);
        var sounds = new List<int>();
        faller.SoundRequested += sounds.Add;
        faller.Step(0);
        Assert.Equal(2, faller.Status);
        faller.Step(0);
        Assert.Equal(160, faller.Y);
        Assert.Equal(1, sounds[0]);
    }

    [Fact]
    public void JumpIsRefusedUnderALowCeilingAndMotionDataIsChecked()
    {
        var map = Floor();
        // A second solid row at 18 leaves no room to jump.
        for (int x = 0; x < 96; x++) map[18][x] = 18;
        var player = new PlayerMotion(map, Motion, 40, 152);
        player.Step(16);
        Assert.Equal(PlayerStatus.Idle, player.Status);
        // A map of 22 rows is refused.
        Assert.Throws<InvalidDataException>(() => new PlayerMotion(map[..22], Motion, 40, 152));
    }

    [Fact]
    public void TouchingItemsScoresGemsAndTakesTools()
    {
        NativeObject[] objects =
        [
            new("gem", [0x10, 144, 64], new(144, 64, 0)),
            new("pickaxe", [144, 96], new(144, 96, 0)),
        ];
        var map = Floor();
        var items = new ItemCollection(objects, map, map, new PickupRules(0, 16, 0, 16));
        var sounds = new List<int>();
        items.SoundRequested += sounds.Add;
        // Two calls near the gem are needed before the 500 points are scored and the state reaches
        // 2.
        items.AfterMotion(60, 140, 0);
        items.AfterMotion(60, 140, 0);
        Assert.Equal((500, 2), (items.Score, items.State(0)));
        items.BeginUpdate();
        // BeginUpdate completes the pickup: the gem count rises, the state becomes 3 and the gem
        // cell (8, 18) is cleared.
        Assert.Equal((1, 3, 0), (items.GemsCollected, items.State(0), items.Map[18][8]));
        items.AfterMotion(60, 140, 1);
        Assert.Equal(HeldTool.None, items.Held);
        // X 92 is close enough to the pickaxe at 96 to take it.
        items.AfterMotion(92, 140, 0);
        Assert.Equal((HeldTool.Pickaxe, 0), (items.Held, items.State(1)));
        // One sound for the gem and one for the pickaxe, in that order.
        Assert.Equal([9, 4], sounds);
        items.ScoreLocked = true;
        // With ScoreLocked set, AddScore leaves the score unchanged.
        items.AddScore(100);
        Assert.Equal(500, items.Score);
    }

    [Fact]
    public void AKnifeBouncingAboveTheMapFallsBackAndLandsOnTheFloor()
    {
        var map = Floor();
        var profile = new KnifeProfile(false, [-4, -4, -2, -1, 1, 2, 4, 4], [0x80, 0x81, 0x82, 0x83, 0x84]);
        // Starts near the top of the map with a failed launch.
        var knife = new KnifeFlight(map, profile, 40, 4, 0, 2, failedLaunch: true);
        for (int tick = 0; tick < 400 && knife.Status != 1; tick++) knife.Step(tick);
        // The knife ends on row 20, just above the row-21 floor, and writes 0x30 into that cell.
        Assert.Equal((1, 20, 0x30), (knife.Status, knife.Y / 8, map[20][knife.X / 8]));
    }

    [Fact]
    public void LivesRunDownToGameOver()
    {
        var death = new DeathProfile(2, new PlayerContactRules(new PickupRules(0, 12, 0, 16)), 3, new byte[9]);
        var life = new PlayerLifeCycle(death);
        Assert.True(life.TryDie());
        // A second death while already dying is refused.
        Assert.False(life.TryDie());
        life.Step(); life.Step(); life.Step();
        Assert.Equal(PlayerLifeState.Wiping, life.State);
        bool respawned = false;
        // Thirty-three more steps finish the wipe; the last step reports the respawn.
        for (int i = 0; i < 33; i++) respawned = life.Step();
        Assert.True(respawned);
        Assert.Equal((PlayerLifeState.Alive, 0), (life.State, life.Reserves));
        life.TryDie();
        for (int i = 0; i < 3; i++) life.Step();
        // With no reserves left, the same three steps lead to GameOver instead of Wiping.
        Assert.Equal(PlayerLifeState.GameOver, life.State);
        // Once the game is over, further steps do nothing and return false.
        Assert.False(life.Step());
        Assert.Equal(PlayerLifeState.GameOver, life.State);
    }

    [Fact]
    public void ContactNeedsTheSameRoomAndMatchingStairs()
    {
        var contact = new PlayerContactRules(new PickupRules(0, 12, 0, 16));
        Assert.True(contact.Touches(90, 95, 0, 95, 100, 0));
        Assert.False(contact.Touches(250, 95, 0, 260, 100, 0));
        // A third argument of 3 against 0 prevents contact, as does the 5 in the next case.
        Assert.False(contact.Touches(90, 95, 3, 95, 100, 0));
        Assert.False(contact.Touches(90, 95, 0, 95, 100, 5));
        // The tone data must give a duration of 7.
        Assert.Equal(7, DeathProfile.ReadToneDuration(new byte[] { 0x23, 0x40, 0, 0x41, 0, 0xff }));
        // Data that is too short to read is refused.
        Assert.Throws<InvalidDataException>(() => DeathProfile.ReadToneDuration(new byte[] { 0x40, 0 }));
    }
}
