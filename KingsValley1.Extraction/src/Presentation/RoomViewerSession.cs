/*
 * Runs a viewer and a playable recreation of the game's pyramids. The constructor reads rule
 * profiles from a cartridge or an expanded disk image, along with captured VRAM and register
 * files. The screen methods compose those into pixel index buffers with Tms9918 decoding.
 * StepPlayer advances one frame by handing off to the first active mode: ending, world map, door
 * transit, room scroll, or free play. Free play drives the player, mummies, knives, trap walls,
 * rotating doors and exits off one shared 8-bit world tick. ChangePyramid followed by
 * InitializeItems rebuilds every per-stage actor before CreatePlayer can run, and save states
 * capture and rebuild all of this state.
 */
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Rooms;
using KingsValley1.Extraction.Stages;
using Garmetix.MsxGraphics.Video;

namespace KingsValley1.Extraction.Presentation;

/// <summary>
/// Viewer state (Pyramid, Room, hidden items) is always present. Play state exists only while
/// Player, _items and _life are non-null; StepPlayer and CaptureSaveState check for exactly that.
/// </summary>
public sealed class RoomViewerSession
{
    public bool IsExpanded { get; }
    /// <summary>
    /// _inventory is what viewing and play read. _originalInventory stays as extracted and is the
    /// base every custom replacement copies from, so installing one custom stage drops any earlier
    /// one. UsesCustomStage tells the two apart by reference.
    /// </summary>
    private NativeStageInventory _inventory, _originalInventory; private readonly MotionProfile _motion; private readonly PickupRules _pickupRules; private readonly PickaxeProfile _pickaxe; private readonly KnifeProfile _knife; private readonly MummyProfile _mummy; private readonly DeathProfile _death; private readonly WorldMapProfile _worldMapProfile; private readonly WorldMapPresentation _mapPresentation; private readonly byte[] _konamiVram, _konamiRegs; private readonly byte[] _titleVram, _titleRegs;
    /// <summary>
    /// StepPlayer checks _ending, then _worldMap, then _doorTransit, then _scroll, and runs the
    /// first that is non-null. An ending therefore outranks the map, and the map outranks a door
    /// walk.
    /// </summary>
    private WorldMapSequence? _worldMap; private readonly EndingPresentation? _endingPresentation; private EndingSequence? _ending; private AttractDemoInput? _demo; private readonly ExitDoorProfile _exitProfile; private ExitTransit? _doorTransit; private ExitDoor? _activeExit;
    /// <summary>
    /// _scroll holds the player's facing (2 right, 1 left), a position counting down from 32 by 4,
    /// and the room the scroll began in. _attemptX/_attemptY are world pixels (room*256+x) used to
    /// restart after a death; _attemptDoor, when set, makes the restart re-enter through that door
    /// slot.
    /// </summary>
    private (int Direction, int Position, int Room)? _scroll; private readonly NativeRoomAnimation _animation; private int _animationTick; private PlayerLifeCycle _life; private bool _stageClearSoundPlayed; private int _attemptX, _attemptY; private int? _attemptDoor; private readonly RotatingDoorProfile _rotatingDoorProfile; private int _playerJumpControl;
    private ItemCollection? _items;
    /// <summary>
    /// Sound requests from the player, the items, the session and the ending pile up here in call
    /// order until DrainSounds takes them.
    /// </summary>
    private readonly Queue<int> _sounds = new();
    private readonly List<MummyActor> _mummies = [];
    private readonly List<RotatingDoorAction> _rotatingDoors = [];
    /// <summary>
    /// Returns the pending sounds oldest first and empties the queue, so each request is handed out
    /// once.
    /// </summary>
    public int[] DrainSounds() { var a=_sounds.ToArray(); _sounds.Clear(); return a; }
    /// <summary>
    /// Bit 64 of the StepPlayer input. Movement only sees input &amp; 31, so this bit reaches the
    /// suicide check alone.
    /// </summary>
    public const int SuicideKey = 64;
    private const int GameOverWait = 184;
    public int PyramidCount => _inventory.Stages.Length;
    public string EditionName => IsExpanded ? "Expanded disk / 60 pyramids" : "Original cartridge / 15 pyramids";
    public EndingSequence? Ending => _ending;
    public bool EndingAvailable => _endingPresentation != null;
    public int Loop { get; private set; }
    public bool DemoActive => _demo != null;
    public bool DemoFinished { get; private set; }
    public WorldMapSequence? MapSequence => _worldMap;
    public bool MapAvailable => _mapPresentation!=null;
    public bool HasKonamiLogo => _konamiVram!=null&&_konamiRegs!=null;
    public bool HasTitleScreen => _titleVram!=null&&_titleRegs!=null;
    public bool GameComplete { get; private set; }
    private readonly List<ExitDoor> _exits=[];
    private readonly HashSet<int> _completedPyramids=[];
    private readonly ExtraLifeRules _extraLife=new(0,0);
    /// <summary>
    /// Merges outgoing, incoming, outline and page-marker patterns into one distinct integer list.
    /// This is empty when there is no map profile.
    /// </summary>
    public IEnumerable<int> MapPatterns => _worldMapProfile is null ? [] : _worldMapProfile.OutgoingPatterns.Concat(_worldMapProfile.IncomingPatterns).Append(_worldMapProfile.OutlinePattern).Concat(_worldMapProfile.PageMarkers?.Select(m=>m.Pattern)??[]).Select(b=>(int)b).Distinct();
    public IEnumerable<int> MapColors => _worldMapProfile is null ? [] : _worldMapProfile.Colors.Concat(_worldMapProfile.PageMarkers?.Select(m=>m.Color)??[]).Select(b=>(int)b).Distinct();
    /// <summary>
    /// The three marker getters return null unless a world map is showing with its actors visible.
    /// </summary>
    public MapMarker? MapOutline => _worldMap is { MapVisible:true, ActorsVisible:true } m ? m.Outline : null;
    public MapMarker? MapArrow => _worldMap is { MapVisible:true, ActorsVisible:true } m ? m.Arrow : null;
    public MapMarker? MapPageMarker => _worldMap is { MapVisible:true, ActorsVisible:true } m ? m.PageMarker : null;
    public IReadOnlyList<ExitDoor> Exits=>_exits;
    public int CompletedPyramidCount => _completedPyramids.Count;
    public IReadOnlyList<int[]>? LiveMap => _items?.Map;
    public bool DoorTransitionActive => _doorTransit != null || _worldMap != null;
    public bool RoomActorsVisible => (_life?.ActorsVisible ?? true) && _worldMap == null && _ending == null && _scroll == null;
    public bool Scrolling => _scroll != null;
    /// <summary>
    /// The first scroll step moves the position from 32 to 28. After that, every frame of the
    /// scroll reports 3 instead of 1.
    /// </summary>
    public int LastStepFrames => _scroll is { Position: < 32 } ? 3 : 1;
    public int ViewColumn
    {
        get
        {
            // Outside a scroll, the view starts at the current room's first tile column (32
            // columns per room).
            if (_scroll is not { } s) return Room * 32;
            // Right scroll from room 0: position 28 gives 32-28 = 4, rising toward 32 as the
            // position falls. Left scroll from room 1: position 28 gives column 28, falling toward
            // 0 and room 0's start.
            return s.Direction == 2 ? s.Room * 32 + 32 - s.Position : (s.Room - 1) * 32 + s.Position;
        }
    }
    /// <summary>
    /// This also hides the player on door-transit frames that the transit marks invisible.
    /// </summary>
    public bool PlayerVisible => RoomActorsVisible && _worldMap == null && (_doorTransit?.Visible ?? true);
    public bool ShowMummies => RoomActorsVisible && _doorTransit == null && _worldMap == null;
    /// <summary>
    /// Reports the door position only while the player walks through a door with no map shown, so a
    /// front-of-door sprite can be drawn.
    /// </summary>
    public NativePosition? FrontDoorPosition => _worldMap == null && (_doorTransit?.Walking ?? false) ? _activeExit?.Door.Position : null;
    public PlayerLifeState LifeState => _life?.State ?? PlayerLifeState.Alive;
    /// <summary>
    /// Before any life state exists, this shows the initial lives minus the one in play.
    /// </summary>
    public int Reserves => _life?.Reserves ?? _death.InitialLives - 1;
    public int WipeColumns => _life?.WipeColumns ?? 0;
    private readonly List<TrapWallAction> _trapWalls = [];
    public IReadOnlyList<TrapWallAction> TrapWalls => _trapWalls;
    private int _worldTick = -1;
    public int WorldTick => _worldTick;
    public string SourceSha1 => _inventory.SourceSha1;
    /// <summary>
    /// On the cartridge the rule set depends on the original source hash. A case-insensitive match
    /// with the fixed hash selects CartridgeFirst; any other hash selects CartridgeRevised. The
    /// expanded disk always uses ExpandedDisk.
    /// </summary>
    private TrapWallRules TrapRules => !IsExpanded
        ? !string.Equals(_originalInventory.SourceSha1, "bbbb29b2b4e627e874107faed8445843380b0414", StringComparison.OrdinalIgnoreCase)
            ? TrapWallRules.CartridgeRevised
            : TrapWallRules.CartridgeFirst
        : TrapWallRules.ExpandedDisk;
    public IReadOnlyList<MummyActor> Mummies => _mummies;
    /// <summary>
    /// For each distinct mummy colour (low nibble of its type), yields every frame pattern plus
    /// that pattern + 96 wrapped to a byte. For example, frame 200 also yields 40.
    /// </summary>
    public IEnumerable<(int Pattern, int Color)> MummyPoses => _mummy.Types.Select(t => t & 15).Distinct().SelectMany(color => _mummy.Frames.SelectMany(pattern => new[] { (pattern, color), (pattern + 96 & 255, color) })).Distinct();
    /// <summary>
    /// Each thrown knife keeps the index of its stage object so it can be handed back to the items.
    /// StepPlayer keeps this list sorted by that index.
    /// </summary>
    private readonly List<(int Object, KnifeFlight Flight)> _knives = [];
    public IEnumerable<KnifeFlight> Knives => _knives.Select(k => k.Flight);
    private readonly Dictionary<HeldTool, byte[]> _poseBanks = [];
    public HeldTool Held => _items?.Held ?? HeldTool.None;
    public int Score => _items?.Score ?? 0;
    public int HighScore { get; private set; }
    public int GemsCollected => _items?.GemsCollected ?? 0;
    public int TotalGems => _items?.TotalGems ?? 0;
    /// <summary>
    /// Caches, per stage object, the map composed with the false assembly option; ItemCollection
    /// gets it as its second map. Keys compare by reference, and the cache is cleared whenever
    /// stages are swapped.
    /// </summary>
    private readonly Dictionary<object, int[][]> _beforeKnives = new(ReferenceEqualityComparer.Instance);
    public PlayerMotion? Player { get; private set; }
    private readonly IReadOnlyDictionary<int, byte> _tiles;
    /// <summary>
    /// Indices into the current stage's Objects that the viewer leaves out of Compose. StepPlayer
    /// play uses _items.Map instead.
    /// </summary>
    private readonly HashSet<int> _hidden = [];
    public int Pyramid { get; private set; }
    public int Room { get; private set; }
    /// <summary>
    /// Each room is 32 tile columns wide, so a stage 96 columns wide has three rooms.
    /// </summary>
    public int RoomCount => _inventory.Stages[Pyramid].Width / 32;
    public int HiddenCount => _hidden.Count;
    private readonly VerifiedCaptureFiles _capture;
    private NativeRoomAssembly _assembly;
    public bool ShowActorEvidence { get; set; }
    public bool IgnoreMummyContact { get; set; }
    /// <summary>
    /// Actor evidence comes from first-room capture files, so it applies to pyramid 0, room 0 only.
    /// </summary>
    public bool CanShowActors => Pyramid == 0 && Room == 0;
    /// <summary>
    /// Maps each pyramid slot to the original pyramid whose captures give its background. Null
    /// means each slot uses its own captures.
    /// </summary>
    private int[]? _captureTemplates;
    private int _gameOverWait=184; private bool _customLevel;

    /// <summary>
    /// Optional presentation files sit in a Presentation folder beside the captures folder. Each
    /// one loads only if present; otherwise its field stays null and the matching Has/Available
    /// property reports false. Every loaded file is keyed by the source hash.
    /// </summary>
    public RoomViewerSession(byte[] cartridge, string captures)
    {
        IsExpanded = Disks.ExpandedDisk.Matches(cartridge);
        var ex = IsExpanded ? new Disks.ExpandedProfiles(Disks.ExpandedDisk.Open(cartridge)) : null;
        _inventory = _originalInventory = ex?.Inventory ?? NativeStageExtractor.Extract(cartridge);
        // The rotating-door profile is read directly from the disk program or the cartridge, not
        // from the expanded profile bundle.
        _rotatingDoorProfile=IsExpanded?RotatingDoorProfile.FromProgram(Disks.ExpandedDisk.Open(cartridge).Program):RotatingDoorProfile.FromCartridge(cartridge);
        _motion = ex?.Motion ?? MotionProfile.FromCartridge(cartridge);
        _pickupRules = ex?.Pickup ?? PickupRules.FromCartridge(cartridge); _pickaxe = ex?.Pickaxe ?? PickaxeProfile.FromCartridge(cartridge); _knife = ex?.Knife ?? KnifeProfile.FromCartridge(cartridge);
        _mummy = ex?.Mummy ?? MummyProfile.FromCartridge(cartridge); _death = ex?.Death ?? DeathProfile.FromCartridge(cartridge); _animation = ex?.Animation ?? NativeRoomAnimation.FromCartridge(cartridge);
        _exitProfile = ex?.Exit ?? ExitDoorProfile.FromCartridge(cartridge);
        _worldMapProfile = IsExpanded ? ex!.WorldMap : WorldMapProfile.FromCartridge(cartridge);
        var presentation = Path.GetFullPath(Path.Combine(captures, "..", "Presentation"));
        if (File.Exists(Path.Combine(presentation, "world-map-audit.json"))) _mapPresentation = WorldMapPresentation.Load(presentation, _inventory.SourceSha1);
        if (EndingPresentation.Exists(presentation)) _endingPresentation = EndingPresentation.Load(presentation, _inventory.SourceSha1);
        AttractDemo = IsExpanded ? AttractDemoProfile.FromDisk(Disks.ExpandedDisk.Open(cartridge).Program) : AttractDemoProfile.FromCartridge(cartridge);
        // Title streams are cartridge-only and load only when all three stems exist, so either all
        // three are set or none is.
        if (!IsExpanded && new[]{"title-intro","title-start","title-demo"}.All(stem=>NativeFrameStream.Exists(presentation,stem)))
        {
            TitleIntro=NativeFrameStream.Load(presentation,"title-intro",_inventory.SourceSha1);
            TitleStart=NativeFrameStream.Load(presentation,"title-start",_inventory.SourceSha1);
            TitleDemo=NativeFrameStream.Load(presentation,"title-demo",_inventory.SourceSha1);
        }
        if (File.Exists(Path.Combine(presentation,"konami-logo.vram.bin"))&&File.Exists(Path.Combine(presentation,"konami-logo.registers.bin")))
        {
            _konamiVram=File.ReadAllBytes(Path.Combine(presentation,"konami-logo.vram.bin")); _konamiRegs=File.ReadAllBytes(Path.Combine(presentation,"konami-logo.registers.bin"));
        }
        if (File.Exists(Path.Combine(presentation,"title.vram.bin"))&&File.Exists(Path.Combine(presentation,"title.registers.bin")))
        {
            _titleVram=File.ReadAllBytes(Path.Combine(presentation,"title.vram.bin")); _titleRegs=File.ReadAllBytes(Path.Combine(presentation,"title.registers.bin"));
        }
        // One player sprite bank per held tool. PlayerPoseIndices picks a bank by the tool in
        // hand.
        foreach (var held in new[] { HeldTool.None, HeldTool.Knife, HeldTool.Pickaxe }) _poseBanks.Add(held, ex?.PlayerPatterns(held) ?? NativePlayerPatterns.FromCartridge(cartridge, held));
        _tiles = ex?.Tiles ?? NativeRoomRenderer.ReadTileTable(cartridge);
        _capture = VerifiedCaptureFiles.Open(captures, _inventory.SourceSha1);
        _assembly = NativeRoomAssembler.Assemble(_inventory.Stages[0]);
    }

    public NativeStage OriginalStage(int pyramid) => _originalInventory.Stages[pyramid];
    public bool UsesCustomStage => !ReferenceEquals(_inventory, _originalInventory);
    /// <summary>
    /// Every distinct terrain tile id across all original stages, in ascending order.
    /// </summary>
    public IReadOnlyList<int> TerrainTiles => _originalInventory.Stages.SelectMany(s => s.Terrain.SelectMany(row => row)).Distinct().Order().ToArray();
    public IReadOnlySet<int> DrawableTiles => _tiles.Keys.ToHashSet();
    /// <summary>
    /// The largest mummy count found in any single original stage.
    /// </summary>
    public int MaxMummies => _originalInventory.Stages.Max(s => s.Objects.Count(o => o.Kind == "mummy"));
    /// <summary>
    /// The type index is clamped into range, so type 9 with five types uses index 4. The colour is
    /// the low nibble of that type.
    /// </summary>
    public (int Pattern, int Color) MummyEditorPose(int type) => (_mummy.Frames[0], _mummy.Types[Math.Clamp(type, 0, _mummy.Types.Length - 1)] & 15);

    /// <summary>
    /// Checks the slot range and width, then assembles the stage so invalid data throws before
    /// anything is replaced. The new array starts from the original stages, so only this one slot
    /// differs. The working assembly is rebuilt only when the slot is the one on screen.
    /// </summary>
    public void UseCustomStage(int pyramid, NativeStage stage)
    {
        if (pyramid < 0 || pyramid >= PyramidCount) throw new ArgumentOutOfRangeException(nameof(pyramid));
        if (stage.Width is not (32 or 64 or 96)) throw new InvalidDataException("A custom stage holds one to three rooms.");
        NativeRoomAssembler.Assemble(stage); // Validate before replacing playable data.
        var stages = _originalInventory.Stages.ToArray();
        stages[pyramid] = stage;
        _inventory = _originalInventory with { Stages = stages };
        if (Pyramid == pyramid) _assembly = NativeRoomAssembler.Assemble(stage);
    }

    private string CaptureStem(int pyramid, int room)
    {
        // A custom level in slot 0 takes its captures from its template pyramid. Rooms past the
        // template's last room are clamped to it. For example, a three-room level built on a
        // one-room template asks for room 00 for every room.
        var source = _captureTemplates?[pyramid] ?? pyramid;
        return $"pyramid-{source + 1:D2}-room-{Math.Clamp(room, 0, _originalInventory.Stages[source].Width / 32 - 1):D2}";
    }
    public MotionProfile Motion => _motion;
    public PickupRules Pickup => _pickupRules;

    /// <summary>
    /// Custom levels always take slot 0 and borrow the template's captures through
    /// _captureTemplates. Setting _customLevel changes how WorldDoor and the world map pick
    /// destinations. The cache is cleared because the stage objects change.
    /// </summary>
    public void UseCustomLevel(NativeStage stage, int templatePyramid)
    {
        _beforeKnives.Clear();
        if (templatePyramid < 0 || templatePyramid >= PyramidCount) throw new InvalidDataException("The level uses a missing template pyramid.");
        if (stage.Width is not (32 or 64 or 96)) throw new InvalidDataException("A level holds one to three rooms.");
        NativeRoomAssembler.Assemble(stage);
        var stages = _originalInventory.Stages.ToArray();
        var captures = Enumerable.Range(0, PyramidCount).ToArray();
        stages[0] = stage; captures[0] = templatePyramid;
        _inventory = _originalInventory with { Stages = stages };
        _captureTemplates = captures;
        _customLevel = true;
        _assembly = NativeRoomAssembler.Assemble(_inventory.Stages[Pyramid]);
    }

    private static void PatchPyramidNumber(byte[] vram, byte[] regs, int shown, int actual)
    {
        // The name table base comes from register 2; offset 736 is row 23. Digits are tile codes
        // digit+16: shown 1 gives tens 16 and ones 17.
        int table=((regs[2]&15)<<10)+736, tens=shown/10%10+16,ones=shown%10+16;
        // Scans pairs from the right edge and rewrites only the rightmost match. If the shown
        // number is not found, the table is left unchanged.
        for (int x=31;x>0;x--) if (vram[table+x-1]==tens&&vram[table+x]==ones)
        {
            vram[table+x-1]=(byte)(actual/10%10+16); vram[table+x]=(byte)(actual%10+16); return;
        }
    }

    /// <summary>
    /// Returns to the extracted stages and the default capture mapping, then rebuilds the assembly
    /// for the current pyramid.
    /// </summary>
    public void RestoreOriginalStages()
    {
        _beforeKnives.Clear();
        _inventory=_originalInventory; _captureTemplates=null; _customLevel=false;
        _assembly=NativeRoomAssembler.Assemble(_inventory.Stages[Pyramid]);
    }
    /// <summary>
    /// Draws any stage over the template pyramid's captured room and returns a 256-pixel-wide index
    /// screen. This serves editor previews without touching the session's stage.
    /// </summary>
    public byte[] StagePreviewIndices(NativeStage stage,int templatePyramid,int room)
    {
        var stem=CaptureStem(templatePyramid,room);
        var vram=_capture.Read(stem+".vram.bin"); var regs=_capture.Read(stem+".registers.bin");
        var map=NativeRoomAssembler.Assemble(stage).Compose();
        return Tms9918.DecodeScreen2(NativeRoomRenderer.BuildVram(vram,regs,map,room,_tiles),regs,true);
    }
    /// <summary>
    /// Walks the original stages in order and skips the first `skip` objects of that kind. It crops
    /// width×height pixels at the object's position plus the offset; pixels outside the 256×192
    /// screen stay 0. Returns null when no object qualifies.
    /// </summary>
    public byte[]? ObjectPictureIndices(string kind,int width,int height,int dx=0,int dy=0,int skip=0)
    {
        for (int p=0;p<_originalInventory.Stages.Length;p++)
        {
            var stage=_originalInventory.Stages[p];
            foreach (var o in stage.Objects.Where(o=>o.Kind==kind))
            {
                if (skip-->0) continue;
                var screen=StagePreviewIndices(stage,p,o.Position.Room);
                var crop=new byte[width*height];
                for (int y=0;y<height;y++) for (int x=0;x<width;x++)
                {
                    int sx=o.Position.X+dx+x,sy=o.Position.Y+dy+y;
                    if (sx>=0&&sx<256&&sy>=0&&sy<192) crop[y*width+x]=screen[sy*256+sx];
                }
                return crop;
            }
        }
        return null;
    }
    public IReadOnlyList<byte> ExitDoorTiles(int frame)=>_exitProfile.Frames[Math.Clamp(frame,0,_exitProfile.Frames.Length-1)];
    /// <summary>
    /// Fills a three-room map with one tile id, renders room 0 of the template, and copies the 8×8
    /// pixels at (8,8): tile column 1, row 1.
    /// </summary>
    public byte[] TileIndices(int templatePyramid,int mapId)
    {
        var stem=$"pyramid-{templatePyramid+1:D2}-room-00";
        var vram=_capture.Read(stem+".vram.bin"); var regs=_capture.Read(stem+".registers.bin");
        var map=Enumerable.Range(0,24).Select(_=>Enumerable.Repeat(mapId,96).ToArray()).ToArray();
        var screen=Tms9918.DecodeScreen2(
            NativeRoomRenderer.BuildVram(vram,regs,map,0,_tiles),regs,true);
        var tile=new byte[64]; for (int y=0;y<8;y++) Array.Copy(screen,(8+y)*256+8,tile,y*8,8);
        return tile;
    }

    public void ChangePyramid(int delta)
    {
        // delta % PyramidCount keeps the sum non-negative. With 15 pyramids, pyramid 0 and delta
        // -1 give (0-1+15)%15 = 14.
        Pyramid = (Pyramid + delta % PyramidCount + PyramidCount) % PyramidCount;
        // Leaves the viewer and ends play for this stage, but keeps _life, Loop and the completed
        // set. Callers that start play run InitializeItems next.
        Room = 0; _scroll = null; _hidden.Clear(); Player = null; _items = null;
        _knives.Clear();
        _mummies.Clear();
        _assembly = NativeRoomAssembler.Assemble(_inventory.Stages[Pyramid]);
    }
    public void ChangeRoom(int delta) => Room = (Room + delta % RoomCount + RoomCount) % RoomCount;
    public void RestoreItems() => _hidden.Clear();

    public void HideNextItem()
    {
        var stage = _inventory.Stages[Pyramid];
        for (int i = 0; i < stage.Objects.Length; i++)
        {
            var o = stage.Objects[i];
            // `_hidden.Add` returns false for an index already hidden, so each call hides the next
            // gem, knife or pickaxe in this room.
            if (o.Position.Room == Room && o.Kind is "gem" or "knife" or "pickaxe" && _hidden.Add(i)) return;
        }
    }

    private void WriteHud(byte[] vram, byte[] regs)
    {
        // HUD cells sit on row 0 of the name table, as digit tile codes digit+16.
        var table = (regs[2] & 15) << 10;
        int reserves = Reserves;
        // Score 1234 becomes "001234", written as tiles 16,16,17,18,19,20 at columns 7–12. The
        // high score goes in columns 17–22 and reserves in columns 29–30.
        string left = reserves.ToString("D2"), score = Score.ToString("D6"), high = HighScore.ToString("D6");
        vram[table + 29] = (byte)(left[0] - '0' + 16);
        vram[table + 30] = (byte)(left[1] - '0' + 16);
        for (int i = 0; i < 6; i++)
        {
            vram[table + 7 + i] = (byte)(score[i] - '0' + 16);
            vram[table + 17 + i] = (byte)(high[i] - '0' + 16);
        }
    }

    /// <summary>
    /// Decodes the captured logo VRAM and registers loaded by the constructor; HasKonamiLogo says
    /// whether they exist.
    /// </summary>
    public byte[] KonamiLogoIndices()=>Tms9918.DecodeScreen2(_konamiVram,_konamiRegs);
    // The cartridge extracts no still title: its intro stream ends on the title, so the last
    // frame of that stream is its title screen.
    public byte[] TitleScreenIndices()=>_titleVram is null && TitleIntro is { } intro ? StreamIndices(intro,intro.Frames.Count-1) : Tms9918.DecodeScreen2(_titleVram,_titleRegs);
    /// <summary>
    /// Copies the title VRAM into a full 16 KB buffer and clears all 768 name-table cells. It
    /// places tiles 0x6e and 0x6f in the top-left, decodes with the third argument false, and keeps
    /// the 16×8 pixel corner.
    /// </summary>
    public byte[] TitleCursorIndices()
    {
        var vram=new byte[16384]; _titleVram.CopyTo(vram,0);
        var table=(_titleRegs[2]&15)<<10; Array.Clear(vram,table,768); vram[table]=0x6e; vram[table+1]=0x6f;
        var composite=Tms9918.DecodeScreen2(vram,_titleRegs,false);
        var crop=new byte[128]; for (int row=0;row<8;row++) Array.Copy(composite,row*256,crop,row*16,16);
        return crop;
    }
    /// <summary>
    /// Uses the current map page, or page 0 without a map. The single sprite entry sits at X 0 with
    /// Y 255, which the TMS9918 shows on the top line, so the 16×16 crop holds the whole sprite.
    /// </summary>
    public byte[] MapSpriteIndices(int pattern,int color)
    {
        if (_mapPresentation is null) throw new InvalidDataException("Native map graphics are missing; run automatic cartridge setup.");
        var page=_mapPresentation.Page(_worldMap?.BackgroundPage ?? 0);
        return Tms9918.DecodeSpriteRegion(page.Vram,page.Registers,[255,0,(byte)pattern,(byte)color],0,0,16,16);
    }

    public byte[] BackgroundIndices()
    {
        // An ending, when present, takes the whole screen. The world map and the room are not
        // drawn.
        if (_ending != null)
        {
            var ev=_ending.Vram.ToArray(); var endingRegs=_ending.Registers;
            // The HUD is written only when the ending's row-0 cell at column 28 is non-zero. Its
            // sprites then replace background pixels wherever they are non-zero.
            if (ev[((endingRegs[2]&15)<<10)+28]!=0) WriteHud(ev,endingRegs);
            if (LifeState==PlayerLifeState.Wiping)
            {
                var table=(endingRegs[2]&15)<<10;
                for (int y=0;y<24;y++) Array.Clear(ev,table+y*32,WipeColumns);
            }
            var screen=Tms9918.DecodeScreen2(ev,endingRegs);
            var sprites=Tms9918.DecodeSprites(ev,endingRegs);
            for (int i=0;i<screen.Length;i++) if (sprites[i]!=0) screen[i]=sprites[i];
            return screen;
        }
        // A visible map draws a copy of the page with the HUD and the source pyramid number
        // patched over "00". The map is wiped by columns while its wipe phase runs, or once it has
        // finished without reaching the goal.
        if (_worldMap?.MapVisible??false)
        {
            if (_mapPresentation is null) throw new InvalidDataException("Native map graphics are missing; run automatic cartridge setup.");
            var page=_mapPresentation.Page(_worldMap.BackgroundPage);
            var mapVram=page.Vram.ToArray(); var mapRegs=page.Registers; WriteHud(mapVram,mapRegs);
            PatchPyramidNumber(mapVram,mapRegs,0,_worldMap.SourcePyramid);
            if (_worldMap.Phase==WorldMapPhase.WipeMap || (_worldMap.Complete && !_worldMap.IsGoal))
            {
                var table=(mapRegs[2]&15)<<10;
                for (int y=0;y<24;y++) Array.Clear(mapVram,table+y*32,_worldMap.WipeColumns);
            }
            return Tms9918.DecodeScreen2(mapVram,mapRegs);
        }
        var stem = CaptureStem(Pyramid, Room);
        var vram = _capture.Read(stem + ".vram.bin");
        var regs = _capture.Read(stem + ".registers.bin");
        // During play, the room reflects live items, digging and opened doors through _items.Map.
        // In viewer mode it is composed fresh, minus hidden items.
        var map = Player != null && _items != null ? _items.Map : _assembly.Compose(_hidden);
        int view = Player != null ? ViewColumn : Room * 32;
        vram = NativeRoomRenderer.BuildVramAt(vram, regs, map, view, _tiles);
        // A slot borrowing another pyramid's captures shows its own number instead of the
        // template's.
        if (_captureTemplates?[Pyramid] is int captureSource && captureSource != Pyramid)
            PatchPyramidNumber(vram,regs,captureSource+1,Pyramid+1);
        else if (!IsExpanded)
        {
            // Cartridge pyramids count on across loops, up to 99. Loop 1, pyramid index 2 shows
            // 15+2+1 = 18. Pyramid 1 needs no patch.
            int displayedPyramid=Math.Min(99,Loop*15+Pyramid+1);
            if (displayedPyramid!=1) PatchPyramidNumber(vram,regs,1,displayedPyramid);
        }
        if (Player != null)
        {
            var table = (regs[2] & 15) << 10;
            // Dig and knife tiles are stored in whole-stage tile columns. Subtracting the view
            // keeps only on-screen ones, and rows 1–22 protect the HUD and bottom rows.
            if (Player.Digging is { } dig) foreach (var t in dig.VisualTiles)
                    { int col = t.Key.X - view; if (col is >=0 and <32 && t.Key.Y is >=1 and <=22) vram[table + t.Key.Y * 32 + col] = t.Value; }
            foreach (var k in Knives) foreach (var t in k.VisualTiles)
                { int col = t.Key.x - view; if (col is >= 0 and < 32 && t.Key.y is >= 1 and <= 22) vram[table + t.Key.y * 32 + col] = t.Value; }
            WriteHud(vram, regs);
        }
        if (Player!=null && _life!=null)
        {
            var table=(regs[2]&15)<<10;
            if (LifeState==PlayerLifeState.Wiping)
                for (int y=0;y<24;y++) Array.Clear(vram,table+y*32,WipeColumns);
            else if (LifeState==PlayerLifeState.GameOver)
            {
                // Clears a 12×5 box at rows 9–13, columns 9–20, then writes the game-over tiles
                // from row 11, column 11.
                for (int y=9;y<14;y++) Array.Clear(vram,table+y*32+9,12);
                _death.GameOverTiles.CopyTo(vram,table+11*32+11);
            }
        }
        // While the destination appears (map not yet visible), the room is blanked by the map's
        // wipe column count.
        if (_worldMap != null && !_worldMap.MapVisible)
        {
            var table=(regs[2]&15)<<10;
            for (int y=0;y<24;y++) Array.Clear(vram,table+y*32,_worldMap.WipeColumns); // Appearing destination fill
        }
        if (Player != null) foreach (var d in _rotatingDoors)
            foreach (var t in d.VisualTiles)
            {
                int col=t.Key.X-view;
                // Rotating-door tiles are limited by column only, unlike dig and knife tiles.
                if (col is >=0 and <32) vram[((regs[2]&15)<<10)+t.Key.Y*32+col]=t.Value;
            }
        // Tile animation runs only in play, driven by the animation tick, which follows the world
        // tick.
        if (Player != null) _animation.Apply(vram, regs, _animationTick);
        return Tms9918.DecodeScreen2(vram, regs);
    }
    /// <summary>
    /// Returns name-table rows 1 through 22 (704 bytes) for the room view. An explicit first column
    /// overrides the current view.
    /// </summary>
    public byte[] ViewNameRows(int? firstColumn = null) {
        var stem=CaptureStem(Pyramid,Room);
        var vram=NativeRoomRenderer.BuildVramAt(_capture.Read(stem+".vram.bin"),_capture.Read(stem+".registers.bin"),Player!=null&&_items!=null?_items.Map:_assembly.Compose(_hidden),firstColumn??(Player!=null?ViewColumn:Room*32),_tiles);
        var address=(_capture.Read(stem+".registers.bin")[2]&15)<<10; return vram[(address+32)..(address+22*32+32)];
    }
    public byte[] ActorIndices() => _capture.Read("first-room-native-sprites.indices.bin");
    /// <summary>
    /// Reuses the first room's capture for its character set. It clears the 24×32 name table and
    /// writes each line from row 1, column 1, at most 30 characters. Each character code minus 32
    /// is the tile; pages wrap modulo 2.
    /// </summary>
    public byte[] GuideIndices(int page) {
        var vram=_capture.Read("pyramid-01-room-00.vram.bin"); var regs=_capture.Read("pyramid-01-room-00.registers.bin");
        var table=(regs[2]&15)<<10; Array.Clear(vram,table,24*32);
        string[][] pages=[
            [
                "KINGS VALLEY EDITION GUIDE","",
                "ORIGINAL CARTRIDGE","KONAMI RC727   1985","",
                "15 ORIGINAL PYRAMIDS","16 KB MSX CARTRIDGE","",
                "THE ORIGINAL IS COMPLETE","IT WAS RELEASED WITH 15",
                "NO NATIVE LEVEL EDITOR","",
                "REMAKE STATUS","ROOM VIEWER AVAILABLE",
                "GAMEPLAY IN DEVELOPMENT","",
                "SUPPLY A RAW ROM FILE","SEE README FOR EXACT HASHES","",
                "F1 NEXT PAGE   ESC RETURN"
            ],
            [
                "EXPANDED DISK EDITION","",
                "KONAMI GAME COLLECTION VOL 1","1988   DISK 2 OF 2","",
                "60 PYRAMIDS AND LEVEL EDITOR","ALSO CALLED KINGS VALLEY PLUS","",
                "THIS IS A DSK DISK IMAGE","NOT THE 15 STAGE CARTRIDGE","",
                "REMAKE STATUS","60 LEVELS EXTRACTED","MANAGED GAMEPLAY AVAILABLE","",
                "SCC IS AN AUDIO LABEL","NOT A DIFFERENT GRAPHICS MODE",
                "SEE README FOR EXACT HASHES","",
                "F1 CLOSE       ESC RETURN"
            ]
        ];
        var lines=pages[page%pages.Length];
        for (int line=0;line<lines.Length;line++)
            for (int i=0;i<Math.Min(30,lines[line].Length);i++)
                vram[table+(line+1)*32+i+1]=(byte)(lines[line][i]-32);
        return Tms9918.DecodeScreen2(vram,regs);
    }

    /// <summary>
    /// Requires _items, since the player moves on the live map. A rotating-door request goes to
    /// each door in list order and stops at the first that accepts it.
    /// </summary>
    private PlayerMotion CreatePlayer(int x,int y)
    {
        var player=new PlayerMotion(_items!.Map,_motion,x,y,_pickaxe,_knife,true);
        player.SoundRequested+=_sounds.Enqueue;
        player.RotatingDoorRequested+=(px,py,facing)=>
        {
            foreach (var door in _rotatingDoors) if (door.Request(px,py,facing)) return;
        };
        return player;
    }

    /// <summary>
    /// Resets loop, completion, demo and ending progress, along with lives and extra-life tracking.
    /// It then starts in one of three ways: an explicit position (no door for restarts), the first
    /// exit door, or the captured stage start.
    /// </summary>
    public void StartPlayerLab(int pyramid=0,bool enterThroughDoor=false,(int Room,int X,int Y)? startAt=null,int? entryTimer=null)
    {
        if (pyramid<0||pyramid>=PyramidCount) throw new ArgumentOutOfRangeException(nameof(pyramid));
        ChangePyramid(pyramid-Pyramid);
        _completedPyramids.Clear(); GameComplete=false; _ending=null; Loop=0; _demo=null; DemoFinished=false;
        _life=new(_death); _extraLife.Reset();
        var sat=_capture.Read("first-room-native-sat.bin");
        InitializeItems();
        if (startAt is { } start)
        {
            if (start.Room<0||start.Room*32>=_items!.Map[0].Length) throw new ArgumentOutOfRangeException(nameof(startAt));
            Room=start.Room;
            // Room 1 with X 300 clamps to 240, so the attempt starts at world X 496. Y is clamped
            // to 8–160.
            _attemptX=start.Room*256+Math.Clamp(start.X,0,240); _attemptY=Math.Clamp(start.Y,8,160); _attemptDoor=null;
            Player=CreatePlayer(_attemptX,_attemptY);
            return;
        }
        if (enterThroughDoor&&_exits.Count>0)
        {
            // The stored tick is one past the given timer and wraps, so timer 255 gives 0.
            if (entryTimer is int timer) _worldTick=timer+1&255;
            // Door entry on the cartridge waits 15 transit frames; the expanded disk starts at
            // once.
            EnterThroughDoor(_exits[0].Door.Slot,IsExpanded?0:15);
            return;
        }
        PlaceAtStageStart(sat);
    }

    public NativeFrameStream? TitleIntro { get; }
    public NativeFrameStream? TitleStart { get; }
    public NativeFrameStream? TitleDemo { get; }

    /// <summary>
    /// Sprite pixels that are not 0 replace the background pixels at the same index.
    /// </summary>
    public byte[] StreamIndices(NativeFrameStream stream,int frame)
    {
        var vram=stream.VramAt(frame); var regs=stream.RegistersAt(frame);
        var screen=Tms9918.DecodeScreen2(vram,regs);
        var sprites=Tms9918.DecodeSprites(vram,regs);
        for (int i=0;i<screen.Length;i++) if (sprites[i]!=0) screen[i]=sprites[i];
        return screen;
    }

    public AttractDemoProfile AttractDemo { get; }

    /// <summary>
    /// The profile's pyramid number is 1-based. Inputs then come from the demo rather than the
    /// caller. The score is locked, and sounds queued during setup are dropped.
    /// </summary>
    public void StartAttractDemo(AttractDemoProfile profile,int? entryTimer=null)
    {
        if (profile.Pyramid>PyramidCount) throw new InvalidDataException("The demo pyramid does not exist in this edition.");
        StartPlayerLab(profile.Pyramid-1);
        // The entry direction bits 1, 2, 4 and 8 select door slots 0–3; any other value is
        // rejected.
        int entry=profile.EntryDirection switch{1=>0,2=>1,4=>2,8=>3,_=>throw new InvalidDataException("Invalid demo entry direction.")};
        if (entryTimer is int timer) _worldTick=timer+1&255;
        EnterThroughDoor(entry,IsExpanded?0:15);
        _demo=new(profile);
        _items!.ScoreLocked=true;
        _sounds.Clear();
    }

    /// <summary>
    /// Runs when a finished ending's wipe ends. It keeps score and tick, raises Loop, and returns
    /// to the first pyramid. It enters through the door slot matching the current stage's door that
    /// leads to pyramid 1, or the first exit if no such slot exists.
    /// </summary>
    private void StartNextLoop(){var score=Score;int t=_worldTick;var enteredSide=_inventory.Stages[Pyramid].Doors.FirstOrDefault(d=>d.Exists&&d.DestinationPyramid==1)?.Direction;_ending=null;Loop++;_completedPyramids.Clear();ChangePyramid(-Pyramid);InitializeItems();_items!.RestoreScore(score);_extraLife.RestoreScore(score);int? entry=enteredSide switch{1=>0,2=>1,4=>2,8=>3,_=>null};
      if (entry==null||_exits.All(d=>d.Door.Slot!=entry)) entry=_exits[0].Door.Slot;
      _worldTick=t+1&255; EnterThroughDoor(entry.Value,15);}
    private void PlaceAtStageStart(byte[] sat)
    {
        // Bytes 16 and 17 are the Y and X of the fifth sprite entry (four bytes per entry); Y is
        // shifted down by one line.
        _attemptX = sat[17]; _attemptY = sat[16] + 1; _attemptDoor = null;
        if (IsExpanded)
        {
            // On the expanded disk the start position is derived from the side door.
            var door = _inventory.Stages[Pyramid].Doors.First(d => d.Exists).Position;
            // Places the player 7 pixels left of the first existing door.
            _attemptX = door.Room * 256 + door.X - 7; _attemptY = door.Y;
        }
        Room = _attemptX / 256;
        Player = CreatePlayer(_attemptX, _attemptY);
    }
    /// <summary>
    /// Drops all play state but keeps Pyramid and Room. Sound 0 is queued after the clear, so it is
    /// the only pending request.
    /// </summary>
    public void EndPlayerLab() { GameOverFinished=false; _scroll = null; _worldMap=null; _ending=null; Loop=0; _demo=null; DemoFinished=false; GameComplete=false; _doorTransit=null; _activeExit=null; _sounds.Clear(); _sounds.Enqueue(0); Player = null; _items = null; _life=null; _knives.Clear(); _mummies.Clear(); }
    public bool GameOverFinished { get; private set; }
    /// <summary>
    /// Advances one frame and returns whether the displayed picture may have changed. Once the
    /// player is no longer alive, only the life cycle advances until it finishes and a restart or a
    /// new loop begins.
    /// </summary>
    public bool StepPlayer(int input)
    {
        if (Player == null || _items == null) return false;
        if (_life == null) throw new InvalidDataException("The player attempt has no life state.");
        if (LifeState != PlayerLifeState.Alive)
        {
            int beforeLife=_life.Version;
            if (_demo != null && LifeState == PlayerLifeState.Wiping) { DemoFinished=true; return false; }
            // The tick is held during the death wipe and moves on for other non-alive states.
            if (LifeState != PlayerLifeState.Wiping) _worldTick=_worldTick+1&255;
            if (_life.Step()) { if (_ending?.Complete??false) StartNextLoop(); else RestartAttempt(); return true; }
            if (_demo != null && LifeState == PlayerLifeState.Wiping) { DemoFinished=true; return true; }
            // When the game-over state is first entered, a sound plays and the wait resets. After
            // that, on steps with odd ticks and no life change, the wait counts 184 down to 0 and
            // then raises GameOverFinished.
            if (LifeState==PlayerLifeState.GameOver&&beforeLife!=_life.Version){_sounds.Enqueue(26);_gameOverWait=GameOverWait;}
            else if (LifeState == PlayerLifeState.GameOver && (_worldTick & 1) != 0 && _gameOverWait > 0 && --_gameOverWait == 0) GameOverFinished = true;
            return beforeLife != _life.Version;
        }
        if (GameComplete) return false;
        if (_ending!=null) return StepEnding();
        if (_worldMap != null) return StepWorldMap();
        if (_doorTransit != null) return StepDoorTransit();
        if (_scroll != null) return StepScroll();
        // Reaching a room edge starts a scroll and uses up this frame.
        if (StartScroll()) return true;
        if (_demo != null) { if (_demo.Ended) { DemoFinished=true; return false; } input=_demo.Next(); }
        int oldPhase=NativeRoomAnimation.PhaseAt(_animationTick);
        bool changed=false;
        int beforeItems=_items.Version;
        int beforeDig=Player.Digging?.Version??0;
        // The tick is an 8-bit counter; 255 wraps to 0. Mummies move first and see the player's
        // position from before this frame's move.
        _worldTick=_worldTick+1&255; _animationTick=_worldTick;
        foreach (var mummy in _mummies) { int before=mummy.Status; mummy.Step(_worldTick,Player.X,Player.Y,Player.Status,0,_playerJumpControl); if (before==4&&mummy.Status==5) _sounds.Enqueue(7); }
        _items.BeginUpdate();
        // Fires once per stage, when every gem is taken (stages with no gems never fire). Rotating
        // doors are removed from the map and from the list.
        if (!_stageClearSoundPlayed&&_items.TotalGems>0&&_items.GemsCollected==_items.TotalGems){_stageClearSoundPlayed=true;_sounds.Enqueue(20);_items.RemoveRotatingDoors();_rotatingDoors.Clear();}
        int beforePosture=Player.Status;
        Player.Step(input & 31, _items.Held, _worldTick);
        // A jump begun from idle keeps the input it started with; while Status is 3 the stair
        // direction is kept instead.
        if (beforePosture==PlayerStatus.Idle&&Player.Status==PlayerStatus.Jumping) _playerJumpControl=input&31;
        else if (Player.Status==3) _playerJumpControl=Player.StairDirection;
        // A thrown knife must match a held inventory item. Adding it keeps the list sorted so
        // knives step in object order.
        if (Player.KnifeReleased){_sounds.Enqueue(6);int k=_items.HeldKnifeIndex??throw new InvalidDataException("A thrown knife has no inventory identity.");_knives.Add((k,new KnifeFlight(_items.Map,_knife,Player.X,Player.Y,Player.Fraction,Player.Facing,Player.Throwing.FailedLaunch)));_knives.Sort((a,b)=>a.Object.CompareTo(b.Object));}
        bool knifeChanged=false;
        for (int i=0;i<_knives.Count;i++)
        {
            var k=_knives[i];int before=k.Flight.Version;
            // The hit callback scores 100 for the first mummy struck and stops there.
            k.Flight.Step(_worldTick,(x,y)=>{foreach(var m in _mummies)if(m.TryKnifeHit(x,y)){_items.AddScore(100);_sounds.Enqueue(8);return true;}return false;});
            knifeChanged|=before!=k.Flight.Version;
            // A knife whose flight reaches status 1 goes back to the items at its landing spot.
            // `i--` keeps the next knife from being skipped.
            if (k.Flight.Status==1){_items.ReturnKnife(k.Object,k.Flight.X,k.Flight.Y,k.Flight.Backing);_knives.RemoveAt(i--);}
        }
        if (Player.ToolConsumed) _items.ConsumeHeldTool();
        _items.AfterMotion(Player.X & 255, Player.Y, Player.X / 256);
        bool exitChanged=false;
        bool playerFell=false;
        foreach (var wall in _trapWalls)
        {
            changed |= wall.Step(_worldTick,_items.Map,Player.X,Player.Y,Player.Status);
            // A trap wall can reset both ticks to 0 partway through the frame, so later actors in
            // this step see the reset.
            if(wall.ResetTimer){_worldTick=0;_animationTick=0;}
            if (wall.KilledPlayer) playerFell |= _life.TryDie();
        }
        foreach (var door in _rotatingDoors) changed|=door.Step(_worldTick,_items.Map);
        // Mummy contact is skipped once a trap wall has already killed the player; the first
        // touching mummy ends the scan.
        foreach (var mummy in playerFell?[]:_mummies)
            if (!IgnoreMummyContact&&_death.Contact.Touches(Player.X,Player.Y,Player.Status,mummy.X,mummy.Y,mummy.Status))
            { playerFell = _life.TryDie(); break; }
        if (_extraLife.ObserveScore(_items.Score))
        {
            _life.AwardExtraLife();
            _sounds.Enqueue(10);
        }
        if (playerFell) _sounds.Enqueue(29);
        // Exits open only with every gem taken. The first exit the player enters starts a door
        // transit and stops the scan.
        if (!playerFell) foreach (var exit in _exits)
        {
            if (exit.Step(_worldTick,_items.GemsCollected==_items.TotalGems,Player.X&255,Player.Y,Player.X/256,Player.Status))
            { exit.ApplyMap(_items.Map,false); _items.RefreshKnifeBackgrounds(); exitChanged=true; }
            if (exit.TimerReset is int reset) _worldTick=reset;
            if (exit.Sound is int sound) _sounds.Enqueue(sound);
            if (exit.Entered)
            {
                _activeExit = exit; _doorTransit = new ExitTransit(exit,Player.X,Player.Y,Player.Fraction,false);
                break;
            }
        }
        // Self-destruct is ignored in demos and after a death already this frame.
        if (!playerFell && _demo == null && (input&SuicideKey) != 0 && _life.TryDie())
        {
            playerFell = true;
            _sounds.Enqueue(29);
        }
        int roomIndex = Player.X / 256;
        // The room follows the player's X, so walking into the next room flags a redraw.
        if (roomIndex >= 0 && roomIndex < RoomCount && Room != roomIndex) { Room = roomIndex; exitChanged = true; }
        HighScore = Math.Max(HighScore, _items.Score);
        bool phaseChanged=oldPhase!=NativeRoomAnimation.PhaseAt(_animationTick);
        // With no other change, the result reports only whether digging moved on.
        if (!(changed|exitChanged|phaseChanged|knifeChanged|playerFell)&&beforeItems==_items.Version) return beforeDig!=(Player.Digging?.Version??0);
        return true;
    }

    private bool StartScroll()
    {
        if (Player is null) return false;
        int column=Player.X&255, room=Player.X/256;
        // The target room is -1 when no scroll applies. Facing right at column 244 or beyond
        // targets room+1. Facing left below column 2 targets room-1.
        int targetRoom=Player.Facing==2&&column>=244?room+1:Player.Facing==1&&column<2?room-1:-1;
        // Out-of-range targets stop the scroll at stage edges; a one-room stage never scrolls.
        if (targetRoom<0||targetRoom>=RoomCount) return false;
        _worldTick=_worldTick+1&255;
        _scroll=(Player.Facing,32,room);
        return true;
    }
    // Dispatch SCRLT: left scrolls the exact display range 32 down to 0, while
    // right scrolls 0 up to 32.
    private bool StepScroll()
    {
        var s=_scroll!.Value;
        int direction=s.Direction,position=s.Position,room=s.Room;
        _worldTick=_worldTick+1&255;
        position-=4;
        // Position falls 28, 24, …, 0, each a drawn frame. The step that takes it below zero ends
        // the scroll.
        if (position>=0) { _scroll=(direction,position,room); return true; }
        _scroll=null;
        int enteredRoom=direction==2?room+1:room-1;
        // Going right from room 0 lands at world X 260 (column 4 of room 1); going left lands at
        // column 240.
        Player!.ScrollTo(enteredRoom*256+(direction==2?4:240));
        Room=enteredRoom; return true;
    }

    /// <summary>
    /// Advances a door walk by one frame. The door animates alone until the walk begins, with its
    /// open condition forced true. Each transit action either pays the bonus, opens the world map,
    /// or hands control back to a new player.
    /// </summary>
    private bool StepDoorTransit()
    {
        var transit = _doorTransit!; var exit = _activeExit!; _worldTick=_worldTick+1&255; _animationTick=_worldTick;
        if (!transit.Walking)
        {
            if (exit.Step(_worldTick,true,Player!.X&255,Player.Y,Room,0)) exit.ApplyMap(_items!.Map,false);
            if (exit.Sound is int sound) _sounds.Enqueue(sound);
        }
        var action=transit.Step(_worldTick,exit.Closed);
        Player!.SetDoorPose(transit.X,transit.Y,transit.Fraction,transit.Frame,transit.Facing);
        if (transit.TimerReset is int reset) _worldTick=reset;
        switch (action)
        {
            case TransitAction.Bonus:
                _sounds.Enqueue(0);
                // The 2000 bonus is paid only the first time a pyramid is added to the completed
                // set. The extra-life check follows at once.
                if (_completedPyramids.Add(Pyramid)) { _items!.AddScore(2000); if (_extraLife.ObserveScore(_items.Score)){_life.AwardExtraLife();_sounds.Enqueue(10);} _sounds.Enqueue(15); HighScore=Math.Max(HighScore,Score); }
                break;
            case TransitAction.Depart:
                // `with {}` copies the door record, so the rewrite below does not change the
                // exit's own door.
                var worldDoor=exit.Door with {};
                // Outside custom levels, a side door (recorded destination 0) leads to the
                // profile's side-door destination pyramid.
                worldDoor=WorldDoor(worldDoor);
                _worldMap=new(_worldMapProfile,_worldTick,Pyramid+1,worldDoor,_mapPresentation?.GoalMusicGateCall??0,_customLevel?_worldMapProfile.SideDoorDestinationPyramid:null); break;
            case TransitAction.Arrived:
                // A completed pyramid's door finishes entry differently and is not reapplied as
                // new.
                bool completed = _completedPyramids.Contains(Pyramid); exit.FinishEntry(completed); exit.ApplyMap(_items!.Map,!completed); _items!.RefreshKnifeBackgrounds();
                // Replaces the door-pose player with a fresh one at the transit's final position.
                Player = CreatePlayer(transit.X,transit.Y); _doorTransit=null; _activeExit=null; if (_demo == null) _sounds.Enqueue(11);
                break;
        }
        return true;
    }

    /// <summary>
    /// Custom levels and doors with a destination pass through unchanged.
    /// </summary>
    private NativeDoor WorldDoor(NativeDoor door)=>!_customLevel&&door.DestinationPyramid==0?door with{DestinationPyramid=_worldMapProfile.SideDoorDestinationPyramid}:door;

    private bool StepWorldMap()
    {
        // The map owns the timer while it runs; the world tick copies it each frame.
        var map=_worldMap!; map.Step(); _worldTick=map.Timer;
        if (map.Sound is int sound) _sounds.Enqueue(sound);
        if (map.Complete)
        {
            if (map.IsGoal)
            {
                _doorTransit=null;_activeExit=null;_sounds.Enqueue(0);
                // Custom levels, or sessions without ending files, end at the goal with
                // GameComplete. Otherwise the ending sequence takes over.
                if (_customLevel||_endingPresentation is null) GameComplete=true; else { _worldMap=null;_ending=new(_endingPresentation); }
            }
            else StartDestination(map.Door);
        }
        return true;
    }

    private bool StepEnding()
    {
        var ending=_ending!;
        // A finished ending starts the stage-clear wipe. The non-alive branch of StepPlayer then
        // calls StartNextLoop once the wipe completes.
        if (ending.Complete) { _worldTick=_worldTick+2&255; _sounds.Enqueue(0); _life.BeginStageClearWipe(); return true; }
        ending.Step();
        if (ending.TimerRunning) _worldTick=_worldTick+1&255;
        // Ending data with an event list supplies its own sounds; otherwise only the music start
        // is signalled.
        if (ending.Data.Events != null) { foreach (var sound in ending.Sounds) _sounds.Enqueue(sound); }
        else if (ending.MusicStarted) _sounds.Enqueue(0x0b);
        // The bonus gives one extra life plus 10000 points, and that score can earn another life.
        if (ending.BonusAwarded) { _life.AwardExtraLife(); _sounds.Enqueue(10); _items!.AddScore(10000); if (_extraLife.ObserveScore(_items.Score)){_life.AwardExtraLife();_sounds.Enqueue(10);} HighScore=Math.Max(HighScore,Score); }
        return true;
    }

    /// <summary>
    /// Maps the door's 1-based destination and entry direction to a pyramid index and slot.
    /// DestinationPyramid 5 with direction 4 gives index 4, slot 2. Score and tick carry over.
    /// </summary>
    private void StartDestination(NativeDoor source)
    {
        int score=Score,t=_worldTick;
        int pyramid=(source.DestinationPyramid??throw new InvalidDataException("Missing exit destination."))-1;
        if (pyramid<0||pyramid>=_inventory.Stages.Length) throw new InvalidDataException("Invalid exit destination pyramid.");
        int entry = source.Direction switch {1=>0,2=>1,4=>2,8=>3,_=>throw new InvalidDataException("Invalid destination entry direction.")};
        ChangePyramid(pyramid-Pyramid);InitializeItems();_worldTick=t;_sounds.Clear();_sounds.Enqueue(0);_items!.RestoreScore(score);_extraLife.RestoreScore(score);
        EnterThroughDoor(entry);
    }

    private void EnterThroughDoor(int slot,int delay=0)
    {
        // Single throws if no door or more than one door has this slot.
        var exit=_exits.Single(d=>d.Door.Slot==slot); var p=exit.Door.Position;
        // Restarts are recorded 7 pixels left of the door, matching PlaceAtStageStart on the
        // expanded disk.
        Room=p.Room;_attemptX=p.Room*256+p.X-7;_attemptY=p.Y;_attemptDoor=slot;_scroll=null;
        // The walking player starts 8 pixels right of and above the door position, in pose frame 1
        // facing 1.
        Player=CreatePlayer(p.Room*256+p.X+8,p.Y-8);
        exit.StartEntry(); exit.ApplyMap(_items!.Map,false); _activeExit=exit;
        _doorTransit=new ExitTransit(exit,Player.X,Player.Y,0,true,delay); Player.SetDoorPose(Player.X,Player.Y,0,1,1);
    }
    public byte[] DoorFrontIndices()
    {
        var sprites=new byte[16384];
        // Register 6 = 3 puts sprite patterns at 3 × 2048 = 6144, and register 1 = 2 selects 16×16
        // sprites.
        _capture.Read("first-room-native-sprite-patterns.bin").CopyTo(sprites,6144);
        var sat=_capture.Read("first-room-native-sat.bin")[..16];
        for (int i=0;i<4;i++) { sat[i*4]=(byte)(i<2?255:15); sat[i*4+1]=0; }
        return Tms9918.DecodeSpriteRegion(sprites,new byte[]{0,2,0,0,0,0,3,0},sat,0,0,16,32);
    }

    /// <summary>
    /// Keeps score and tick across a death. Cartridge attempts begun at a door re-enter through it;
    /// any other attempt respawns at the recorded position.
    /// </summary>
    private void RestartAttempt()
    {
        int score=Score,t=_worldTick;
        InitializeItems();_worldTick=t;
        _items!.AddScore(score); _extraLife.RestoreScore(score); _scroll = null;
        if (_attemptDoor is int door && !IsExpanded) { _worldTick=t+1&255; EnterThroughDoor(door,15); }
        else { Room = _attemptX / 256; Player = CreatePlayer(_attemptX, _attemptY); }
    }
    public bool PrepareNextExitGem()
    {
        if (_items==null||DoorTransitionActive) return false;
        var objects=_inventory.Stages[Pyramid].Objects;
        for (int i=0;i<objects.Length;i++)
        {
            // Takes the first gem whose item state is 1, and places the player 4 pixels right of
            // and above it.
            if (objects[i].Kind!="gem"||_items.State(i)!=1) continue;
            var p=objects[i].Position;
            Room=p.Room;
            Player=CreatePlayer(p.Room*256+p.X+4,p.Y-4);
            return true;
        }
        return false;
    }
    public bool PrepareExitLever()
    {
        // Places the player 16 pixels left of and 8 above the first exit with status 32.
        var exit=_exits.FirstOrDefault(d=>d.Status==32);
        if (exit == null) return false;
        var p=exit.Door.Position;
        Room=p.Room;
        Player=CreatePlayer(p.Room*256+p.X-16,p.Y-8);
        return true;
    }
    public bool PrepareExitContact()
    {
        // Finds the first exit whose status high nibble is 4 (statuses 64–79), and places the
        // player on its door.
        var exit=_exits.FirstOrDefault(d=>d.Status>>4==4);
        if (exit is null) return false;
        var p=exit.Door.Position;
        Room=p.Room;
        Player=CreatePlayer(p.Room*256+p.X,p.Y);
        return true;
    }

    public void StartTrapLab()
    {
        // Uses the first pyramid that has a trap wall and puts the player on it.
        int pyramid=Array.FindIndex(_inventory.Stages,s=>s.Objects.Any(o=>o.Kind=="trapWall"));
        if (!IsExpanded||pyramid<0) throw new InvalidDataException("The trap-wall diagnostic requires the expanded disk.");
        StartPlayerLab(pyramid);
        var p=_inventory.Stages[pyramid].Objects.First(o=>o.Kind=="trapWall").Position;
        Room=p.Room;
        Player=CreatePlayer(p.Room*256+p.X,p.Y);
    }

    public void StartFallLab()
    {
        StartPlayerLab();
        // Starts at pixel (100,40) in room 0 of the current pyramid.
        Player=CreatePlayer(100,40);
    }

    public void StartDeathLab()
    {
        // Uses the first stage with a room-0 gem. It then points the restart at the stage's real
        // entry, so a death respawns there rather than at the gem.
        StartItemLab("gem");
        if (Pyramid!=0) throw new InvalidDataException("The death diagnostic requires the authentic first-stage entry capture.");
        var sat=_capture.Read("first-room-native-sat.bin");
        _attemptX=sat[17]; _attemptY=sat[16]+1;
        if (IsExpanded)
        {
            var d=_inventory.Stages[Pyramid].Doors.First(d=>d.Exists).Position;
            _attemptX=d.Room*256+d.X-7; _attemptY=d.Y;
        }
    }

    public bool PrepareFatalContact()
    {
        if (LifeState!=PlayerLifeState.Alive||_items==null) return false;
        // Drops the player onto the first visible room mummy with status 0 or 7.
        var mummy=_mummies.FirstOrDefault(m=>m.Visible&&m.Status is 0 or 7&&m.X/256==Room);
        if (mummy==null) return false;
        Player=CreatePlayer(mummy.X,mummy.Y);
        return true;
    }

    public byte[] PlayerPoseIndices(int frame,int facing,HeldTool held=HeldTool.None)
    {
        if (frame<0||frame>=_motion.PosePatterns.Length||facing is not 1 and not 2) throw new InvalidDataException("Invalid native player pose.");
        var poseBank=_poseBanks[held];
        var sat=_capture.Read("first-room-native-sat.bin");
        var sprites=new byte[16384];
        poseBank.CopyTo(sprites,6144);
        // Facing 1 uses the pattern 96 further on. Each pose is two overlaid sprites: the pattern
        // and pattern+4, coloured from the captured fifth and sixth entries.
        byte pattern=(byte)(_motion.PosePatterns[frame]+(facing==1?96:0));
        byte[] shown={255,0,pattern,sat[19],255,0,(byte)(pattern+4),sat[23]};
        return Tms9918.DecodeSpriteRegion(sprites,new byte[]{0,2,0,0,0,0,3,0},shown,0,0,16,16);
    }

    public byte[] KnifePoseIndices(int pattern)
    {
        // Only the four knife patterns 0xf0, 0xf4, 0xf8 and 0xfc are accepted; the knife is drawn
        // with colour 15.
        if (pattern is not (0xf0 or 0xf4 or 0xf8 or 0xfc)) throw new InvalidDataException("Invalid native knife sprite pattern.");
        var sprites=new byte[16384];
        _capture.Read("first-room-native-sprite-patterns.bin").CopyTo(sprites,6144);
        return Tms9918.DecodeSpriteRegion(sprites,new byte[]{0,2,0,0,0,0,3,0},[255,0,(byte)pattern,15],0,0,16,16);
    }

    public byte[] MummyPoseIndices(int pattern,int color)
    {
        // Colour 0 is rejected, along with patterns outside a byte.
        if (pattern is < 0 or > 255 || color is < 1 or > 15) throw new InvalidDataException("Invalid native mummy sprite.");
        var sprites=new byte[16384];
        _capture.Read("first-room-native-sprite-patterns.bin").CopyTo(sprites,6144);
        return Tms9918.DecodeSpriteRegion(sprites,new byte[]{0,2,0,0,0,0,3,0},[255,0,(byte)pattern,(byte)color],0,0,16,16);
    }

    /// <summary>
    /// Places a knife-holding player 40 pixels left of a room mummy. The spot must have clear body
    /// space and solid ground 17 pixels down. Returns false if no mummy allows this.
    /// </summary>
    public bool PrepareCombatShot()
    {
        if (_items?.Held!=HeldTool.Knife) return false;
        foreach(var mummy in _mummies.Where(m=>m.Visible&&m.Status is 0 or 7&&m.X/256==Room))
        {
            int px=mummy.X-40,py=mummy.Y;
            // Outside the current room or screen counts as solid, as do tiles with high nibble 1
            // or 5: 0x53 & 240 = 80.
            bool Solid(int x,int y)=>x<Room*256||x>=Room*256+256||y<0||y>=192||(_items!.Map[y/8][x/8]&240) is 16 or 80;
            if(px>=Room*256+8&&py>=8&&py<=168&&!Solid(px+4,py)&&!Solid(px+10,py+8)&&(Solid(px+6,py+17)||Solid(px+10,py+17)))
            {
                Player=CreatePlayer(px,py);return true;
            }
        }
        return false;
    }

    public int StairSmokeInput { get; private set; }
    public void StartStairLab()
    {
        StartPlayerLab();
        // Scans rows 2–21, columns 1–31 for stair tiles 22 and 23. Each is turned into a pixel
        // start and an input: 10 for tile 22, otherwise 6.
        var tiles=_assembly.Compose();var candidates=new List<(int X,int Y,int Input)>();
        for(int row=2;row<22;row++)for(int col=1;col<32;col++)
        {
            var tile=tiles[row][col];
            if(tile is 22 or 23) candidates.Add(((col-1)*8+4,(row-2)*8,tiles[row][col]==22?10:6));
        }
        if(candidates.Count==0) throw new InvalidDataException("No native stair entry is available for the diagnostic.");
        // Select the smallest-manhattan entry.
        var selected=candidates.MinBy(p=>Math.Abs(p.X-113)+Math.Abs(p.Y-72));
        Player=CreatePlayer(selected.X,selected.Y);StairSmokeInput=selected.Input;
    }
    public SessionSaveState CaptureSaveState()
    {
        // Saving is refused outside play and during a scroll. Map rows are copied, so later play
        // does not change the saved map.
        if (Player==null||_items==null||_life==null||_scroll!=null) throw new InvalidOperationException("Cannot save state outside active gameplay.");
        return new(SourceSha1,Pyramid,Room,Score,HighScore,Reserves,_worldTick,_animationTick,_attemptX,_attemptY,_completedPyramids.ToArray(),
            Player.X,Player.Y,Player.Fraction,Player.Status,Player.Facing,Player.Frame,Held,_items.GemsCollected,_items.Removed.ToArray(),
            _items.Map.Select(r=>r.ToArray()).ToArray(),CaptureDetail(),Loop,_attemptDoor);
    }
    /// <summary>
    /// The active exit is stored as an index into _exits, or null when there is none.
    /// </summary>
    private SessionDetailSnapshot CaptureDetail()=>new(
        _playerJumpControl,_stageClearSoundPlayed,GameComplete,Player!.Capture(),_items!.CaptureDetail(),
        _mummies.Select(m=>m.Capture()).ToArray(),_knives.Select(k=>new ThrownKnifeSnapshot(k.Object,k.Flight.Capture())).ToArray(),
        _exits.Select(e=>e.Capture()).ToArray(),_exits.IndexOf(_activeExit!) is >=0 and var exitIndex?exitIndex:null,_doorTransit?.Capture(),_worldMap?.Capture(),
        _trapWalls.Select(w=>w.Capture()).ToArray(),
        _rotatingDoors.Select(d=>d.Capture()).ToArray(),_life!.Capture(),_extraLife.Capture(),_ending?.Calls);
    private void RestoreDetail(SessionDetailSnapshot d)
    {
        // Actor counts must match the rebuilt stage. Cartridge saves may carry no trap walls, and
        // an empty rotating-door list means the doors were removed.
        if (d.Mummies.Length!=_mummies.Count||d.Exits.Length!=_exits.Count||(d.TrapWalls.Length!=_trapWalls.Count&&(IsExpanded||d.TrapWalls.Length!=0))||(d.RotatingDoors.Length!=0&&d.RotatingDoors.Length!=_rotatingDoors.Count)) throw new InvalidDataException("Save state actors do not match this stage.");
        _playerJumpControl=d.PlayerJumpControl;_stageClearSoundPlayed=d.StageClearSoundPlayed;GameComplete=d.GameComplete;
        Player!.Restore(d.Player); _items!.RestoreDetail(d.Items);
        for(int i=0;i<_mummies.Count;i++) _mummies[i].Restore(d.Mummies[i]);
        _knives.Clear();foreach(var k in d.Knives) _knives.Add((k.ObjectIndex,KnifeFlight.FromSnapshot(_items.Map,_knife,k.Flight)));
        for(int i=0;i<_exits.Count;i++) _exits[i].Restore(d.Exits[i]);
        // The exit index is checked before use. The transit is rebuilt around that exit.
        _activeExit=d.ActiveExit is {} index&&(index<0||index>=_exits.Count)?throw new InvalidDataException("Save state names an exit this stage does not have."):d.ActiveExit is {} valid?_exits[valid]:null; _doorTransit=d.Transit is {} t?ExitTransit.FromSnapshot(_activeExit!,t):null;
        // The map door is rebuilt the same way Depart builds it.
        _worldMap=null; if(d.WorldMap is {} m) { _worldMap=new(_worldMapProfile,m.InitialTimer,m.SourcePyramid,WorldDoor(_activeExit!.Door),_mapPresentation?.GoalMusicGateCall??0,_customLevel?_worldMapProfile.SideDoorDestinationPyramid:null);_worldMap.Restore(m); }
        // Trap walls restore by index; a cartridge save with none leaves the fresh walls alone.
        for(int i=0;i<d.TrapWalls.Length;i++) _trapWalls[i].Restore(d.TrapWalls[i]);
        if (d.RotatingDoors.Length==0) _rotatingDoors.Clear();
        else for(int i=0;i<_rotatingDoors.Count;i++) _rotatingDoors[i].Restore(d.RotatingDoors[i]);
        _life.Restore(d.Life);_extraLife.Restore(d.ExtraLife);_ending=null;
        // An ending is rebuilt by replaying its recorded calls, and only when ending files are
        // loaded.
        if (d.EndingCalls is {} calls && _endingPresentation!=null) { _worldMap=null;_ending=new(_endingPresentation);_ending.Seek(calls); }
    }
    public void RestoreSaveState(SessionSaveState state)
    {
        // Snapshots the current play, if any, so a failed load can be rolled back. Listed errors
        // are rethrown as InvalidDataException with the original inside.
        var previous = Player==null||_items==null||_life==null?null:CaptureSaveState();
        try { ApplySaveState(state); }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException or InvalidOperationException)
        { if(previous!=null)ApplySaveState(previous); throw ex is InvalidDataException?ex:new InvalidDataException("The save state does not fit this game.",ex); }
    }
    /// <summary>
    /// Order matters here. The completed set is filled before InitializeItems so completed stages
    /// seed their gems and open doors. Items exist before the attempt door is checked against the
    /// exits. RestorePose then overrides the fresh player's defaults.
    /// </summary>
    private void ApplySaveState(SessionSaveState state)
    {
        _scroll=null;
        if (state.SourceSha1!=SourceSha1) throw new InvalidDataException("Save state belongs to a different cartridge or disk.");
        if (state.Pyramid<0||state.Pyramid>=PyramidCount) throw new InvalidDataException("Save state pyramid is out of range.");
        _completedPyramids.Clear();foreach(var c in state.CompletedPyramids)_completedPyramids.Add(c);
        ChangePyramid(state.Pyramid-Pyramid);
        Loop=Math.Max(0,state.Loop);
        _life=new PlayerLifeCycle(_death);_life.RestoreReserves(state.Reserves);
        InitializeItems();
        // Door slots that this stage lacks are dropped, so restarts fall back to the stored
        // position.
        _attemptDoor=state.AttemptDoor is int door&&_exits.Any(d=>d.Door.Slot==door)?door:null;
        _items.RestoreState(state.Held,state.Score,state.GemsCollected,state.RemovedItems,state.Map);
        _extraLife.RestoreScore(state.Score);
        HighScore=Math.Max(HighScore,state.HighScore);
        _worldTick=state.WorldTick;_animationTick=state.AnimationTick;
        _attemptX=state.AttemptX;_attemptY=state.AttemptY;
        Room=Math.Clamp(state.Room,0,RoomCount-1);
        Player=CreatePlayer(state.PlayerX,state.PlayerY);
        Player.RestorePose(state.PlayerX,state.PlayerY,state.PlayerFraction,state.PlayerStatus,state.PlayerFacing,state.PlayerFrame);
        GameComplete=false;
        _ending=null;
        if (state.Detail is { } detail) RestoreDetail(detail);
        _sounds.Clear();
        _sounds.Enqueue(0x0b);
    }

    private void InitializeItems()
    {
        // Clears every mode and per-stage list. The stage-clear sound is pre-marked as played for
        // completed pyramids so it does not repeat.
        _sounds.Clear();_sounds.Enqueue(0x0b);_stageClearSoundPlayed=_completedPyramids.Contains(Pyramid);_worldMap=null;_ending=null;_doorTransit=null;_activeExit=null;_exits.Clear();_knives.Clear();GameOverFinished=false;_gameOverWait=GameOverWait;
        var stage=_inventory.Stages[Pyramid]; if (!_beforeKnives.TryGetValue(stage,out var before)) _beforeKnives[stage]=before=NativeRoomAssembler.Assemble(stage,false).Compose();
        _items=new(_inventory.Stages[Pyramid].Objects,_assembly.Compose(),before,_pickupRules,HeldTool.None);_items.SoundRequested+=_sounds.Enqueue;
        // A completed pyramid returns with gems counted, rotating doors gone, and each exit
        // stepped once as open so its map shows it.
        if (_completedPyramids.Contains(Pyramid)) {_items.SeedCompletedGems();_items.RemoveRotatingDoors();}
        foreach (var door in _inventory.Stages[Pyramid].Doors.Where(d=>d.Exists))
        {
            var e=new ExitDoor(door,_exitProfile,_completedPyramids.Contains(Pyramid));
            _exits.Add(e); if (_completedPyramids.Contains(Pyramid)) { e.Step(0,true,0,0,0,0);e.ApplyMap(_items.Map,false); }
        }
        _rotatingDoors.Clear();
        _trapWalls.Clear();
        foreach (var wall in _inventory.Stages[Pyramid].Objects.Where(o=>o.Kind=="trapWall"))
            _trapWalls.Add(new(wall,TrapRules));
        if (!_completedPyramids.Contains(Pyramid))
            foreach (var door in _inventory.Stages[Pyramid].Objects.Where(o=>o.Kind=="rotatingDoor")) _rotatingDoors.Add(new(door,_rotatingDoorProfile));
        // -1 lets the first StepPlayer increment land on tick 0.
        _worldTick=-1;_animationTick=0;_playerJumpControl=0;_mummies.Clear();
        foreach (var o in _inventory.Stages[Pyramid].Objects.Where(o=>o.Kind=="mummy"))
        {
            // On the cartridge, each loop raises the mummy type, capped at 4. Raw type 2 on loop 3
            // gives 4.
            _mummies.Add(new(_items.Map,_mummy,o.Position.Room*256+o.Position.X,o.Position.Y,Math.Min(o.RawBytes[2]+(IsExpanded?0:Loop),4),4,16,0,0,0));
        }
    }

    public int ItemSmokeTargetX { get; private set; }
    /// <summary>
    /// Uses the first pyramid with this item kind in room 0. Play starts 5 pixels right of and 8
    /// above the item, and the smoke target is 4 pixels right.
    /// </summary>
    public void StartItemLab(string kind)
    {
        int pyramid=Array.FindIndex(_inventory.Stages,stage=>stage.Objects.Any(obj=>obj.Kind==kind&&obj.Position.Room==0));
        if (pyramid<0) throw new InvalidDataException("No authentic item is available for this diagnostic.");
        ChangePyramid(pyramid-Pyramid);_life=new(_death);_extraLife.Reset();
        InitializeItems(); var item=_inventory.Stages[Pyramid].Objects.First(obj=>obj.Kind==kind&&obj.Position.Room==0);
        ItemSmokeTargetX=item.Position.X+4;
        _attemptX=item.Position.X+5;_attemptY=item.Position.Y-8;
        Player=CreatePlayer(_attemptX,_attemptY);
    }
}
