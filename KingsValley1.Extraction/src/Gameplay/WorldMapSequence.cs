/*
 * Reads world-map layout and timing values from a native cartridge image or from the expanded disk
 * program into a WorldMapProfile, first checking that fixed byte patterns sit where expected.
 * WorldMapSequence then plays the map transition one Step at a time. It holds a phase, an 8-bit
 * timer, a call counter and a goal pause counter. Outline, Arrow and PageMarker derive what to
 * draw from that state and the profile. Capture and Restore copy the mutable state so a run can be
 * rewound, while the profile, pyramid and door stay fixed.
 */
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Extraction.Gameplay;

/// <summary>World-map records measured against the expanded disk and the native cartridges.</summary>
public sealed record WorldMapProfile(
    string SourceSha1,
    MapPoint[] Nodes,
    byte[] Colors,
    MapArrowOffset[] ArrowOffsets,
    byte[] OutgoingPatterns,
    byte[] IncomingPatterns,
    byte OutlinePattern,
    int DestinationUpdateCall,
    int CompletionCall,
    ushort TickRoutine)
{
    public MapPoint GoalPoint { get; init; } = new(0, 0);
    public byte GoalHiddenOutlineY { get; init; }
    /// <summary>
    /// Both factories store the read byte plus one, and Step completes a goal run when its pause
    /// counter equals this value.
    /// </summary>
    public int GoalPauseCalls { get; init; }
    /// <summary>
    /// Only FromExpandedDisk fills this, so for cartridge profiles PageMarker is null.
    /// </summary>
    public MapMarker[]? PageMarkers { get; init; }
    /// <summary>
    /// Where a side door (a door whose recorded destination is 0) leads, and the pyramid whose
    /// door to pyramid 1 ends a custom level: pyramid 1, the goal's destination.
    /// </summary>
    public int SideDoorDestinationPyramid { get; init; } = 1;

    public static WorldMapProfile FromCartridge(byte[] image)
    {
        string? sha = CartridgeInspector.Inspect(image).Sha1;
        bool firstCartridge = sha == "bbbb29b2b4e627e874107faed8445843380b0414";
        // Anything other than a 0x4000-byte image with one of the four listed hashes throws.
        if (image.Length != 0x4000 ||
            sha is not ("dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or
                "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or
                "a4383f789482a9e868a9f136aa722129673c2a81" or
                "bbbb29b2b4e627e874107faed8445843380b0414"))
        {
            throw new InvalidDataException(
                "No measured native world-map profile exists for this cartridge.");
        }
        // The tables are laid out contiguously: 8 colour bytes, then 15 two-byte nodes (30 bytes),
        // then 4 two-byte arrow offsets, 4 outgoing and 4 incoming pattern bytes. For example,
        // records 0x7a4b gives nodes 0x7a53, offsets 0x7a71, outgoing 0x7a79 and incoming 0x7a7d.
        int records = firstCartridge ? 0x7a40 : 0x7a4b;
        int nodes = records + 8;
        int offsets = nodes + 30;
        // The pattern ends with the records address, low byte first. So a match both finds the
        // setup code and proves it refers to this table.
        byte[] setupPattern = [0x3a, 0x03, 0xe0, 0xe6, 0x07, 0x21, (byte)records, (byte)(records >> 8)];
        int setup = image.AsSpan().IndexOf(setupPattern);
        // IndexOf returns a file offset, so adding 0x4000 turns it into an address for Read. The
        // bytes right after the two checked 0xfe values are read below as DestinationUpdateCall
        // and CompletionCall.
        if (setup < 0 ||
            Read(setup + 0x4000 + 39) != 0xfe ||
            Read(setup + 0x4000 + 43) != 0xfe)
        {
            throw new InvalidDataException("Native map timing opcode validation failed.");
        }
        // This address is also stored as TickRoutine, and the goal pause checks below are taken
        // relative to it.
        int goalSetup = setup + 0x4000;
        byte[] outlinePattern =
            [0x21, (byte)nodes, (byte)(nodes >> 8), 0xcd, 0x10, 0x40, 0x11, 0xfc, 0xe0, 0xed, 0xa0, 0xed, 0xa0, 0xeb, 0x36];
        int outline = image.AsSpan().IndexOf(outlinePattern);
        // The byte after the pattern's last byte becomes OutlinePattern, and the byte after that
        // must be 201.
        if (outline < 0 || image[outline + outlinePattern.Length + 1] != 201)
        {
            throw new InvalidDataException("Native map outline opcode validation failed.");
        }
        byte[] goalPattern = [0x21, 0xfc, 0xe0, 0xe5, 0x36];
        int goal = image.AsSpan().IndexOf(goalPattern);
        // Bytes goal+5 and goal+8 become the goal point and goal+16 the hidden outline Y, so the
        // bytes between them are checked as well.
        if (goal < 0 ||
            image[goal + 6] != 0x23 ||
            image[goal + 7] != 0x36 ||
            Read(goalSetup + 65) != 0xfe)
        {
            throw new InvalidDataException("Native goal opcode validation failed.");
        }
        // Cartridges give 15 nodes and the disk gives 60. Because IsGoal falls back to
        // Nodes.Length, this also sets the default goal pyramid.
        return new(
            sha,
            Enumerable.Range(0, 15).Select(Node).ToArray(),
            image.AsSpan(records - 0x4000, 8).ToArray(),
            Enumerable.Range(0, 4).Select(ArrowOffset).ToArray(),
            image.AsSpan(offsets + 8 - 0x4000, 4).ToArray(),
            image.AsSpan(offsets + 12 - 0x4000, 4).ToArray(),
            image[outline + outlinePattern.Length],
            Read(goalSetup + 40),
            Read(goalSetup + 44),
            (ushort)goalSetup)
        {
            GoalPoint = new(image[goal + 5], image[goal + 8]),
            GoalHiddenOutlineY = image[goal + 16],
            GoalPauseCalls = Read(goalSetup + 66) + 1
        };

        MapPoint Node(int i) => new(Read(nodes + i * 2), Read(nodes + i * 2 + 1));
        MapArrowOffset ArrowOffset(int i) =>
            new(unchecked((sbyte)Read(offsets + i * 2)),
                unchecked((sbyte)Read(offsets + i * 2 + 1)));
        // Converts an address to a file index. An address outside 0x4000 to 0x7fff indexes outside
        // the 0x4000-byte image and throws.
        byte Read(int address) => image[address - 0x4000];
    }

    /// <summary>
    /// Unlike FromCartridge, every table and check here sits at a fixed offset in disk.Program,
    /// with no pattern search.
    /// </summary>
    public static WorldMapProfile FromExpandedDisk(ExpandedDisk disk)
    {
        byte[] image = disk.Program;
        byte[] mapTimerPattern = [0x3a, 0x03, 0xd8, 0xe6, 0x07, 0x21,
            0x55, 0xc3];
        byte[] colorPattern = [0x21, 0xfc, 0xd8, 0x1a, 0x77, 0x13, 0x23,
            0x1a, 0x77, 0x23, 0x36];
        byte[] goalPattern = [0x21, 0xfc, 0xd8, 0xe5, 0x36];
        if (!image.AsSpan(0xbc6c, mapTimerPattern.Length).SequenceEqual(mapTimerPattern) ||
            image[0xbcb2] != 0xfe || image[0xbcb6] != 0xfe ||
            image[0xbcec] != 0xfe || image[0xbcf1] != 0xfe)
        {
            throw new InvalidDataException(
                "Expanded disk native map timing opcode validation failed.");
        }
        if (!image.AsSpan(0xbd4e, colorPattern.Length).SequenceEqual(colorPattern) ||
            image[0xbd4e + colorPattern.Length + 1] != 0xc9)
        {
            throw new InvalidDataException(
                "Expanded disk native map outline opcode validation failed.");
        }
        if (!image.AsSpan(0xbc4c, goalPattern.Length).SequenceEqual(goalPattern) ||
            image[0xbc52] != 0x23 || image[0xbc53] != 0x36 ||
            image[0xbccc] != 0xfe)
        {
            throw new InvalidDataException(
                "Expanded disk native goal opcode validation failed.");
        }
        // As on the cartridge, the 8 colours sit directly before the nodes. Arrow entries here are
        // three bytes each: two signed offsets, then a pattern byte. The incoming table starts 12
        // bytes after the outgoing one.
        return new(
            ExpandedDisk.Sha1,
            Enumerable.Range(0, 60).Select(i =>
                new MapPoint(image[0xc35d + i * 2], image[0xc35d + i * 2 + 1])).ToArray(),
            image.AsSpan(0xc355, 8).ToArray(),
            Enumerable.Range(0, 4).Select(i =>
                new MapArrowOffset(unchecked((sbyte)image[0xc3de + i * 3]),
                    unchecked((sbyte)image[0xc3de + i * 3 + 1]))).ToArray(),
            Enumerable.Range(0, 4).Select(i => image[0xc3de + i * 3 + 2]).ToArray(),
            Enumerable.Range(0, 4).Select(i => image[0xc3ea + i * 3 + 2]).ToArray(),
            image[0xbd4e + colorPattern.Length],
            image[0xbcb3], image[0xbcb7], 0xbc6c)
        {
            GoalPoint = new(image[0xbc51], image[0xbc54]),
            GoalHiddenOutlineY = image[0xbc5c],
            GoalPauseCalls = image[0xbccd] + 1,
            PageMarkers = Enumerable.Range(0, 4).Select(i =>
                new MapMarker(image[0xc345 + i * 4], image[0xc346 + i * 4],
                    image[0xc347 + i * 4], image[0xc348 + i * 4])).ToArray()
        };
    }

    /// <summary>
    /// Maps the single-bit direction flags to table slots 0 to 3.
    /// </summary>
    public int ArrowIndex(int direction) => direction switch
    {
        1 => 0,
        2 => 1,
        4 => 2,
        8 => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(direction),
            "A native map direction must be 1, 2, 4 or 8.")
    };
}

/// <summary>A native destination marker identified by Y, X, pattern and colour.</summary>
public readonly record struct MapMarker(byte Y, byte X, byte Pattern, byte Color);

/// <summary>Deterministic native IN/GOAL timing and visible-map state.</summary>
public sealed class WorldMapSequence
{
    private WorldMapProfile profile;
    private int sourcePyramid;
    private NativeDoor door;
    private int goalMusicGateCall;
    private int? goalPyramid;
    private byte color;
    /// <summary>
    /// Counts Showing steps taken after the goal music gate has been reached.
    /// </summary>
    private int goalWait;
    /// <summary>
    /// Kept only for Capture. Restore does not change it.
    /// </summary>
    private readonly int initialTimer;

    public WorldMapSequence(WorldMapProfile profile, int timer, int sourcePyramid, NativeDoor door,
        int goalMusicGateCall = 0, int? goalPyramid = null)
    {
        this.profile = profile;
        this.sourcePyramid = sourcePyramid;
        this.door = door;
        this.goalMusicGateCall = goalMusicGateCall;
        this.goalPyramid = goalPyramid;
        Timer = timer;
        initialTimer = timer;
    }

    public WorldMapPhase Phase { get; private set; }
    public int Timer { get; private set; }
    public int Calls { get; private set; }
    public int WipeColumns { get; private set; }
    public int? Sound { get; private set; }

    public bool DisplayDestination { get; private set; }
    public bool BackgroundDestination { get; private set; }
    /// <summary>
    /// Goal runs, and runs before the destination update call, stay on the source pyramid. Any
    /// other run needs the door to have a destination.
    /// </summary>
    public int BackgroundPyramid => IsGoal || !BackgroundDestination
        ? sourcePyramid
        : door.DestinationPyramid!.Value;
    /// <summary>
    /// Pyramids are 1-based, so pyramids 1 to 15 give page 0 and pyramid 16 gives page 1.
    /// </summary>
    public int BackgroundPage => (BackgroundPyramid - 1) / 15;
    public bool ActorsVisible => Calls > 0;
    /// <summary>
    /// For example, with a 15-node profile and no goalPyramid, pyramid 15 with a door to pyramid 1
    /// is a goal run.
    /// </summary>
    public bool IsGoal => sourcePyramid == (goalPyramid ?? profile.Nodes.Length) &&
        door.DestinationPyramid == 1;
    public bool MapVisible => Phase >= WorldMapPhase.Showing;
    public bool Complete => Phase == WorldMapPhase.Complete;
    public NativeDoor Door => door;
    public int SourcePyramid => sourcePyramid;

    public WorldMapSnapshot Capture() => new(initialTimer, sourcePyramid, Phase, Timer, Calls,
        WipeColumns, DisplayDestination, BackgroundDestination, color, goalWait);
    /// <summary>
    /// Sound is cleared because it reports only what the latest Step triggered. Pyramid, door and
    /// initial timer are not restored, so a snapshot suits only the sequence it came from.
    /// </summary>
    public void Restore(WorldMapSnapshot s)
    {
        Phase = s.Phase; Timer = s.Timer; Calls = s.Calls; WipeColumns = s.WipeColumns;
        DisplayDestination = s.DisplayDestination; BackgroundDestination = s.BackgroundDestination;
        color = s.Color; goalWait = s.GoalWait; Sound = null;
    }
    /// <summary>
    /// Node tables are indexed by pyramid number minus one.
    /// </summary>
    private MapPoint Point => DisplayDestination
        ? IsGoal ? profile.GoalPoint : profile.Nodes[door.DestinationPyramid!.Value - 1]
        : profile.Nodes[sourcePyramid - 1];

    /// <summary>
    /// While the goal destination is displayed, the outline takes the hidden Y instead of the goal
    /// point's Y.
    /// </summary>
    public MapMarker Outline => new(DisplayDestination && IsGoal
        ? profile.GoalHiddenOutlineY : Point.Y, Point.X, profile.OutlinePattern, color);

    public MapMarker? PageMarker => profile.PageMarkers?[
        ((DisplayDestination && !IsGoal ? door.DestinationPyramid!.Value : sourcePyramid) - 1) / 15];

    public MapMarker Arrow
    {
        get
        {
            // Before the destination shows, the exit slot 0 to 3 maps to direction 1, 2, 4 or 8. A
            // goal destination always uses direction 1.
            int direction = DisplayDestination ? IsGoal ? 1 : door.Direction!.Value :
                door.Slot switch { 0 => 1, 1 => 2, 2 => 4, 3 => 8,
                    _ => throw new InvalidDataException("Invalid exit slot.") };
            int index = profile.ArrowIndex(direction);
            var o = profile.ArrowOffsets[index];
            // The byte casts wrap. For example, Y 10 plus offset -12 gives -2, which is stored as
            // 254.
            return new((byte)(Point.Y + o.Y), (byte)(Point.X + o.X),
                (DisplayDestination
                    ? profile.IncomingPatterns
                    : profile.OutgoingPatterns)[index], color);
        }
    }

    public void Step()
    {
        // Sound is cleared first, so it is non-null only on the step that starts a sound.
        Sound = null;
        switch (Phase)
        {
            case WorldMapPhase.Begin:
                // The timer wraps from 255 back to 0.
                Timer = (Timer + 1) & 0xff;
                Sound = 0;
                Phase = WorldMapPhase.WipeDeparture;
                break;
            case WorldMapPhase.WipeDeparture:
                // Counting 0 to 32 takes 32 steps, and the 33rd step changes phase.
                if (WipeColumns < 32) WipeColumns++;
                else Phase = WorldMapPhase.Setup;
                break;
            case WorldMapPhase.Setup:
                Timer = (Timer + 1) & 0xff;
                WipeColumns = 0;
                Sound = 0x11;
                Phase = WorldMapPhase.Showing;
                break;
            case WorldMapPhase.Showing:
                Timer = (Timer + 1) & 0xff;
                // DisplayDestination is tested before Calls is incremented and
                // BackgroundDestination after, so the background changes one step earlier. With
                // DestinationUpdateCall 5, the step that takes Calls from 4 to 5 sets the
                // background but not the display.
                DisplayDestination = Calls >= profile.DestinationUpdateCall;
                // The low three bits of the timer cycle through the 8 colours.
                color = profile.Colors[Timer & 7];
                Calls++;
                BackgroundDestination = Calls >= profile.DestinationUpdateCall;
                if (IsGoal)
                {
                    if (goalMusicGateCall <= 0)
                    {
                        throw new InvalidDataException(
                            "The native GOAL music gate is missing; prepare the cartridge map data.");
                    }
                    // Short-circuiting means goalWait starts counting only once Calls reaches the
                    // gate.
                    if (Calls >= goalMusicGateCall && ++goalWait == profile.GoalPauseCalls)
                    {
                        Phase = WorldMapPhase.Complete;
                    }
                }
                else if (Calls == profile.CompletionCall)
                {
                    // Non-goal runs leave Showing on the exact step where Calls equals
                    // CompletionCall.
                    Phase = WorldMapPhase.BeginArrival;
                }
                break;
            case WorldMapPhase.BeginArrival:
                Timer = (Timer + 1) & 0xff;
                Sound = 0;
                Phase = WorldMapPhase.WipeMap;
                break;
            case WorldMapPhase.WipeMap:
                // WipeColumns was reset to 0 in Setup and is unchanged in Showing, so this wipe
                // also takes 33 steps.
                if (WipeColumns < 32) WipeColumns++;
                else Phase = WorldMapPhase.Complete;
                break;
        }
    }
}
