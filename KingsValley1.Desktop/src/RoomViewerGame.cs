using System.Diagnostics;
using System.Runtime.InteropServices;
using KingsValley1.Bootstrap;
using KingsValley1.Editor;
using System.Text.Json;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Presentation;
using KingsValley1.Extraction.Stages;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Garmetix.MsxGraphics.Video;
using MonoGameColor = Microsoft.Xna.Framework.Color;
using MonoGameGame = Microsoft.Xna.Framework.Game;
using MonoGameGraphicsDeviceManager = Microsoft.Xna.Framework.GraphicsDeviceManager;
using MonoGameInput = Microsoft.Xna.Framework.Input;
using MonoGameRectangle = Microsoft.Xna.Framework.Rectangle;
using MonoGameTexture2D = Microsoft.Xna.Framework.Graphics.Texture2D;

namespace KingsValley1.Desktop;

/// <summary>
/// All state lives in fields that Update, Draw and the menu handlers share, so a mode switch means
/// setting several flags together (_inStartup, _titlePhase, _lab, _attractDemo, _testPlaying,
/// _customPlaying). Most handlers also call Refresh so the background texture and window title
/// match the new flags.
/// </summary>
internal sealed class RoomViewerGame : MonoGameGame
{
    /// <summary>
    /// Points at the native.msxaudio file inside the generation directory; it is reassigned after
    /// an extraction or an edition switch, and while it is null no GameAudio is created.
    /// </summary>
    private string? _audioPath;
    private readonly MonoGameGraphicsDeviceManager _graphics;
    /// <summary>
    /// Stays null until a cartridge has been extracted or a ready edition has been loaded, which is
    /// why so many paths check it before doing anything.
    /// </summary>
    private RoomViewerSession? _session;
    private readonly FirstRunCache? _cache;
    /// <summary>
    /// Created only when a cache exists or startup is shown. When it is null, DevShortcutsActive is
    /// forced on, F1 cycles the guide pictures instead of opening help, and closing the editor ends
    /// the program.
    /// </summary>
    private readonly StartupMenuController? _startupMenu;
    private readonly SaveStateStore _saveStates;
    private readonly string _cacheRoot;
    /// <summary>
    /// Holds the BMP bytes of the plain scene, taken as the pause menu opens, so a save written
    /// from the menu gets a picture without the menu drawn over it. It is null when saving is not
    /// possible at that moment.
    /// </summary>
    private byte[]? _pauseScreenshotBmp;
    private UserPreferences _preferences;
    /// <summary>
    /// True while the startup dialog owns input and drawing. It starts set when the startup menu is
    /// requested or when no session was passed in.
    /// </summary>
    private bool _inStartup;
    private TitlePhase _titlePhase;
    /// <summary>
    /// Counts frames within the current title phase, and also picks the frame of a recorded stream
    /// in Refresh, where it is used minus one.
    /// </summary>
    private int _titleFrames;
    /// <summary>
    /// Holds 0 or 1 for the two entries on the expanded edition's title screen; any up or down
    /// input flips it with 1 - value.
    /// </summary>
    private int _titleSelection;
    /// <summary>
    /// An 8-bit counter wrapped with &amp; 255, carried from the end of the intro through the title
    /// screen into the start of play.
    /// </summary>
    private int _titleTimer;
    /// <summary>
    /// Holds the last cartridge bytes given to StartExtraction, so RetryExtraction can run again
    /// without another file dialog.
    /// </summary>
    private byte[]? _pendingBytes;
    private byte[]? _autoExtractSource;
    /// <summary>
    /// The background extraction started by StartExtraction. A non-null value blocks a second
    /// extraction, and PollExtraction clears it once it has completed.
    /// </summary>
    private Task<(byte[] Source, CachedGame Game)>? _extractTask;
    private Task<string?>? _browseTask;
    /// <summary>
    /// Written by the extraction thread through the progress callback and read by PollExtraction on
    /// the game thread. Both sides take _statusLock.
    /// </summary>
    private string? _extractStatus;
    private readonly object _statusLock = new();
    private string? _lastReportPath;
    private readonly bool _openReport;
    private GameAudio? _audio;
    private bool _startEditor;
    /// <summary>
    /// Set while the editor's current level is played from a template pyramid; the run ends once
    /// the pyramid changes, a map sequence starts, the game completes or the game is over.
    /// </summary>
    private bool _testPlaying;
    /// <summary>
    /// Set while a custom level is played as a whole game from pyramid 0; completion and game over
    /// return to the editor.
    /// </summary>
    private bool _customPlaying;
    private int _testPyramid;
    private string _customTitle = "";
    private LevelEditorScreen? _editorScreen;
    internal const string LogFileName = "kingsvalley1.log";
    /// <summary>The native picture every screen is composed at.</summary>
    private const int ScreenWidth = 256, ScreenHeight = 192;
    /// <summary>
    /// The folder for the editor smoke's pictures, summary.txt and the user-data sandbox. Setting
    /// it also keeps Update running without focus and stops the editor from opening its browser on
    /// start.
    /// </summary>
    private readonly string? _editorSmoke;
    private int _smokeFrame;
    private string? _smokeCapture;
    private readonly List<string> _smokeLog = [];
    private HelpArt? _helpArt;
    /// <summary>
    /// The restart point for RestartPyramid: a save state taken by TrackPyramidEntry in the first
    /// savable frame after a pyramid is entered. Null means no pyramid restart is offered.
    /// </summary>
    private SessionSaveState? _entrySnapshot;
    /// <summary>
    /// Frame numbers for the death smoke, with -1 meaning not reached yet: the first frame with the
    /// game over, and the frame the fresh run started.
    /// </summary>
    private int _gameOverAt = -1;
    private int _newRunAt = -1;
    private readonly HelpBook _help = new();
    private readonly List<MonoGameTexture2D> _helpTextures = [];
    private string? _toast;
    private int _toastFrames;
    private const int ToastFrames = 150;
    /// <summary>
    /// Starts at the limit, so during gameplay the pointer is hidden until the mouse first moves or
    /// its button changes.
    /// </summary>
    private int _pointerIdle = PointerIdleFrames;
    private const int PointerIdleFrames = 120;
    private MonoGameInput.KeyboardState _previous;
    private MonoGameInput.GamePadState _prevPad;
    private MonoGameInput.MouseState _prevMouse;
    /// <summary>
    /// Native SDL2 entry points, used only by SetWindowIcon to give the window the player's sprite
    /// as its icon.
    /// </summary>
    [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SDL_CreateRGBSurfaceFrom(
        IntPtr pixels, int width, int height, int depth, int pitch,
        uint rmask, uint gmask, uint bmask, uint amask);

    [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_SetWindowIcon(IntPtr window, IntPtr surface);

    [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_FreeSurface(IntPtr surface);

    /// <summary>
    /// True during either kind of editor play; while it holds, the editor yields input and drawing
    /// to the game.
    /// </summary>
    private bool Playing => _testPlaying || _customPlaying;
    private SpriteBatch? _batch;
    private RenderTarget2D? _sceneTarget;
    private RenderTarget2D? _uiTarget;
    private RenderTarget2D? _shotTarget;
    private PixelFont? _font;
    private MonoGameTexture2D? _background;
    private MonoGameTexture2D? _actors;
    private MonoGameTexture2D? _doorFront;
    private MonoGameTexture2D? _titleArt;
    private MonoGameRectangle _logoSource;
    /// <summary>
    /// Player sprites keyed by held tool, animation frame 0 to 9 and facing 1 or 2, so 3 x 10 x 2 =
    /// 60 textures after LoadSessionResources.
    /// </summary>
    private readonly Dictionary<(HeldTool Held, int Frame, int Facing), MonoGameTexture2D> _poses = [];
    private readonly Dictionary<(int Pattern, int Color), MonoGameTexture2D> _mummyPoses = [];
    private readonly Dictionary<int, MonoGameTexture2D> _knifePoses = [];
    private readonly Dictionary<(int Pattern, int Color), MonoGameTexture2D> _mapPoses = [];
    /// <summary>
    /// Holds one anonymous record per gameplay frame of a motion smoke, serialized into
    /// runtime.json when the smoke finishes.
    /// </summary>
    private readonly List<object> _motionStates = [];
    /// <summary>
    /// Stays at -1 when idle; BeginStartingFromMenu sets it to 0, UpdateStartupCore counts it up,
    /// and at MenuStartFrames (96) the first pyramid starts.
    /// </summary>
    private int _menuStartFrames = -1;
    private const int MenuStartFrames = 96;
    /// <summary>
    /// Turns the left stick into repeating menu directions; Update steps it once per frame with the
    /// stick's direction, or with 0 when no pad is connected.
    /// </summary>
    private readonly StickRepeat _stick = new();
    /// <summary>
    /// Incremented once per drawn frame in DrawFrame; the smoke and evidence schedules in Update
    /// and DrawFrame compare against it.
    /// </summary>
    private int _frame;
    private readonly List<object> _captures = [];
    /// <summary>
    /// Stays at -1 for the normal view; 0 and 1 replace the background with the session's guide
    /// pictures, and while a guide is up no actors are drawn and the gameplay keys are skipped.
    /// </summary>
    private int _guide = -1;
    private int _exitFinishedAt = -1;
    private readonly bool _motionSmoke;
    private readonly bool _startLab;
    private readonly bool _stairSmoke;
    private readonly string? _itemSmoke;
    private bool _lab;
    private bool _combatShot;
    private bool _deathRestarted;
    private readonly SystemMenuController _systemMenu = new();
    private EditionEntry[] _editions = [];
    private SaveStateSummary[] _saveSlots = [];
    /// <summary>
    /// Hold the last captured life state, exit summary and wipe column count, so the exit and death
    /// smokes capture only when one of them changes.
    /// </summary>
    private PlayerLifeState? _lastLifeCapture;
    /// <summary>
    /// The number of idle title-screen frames, about four seconds at 60 frames per second, after
    /// which the recorded demo is queued, provided the session has one.
    /// </summary>
    private const int AttractDemoDelay = 256;
    private bool _attractDemo;
    private bool _attractPending;
    /// <summary>
    /// Counts down the frames before the next StepPlayer call, so one session step can span
    /// LastStepFrames display frames.
    /// </summary>
    private int _stepHold;
    /// <summary>
    /// Indexed by slot number minus one; each entry is loaded from the slot's BMP and disposed
    /// before the list is rebuilt.
    /// </summary>
    private readonly MonoGameTexture2D?[] _saveThumbnails = new MonoGameTexture2D?[3];
    /// <summary>
    /// The x position, in native pixels, of the pointer drawn beside the two title entries.
    /// </summary>
    private const int TitleCursorX = 98;
    private string? _lastExitCapture;
    private int _lastWipeCapture = -1;
    private readonly string? _evidence;

    /// <summary>
    /// Stores the options, loads the preferences and the edition list from the cache root, and sets
    /// up the graphics device. Textures can only be created later, in LoadContent, once the device
    /// exists.
    /// </summary>
    public RoomViewerGame(
        RoomViewerSession? session,
        string? evidence,
        bool motionSmoke = false,
        bool startLab = false,
        bool stairSmoke = false,
        string? itemSmoke = null,
        string? audioPath = null,
        FirstRunCache? cache = null,
        string? cacheRoot = null,
        bool showStartupMenu = false,
        byte[]? autoExtractSource = null,
        bool openReport = true,
        bool startEditor = false,
        string? editorSmoke = null)
    {
        _editorSmoke = editorSmoke;
        _openReport = openReport;
        _startEditor = startEditor;
        _session = session;
        _audioPath = audioPath;
        _cache = cache;
        // Whenever no cache root is given, the default root is used, so saves and preferences
        // always have a folder.
        _cacheRoot = cacheRoot ?? FirstRunCache.DefaultRoot;
        _autoExtractSource = autoExtractSource;
        _saveStates = new SaveStateStore(_cacheRoot);
        _evidence = evidence;
        if (evidence is not null)
            Directory.CreateDirectory(evidence);
        // The motion-smoke path is enabled for a plain motion smoke, a stair smoke or any item
        // smoke, so the latter two reuse its scripted input and its JSON output.
        _motionSmoke = motionSmoke | stairSmoke || itemSmoke != null;
        _itemSmoke = itemSmoke;
        _startLab = startLab;
        _stairSmoke = stairSmoke;
        _preferences = UserPreferences.Load(_cacheRoot);
        // Startup is shown when asked for, and is forced when no session exists, because nothing
        // else could be drawn.
        _inStartup = showStartupMenu || session == null;
        if (_cache != null)
            _editions = EditionCatalog.Discover(_cache);
        // The first argument tells the menu that a session is already loaded and startup was not
        // requested explicitly.
        if (_cache != null || _inStartup)
            _startupMenu = new StartupMenuController(session != null && !showStartupMenu, session?.EditionName ?? "", _editions);
        // The default window is 256 x 4 = 1024 pixels wide and 848 high. Full screen comes from
        // the preferences, but never for evidence or deterministic capture runs.
        _graphics = new MonoGameGraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = ScreenWidth * 4,
            PreferredBackBufferHeight = 848,
            SynchronizeWithVerticalRetrace = true,
            IsFullScreen = evidence is null && !FrameCapture.Deterministic && _preferences.Fullscreen
        };
        // A windowed session fits the title bar, taskbar and monitor rather than
        // opening one fixed size and letting the DPI scaling decide how it looks.
        if (evidence is null && editorSmoke is null && !_graphics.IsFullScreen && !ApplyRequestedWindowSize())
            FitWindowToScreen();
        // Resizing is safe because DrawFrame rebuilds its scene target whenever the back buffer
        // size changes.
        Window.AllowUserResizing = true;
        IsMouseVisible = true;
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60);
        // Deterministic capture turns off the fixed time step and vertical sync, so each Update is
        // paired with one Draw and frames are not paced by the wall clock.
        if (FrameCapture.Deterministic)
        {
            IsFixedTimeStep = false;
            _graphics.SynchronizeWithVerticalRetrace = false;
        }
    }

    // KV1_START="pyramid,room,x,y" (pyramid 1-based) enters gameplay directly at
    // a chosen spot instead of the title sequence, for quick verification runs.
    // With only the pyramid given, the player enters at its entry door.
    private static (int Pyramid, (int Room, int X, int Y)? Position)? StartAtRequest()
    {
        // Worked example: "2,3,40,120" returns pyramid index 1 with room 3 at x 40, y 120, while
        // "2" alone, or any count other than four numbers, returns pyramid index 1 with no
        // position.
        var value = Environment.GetEnvironmentVariable("KV1_START");
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var numbers = value.Split(',').Select(int.Parse).ToArray();
        if (numbers.Length != 4)
            return (numbers[0] - 1, null);
        return (numbers[0] - 1, (numbers[1], numbers[2], numbers[3]));
    }

    private bool ApplyRequestedWindowSize()
    {
        // Accepts "WIDTHxHEIGHT" with either case of x, as in "1280x960". Anything else returns
        // false, and the caller then fits the window to the screen.
        var value = Environment.GetEnvironmentVariable("KV1_WINDOW");
        var parts = value?.Split('x', 'X');
        if (parts is null || parts.Length != 2 ||
            !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height))
            return false;
        _graphics.PreferredBackBufferWidth = width;
        _graphics.PreferredBackBufferHeight = height;
        Console.WriteLine($"[Video] KV1_WINDOW -> window {width}x{height}");
        return true;
    }

    private void FitWindowToScreen()
    {
        try
        {
            // Reads the current display mode and lets WindowSizing choose the starting size; an
            // exception leaves the 1024x848 default in place.
            var display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            var (width, height) = WindowSizing.InitialSize(display.Width, display.Height);
            _graphics.PreferredBackBufferWidth = width;
            _graphics.PreferredBackBufferHeight = height;
            Console.WriteLine($"[Video] screen {display.Width}x{display.Height} -> starting window {width}x{height}");
        }
        catch (Exception error)
        {
            // A headless backend reports no usable display; keep the default.
            Console.WriteLine("[Video] cannot read the screen size; keeping the default window: " + error.Message);
        }
    }

    /// <summary>
    /// Creates the drawing objects that need the device. With a session already present it loads
    /// the session's textures; otherwise it shows the startup title and, when bytes were handed
    /// over on the command path, starts their extraction at once.
    /// </summary>
    protected override void LoadContent()
    {
        _batch = new SpriteBatch(GraphicsDevice);
        _font = new PixelFont(GraphicsDevice);
        // Both 256x192 targets match the native picture: _uiTarget holds menus and overlays,
        // _shotTarget holds pause screenshots.
        _uiTarget = new RenderTarget2D(GraphicsDevice, ScreenWidth, ScreenHeight);
        _shotTarget = new RenderTarget2D(GraphicsDevice, ScreenWidth, ScreenHeight);
        if (_session != null)
        {
            LoadSessionResources();
            return;
        }
        Window.Title = "King's Valley I - Startup";
        if (_autoExtractSource is not null)
        {
            var bytes = _autoExtractSource;
            // The field is cleared before extraction starts, so the hand-over runs only once even
            // if LoadContent runs again.
            _autoExtractSource = null;
            StartExtraction(bytes);
        }
    }

    /// <summary>
    /// Rebuilds everything that depends on the current session: audio, sprite and picture textures,
    /// the window icon, the chosen start mode, the edition and save lists, the help art and the
    /// window picture. It is called after each extraction or edition activation, and the old
    /// textures are disposed first.
    /// </summary>
    private void LoadSessionResources()
    {
        var session = _session!;
        // The old player is disposed before the new one is made, so switching editions never
        // leaves two players running.
        _audio?.Dispose();
        _audio = _audioPath != null
            ? new GameAudio(_audioPath, session.SourceSha1, _preferences.NormalizedAudioProfile,
                _preferences.MusicEnabled, _preferences.SoundEffectsEnabled)
            : null;
        DisposeSessionTextures();
        _background = new MonoGameTexture2D(GraphicsDevice, ScreenWidth, ScreenHeight);
        _actors = new MonoGameTexture2D(GraphicsDevice, ScreenWidth, ScreenHeight);
        // Actor and door pictures use transparency for palette index 0, so they can be layered
        // over the background.
        _actors.SetData(Colors(session.ActorIndices(), true));
        _doorFront = new MonoGameTexture2D(GraphicsDevice, 16, 32);
        _doorFront.SetData(Colors(session.DoorFrontIndices(), true));
        if (session.HasTitleScreen)
        {
            _titleArt = new MonoGameTexture2D(GraphicsDevice, ScreenWidth, ScreenHeight);
            var indices = session.TitleScreenIndices();
            _titleArt.SetData(Colors(indices));
            // The logo rectangle is measured from the real title picture, so the startup art crops
            // to where the artwork actually sits.
            _logoSource = TitleLogoBounds(indices);
        }
        if (_startupMenu != null)
            _startupMenu.ActiveEdition = session.IsExpanded
                ? EditionKind.ExpandedDisk : EditionKind.OriginalCartridge;
        SetWindowIconFromPlayerSprite(session);
        // Map sprites are built for every pattern and colour pair the session lists, so
        // DrawMapMarker can index _mapPoses without a lookup that might fail.
        if (session.MapAvailable)
            foreach (var pattern in session.MapPatterns)
                foreach (var color in session.MapColors)
                {
                    var texture = new MonoGameTexture2D(GraphicsDevice, 16, 16);
                    texture.SetData(Colors(session.MapSpriteIndices(pattern, color), true));
                    _mapPoses[(pattern, color)] = texture;
                }
        foreach (var held in new[] { HeldTool.None, HeldTool.Pickaxe, HeldTool.Knife })
            for (var frame = 0; frame < 10; frame++)
                for (var facing = 1; facing <= 2; facing++)
                {
                    var texture = new MonoGameTexture2D(GraphicsDevice, 16, 16);
                    texture.SetData(Colors(session.PlayerPoseIndices(frame, facing, held), true));
                    _poses[(held, frame, facing)] = texture;
                }
        foreach (var pose in session.MummyPoses)
        {
            var texture = new MonoGameTexture2D(GraphicsDevice, 16, 16);
            texture.SetData(Colors(session.MummyPoseIndices(pose.Pattern, pose.Color), true));
            _mummyPoses[pose] = texture;
        }
        // Patterns 240, 244, 248 and 252 give four knife textures, one for each sprite pattern the
        // knife can report.
        for (var pattern = 240; pattern <= 252; pattern += 4)
        {
            var texture = new MonoGameTexture2D(GraphicsDevice, 16, 16);
            texture.SetData(Colors(session.KnifePoseIndices(pattern), true));
            _knifePoses[pattern] = texture;
        }
        // The KV1_START request wins over every other start mode, but only outside evidence runs
        // and startup; the session enters the pyramid at the given spot, or at its entry door when
        // only a pyramid was given.
        if (_evidence is null && !_inStartup && StartAtRequest() is { } start)
        {
            _titlePhase = TitlePhase.None;
            _lab = true;
            session.StartPlayerLab(start.Pyramid, enterThroughDoor: start.Position is null, start.Position);
            Console.WriteLine($"[Demo] KV1_START pyramid {start.Pyramid + 1} at {start.Position?.ToString() ?? "the entry door"}");
        }
        else if ((_motionSmoke || _startLab) && _evidence is null && !_inStartup &&
                 (session.HasKonamiLogo || session.HasTitleScreen || session.TitleIntro != null))
        {
            _lab = false;
            _titlePhase = session.HasKonamiLogo || session.TitleIntro != null ? TitlePhase.KonamiLogo : TitlePhase.TitleScreen;
            _titleFrames = 0;
            _titleSelection = 0;
        }
        else if (_motionSmoke || _startLab)
        {
            _titlePhase = TitlePhase.None;
            _lab = true;
            // Item smokes pick their lab: "exit" plays pyramid 0 normally, "dig" is the pickaxe
            // lab, and "throw" and "combat" both use the knife lab.
            if (_itemSmoke == "exit")
                session.StartPlayerLab(0);
            else if (_itemSmoke == "trap")
                session.StartTrapLab();
            else if (_itemSmoke == "fall")
                session.StartFallLab();
            else if (_itemSmoke == "death")
                session.StartDeathLab();
            else if (_itemSmoke != null)
                session.StartItemLab(_itemSmoke == "dig" ? "pickaxe" : _itemSmoke is "throw" or "combat" ? "knife" : _itemSmoke);
            else if (_stairSmoke)
                session.StartStairLab();
            else
                session.StartPlayerLab(0);
        }
        // After the start mode is set, queued sounds are flushed, the lists are refreshed, and the
        // first background and title are drawn through Refresh.
        DispatchAudio();
        RefreshEditions();
        RefreshSaveSlots();
        BuildHelpArt(session);
        ResetEntrySnapshot();
        Refresh();
        if (_startEditor)
        {
            // The editor request is a one-shot: it is cleared before opening, so later session
            // reloads do not reopen the editor.
            _startEditor = false;
            OpenEditor();
        }
    }

    /// <summary>
    /// Only defined with exactly two editions: an expanded session maps to index 0 and any other
    /// session to index 1.
    /// </summary>
    private EditionEntry? OtherEdition =>
        _session != null && _editions.Length == 2
            ? _session.IsExpanded ? _editions[0] : _editions[1]
            : null;

    private string? SwitchEditionLabel =>
        OtherEdition is { IsAvailable: true } ? "SWITCH EDITION" : null;

    private void RefreshEditions()
    {
        if (_cache is null)
            return;
        _editions = EditionCatalog.Discover(_cache);
        _startupMenu?.SetEditions(_editions);
    }

    // The pause screen offers saving only while the game is genuinely in
    // progress at an ordinary room; transition pictures, the demo run and the
    // non-gameplay frame views are excluded.
    private bool CanSaveState =>
        _session is not null && _lab && !_attractDemo && _titlePhase == TitlePhase.None &&
        _session.Player != null && !_session.DoorTransitionActive && !_session.Scrolling &&
        _session.LifeState == PlayerLifeState.Alive;

    private void RefreshSaveSlots()
    {
        // The old thumbnails are disposed first, so even an empty slot list leaves no stale
        // pictures behind.
        for (var i = 0; i < _saveThumbnails.Length; i++)
        {
            _saveThumbnails[i]?.Dispose();
            _saveThumbnails[i] = null;
        }
        if (_session is null)
        {
            _saveSlots = [];
            return;
        }
        // Slots are listed per cartridge hash, so each edition sees only its own saves; thumbnail
        // i pairs with slot entry i.
        _saveSlots = _saveStates.ListSlots(_session.SourceSha1);
        for (var i = 0; i < _saveSlots.Length; i++)
        {
            var shot = _saveSlots[i].ScreenshotPath;
            if (!string.IsNullOrEmpty(shot) && File.Exists(shot))
                _saveThumbnails[i] = LoadBmpTexture(shot);
        }
    }

    // Saved screenshots are the BMP frames this game writes itself, always the
    // same 256x192 32-bit top-down layout - so the loader does not need to be a
    // general image library, and a damaged file simply shows no thumbnail.
    private MonoGameTexture2D? LoadBmpTexture(string path)
    {
        // The pixel data starts after the 54-byte header. The length check needs 54 + 256 x 192 x
        // 4 = 196,662 bytes; anything shorter returns null.
        var bytes = File.ReadAllBytes(path);
        const int PixelsOffset = 54;
        if (bytes.Length < PixelsOffset + ScreenWidth * ScreenHeight * 4)
            return null;
        var pixels = new MonoGameColor[ScreenWidth * ScreenHeight];
        var offset = PixelsOffset;
        for (var i = 0; i < pixels.Length; i++)
        {
            // Each stored pixel is read as blue, green, red and one ignored byte, and alpha is
            // forced opaque.
            pixels[i] = new MonoGameColor(bytes[offset + 2], bytes[offset + 1], bytes[offset], (byte)255);
            offset += 4;
        }
        var texture = new MonoGameTexture2D(GraphicsDevice, ScreenWidth, ScreenHeight);
        texture.SetData(pixels);
        return texture;
    }

    // Captures the plain game picture - scene only, without any UI chrome - for
    // the slot card, like the reference frame beside the save list.
    private byte[]? CapturePauseScreenshot()
    {
        if (_session is null || _shotTarget is null || _background is null)
            return null;
        GraphicsDevice.SetRenderTarget(_shotTarget);
        GraphicsDevice.Clear(MonoGameColor.Black);
        _batch!.Begin(samplerState: SamplerState.PointClamp);
        DrawSessionScene(new NativeViewport(0, 0, ScreenWidth, ScreenHeight, 1));
        _batch.End();
        // After drawing, rendering is handed back to whatever target FrameCapture uses for the
        // screen, so the next drawing is not sent into the screenshot target.
        FrameCapture.BindScreen(GraphicsDevice);
        var pixels = new MonoGameColor[ScreenWidth * ScreenHeight];
        _shotTarget.GetData(pixels);
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            const int PixelBytes = ScreenWidth * ScreenHeight * 4;
            // The standard 54-byte BMP layout: a 14-byte file header, then a 40-byte info header,
            // with a negative height so rows run top-down; LoadBmpTexture reads the same layout
            // back.
            writer.Write((ushort)0x4D42);
            writer.Write(54 + PixelBytes);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(ScreenWidth);
            writer.Write(-ScreenHeight);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0);
            writer.Write(PixelBytes);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            foreach (var color in pixels)
            {
                writer.Write(color.B);
                writer.Write(color.G);
                writer.Write(color.R);
                // Alpha is written as 255 so the thumbnail stays opaque whatever the target held.
                writer.Write((byte)255);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Disposes every texture tied to the current session and empties the pose caches; it runs
    /// before a reload and at shutdown, so it must accept fields that are already null.
    /// </summary>
    private void DisposeSessionTextures()
    {
        _background?.Dispose();
        _background = null;
        _actors?.Dispose();
        _actors = null;
        _doorFront?.Dispose();
        _doorFront = null;
        _titleArt?.Dispose();
        _titleArt = null;
        foreach (var texture in _poses.Values)
            texture.Dispose();
        _poses.Clear();
        foreach (var texture in _mummyPoses.Values)
            texture.Dispose();
        _mummyPoses.Clear();
        foreach (var texture in _knifePoses.Values)
            texture.Dispose();
        _knifePoses.Clear();
        foreach (var texture in _mapPoses.Values)
            texture.Dispose();
        _mapPoses.Clear();
    }

    /// <summary>
    /// Maps TMS9918 palette indices to colours. When transparent is requested, index 0 becomes
    /// fully transparent and every other index is opaque.
    /// </summary>
    private static MonoGameColor[] Colors(byte[] indices, bool transparent = false) =>
        indices.Select(index =>
            {
                var color = Tms9918.Palette[index];
                return transparent && index == 0
                    ? MonoGameColor.Transparent
                    : new MonoGameColor(color.R, color.G, color.B);
            })
            .ToArray();

    /// <summary>
    /// Picks the background to show from the current mode and uploads it. The order runs intro
    /// stream, demo lead-in stream, start stream, static logo, title screen, then guide or room. It
    /// also sets the window title from the same flags.
    /// </summary>
    private void Refresh()
    {
        if (_session is null)
            return;
        var background = _titlePhase == TitlePhase.KonamiLogo && _session.TitleIntro is { } intro
            ? _session.StreamIndices(intro, Math.Clamp(_titleFrames - 1, -1, intro.Frames.Count - 1))
            : _titlePhase == TitlePhase.Starting && _attractPending && _session.TitleDemo is { } demo
                ? _session.StreamIndices(demo, Math.Clamp(_titleFrames - 1, -1, demo.Frames.Count - 1))
                : _titlePhase == TitlePhase.Starting && _session.TitleStart is { } start
            ? _session.StreamIndices(start, Math.Clamp(_titleFrames - 1, -1, start.Frames.Count - 1))
            : _titlePhase == TitlePhase.KonamiLogo ? _session.KonamiLogoIndices()
            : _titlePhase is TitlePhase.TitleScreen or TitlePhase.Starting ? _session.TitleScreenIndices()
            : _guide < 0 ? _session.BackgroundIndices() : _session.GuideIndices(_guide);
        _background!.SetData(Colors(background));
        if (_evidence is not null)
            File.WriteAllBytes(Path.Combine(_evidence, $"background-{_frame:000}.indices.bin"), background);
        if (_titlePhase == TitlePhase.KonamiLogo)
            Window.Title = "King's Valley I | KONAMI";
        else if (_titlePhase is TitlePhase.TitleScreen or TitlePhase.Starting)
            Window.Title = $"King's Valley I - {_session.EditionName}";
        else if (_attractDemo)
            Window.Title = "King's Valley I - DEMO | Any key: title";
        else if (_session.Ending != null)
            Window.Title = "King's Valley I - CONGRATULATIONS";
        else if (_session.GameComplete)
            Window.Title = "King's Valley I - GOAL | R or ESC > NEW GAME";
        else if (_lab)
            Window.Title = "King's Valley I";
        else
            Window.Title = $"King's Valley I - ROOM VIEWER | Pyramid {_session.Pyramid + 1:00} / Room {_session.Room + 1} | Left/Right: room | PgUp/PgDn: pyramid | P: player lab | ESC: menu";
    }

    /// <summary>
    /// Plays every sound the session queued since the last call, passing whether a door transition
    /// is off as the second argument, then lets the player advance.
    /// </summary>
    private void DispatchAudio()
    {
        if (_session is null)
            return;
        foreach (var id in _session.DrainSounds())
            _audio?.Play(id, !_session.DoorTransitionActive);
        _audio?.Update();
    }

    // Runs the cartridge extraction off the game loop, reporting the stage
    // labels the dialog shows.
    private void StartExtraction(byte[] sourceBytes)
    {
        if (_cache is null || _startupMenu is null || _extractTask != null)
            return;
        // Kept for RetryExtraction, which retries with the same bytes.
        _pendingBytes = sourceBytes;
        // The status is set under the lock before the task starts, so the first poll already has a
        // message to show.
        lock (_statusLock) _extractStatus = "Preparing content...";
        _startupMenu.BeginExtraction("Preparing content...");
        // The background task returns the bytes together with the cached result, so PollExtraction
        // can build the session without touching _pendingBytes.
        _extractTask = Task.Run(() =>
        {
            var game = _cache.Prepare(sourceBytes, msg => { lock (_statusLock) _extractStatus = msg; });
            return (sourceBytes, game);
        });
    }

    /// <summary>
    /// Runs each startup frame: copies the latest progress text into the dialog and, once the task
    /// has completed, either shows the error or builds the session and its textures on the game
    /// thread.
    /// </summary>
    private void PollExtraction()
    {
        if (_extractTask is null || _startupMenu is null)
            return;
        lock (_statusLock)
            if (_extractStatus is not null)
                _startupMenu.UpdateProgress(_extractStatus);
        // Returns here while the task is still running, so the status text updates every frame
        // without blocking the game loop.
        if (!_extractTask.IsCompleted)
            return;
        var task = _extractTask;
        _extractTask = null;
        // The report path is taken whether the task succeeded or failed, so a failed extraction
        // can still offer its report.
        _lastReportPath = _cache?.LastReportPath;
        _startupMenu.ReportAvailable = _lastReportPath is not null;
        if (_lastReportPath is not null)
            Console.WriteLine("Extraction report: " + _lastReportPath);
        if (task.IsFaulted)
        {
            // The innermost exception's message is shown, rather than the aggregate wrapper that a
            // faulted task holds.
            var reason = task.Exception?.GetBaseException().Message ?? "Extraction failed.";
            _startupMenu.FailExtraction(reason);
            return;
        }
        var (bytes, cached) = task.Result;
        if (_openReport)
            ReportLauncher.Open(_lastReportPath);
        _audioPath = Path.Combine(cached.GenerationDirectory, "Audio", "native.msxaudio");
        // The session reads its rooms from the Rooms folder of the same generation directory as
        // the audio.
        _session = new RoomViewerSession(bytes, Path.Combine(cached.GenerationDirectory, "Rooms"));
        _lab = _startLab;
        RefreshEditions();
        LoadSessionResources();
        _startupMenu.CompleteExtraction(_session.EditionName);
        // A freshly extracted cartridge leaves startup and runs the logo sequence. Outside
        // startup, as when retrying from the pause menu's setup, the session stays in its current
        // mode.
        if (_inStartup)
        {
            _inStartup = false;
            _systemMenu.Close();
            StartTitleSequence();
        }
    }

    // Mirrors the native Space press at the title screen: the cursor entrance if
    // the title composition has one, otherwise straight to the first pyramid.
    private void BeginStartingFromMenu()
    {
        if (_session is null)
            return;
        ResetEntrySnapshot();
        _titlePhase = TitlePhase.None;
        _attractPending = false;
        if (_session.HasTitleScreen)
            _audio?.Play(20, true);
        if (_inStartup && _session.HasTitleScreen)
        {
            _menuStartFrames = 0;
            return;
        }
        EnterFirstPyramid();
    }

    /// <summary>
    /// Enters pyramid 0 through its door and flushes the entry sounds, skipping sound 11 while
    /// music is already playing, so the track is not restarted.
    /// </summary>
    private void EnterFirstPyramid()
    {
        _menuStartFrames = -1;
        _inStartup = false;
        _systemMenu.Close();
        _lab = true;
        _session!.StartPlayerLab(0, enterThroughDoor: true);
        foreach (var id in _session.DrainSounds())
            if (id != 11 || _audio is null || !_audio.MusicPlaying)
                _audio?.Play(id, true);
        Refresh();
    }

    // The recorded demo ends on any key, button or click and returns to the
    // title screen; played to its end, it returns to the logo.
    private void UpdateAttractDemo(MonoGameInput.KeyboardState keys, MonoGameInput.GamePadState pad, MonoGameInput.MouseState mouse)
    {
        // Each check is an edge: a key, button or click counts only on the frame it is first seen,
        // so a key still held from the title does not cancel the demo at once.
        var anyKey = keys.GetPressedKeys().Any(k => !_previous.IsKeyDown(k));
        var anyButton = pad.IsConnected && AllButtons.Any(b => pad.IsButtonDown(b) && !_prevPad.IsButtonDown(b));
        var click = mouse.LeftButton == ButtonState.Released && _prevMouse.LeftButton == ButtonState.Pressed;
        if (anyKey || anyButton || click)
        {
            EndAttractDemo(false);
            return;
        }
        // The demo advances with input 0; the session plays the recorded run itself, and its
        // DemoFinished flag ends it.
        _session!.StepPlayer(0);
        if (_session.DemoFinished)
        {
            EndAttractDemo(true);
            return;
        }
        foreach (var id in _session.DrainSounds())
            _audio?.Play(id, false);
        _audio?.Update();
        Refresh();
    }

    /// <summary>
    /// Leaves the demo lab; when toLogo is set, the whole logo sequence restarts, otherwise the
    /// title screen returns with its counters reset.
    /// </summary>
    private void EndAttractDemo(bool toLogo)
    {
        _attractDemo = false;
        _session!.EndPlayerLab();
        _lab = false;
        if (toLogo)
        {
            StartTitleSequence();
            return;
        }
        _titlePhase = TitlePhase.TitleScreen;
        _titleFrames = 0;
        _titleSelection = 0;
        DispatchAudio();
        Refresh();
    }

    // Goes straight to the title screen, the title timer carrying on from the
    // end of the intro.
    private void EnterTitleScreen()
    {
        ResetEntrySnapshot();
        _titlePhase = TitlePhase.TitleScreen;
        _titleFrames = 0;
        _titleSelection = 0;
        // Without a recorded intro the timer restarts from 0.
        _titleTimer = _session?.TitleIntro?.EndTimer ?? 0;
    }

    /// <summary>
    /// Restarts the title sequence at the logo when the cartridge has a logo or a recorded intro,
    /// at the title screen when it has only a title, and otherwise, if already in the lab, puts the
    /// player at pyramid 0's entry door.
    /// </summary>
    private void StartTitleSequence()
    {
        _attractPending = false;
        ResetEntrySnapshot();
        if (_session is null)
            return;
        if (_session.HasKonamiLogo || _session.HasTitleScreen || _session.TitleIntro != null)
        {
            _lab = false;
            _titlePhase = _session.HasKonamiLogo || _session.TitleIntro != null ? TitlePhase.KonamiLogo : TitlePhase.TitleScreen;
            _titleFrames = 0;
            _titleSelection = 0;
        }
        else if (_lab)
        {
            _titlePhase = TitlePhase.None;
            _session.StartPlayerLab(0, enterThroughDoor: true);
        }
        DispatchAudio();
        Refresh();
    }

    // A startup-menu failure must never end the process: the error goes to the
    // log and the dialog shows it.
    private void UpdateStartup(MonoGameInput.KeyboardState keys, MonoGameInput.GamePadState pad,
        MonoGameInput.MouseState mouse, NativeViewport viewport)
    {
        try
        {
            UpdateStartupCore(keys, pad, mouse, viewport);
        }
        catch (Exception error)
        {
            Console.WriteLine($"[Startup] action failed: {error}");
            _browseTask = null;
            _startupMenu?.FailExtraction(error.Message + " The details are in the log (kingsvalley1.log).");
        }
    }

    // When the native ROM dialog accepts a cartridge the extraction pipeline
    // starts; cancelling, or rejecting a bad file, leaves the dialog waiting.
    private void FinishBrowse()
    {
        // Waits, without blocking, for the system file dialog; nothing happens until the task has
        // finished.
        if (_browseTask is null || !_browseTask.IsCompleted)
            return;
        var task = _browseTask;
        _browseTask = null;
        if (task.IsFaulted)
        {
            var reason = task.Exception!.GetBaseException();
            Console.WriteLine($"[Startup] the cartridge dialog failed: {reason}");
            _startupMenu?.FailExtraction(reason.Message);
            return;
        }
        // A cancelled task and an empty or whitespace path both count as no choice, and the dialog
        // simply stays as it was.
        var path = task.IsCompletedSuccessfully ? task.Result : null;
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.WriteLine("[Startup] cartridge selection cancelled");
            return;
        }
        Console.WriteLine("[Startup] cartridge chosen: " + path);
        try
        {
            // Only read errors, bad data and denied access are shown in the dialog; any other
            // exception reaches UpdateStartup's handler.
            StartExtraction(RomSelection.Read(path));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _startupMenu?.FailExtraction(error.Message);
        }
    }

    /// <summary>
    /// Handles one startup frame. A pending file dialog or a running start countdown takes the
    /// whole frame; otherwise extraction is polled and, unless extraction is running, keys, pad and
    /// pointer drive the menu.
    /// </summary>
    private void UpdateStartupCore(MonoGameInput.KeyboardState keys, MonoGameInput.GamePadState pad,
        MonoGameInput.MouseState mouse, NativeViewport viewport)
    {
        bool Pressed(MonoGameInput.Keys key) => keys.IsKeyDown(key) && !_previous.IsKeyDown(key);
        bool PadPressed(MonoGameInput.Buttons b) => pad.IsButtonDown(b) && !_prevPad.IsButtonDown(b);
        // The native ROM selector is the operating system's own dialog: while it
        // is open the game waits here in the foreground, pictures held.
        if (_browseTask is not null)
        {
            FinishBrowse();
            return;
        }
        if (_menuStartFrames >= 0)
        {
            if (++_menuStartFrames >= MenuStartFrames)
                EnterFirstPyramid();
            return;
        }
        PollExtraction();
        var menu = _startupMenu!;
        var mouseMoved = mouse.X != _prevMouse.X || mouse.Y != _prevMouse.Y;
        var clicked = mouse.LeftButton == ButtonState.Released && _prevMouse.LeftButton == ButtonState.Pressed;
        if (menu.Phase != StartupPhase.Extracting)
        {
            if (Pressed(MonoGameInput.Keys.Up) || Pressed(MonoGameInput.Keys.W) || PadPressed(MonoGameInput.Buttons.DPadUp) || _stick.Up)
                menu.Move(-1);
            if (Pressed(MonoGameInput.Keys.Down) || Pressed(MonoGameInput.Keys.S) || PadPressed(MonoGameInput.Buttons.DPadDown) || _stick.Down)
                menu.Move(1);
            var bounds = MenuRenderer.StartupItemBounds(menu);
            if (viewport.Width > 0 && viewport.Height > 0)
            {
                // Maps the window pointer into native pixels: with the picture at x 0 and 1024
                // pixels wide, a pointer at x 512 becomes native x 128. The check on the line
                // above avoids dividing by a zero size.
                var mx = (mouse.X - viewport.X) * ScreenWidth / viewport.Width;
                var my = (mouse.Y - viewport.Y) * ScreenHeight / viewport.Height;
                for (var i = 0; i < bounds.Length; i++)
                    if (bounds[i].Contains(mx, my))
                    {
                        // Hovering reports whether the mouse moved, so a pointer that is still
                        // does not steal the selection from the keyboard.
                        menu.Hover(i, mouseMoved);
                        if (clicked)
                        {
                            HandleStartupAction(menu.Activate());
                            return;
                        }
                    }
            }
            if (Pressed(MonoGameInput.Keys.Enter) || Pressed(MonoGameInput.Keys.Space) ||
                PadPressed(MonoGameInput.Buttons.A) || PadPressed(MonoGameInput.Buttons.Start))
            {
                HandleStartupAction(menu.Activate());
                return;
            }
            if (Pressed(MonoGameInput.Keys.Escape) || PadPressed(MonoGameInput.Buttons.B))
                HandleStartupAction(menu.Back());
        }
    }

    /// <summary>
    /// Carries out a startup menu choice. Play and both editor choices do nothing until a session
    /// exists; selecting a ROM does nothing while a dialog is already open.
    /// </summary>
    private void HandleStartupAction(MenuAction action)
    {
        if (action != MenuAction.None)
            Console.WriteLine($"[Startup] button: {action}");
        switch (action)
        {
            case MenuAction.Play:
                if (_session is null) break;
                _systemMenu.Close();
                BeginStartingFromMenu();
                break;
            case MenuAction.OpenLevelEditor:
                if (_session is null) break;
                _inStartup = false;
                _systemMenu.Close();
                OpenEditor();
                break;
            case MenuAction.PlayCustomLevels:
                if (_session is null) break;
                _inStartup = false;
                _systemMenu.Close();
                OpenEditor();
                // Custom play opens the editor first, because the play browser belongs to the
                // editor screen.
                _editorScreen!.OpenPlayBrowser();
                break;
            case MenuAction.ActivateEdition1:
                if (_editions.Length >= 1) ActivateEdition(_editions[0]);
                break;
            case MenuAction.ActivateEdition2:
                if (_editions.Length >= 2) ActivateEdition(_editions[1]);
                break;
            case MenuAction.SelectRom:
                if (_browseTask is not null) break;
                Console.WriteLine("[Startup] opening the cartridge dialog");
                _browseTask = CartridgePicker.SelectAsync();
                break;
            case MenuAction.RetryExtraction:
                if (_pendingBytes is null) break;
                StartExtraction(_pendingBytes);
                break;
            case MenuAction.OpenReport:
                ReportLauncher.Open(_lastReportPath);
                break;
            case MenuAction.Quit:
                Exit();
                break;
        }
    }

    /// <summary>
    /// Loads an edition according to its availability. A ready one is prepared from the cache on
    /// the game thread, a found one is extracted in the background, and any other opens the file
    /// picker.
    /// </summary>
    private void ActivateEdition(EditionEntry entry)
    {
        if (_cache is null) return;
        if (entry.Availability == EditionAvailability.Ready)
        {
            var bytes = EditionCatalog.LoadSourceBytes(_cache, entry);
            // This Prepare call runs on the game thread, unlike StartExtraction, and is used only
            // for editions already marked Ready.
            var cached = _cache.Prepare(bytes);
            _audioPath = Path.Combine(cached.GenerationDirectory, "Audio", "native.msxaudio");
            _session = new RoomViewerSession(bytes, Path.Combine(cached.GenerationDirectory, "Rooms"));
            _lab = _startLab;
            _systemMenu.Close();
            LoadSessionResources();
            // When the dialog is waiting for a ROM, the edition is installed but the dialog stays
            // up, marked complete, and the player leaves it from there.
            if (_inStartup && _startupMenu?.Phase == StartupPhase.NeedsRom)
            {
                _startupMenu.CompleteExtraction(_session.EditionName);
                Window.Title = "King's Valley I";
                return;
            }
            _inStartup = false;
            StartTitleSequence();
        }
        else if (entry.Availability == EditionAvailability.FoundInFolder)
        {
            try
            {
                StartExtraction(EditionCatalog.LoadSourceBytes(_cache, entry));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                _startupMenu?.FailExtraction(error.Message);
            }
        }
        else
            HandleStartupAction(MenuAction.SelectRom);
    }

    /// <summary>
    /// Runs one frame. After the shared input reading, each mode block ends with the same
    /// bookkeeping (previous keys, pad and mouse, then base.Update) and returns, so the first
    /// matching block is the only one that acts.
    /// </summary>
    protected override void Update(GameTime gameTime)
    {
        // Scripted input advances when a script is running, when the window has focus, or in
        // evidence and editor smoke runs. A finished script ends the program.
        if (DemoInput.Active || IsActive || _evidence != null || _editorSmoke is not null)
            DemoInput.Tick();
        if (DemoInput.Finished)
        {
            Exit();
            return;
        }
        // The resolver turns script targets into window points, through game coordinates or the
        // editor's own names.
        DemoInput.Resolver = ResolveDemoTarget;
        var keys = DemoInput.Keyboard();
        var pad = DemoInput.Pad();
        bool Pressed(MonoGameInput.Keys key) => keys.IsKeyDown(key) && !_previous.IsKeyDown(key);
        bool PadPressed(MonoGameInput.Buttons b) => pad.IsButtonDown(b) && !_prevPad.IsButtonDown(b);
        // The stick repeater is stepped every frame, even in modes that ignore it, so its repeat
        // timing stays continuous.
        _stick.Step(pad.IsConnected ? StickRepeat.MenuDirection(
            pad.ThumbSticks.Left.X, pad.ThumbSticks.Left.Y) : 0);
        var mouse = DemoInput.Mouse();
        // The viewport is the letterboxed native picture inside the back buffer; pointer mapping
        // and drawing share it.
        var viewport = NativeViewport.Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
            GraphicsDevice.PresentationParameters.BackBufferHeight);
        // The editor smoke runs its scripted steps first, whether or not the
        // window has the focus.
        if (_editorSmoke is not null)
            StepEditorSmoke();
        // The pointer and toast bookkeeping runs before the mode checks, so it also runs while
        // unfocused or in menus.
        UpdateGameplayChrome(mouse);
        // An unfocused window only keeps the audio going.
        if (!IsActive && _evidence is null && _editorSmoke is null && !FrameCapture.Deterministic)
        {
            _audio?.Update();
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        // The open editor owns the input while nothing is being played.
        if (_editorScreen is not null && !Playing && !_inStartup)
        {
            _editorScreen.Update(GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight);
            _audio?.Update();
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        // Testing a custom level belongs to the editor: Escape (or the F5 that
        // started it) returns to the editor exactly as it was left.
        if (Playing && (Pressed(MonoGameInput.Keys.Escape) || Pressed(MonoGameInput.Keys.F5) ||
            (pad.IsButtonDown(MonoGameInput.Buttons.Back) && !_prevPad.IsButtonDown(MonoGameInput.Buttons.Back))))
        {
            EndTest(_customPlaying ? $"Left {_customTitle}." : "Back from test-play.");
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        if (_inStartup)
        {
            UpdateStartup(keys, pad, mouse, viewport);
            _audio?.Update();
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        if (_attractDemo && _session != null)
        {
            UpdateAttractDemo(keys, pad, mouse);
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        // While a page is open only the help controls act: legend, turning either
        // way, and the way out - so nothing underneath reacts to the same keys.
        if (_help.IsOpen)
        {
            UpdateHelp(keys, pad, mouse);
            _audio?.Update();
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        if (_systemMenu.IsOpen)
        {
            UpdateSystemMenu(keys, pad, mouse, viewport);
            _audio?.Update();
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        var redraw = false;
        // Escape or Start first closes an open guide picture; otherwise it opens the pause menu,
        // except in evidence runs, where it exits.
        if (Pressed(MonoGameInput.Keys.Escape) || (pad.IsButtonDown(MonoGameInput.Buttons.Start) && !_prevPad.IsButtonDown(MonoGameInput.Buttons.Start)))
        {
            if (_guide >= 0)
            {
                _guide = -1;
                redraw = true;
            }
            else if (_evidence is null)
            {
                OpenPauseMenu();
                _previous = keys;
                _prevPad = pad;
                _prevMouse = mouse;
                base.Update(gameTime);
                return;
            }
            else
                Exit();
        }
        // The logo, the title screen and the start sequence run before any
        // gameplay.
        if (_titlePhase != TitlePhase.None && _session != null)
        {
            var mouseMoved = mouse.X != _prevMouse.X || mouse.Y != _prevMouse.Y;
            var clicked = mouse.LeftButton == ButtonState.Released && _prevMouse.LeftButton == ButtonState.Pressed;
            // Space, Enter, the A and Start buttons and a completed click all count as the key
            // that advances the title phases.
            var anyKey = Pressed(MonoGameInput.Keys.Space) || Pressed(MonoGameInput.Keys.Enter) || PadPressed(MonoGameInput.Buttons.A) || PadPressed(MonoGameInput.Buttons.Start) || clicked;
            if (_titlePhase == TitlePhase.KonamiLogo && _session.TitleIntro is { } logo)
            {
                _titleFrames++;
                redraw = true;
                // The recorded intro ends at its last frame or on any key, and the title screen
                // then takes over.
                if (anyKey || _titleFrames >= logo.Frames.Count)
                    EnterTitleScreen();
            }
            else if (_titlePhase == TitlePhase.KonamiLogo)
            {
                // A title without recoverable segment data still needs a way in.
                _titleFrames++;
                // With only a static logo, 120 frames or a key go on to the title screen or,
                // without one, straight to the start phase with sound 20.
                if (anyKey || _titleFrames >= 120)
                {
                    if (_session.HasTitleScreen)
                    {
                        _titlePhase = TitlePhase.TitleScreen;
                        _titleFrames = 0;
                        _titleSelection = 0;
                    }
                    else
                    {
                        _titlePhase = TitlePhase.Starting;
                        _titleFrames = 0;
                        _audio?.Play(20, true);
                    }
                    redraw = true;
                }
            }
            else if (_titlePhase == TitlePhase.TitleScreen)
            {
                if (_session.IsExpanded)
                {
                    if (Pressed(MonoGameInput.Keys.Up) || Pressed(MonoGameInput.Keys.W) ||
                        PadPressed(MonoGameInput.Buttons.DPadUp) || _stick.Up ||
                        Pressed(MonoGameInput.Keys.Down) || Pressed(MonoGameInput.Keys.S) ||
                        PadPressed(MonoGameInput.Buttons.DPadDown) || _stick.Down)
                        _titleSelection = 1 - _titleSelection;
                    if (mouseMoved && viewport.Width > 0 && viewport.Height > 0)
                    {
                        // Pointer hit boxes in native pixels: x 88 to 168 with y 132 to 145
                        // selects the first entry, and y 148 to 161 the second. Between them
                        // nothing changes.
                        var mx = (mouse.X - viewport.X) * ScreenWidth / viewport.Width;
                        var my = (mouse.Y - viewport.Y) * ScreenHeight / viewport.Height;
                        if (mx is >= 88 and <= 168 && my is >= 132 and <= 145) _titleSelection = 0;
                        else if (mx is >= 88 and <= 168 && my is >= 148 and <= 161) _titleSelection = 1;
                    }
                }
                _titleFrames++;
                // Example: the timer at 255 becomes 0 on the next frame.
                _titleTimer = (_titleTimer + 1) & 255;
                // After AttractDemoDelay idle frames the demo lead-in starts from the TitleDemo
                // marker frame, or from 0 without one; a key on that same frame wins instead.
                if (!anyKey && _session.AttractDemo is not null && _titleFrames >= AttractDemoDelay)
                {
                    _attractPending = true;
                    _titlePhase = TitlePhase.Starting;
                    _titleFrames = _session.TitleDemo?.Marker ?? 0;
                    redraw = true;
                }
                else if (anyKey && _session.IsExpanded && _titleSelection == 1)
                {
                    // On the expanded edition the second title entry opens the
                    // level editor.
                    if (_startupMenu is not null)
                        OpenEditor();
                    redraw = true;
                }
                else if (anyKey)
                {
                    // The start sequence plays before the first pyramid.
                    _titlePhase = TitlePhase.Starting;
                    _titleFrames = 0;
                    _audio?.Play(20, true);
                }
            }
            else if (_titlePhase == TitlePhase.Starting && _session.TitleStart is { } start)
            {
                _titleFrames++;
                redraw = true;
                // The lead-in before the demo uses the TitleDemo stream when there is one, and
                // falls back to the start stream.
                var playback = _attractPending ? _session.TitleDemo ?? start : start;
                var last = playback.Frames.Count;
                if (_titleFrames >= last)
                {
                    _titlePhase = TitlePhase.None;
                    _lab = true;
                    if (_attractPending)
                    {
                        // Nobody pressed a key: the recorded demo plays.
                        _attractPending = false;
                        _attractDemo = true;
                        // The demo starts with the title timer advanced by one and wrapped to 8
                        // bits.
                        _session.StartAttractDemo(_session.AttractDemo, (_titleTimer + 1) & 255);
                    }
                    else
                    {
                        // The game timer carries on from where the start
                        // sequence left it.
                        var continued = (_titleTimer + start.EndTimer - start.StartTimer) & 255;
                        _session.StartPlayerLab(0, enterThroughDoor: true, entryTimer: continued);
                        foreach (var id in _session.DrainSounds())
                            if (id != 11 || _audio is null || !_audio.MusicPlaying)
                                _audio?.Play(id, true);
                    }
                }
            }
            else if (_titlePhase == TitlePhase.Starting)
            {
                // Without a recorded start sequence a fixed wait stands in for it.
                _titleFrames++;
                // Without a recorded start, 128 frames of waiting stand in for the sequence;
                // DrawFrame wipes the picture to black during it from frame 96 onward.
                if (_titleFrames >= 128 && _attractPending)
                {
                    _attractPending = false;
                    _attractDemo = true;
                    _titlePhase = TitlePhase.None;
                    _lab = true;
                    _session.StartAttractDemo(_session.AttractDemo);
                    redraw = true;
                }
                else if (_titleFrames >= 128)
                {
                    _titlePhase = TitlePhase.None;
                    _lab = true;
                    _session.StartPlayerLab(0, enterThroughDoor: true);
                    foreach (var id in _session.DrainSounds())
                        if (id != 11 || _audio is null || !_audio.MusicPlaying)
                            _audio?.Play(id, true);
                    redraw = true;
                }
            }
            _audio?.Update();
            // A title-phase redraw refreshes the background only when something changed, keeping
            // idle title frames cheap.
            if (redraw) Refresh();
            _previous = keys;
            _prevPad = pad;
            _prevMouse = mouse;
            base.Update(gameTime);
            return;
        }
        if (Pressed(MonoGameInput.Keys.F1))
        {
            if (_startupMenu is not null && _evidence is null)
            {
                _help.Open(HelpPage.GoalAndControls);
                _previous = keys;
                _prevPad = pad;
                _prevMouse = mouse;
                base.Update(gameTime);
                return;
            }
            // Without the help pages, F1 cycles the guide: -1 goes to 0, 0 to 1, and 1 back to -1.
            _guide = _guide >= 1 ? -1 : _guide + 1;
            redraw = true;
        }
        var devShortcuts = DevShortcutsActive;
        // P toggles between the lab and the room viewer, only while no guide is shown and the
        // shortcuts are active.
        if (_guide < 0 && devShortcuts && Pressed(MonoGameInput.Keys.P))
        {
            _lab = !_lab;
            if (_lab)
                _session!.StartPlayerLab(0);
            else
                _session!.EndPlayerLab();
            ResetEntrySnapshot();
            redraw = true;
        }
        if (_guide < 0 && _lab && _session is not null)
        {
            // R restarts from the first pyramid: always with the shortcuts on,
            // otherwise once the game is complete.
            if (Pressed(MonoGameInput.Keys.R) && (devShortcuts || _session.GameComplete))
            {
                _session.StartPlayerLab(0);
                ResetEntrySnapshot();
                redraw = true;
            }
            if (devShortcuts && _session.IsExpanded && Pressed(MonoGameInput.Keys.PageDown))
            {
                // Pyramid paging wraps: with a count of 4, PageDown from pyramid 3 gives 0, and
                // PageUp from 0 gives (0 + 4 - 1) % 4 = 3.
                _session.StartPlayerLab((_session.Pyramid + 1) % _session.PyramidCount);
                ResetEntrySnapshot();
                redraw = true;
            }
            if (devShortcuts && _session.IsExpanded && Pressed(MonoGameInput.Keys.PageUp))
            {
                _session.StartPlayerLab((_session.Pyramid + _session.PyramidCount - 1) % _session.PyramidCount);
                ResetEntrySnapshot();
                redraw = true;
            }
            // Input bits: Up 1 or Down 2, Left 4 or Right 8, and Space 16. Up wins over Down and
            // Left over Right, so opposite keys never combine.
            var liveInput = (keys.IsKeyDown(MonoGameInput.Keys.Up) ? 1 : keys.IsKeyDown(MonoGameInput.Keys.Down) ? 2 : 0) | (keys.IsKeyDown(MonoGameInput.Keys.Left) ? 4 : keys.IsKeyDown(MonoGameInput.Keys.Right) ? 8 : 0) | (keys.IsKeyDown(MonoGameInput.Keys.Space) ? 16 : 0);
            // The pad is read only when the keyboard gave no input, so the two sources never
            // merge.
            if (liveInput == 0 && pad.IsConnected)
                liveInput = PadGameInput(pad);
            // F2 adds bit 64 to whatever input is already there.
            if (keys.IsKeyDown(MonoGameInput.Keys.F2))
                liveInput |= 64;
            if (_motionSmoke)
            {
                // Scripted motion input, replacing live input: the plain smoke sends Right from
                // frame 60 to 149 and fire from 150 to 179. The stair smoke uses the session's
                // stair input from frame 60 to 189. Item smokes send fire with Right (24) at frame
                // 100 for dig and throw, and otherwise Left (4) from frame 60 while the player is
                // right of the target x.
                var smokeInput = _itemSmoke == null
                    ? (!_stairSmoke ? _frame is >= 60 and < 150 ? 8 : _frame is >= 150 and < 180 ? 16 : 0 : _frame is >= 60 and < 190 ? _session.StairSmokeInput : 0)
                    : _itemSmoke is "dig" or "throw" && _frame == 100 ? 24
                                    : (_frame >= 60 && _session.Player!.X > _session.ItemSmokeTargetX ? 4 : 0);
                liveInput = smokeInput;
            }
            if (_itemSmoke == "exit")
            {
                liveInput = 0;
                // The exit smoke works only in pyramid 0 outside transitions, one step per frame:
                // first the remaining gems, then the lever with fire, then walking into an exit.
                if (_frame >= 60 && _session.Pyramid == 0 && !_session.DoorTransitionActive)
                {
                    if (_session.GemsCollected < _session.TotalGems)
                    {
                        // Collect the remaining gems first.
                        _session.PrepareNextExitGem();
                    }
                    else if (_session.Exits.Any(d => d.Status == 32) && _session.PrepareExitLever())
                    {
                        // Then pull the exit lever with the fire input.
                        liveInput = 16;
                    }
                    else if (_session.Exits.Any(d => d.Status >> 4 == 4))
                        _session.PrepareExitContact();
                }
            }
            if (_itemSmoke == "trap")
                liveInput = 0;
            if (_itemSmoke == "combat" && _frame >= 200)
            {
                liveInput = 0;
                // The combat smoke fires once: _combatShot stays set after the first successful
                // PrepareCombatShot.
                if (!_combatShot && _session.PrepareCombatShot())
                {
                    _combatShot = true;
                    liveInput = 24;
                }
            }
            if (_itemSmoke == "death" && _frame >= 180)
            {
                liveInput = 0;
                if (!_deathRestarted)
                {
                    if (_session.LifeState == PlayerLifeState.GameOver)
                    {
                        // The first game-over frame is recorded once; 30 frames later a fresh run
                        // starts, leaving time for the wipe and message to show.
                        _gameOverAt = _gameOverAt < 0 ? _frame : _gameOverAt;
                        // Let the native wipe and game-over message play out
                        // before the session opens a fresh run.
                        if (_frame >= _gameOverAt + 30)
                        {
                            _session.StartPlayerLab(0);
                            _deathRestarted = true;
                            _newRunAt = _frame;
                            redraw = true;
                        }
                    }
                    else
                        _session.PrepareFatalContact();
                }
            }
            // Steps are rate-limited: when the last step took 3 frames, _stepHold becomes 2 and
            // the next two frames skip StepPlayer.
            if (_stepHold > 0)
                _stepHold--;
            else
            {
                if (_session.StepPlayer(liveInput))
                    redraw = true;
                _stepHold = _session.LastStepFrames - 1;
            }
            DemoTrace.Write(_session, liveInput);
            // The snapshot check runs after the step, so a pyramid entered on this frame gets its
            // restart point as soon as saving is possible.
            TrackPyramidEntry();
            // A cleared test level returns to the editor rather than rolling
            // into the next pyramid.
            if (_testPlaying && (_session.Pyramid != _testPyramid || _session.MapSequence != null || _session.GameComplete))
            {
                EndTest("Level cleared! Back in the editor.");
                _previous = keys;
                base.Update(gameTime);
                return;
            }
            // A completed custom level returns to the editor.
            if (_customPlaying && _session.GameComplete)
            {
                EndTest($"{_customTitle} complete! Score {_session.Score}.");
                _previous = keys;
                base.Update(gameTime);
                return;
            }
            if (_customPlaying && _session.LifeState == PlayerLifeState.GameOver)
            {
                EndTest($"Game over in {_customTitle}. Score {_session.Score}.");
                _previous = keys;
                base.Update(gameTime);
                return;
            }
            // Dying in test-play must not loop back into the level as a normal
            // start: it returns to the editor like finishing the level.
            if (_testPlaying && _session.LifeState == PlayerLifeState.GameOver)
            {
                EndTest("Game over in test-play. Back in the editor.");
                _previous = keys;
                base.Update(gameTime);
                return;
            }
            // Once the game-over sequence has finished, play returns to the
            // title; the item smokes keep playing instead.
            if (_session.GameOverFinished && !_customPlaying && !_testPlaying && _itemSmoke is null)
            {
                // Any key or button still held at this moment skips the logo and goes straight to
                // the title screen, if the cartridge has one.
                var pressedKey = keys.GetPressedKeys().Length != 0 || pad.IsConnected && AllButtons.Any(pad.IsButtonDown);
                _session.EndPlayerLab();
                _lab = false;
                // A held key or button goes straight to the title screen;
                // otherwise the logo sequence starts again.
                if (pressedKey && _session.HasTitleScreen)
                    EnterTitleScreen();
                else
                    StartTitleSequence();
                DispatchAudio();
                Refresh();
                _previous = keys;
                _prevPad = pad;
                _prevMouse = mouse;
                base.Update(gameTime);
                return;
            }
            if (_motionSmoke)
            {
                var player = _session.Player;
                // Each record is one row of runtime.json, capturing the player, session, doors,
                // mummies and knives after this frame's step.
                if (player != null) _motionStates.Add(new { index = _motionStates.Count, frame = _frame, input = liveInput, x = player.X, y = player.Y, fraction = player.Fraction, status = player.Status, sequence = player.Frame, stair = player.StairDirection,
                    held = _session.Held, score = _session.Score, gems = _session.GemsCollected, dig = player.Digging?.Remaining, digWait = player.Digging?.Wait, tick = _session.WorldTick, mapPhase = _session.MapSequence?.Phase, mapCalls = _session.MapSequence?.Calls, mapOutline = _session.MapOutline, mapArrow = _session.MapArrow, pyramid = _session.Pyramid + 1, room = _session.Room, transition = _session.DoorTransitionActive,
                    doors = _session.Exits.Select(d => new { status = d.Status, frame = d.Frame, door = d.Door.Slot }).ToArray(), life = _session.LifeState, reserves = _session.Reserves, wipe = _session.WipeColumns,
                    mummies = _session.Mummies.Select(m => new { status = m.Status, x = m.X, y = m.Y, frame = m.Frame, timer = m.Timer, visible = m.Visible, type = m.Type }).ToArray(),
                    knives = _session.Knives.Select(k => new { status = k.Status, x = k.X, y = k.Y, facing = k.Facing, visible = k.SpriteVisible }).ToArray() });
            }
        }
        // Room-viewer shortcuts, outside the lab and the guide: arrows change room, PageUp and
        // PageDown change pyramid, G hides the next item, R restores items, and A toggles the
        // actor overlay.
        if ((_guide < 0) && !_lab && _session != null && devShortcuts)
        {
            if (Pressed(MonoGameInput.Keys.Left))
            {
                _session.ChangeRoom(-1);
                redraw = true;
            }
            if (Pressed(MonoGameInput.Keys.Right))
            {
                _session.ChangeRoom(1);
                redraw = true;
            }
            if (Pressed(MonoGameInput.Keys.PageUp))
            {
                _session.ChangePyramid(-1);
                redraw = true;
            }
            if (Pressed(MonoGameInput.Keys.PageDown))
            {
                _session.ChangePyramid(1);
                redraw = true;
            }
            if (Pressed(MonoGameInput.Keys.G))
            {
                _session.HideNextItem();
                redraw = true;
            }
            if (Pressed(MonoGameInput.Keys.R))
            {
                _session.RestoreItems();
                redraw = true;
            }
            if (Pressed(MonoGameInput.Keys.A))
                _session.ShowActorEvidence = !_session.ShowActorEvidence;
        }
        // The exit smoke counts as finished on the first frame that is past pyramid 0 with no
        // transition; that frame is kept in _exitFinishedAt.
        if (_itemSmoke == "exit" && _session != null && _session.Pyramid > 0 && !_session.DoorTransitionActive && _exitFinishedAt < 0)
            _exitFinishedAt = _frame;
        if (_motionSmoke)
        {
            // Stop rules: exit ends 15 frames after reaching the next pyramid, death 30 frames
            // after the fresh run, trap at frame 1000, combat at 760, and the rest at 270.
            if (_itemSmoke is "exit" ? _exitFinishedAt >= 0 && _frame >= _exitFinishedAt + 15 : _itemSmoke == "death" ? _deathRestarted && _frame >= _newRunAt + 30 : _frame == (_itemSmoke == "trap" ? 1000 : _itemSmoke == "combat" ? 760 : 270))
            {
                File.WriteAllText(Path.Combine(_evidence!, "runtime.json"), System.Text.Json.JsonSerializer.Serialize(new { status = "Managed player motion lab; incomplete gameplay", captures = _captures, input = _motionStates }, new JsonSerializerOptions { WriteIndented = true }));
                Exit();
            }
        }
        // The room-viewer evidence script: hide an item at frame 60, move one pyramid and room at
        // 120, come back with the overlay at 180, show guides 0 and 1 at 240 and 300, then write
        // the JSON and exit at 360.
        if (_evidence != null && !_motionSmoke && _session != null)
        {
            if (_frame == 60)
            {
                _session.HideNextItem();
                redraw = true;
            }
            if (_frame == 120)
            {
                _session.ChangePyramid(1);
                _session.ChangeRoom(1);
                redraw = true;
            }
            if (_frame == 180)
            {
                _session.ChangePyramid(-1);
                _session.ShowActorEvidence = true;
                redraw = true;
            }
            if (_frame == 240)
            {
                _guide = 0;
                redraw = true;
            }
            if (_frame == 300)
            {
                _guide = 1;
                redraw = true;
            }
            if (_frame == 360)
            {
                File.WriteAllText(Path.Combine(_evidence, "runtime.json"), System.Text.Json.JsonSerializer.Serialize(new { status = "Room viewer; no gameplay simulation", captures = _captures }, new JsonSerializerOptions { WriteIndented = true }));
                Exit();
            }
        }
        // Sounds are dispatched every gameplay frame, and the redraw happens last so the picture
        // shows every change made above.
        DispatchAudio();
        if (redraw)
            Refresh();
        _previous = keys;
        _prevPad = pad;
        _prevMouse = mouse;
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        // Frame capture brackets the whole frame, so the pointer and the audio capture are taken
        // together with the picture.
        FrameCapture.BeginFrame(GraphicsDevice);
        DrawFrame(gameTime);
        // Drawn last - above editor, game and evidence alike - so the smoke
        // pictures show where the pointer sits and the native capture carries
        // it as well. Outside demos it is the ordinary native system arrow.
        DemoInput.DrawCursor(GraphicsDevice, _batch!);
        GameAudio.RenderCaptureFrame(_audio);
        FrameCapture.Capture(GraphicsDevice, _batch!);
    }

    /// <summary>
    /// Resolves a script target: "game:x,y" is scaled from native pixels into the window, and other
    /// names are passed to the editor only while it owns the screen.
    /// </summary>
    private Point? ResolveDemoTarget(string target)
    {
        // Coordinates are in the native 256x192 picture, so demo targets
        // taken at any window size land on the same pixels.
        if (target.StartsWith("game:", StringComparison.Ordinal))
        {
            var parts = target[5..].Split(',');
            var viewport = NativeViewport.Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight);
            // Example: with the picture at x 0 and 1024 pixels wide, "game:128,96" lands on window
            // x 512.
            return new Point(viewport.X + int.Parse(parts[0]) * viewport.Width / ScreenWidth,
                viewport.Y + int.Parse(parts[1]) * viewport.Height / ScreenHeight);
        }
        return _editorScreen != null && !Playing && !_inStartup ? _editorScreen.ResolveDemoTarget(target) : null;
    }

    /// <summary>
    /// Builds the frame in stages: overlays go to the 256x192 UI target first, the scene and
    /// overlays are then scaled into the window-sized scene target, and that target is copied to
    /// the screen. Captures for evidence runs are then written from the scene target.
    /// </summary>
    private void DrawFrame(GameTime gameTime)
    {
        var width = GraphicsDevice.PresentationParameters.BackBufferWidth;
        var height = GraphicsDevice.PresentationParameters.BackBufferHeight;
        // The scene target follows the back buffer size, so it is rebuilt after any resize.
        if (_sceneTarget is null || _sceneTarget.Width != width || _sceneTarget.Height != height)
        {
            _sceneTarget?.Dispose();
            _sceneTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color,
                DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        }
        // The editor draws itself; the game's scene and captures are skipped, but the frame
        // counter still advances.
        if (_editorScreen != null && !Playing && !_inStartup)
        {
            _editorScreen.Draw(_batch!);
            CaptureEditorSmoke(editorView: true);
            _frame++;
            base.Draw(gameTime);
            return;
        }
        if (_inStartup && _startupMenu != null)
        {
            // The startup composition is a native 256x192 picture with the
            // 24-pixel text window; no gameplay session exists yet.
            GraphicsDevice.SetRenderTarget(_uiTarget!);
            GraphicsDevice.Clear(MonoGameColor.Black);
            _batch!.Begin(samplerState: SamplerState.PointClamp);
            MenuRenderer.DrawStartup(_batch, _font!, _startupMenu,
                new StartupArt(_titleArt, _logoSource, _frame, _menuStartFrames));
            _batch.End();
        }
        else if (_help.IsOpen && _session != null && _helpArt != null)
        {
            GraphicsDevice.SetRenderTarget(_uiTarget!);
            GraphicsDevice.Clear(MonoGameColor.Black);
            _batch!.Begin(samplerState: SamplerState.PointClamp);
            HelpRenderer.Draw(_batch, _font!, _help, _helpArt,
                _preferences.DevShortcuts);
            _batch.End();
        }
        else if (_systemMenu.IsOpen && _session != null)
        {
            GraphicsDevice.SetRenderTarget(_uiTarget!);
            // The pause menu and title overlays clear to transparent, so the scene drawn under
            // them stays visible; startup and help clear to black because they cover the whole
            // picture.
            GraphicsDevice.Clear(MonoGameColor.Transparent);
            _batch!.Begin(samplerState: SamplerState.PointClamp);
            PauseMenuRenderer.Draw(_batch, _font!, _systemMenu, MenuContext,
                new PauseInfo(_session.EditionName, _session.Pyramid, _session.Score, _toast));
            _batch.End();
        }
        else if ((_titlePhase == TitlePhase.TitleScreen || _titlePhase == TitlePhase.Starting) && _session != null)
        {
            GraphicsDevice.SetRenderTarget(_uiTarget!);
            GraphicsDevice.Clear(MonoGameColor.Transparent);
            _batch!.Begin(samplerState: SamplerState.PointClamp);
            // On the expanded edition the title pointer is always shown on the title screen, and
            // blinks in the start phase every 4 frames until MenuStartFrames.
            if (_session.IsExpanded && (_titlePhase == TitlePhase.TitleScreen || (_titleFrames < MenuStartFrames && _titleFrames / 4 % 2 == 0)))
            {
                var y = _titleSelection == 0 ? 136 : 152;
                MenuRenderer.DrawPointer(_batch, _font!.Pixel, TitleCursorX, y, MonoGameColor.White);
            }
            if (_titlePhase == TitlePhase.Starting && _titleFrames >= MenuStartFrames && _session.TitleStart is null)
            {
                // The black wipe grows by 8 native pixels per frame: 32 frames past
                // MenuStartFrames it covers all 256 columns.
                var wipe = Math.Min(32, _titleFrames - MenuStartFrames);
                _batch.Draw(_font!.Pixel, new MonoGameRectangle(0, 0, wipe * 8, ScreenHeight), MonoGameColor.Black);
            }
            _batch.End();
        }
        // The UI target must be finished before it is drawn, so its drawing happens before the
        // scene target is bound.
        GraphicsDevice.SetRenderTarget(_sceneTarget);
        GraphicsDevice.Clear(MonoGameColor.Black);
        var viewport = NativeViewport.Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
            GraphicsDevice.PresentationParameters.BackBufferHeight);
        var destination = new MonoGameRectangle(viewport.X, viewport.Y, viewport.Width, viewport.Height);
        _batch!.Begin(samplerState: SamplerState.PointClamp);
        if (_inStartup)
            _batch.Draw(_uiTarget, destination, MonoGameColor.White);
        else if (_session != null)
        {
            DrawSessionScene(viewport);
            // Help, the pause menu and the title overlay are drawn from the UI
            // picture over the scene.
            var helpOpen = _help.IsOpen && _helpArt != null;
            if (helpOpen || _systemMenu.IsOpen || _titlePhase is TitlePhase.TitleScreen or TitlePhase.Starting)
                _batch.Draw(_uiTarget, destination, MonoGameColor.White);
            if (!helpOpen && _systemMenu.IsOpen)
            {
                // The slot thumbnails go over the menu, smoothed unless the
                // scale is large enough for crisp pixels.
                _batch.End();
                // The batch is restarted to change the sampler: scales below 4 smooth the
                // thumbnails, and 4 or more keep their pixels crisp.
                _batch.Begin(samplerState: viewport.Scale >= 4
                    ? SamplerState.PointClamp : SamplerState.LinearClamp);
                DrawSaveThumbnails(viewport);
            }
        }
        _batch.End();
        FrameCapture.BindScreen(GraphicsDevice);
        GraphicsDevice.Clear(MonoGameColor.Black);
        // Opaque blending copies the composed frame as it is, including its alpha.
        _batch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.Opaque);
        _batch.Draw(_sceneTarget, new MonoGameRectangle(0, 0, width, height), MonoGameColor.White);
        _batch.End();
        _frame++;
        if (_session != null)
        {
            // A summary of exit-related state; the exit smoke captures a picture each time this
            // string changes.
            var exit = $"{_session.MapSequence?.Phase}/{_session.MapSequence?.ActorsVisible}/{_session.MapSequence?.DisplayDestination}/{_session.Pyramid}/{_session.DoorTransitionActive}/{_session.PlayerVisible}/{_session.FrontDoorPosition != null}/{string.Join(",", _session.Exits.Select(d => d.Status))}";
            // Evidence capture frames. The exit smoke captures on change, death at frames 30 and
            // 90 plus on a life-state change or a new wipe step of 8, 16, 24 or 32 columns, and
            // the trap, combat, throw, motion and viewer runs on their fixed frame lists.
            if (_evidence != null &&
                (_itemSmoke == "exit" ? exit != _lastExitCapture :
                 _itemSmoke == "death" ? _frame is 30 or 90 ||
                    _session.LifeState != _lastLifeCapture ||
                    (_session.WipeColumns is 8 or 16 or 24 or 32 && _session.WipeColumns != _lastWipeCapture) :
                 _itemSmoke == "trap" ? _frame is 30 or 120 or 240 or 360 or 440 or 460 or 500 or 580 or 700 or 900 :
                _itemSmoke == "combat" ? _frame is 30 or 90 or 180 or 205 or 210 or 220 or 240 or 260 or 400 or 550 or 700 :
                _itemSmoke == "throw" ? _frame is 30 or 90 or 105 or 110 or 120 or 130 or 140 or 160 or 180 or 200 or 240 :
                _motionSmoke ? _frame is 30 or 90 or 165 or 240 : _frame is 30 or 90 or 150 or 210 or 270 or 330))
            {
                var name = $"frame-{_frame:000}.bmp";
                WriteGpuFrame(Path.Combine(_evidence, name));
                _lastExitCapture = exit;
                _lastLifeCapture = _session.LifeState;
                _lastWipeCapture = _session.WipeColumns;
                _captures.Add(
                    new
                    {
                        actors = _session.RoomActorsVisible,
                        player = _session.PlayerVisible,
                        map = _session.MapSequence?.Phase,
                        outline = _session.MapOutline,
                        arrow = _session.MapArrow,
                        life = _session.LifeState,
                        reserves = _session.Reserves,
                        wipe = _session.WipeColumns,
                        exits = _session.TrapWalls.Select(w => new { status = w.State, y = w.Y }).ToArray(),
                        file = name,
                        frame = _frame, pyramid = _session.Pyramid + 1, room = _session.Room,
                        collectedSlots = _session.HiddenCount, actorOverlay = _session.ShowActorEvidence,
                        guide = _guide, playerX = _session.Player?.X, playerY = _session.Player?.Y, score = _session.Score, heldTool = _session.Held, gems = _session.GemsCollected, viewportScale = viewport.Scale
                    });
            }
        }
        CaptureEditorSmoke(editorView: false);
        base.Draw(gameTime);
    }

    /// <summary>
    /// Ends any lab run and clears the title, guide and help before the editor takes over. The
    /// editor is built only once, on first open; later opens reuse it and resync its input.
    /// </summary>
    private void OpenEditor()
    {
        var session = _session!;
        session.EndPlayerLab();
        _lab = false;
        _titlePhase = TitlePhase.None;
        _guide = -1;
        _help.Close();
        ResetEntrySnapshot();
        DispatchAudio();
        if (_editorScreen is null)
        {
            _editorScreen = new LevelEditorScreen(GraphicsDevice, _font!, session, EditorDataRoot,
                type =>
                {
                    // Each enemy type is shown with its mummy pose.
                    return _mummyPoses.TryGetValue(session.MummyEditorPose(type), out var texture)
                        ? texture
                        : null;
                });
            _editorScreen.TestRequested += StartTest;
            _editorScreen.TestFromRequested += (level, room, x, y) => StartTest(level, (room, x, y));
            _editorScreen.PlayRequested += StartCustomPlay;
            _editorScreen.ExitRequested += CloseEditor;
            // The edit browser opens first, unless a smoke is scripting the editor or a recovered
            // edit is already loaded.
            if (_editorSmoke is null && !_editorScreen.RestoredRecovery)
                _editorScreen.OpenEditBrowser();
        }
        _editorScreen.ResyncInput();
        Window.Title = "King's Valley I - LEVEL EDITOR | " + session.EditionName;
    }

    /// <summary>
    /// Closing the editor returns to the startup dialog; without a startup menu there is nowhere to
    /// return, so the program exits.
    /// </summary>
    private void CloseEditor()
    {
        _editorScreen?.Dispose();
        _editorScreen = null;
        if (_startupMenu is null)
        {
            Exit();
            return;
        }
        _inStartup = true;
        Window.Title = "King's Valley I";
    }

    private void StartTest(CustomLevel level) => StartTest(level, null);

    // With a start position the level is entered there instead of at its
    // entry door.
    private void StartTest(CustomLevel level, (int Room, int X, int Y)? startAt)
    {
        var session = _session!;
        try
        {
            session.UseCustomStage(level.TemplatePyramid, LevelConverter.ToNative(level));
            _testPyramid = level.TemplatePyramid;
            session.StartPlayerLab(_testPyramid, enterThroughDoor: true, startAt);
            _lab = true;
            _testPlaying = true;
            DispatchAudio();
            Refresh();
            Window.Title = "King's Valley I - TEST-PLAY | ESC or F5: back to the editor";
        }
        catch (InvalidDataException error)
        {
            session.EndPlayerLab();
            session.RestoreOriginalStages();
            _editorScreen?.ShowMessage("Cannot test: " + error.Message);
        }
    }

    // Plays the custom level as a whole game; ending it restores the original
    // stages.
    private void StartCustomPlay(CustomLevel level)
    {
        var session = _session!;
        var title = level.Name;
        try
        {
            session.UseCustomLevel(LevelConverter.ToNative(level), level.TemplatePyramid);
            session.StartPlayerLab(0, enterThroughDoor: true);
            _lab = true;
            _customPlaying = true;
            _customTitle = title;
            DispatchAudio();
            Refresh();
            Window.Title = "King's Valley I - " + title;
        }
        catch (InvalidDataException error)
        {
            session.EndPlayerLab();
            session.RestoreOriginalStages();
            _editorScreen?.ShowMessage("Cannot play: " + error.Message);
        }
    }

    /// <summary>
    /// Shared exit for both editor runs: the original stages return, both flags are cleared, and
    /// the editor shows the message with its input resynced.
    /// </summary>
    private void EndTest(string message)
    {
        var session = _session!;
        session.EndPlayerLab();
        session.RestoreOriginalStages();
        DispatchAudio();
        _lab = false;
        _testPlaying = false;
        _customPlaying = false;
        _editorScreen?.ShowMessage(message);
        _editorScreen?.ResyncInput();
        Window.Title = "King's Valley I - LEVEL EDITOR | " + session.EditionName;
    }

    // Rows of a native picture that carry drawn content, top first: used to find
    // where the title artwork really is instead of assuming the logo band.
    internal static MonoGameRectangle TitleLogoBounds(byte[] indices)
    {
        // The top-left pixel's colour is taken as the background, and any other colour in a row
        // counts as drawn.
        var background = indices[0];
        bool Drawn(int row)
        {
            for (var column = 0; column < ScreenWidth; column++)
                if (indices[row * ScreenWidth + column] != background)
                    return true;
            return false;
        }
        var top = 0;
        while (top < ScreenHeight && !Drawn(top))
            top++;
        var bottom = top;
        // Short blank gaps inside the artwork do not end it: the band ends at
        // five blank rows once it is at least 32 rows tall.
        var blankRun = 0;
        // Example: drawn rows 20 to 60 followed by blank rows make the fifth blank row, 65, end
        // the band at height 41; a band shorter than 32 rows ignores blank runs and extends to the
        // last drawn row of the picture.
        for (var row = top; row < ScreenHeight; row++)
            if (Drawn(row)) { bottom = row; blankRun = 0; }
            else if (++blankRun >= 5 && bottom - top >= 32) break;
        // A blank picture falls back to the top half.
        return top < ScreenHeight
            ? new MonoGameRectangle(0, top, ScreenWidth, bottom - top + 1)
            : new MonoGameRectangle(0, 0, ScreenWidth, 96);
    }

    // Draws the room with its mummies, player, knives, front door and map
    // markers, for the screen and the save slot thumbnails alike.
    private void DrawSessionScene(NativeViewport viewport)
    {
        if (_session is null || _background is null)
            return;
        var fullView = new MonoGameRectangle(viewport.X, viewport.Y, viewport.Width, viewport.Height);
        if (_titlePhase == TitlePhase.KonamiLogo && _session.TitleIntro is null)
        {
            // Without a recorded intro the logo slides up into place over its
            // first 14 steps.
            var revealed = Math.Min(14, _titleFrames / 4);
            var hidden = (14 - revealed) * 8 * viewport.Scale;
            var background = Tms9918.Palette[4];
            _batch!.Draw(_font!.Pixel, fullView, new MonoGameColor(background.R, background.G, background.B));
            _batch!.Draw(_background, new MonoGameRectangle(fullView.X, fullView.Y + hidden, fullView.Width, fullView.Height), MonoGameColor.White);
            return;
        }
        _batch!.Draw(_background, fullView, MonoGameColor.White);
        // Title screens show no actors.
        if (_titlePhase != TitlePhase.None)
            return;
        if (_guide < 0 && !_lab && _session.ShowActorEvidence && _session.CanShowActors)
            _batch.Draw(_actors, fullView, MonoGameColor.White);
        if (_guide < 0 && _lab && _session.ShowMummies)
            foreach (var mummy in _session.Mummies.Reverse().Where(m => m.Visible &&
                m.X / ScreenWidth == _session.Room))
            {
                var drawX = (mummy.X & 0xff) * viewport.Scale;
                var drawY = mummy.SpriteY * viewport.Scale;
                _batch.Draw(_mummyPoses[(mummy.Pattern, mummy.Color)], new MonoGameRectangle(viewport.X + drawX,
                    viewport.Y + drawY, 16 * viewport.Scale, 16 * viewport.Scale), MonoGameColor.White);
            }
        if (_guide < 0 && _lab && _session.PlayerVisible && _session.Player is PlayerMotion actor)
        {
            // A set facing bit picks the first pose set, a clear one the second.
            var facing = (actor.Facing & 1) != 0 ? 1 : 2;
            // Odd animation frames draw at the player's y, even frames one pixel higher.
            var y = actor.Y + ((actor.Frame & 1) - 1);
            var destination = new MonoGameRectangle(viewport.X + ((actor.X & 0xff) * viewport.Scale),
                viewport.Y + (y * viewport.Scale), 16 * viewport.Scale, 16 * viewport.Scale);
            _batch.Draw(_poses[(_session.Held, actor.Frame, facing)], destination, MonoGameColor.White);
        }
        if (_guide < 0 && _lab && _session.RoomActorsVisible)
            foreach (var knife in _session.Knives.Reverse().Where(k => k.SpriteVisible &&
                k.SpriteX / ScreenWidth == _session.Room))
                _batch.Draw(
                    _knifePoses[knife.SpritePattern],
                    new MonoGameRectangle(viewport.X + ((knife.SpriteX & 0xff) * viewport.Scale),
                    viewport.Y + (knife.SpriteY * viewport.Scale), 16 * viewport.Scale, 16 * viewport.Scale),
                    MonoGameColor.White);
        if (_guide < 0 && _lab && !_session.Scrolling)
        {
            var front = _session.FrontDoorPosition;
            if (front != null && front.Room == _session.Room)
            {
                // The door front is drawn 16 pixels right and 16 pixels above the stored position,
                // as a 16x32 picture.
                var frontDestination = new MonoGameRectangle(viewport.X + ((front.X + 16) * viewport.Scale),
                    viewport.Y + ((front.Y - 16) * viewport.Scale), 16 * viewport.Scale, 32 * viewport.Scale);
                _batch.Draw(_doorFront, frontDestination, MonoGameColor.White);
            }
        }
        // The map markers go on top: page marker, then arrow, then outline.
        if (_guide < 0 && _lab && _session.MapSequence?.MapVisible == true)
        {
            void DrawMapMarker(MapMarker? marker)
            {
                // A marker whose y + 1 reaches the bottom of the picture is skipped; the others
                // are drawn one row lower than their y.
                if (marker is not { } map || map.Y + 1 >= ScreenHeight)
                    return;
                _batch.Draw(_mapPoses[(map.Pattern, map.Color)],
                    new MonoGameRectangle(viewport.X + (map.X * viewport.Scale),
                        viewport.Y + ((map.Y + 1) * viewport.Scale),
                        16 * viewport.Scale, 16 * viewport.Scale), MonoGameColor.White);
            }
            DrawMapMarker(_session.MapPageMarker);
            DrawMapMarker(_session.MapArrow);
            DrawMapMarker(_session.MapOutline);
        }
    }

    /// <summary>
    /// Saves the composed scene target at window size as a top-down 32-bit BMP; unlike the pause
    /// screenshot, it keeps each pixel's alpha.
    /// </summary>
    private void WriteGpuFrame(string path)
    {
        var width = _sceneTarget!.Width;
        var height = _sceneTarget.Height;
        var pixels = new MonoGameColor[width * height];
        _sceneTarget.GetData(pixels);
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)0x4d42);
        writer.Write(54 + width * height * 4);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(-height);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(0);
        writer.Write(width * height * 4);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        foreach (var color in pixels)
        {
            writer.Write(color.B);
            writer.Write(color.G);
            writer.Write(color.R);
            writer.Write(color.A);
        }
    }

    /// <summary>
    /// Builds a 32x32 icon from the player's first pose, doubling each pixel, and hands it to SDL.
    /// Failing to load the native library is ignored, because the icon is only cosmetic.
    /// </summary>
    private void SetWindowIconFromPlayerSprite(RoomViewerSession session)
    {
        try
        {
            // The first pose, facing the first way, with nothing held.
            var indices = session.PlayerPoseIndices(0, 1, HeldTool.None);

            // 2x upscale preserves the TMS9918 palette and any transparent
            // (palette 0) pixels exactly - no interpolation, no palette drift.
            const int source = 16;
            var rgba = new byte[source * 2 * source * 2 * 4];
            for (var y = 0; y < source * 2; y++)
            for (var x = 0; x < source * 2; x++)
            {
                // Each icon pixel reads the source pixel at half its coordinates: icon pixel (5,
                // 7) takes source pixel (2, 3).
                var paletteIndex = indices[(y / 2) * source + x / 2];
                var offset = (y * source * 2 + x) * 4;
                if (paletteIndex == 0) continue; // alpha already 0 -> transparent
                var (r, g, b) = Tms9918.Palette[paletteIndex];
                rgba[offset] = r;
                rgba[offset + 1] = g;
                rgba[offset + 2] = b;
                rgba[offset + 3] = 255;
            }

            // The array is pinned so SDL can read it in place for as long as the surface exists;
            // the handle is freed in finally even if SDL fails.
            var pixelHandle = GCHandle.Alloc(rgba, GCHandleType.Pinned);
            try
            {
                const int size = source * 2;
                const int bytesPerPixel = 4;
                // With these masks, red sits in the lowest byte; on a little-endian machine that
                // matches the R, G, B, A byte order written above.
                const uint rmask = 0x000000FFu;
                const uint gmask = 0x0000FF00u;
                const uint bmask = 0x00FF0000u;
                const uint amask = 0xFF000000u;
                var surface = SDL_CreateRGBSurfaceFrom(
                    pixelHandle.AddrOfPinnedObject(), size, size, 32,
                    size * bytesPerPixel, rmask, gmask, bmask, amask);
                if (surface != IntPtr.Zero)
                {
                    SDL_SetWindowIcon(Window.Handle, surface);
                    SDL_FreeSurface(surface);
                }
            }
            finally
            {
                pixelHandle.Free();
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // SDL2 natives not loadable in a unit-test harness - cosmetic only.
        }
    }
    /// <summary>
    /// Before shutdown, the editor's recovery copy, the input recording and the audio capture mix
    /// are written.
    /// </summary>
    protected override void OnExiting(object? sender, ExitingEventArgs args)
    {
        _editorScreen?.FlushRecovery();
        DemoInput.SaveRecording();
        GameAudio.SaveCaptureMix();
        base.OnExiting(sender, args);
    }
    /// <summary>
    /// Releases the audio, session and help textures, the render targets, frame capture and
    /// thumbnails. Outside evidence runs the session's lab is also ended.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _audio?.Dispose();
            DisposeSessionTextures();
            DisposeHelpArt();
            // The frame capture resources are released here as well, in case
            // the exit path did not run.
            _sceneTarget?.Dispose();
            _uiTarget?.Dispose();
            _shotTarget?.Dispose();
            FrameCapture.Release();
            for (var i = 0; i < _saveThumbnails.Length; i++)
            {
                _saveThumbnails[i]?.Dispose();
                _saveThumbnails[i] = null;
            }
            if (_evidence == null)
                _session?.EndPlayerLab();
        }
        base.Dispose(disposing);
    }

    // Drives the editor through a scripted session, capturing each stage of the
    // work so the pictures show editing, test play, browsing and the map.
    private void StepEditorSmoke()
    {
        _smokeFrame++;
        if (_editorScreen is null)
            return;
        var editor = _editorScreen.Editor;
        switch (_smokeFrame)
        {
            case 20: _smokeCapture = "editor-01-opened"; break;
            case 30:
                // Tools, undo and redo: paint a platform, add a gem and mummy.
                editor.Tool = EditorTool.Paint;
                editor.PointerDown(3, 9);
                for (var c = 4; c <= 12; c++)
                    editor.PointerMove(c, 9);
                editor.PointerUp();
                // Place a gem and cycle its variant.
                editor.Tool = EditorTool.Place;
                editor.PlaceKind = "gem";
                editor.PointerDown(8, 8);
                editor.PointerUp();
                editor.CycleVariant(1);
                editor.PlaceKind = "mummy";
                editor.PointerDown(20, 4);
                editor.PointerUp();
                editor.Tool = EditorTool.Select;
                editor.PointerDown(8, 8);
                editor.PointerUp();
                // Each log line records the undo depth, dirty flag and object count, so
                // summary.txt shows what every step did.
                Log($"After edits: {editor.History.UndoCount} undo steps, dirty={editor.IsDirty}, objects={editor.Level.Objects.Length}");
                break;
            case 40: _smokeCapture = "editor-02-edited"; break;
            case 50:
                editor.Undo();
                Log($"Undo -> {editor.Level.Objects.Length} objects, redo available={editor.History.CanRedo}");
                editor.Redo();
                break;
            case 60:
                // Test the edited level inside the real game loop.
                Log("Test-play requested");
                // Test play starts on frame 60, and the game picture is captured at 200, after 140
                // frames of play.
                StartTest(editor.Level);
                Log($"Test-play active={_testPlaying}, pyramid={_session!.Pyramid + 1}, custom={_session.UsesCustomStage}");
                break;
            case 200: _smokeCapture = "editor-03-testplay"; break;
            case 210:
                EndTest("Back from test-play.");
                Log($"Returned: active={_testPlaying}, custom={_session!.UsesCustomStage}, objects kept={editor.Level.Objects.Length}, dirty={editor.IsDirty}");
                break;
            case 212:
                // Test from the cursor: straight into the level at the cursor
                // cell.
                _editorScreen.TestFromCursor(0, new Point(5, 8));
                Log($"Test from cursor: active={_testPlaying}, room={_session!.Room}, player={_session.Player?.X},{_session.Player?.Y}");
                break;
            case 224: _smokeCapture = "editor-03b-test-from-cursor"; break;
            case 226:
                EndTest("Back from testing at the cursor.");
                break;
            case 230: _smokeCapture = "editor-04-returned"; break;
            case 240:
                // Area selection, copy and paste further along the row.
                editor.Tool = EditorTool.Select;
                editor.ClearSelection();
                editor.PointerDown(2, 15);
                editor.PointerMove(9, 19);
                editor.PointerUp();
                editor.Copy();
                editor.Paste(20, 15);
                Log($"Area paste: {editor.Status}, selection={editor.SelectionArea}");
                break;
            case 250: _smokeCapture = "editor-05-area-paste"; break;
            case 260:
                // A new blank level: a platform, a gem, and a second room with
                // a mummy.
                _editorScreen.SmokeCommand("save");
                _editorScreen.SmokeCommand("new-blank");
                // A new blank level replaces the editor instance, so the local reference is reread
                // before editing it.
                editor = _editorScreen.Editor;
                editor.Tool = EditorTool.Paint;
                editor.PaintTile = (byte)ChipTile.Platform;
                editor.PointerDown(8, 16);
                for (var column = 9; column <= 23; column++)
                    editor.PointerMove(column, 16);
                editor.PointerUp();
                editor.Tool = EditorTool.Place;
                editor.PlaceKind = "gem";
                editor.PointerDown(15, 14);
                editor.PointerUp();
                editor.AddRoom();
                editor.PlaceKind = "mummy";
                editor.PointerDown(16, 18);
                editor.PointerUp();
                editor.SetRoom(0);
                Log($"Blank level: rooms={editor.Level.Rooms}, objects={editor.Level.Objects.Length}, can add={editor.CanAddRoom}");
                break;
            case 270: _smokeCapture = "editor-06-blank-two-rooms"; break;
            case 271:
                // Switch to the whole-level view.
                _editorScreen.SmokeCommand("whole");
                break;
            case 272: _smokeCapture = "editor-06b-whole-view"; break;
            case 273:
                // The same editor in a wide window.
                ResizeForSmoke(1920, 1080);
                break;
            case 275: _smokeCapture = "editor-06c-wide-whole-view"; break;
            case 276:
                // Back to the room view in the wide window.
                _editorScreen.SmokeCommand("whole");
                break;
            case 277: _smokeCapture = "editor-06d-wide-room-view"; break;
            case 278: ResizeForSmoke(ScreenWidth * 4, 848); break;
            case 280:
                // Save, then open the level browser and move down the list.
                _editorScreen.SmokeCommand("save");
                _editorScreen.SmokeCommand("browser");
                for (var i = 0; i < 4; i++)
                    _editorScreen.SmokeCommand("browser-down");
                Log("Browser opened");
                break;
            case 290: _smokeCapture = "editor-07-browser"; break;
            case 293:
                _editorScreen.SmokeCommand("browser-view");
                Log("Browser card view");
                break;
            case 296: _smokeCapture = "editor-07a-browser-cards"; break;
            case 300:
                _editorScreen.SmokeCommand("browser-view");
                _editorScreen.SmokeCommand("close-browser");
                _editorScreen.SmokeCommand("hints");
                Log("Reachability hints ran");
                break;
            case 302: _editorScreen.SmokeCommand("help"); break;
            case 303: _smokeCapture = "editor-07b-help"; break;
            case 304: _editorScreen.SmokeCommand("help"); break;
            case 305: _smokeCapture = "editor-08-hints"; break;
            case 306: _editorScreen.SmokeCommand("map"); break;
            case 307: _smokeCapture = "editor-08b-map"; break;
            case 308:
                // Step the map on twice.
                _editorScreen.SmokeCommand("map-next");
                _editorScreen.SmokeCommand("map-next");
                break;
            case 309: _smokeCapture = "editor-08c-map-game-pyramid"; break;
            case 310: _editorScreen.SmokeCommand("map-close"); break;
            case 320:
                // Finally play the level as a whole game.
                _editorScreen.SmokeCommand("play-level");
                Log($"Custom play active={_customPlaying}, pyramid={_session!.Pyramid + 1}");
                break;
            case 460:
                _smokeCapture = "editor-10-custom-play";
                break;
            case 470:
                EndTest("Back from the custom level.");
                Log($"Returned from custom play: active={_customPlaying}, custom={_session!.UsesCustomStage}");
                // Unsaved work prompts instead of closing; show the two choices.
                editor.Tool = EditorTool.Fill;
                editor.PaintTile = (byte)ChipTile.Platform;
                editor.PointerDown(5, 3);
                editor.PointerUp();
                // After the fill the level is dirty, so "leave" brings up the unsaved-work prompt
                // that frame 480 captures.
                _editorScreen.SmokeCommand("leave");
                Log($"Fill then leave: dirty={editor.IsDirty}");
                break;
            case 480: _smokeCapture = "editor-11-unsaved-prompt"; break;
            case 490:
                // Snapshot the edit for recovery and resume editing, then open
                // the play-level browser.
                _editorScreen.SmokeCommand("flush-recovery");
                _editorScreen.SmokeCommand("cancel");
                _editorScreen.SmokeCommand("play-browser");
                // Both checks read files under EditorDataRoot, which for a smoke is its own
                // user-data folder.
                Log($"Recovery copy written={File.Exists(Path.Combine(EditorDataRoot, "Levels", "Recovery", "recovery.kv1level"))}");
                Log($"Saved levels={Directory.GetFiles(Path.Combine(EditorDataRoot, "Levels"), "*.kv1level").Length}");
                break;
            case 500: _smokeCapture = "editor-12-play-browser"; break;
            case 510:
                // The smoke ends by writing every log line to summary.txt and exiting.
                File.WriteAllLines(Path.Combine(_editorSmoke!, "summary.txt"), _smokeLog);
                Exit();
                break;
        }
    }

    /// <summary>
    /// Applies a new back-buffer size at once; DrawFrame and the editor adapt on the next frame.
    /// </summary>
    private void ResizeForSmoke(int width, int height)
    {
        _graphics.PreferredBackBufferWidth = width;
        _graphics.PreferredBackBufferHeight = height;
        _graphics.ApplyChanges();
        Log($"Window resized to {width}x{height}");
    }

    // Editor pictures come from the editor's own picture; the game pictures
    // capture whatever scene is up - the title sequence in test play, the
    // system menu or the paused game.
    private void CaptureEditorSmoke(bool editorView)
    {
        if (_editorSmoke is null || _smokeCapture is null)
            return;
        Directory.CreateDirectory(_editorSmoke);
        var file = Path.Combine(_editorSmoke, _smokeCapture + ".bmp");
        if (editorView && _editorScreen is not null)
        {
            _editorScreen.SaveFrame(file);
            // Browser and view pictures also get the whole window rather than
            // only the canvas.
            if (_smokeCapture.Contains("browser") || _smokeCapture.Contains("view"))
                SaveWindowFrame(Path.Combine(_editorSmoke, _smokeCapture + "-window.bmp"));
        }
        else if (!editorView && _sceneTarget is not null)
            WriteGpuFrame(file);
        else
            return;
        Log("Captured " + Path.GetFileName(file));
        _smokeCapture = null;
    }

    // Saves the whole back buffer, not only the editor canvas.
    private void SaveWindowFrame(string path)
    {
        // Reads the back buffer directly, so it captures whatever was last presented.
        var width = GraphicsDevice.PresentationParameters.BackBufferWidth;
        var height = GraphicsDevice.PresentationParameters.BackBufferHeight;
        var pixels = new MonoGameColor[width * height];
        GraphicsDevice.GetBackBufferData(pixels);
        WriteBmp(path, pixels, width, height);
    }

    // The editor's own pictures (levels, drafts, custom pictures) live under a
    // dedicated root when a smoke is pinned to one, so verification never
    // writes into the player's real library.
    private string EditorDataRoot =>
        _editorSmoke is null
            ? Environment.GetEnvironmentVariable("KV1_USER_DATA") is { Length: > 0 } value ? value : _cacheRoot
            : Path.Combine(_editorSmoke, "user-data");

    // Reads the pad as game input: stick or D-pad for direction, A as fire.
    private static int PadGameInput(MonoGameInput.GamePadState pad)
    {
        // The stick and D-pad become the same direction bits as the keyboard through PadDirection,
        // and A adds fire bit 16.
        var stick = pad.ThumbSticks.Left;
        return PadDirection.Read(stick.X, stick.Y,
            pad.DPad.Up == ButtonState.Pressed, pad.DPad.Down == ButtonState.Pressed,
            pad.DPad.Left == ButtonState.Pressed, pad.DPad.Right == ButtonState.Pressed) |
               (pad.IsButtonDown(MonoGameInput.Buttons.A) ? 16 : 0);
    }

    /// <summary>
    /// Example line: "frame 030: After edits: 3 undo steps, ...", numbered by the smoke's own frame
    /// counter.
    /// </summary>
    private void Log(string line) => _smokeLog.Add($"frame {_smokeFrame:000}: {line}");

    /// <summary>
    /// Writes any top-down 32-bit pixel array as a BMP with the same 54-byte header as the other
    /// writers, keeping alpha.
    /// </summary>
    internal static void WriteBmp(string path, MonoGameColor[] pixels, int width, int height)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)0x4d42);
        writer.Write(54 + width * height * 4);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(-height);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(0);
        writer.Write(width * height * 4);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        foreach (var color in pixels)
        {
            writer.Write(color.B);
            writer.Write(color.G);
            writer.Write(color.R);
            writer.Write(color.A);
        }
    }
    /// <summary>
    /// Built fresh on each access, so the menu sees the current preferences, slots and save and
    /// restart rules.
    /// </summary>
    private SystemMenuContext MenuContext => new(
        _preferences, _saveSlots, CanSaveState, SwitchEditionLabel,
        _entrySnapshot is not null);

    // The key shortcuts that skip menus and jump rooms are development tools;
    // they stay on in plain dev runs (no Startup menu, evidence or gameplay
    // smoke) and can be switched on for a released build in Options too.
    private bool DevShortcutsActive =>
        _preferences.DevShortcuts || _startupMenu is null || _evidence != null || _motionSmoke;

    /// <summary>
    /// True only during live play in the lab: no startup, menus, help, title phase or demo, and the
    /// editor either closed or yielding to a run.
    /// </summary>
    private bool InGameplay =>
        _session != null && !_inStartup && (_editorScreen == null || Playing) &&
        !_systemMenu.IsOpen && !_help.IsOpen && _titlePhase == TitlePhase.None &&
        _lab && !_attractDemo;

    /// <summary>
    /// The toast stays up for ToastFrames (150) frames and is counted down by UpdateGameplayChrome.
    /// </summary>
    private void ShowToast(string message)
    {
        _toast = message;
        _toastFrames = ToastFrames;
    }

    // The restart point is taken lazily once a pyramid has been entered and
    // saving is possible; test play never takes one.
    private void ResetEntrySnapshot() => _entrySnapshot = null;

    /// <summary>
    /// Takes at most one snapshot per pyramid: an existing snapshot for the same pyramid returns
    /// early, and a new pyramid takes one on its first savable frame.
    /// </summary>
    private void TrackPyramidEntry()
    {
        if (_session is null || Playing || _attractDemo || _itemSmoke is not null)
            return;
        if (_entrySnapshot is { } snapshot && snapshot.Pyramid == _session.Pyramid)
            return;
        if (CanSaveState)
            _entrySnapshot = _session.CaptureSaveState();
    }

    // During play the cursor hides once the mouse has been still for
    // PointerIdleFrames; any motion or button change shows it again. The toast
    // counts down here too.
    private void UpdateGameplayChrome(MonoGameInput.MouseState mouse)
    {
        var moved = mouse.X != _prevMouse.X || mouse.Y != _prevMouse.Y ||
                    mouse.LeftButton != _prevMouse.LeftButton;
        // The idle count caps at PointerIdleFrames; at 60 frames per second the pointer hides
        // after 2 seconds still, and only during gameplay.
        _pointerIdle = moved ? 0 : Math.Min(_pointerIdle + 1, PointerIdleFrames);
        var showCursor = !InGameplay || _pointerIdle < PointerIdleFrames;
        if (IsMouseVisible != showCursor)
            IsMouseVisible = showCursor;
        // The toast clears on the frame its count reaches 0.
        if (_toastFrames > 0 && --_toastFrames == 0)
            _toast = null;
    }

    private void OpenPauseMenu()
    {
        // The screenshot is taken before the menu opens, so the picture saved with a slot shows
        // only the scene.
        _pauseScreenshotBmp = CanSaveState ? CapturePauseScreenshot() : null;
        RefreshEditions(); // Startup may have found or lost media since last look
        RefreshSaveSlots();
        _toast = null;
        _systemMenu.Open();
    }

    // While help is open only its own controls act.
    private void UpdateHelp(MonoGameInput.KeyboardState keys, MonoGameInput.GamePadState pad, MonoGameInput.MouseState mouse)
    {
        bool Pressed(MonoGameInput.Keys k) => keys.IsKeyDown(k) && !_previous.IsKeyDown(k);
        bool PadPressed(MonoGameInput.Buttons b) => pad.IsButtonDown(b) && !_prevPad.IsButtonDown(b);
        var click = mouse.LeftButton == ButtonState.Released && _prevMouse.LeftButton == ButtonState.Pressed;
        // ESC and the B, Start and Back buttons close help.
        if (Pressed(MonoGameInput.Keys.Escape) || PadPressed(MonoGameInput.Buttons.B) ||
            PadPressed(MonoGameInput.Buttons.Start) || PadPressed(MonoGameInput.Buttons.Back))
        {
            _help.Close();
            return;
        }
        // F1 and a click advance the help.
        if (Pressed(MonoGameInput.Keys.F1) || click)
            _help.Advance();
        else
        {
            // Pages turn with the arrows, A/D, PageUp/PageDown, the D-pad, the
            // shoulder buttons and the stick; the A button turns forward too.
            if (Pressed(MonoGameInput.Keys.Right) || Pressed(MonoGameInput.Keys.D) ||
                Pressed(MonoGameInput.Keys.PageDown) ||
                PadPressed(MonoGameInput.Buttons.DPadRight) || PadPressed(MonoGameInput.Buttons.RightShoulder) ||
                PadPressed(MonoGameInput.Buttons.A) || _stick.Right)
                _help.Turn(1);
            if (Pressed(MonoGameInput.Keys.Left) || Pressed(MonoGameInput.Keys.A) ||
                Pressed(MonoGameInput.Keys.PageUp) ||
                PadPressed(MonoGameInput.Buttons.DPadLeft) || PadPressed(MonoGameInput.Buttons.LeftShoulder) ||
                _stick.Left)
                _help.Turn(-1);
        }
    }

    /// <summary>
    /// Builds the pictures the help pages use from the session's own data, replacing any earlier
    /// set.
    /// </summary>
    private void BuildHelpArt(RoomViewerSession session)
    {
        DisposeHelpArt();
        // Evidence comes from the extracted live content: the game's own item
        // slots, native enemy patterns and door picture - nothing invented.
        var items = new List<MonoGameTexture2D>();
        var seenItems = new HashSet<string>();
        // Up to 4 distinct item pictures are taken from the first 40 slots; the scan stops at the
        // first missing slot, and blank or repeated pictures are skipped by comparing their hex
        // text.
        for (var slot = 0; slot < 40 && items.Count < 4; slot++)
        {
            var indices = session.ObjectPictureIndices("gem", 8, 8, 0, 0, slot);
            if (indices == null) break;
            if (indices.All(i => i == 0) || !seenItems.Add(Convert.ToHexString(indices))) continue;
            if (Texture(indices, 8, 8) is { } texture) items.Add(texture);
        }
        // One enemy per mummy colour, using its lowest pattern, at most 4.
        var enemies = _mummyPoses.GroupBy(p => p.Key.Color).Select(g => g.OrderBy(p => p.Key.Pattern).First().Value).Take(4).ToList();
        _helpArt = new HelpArt(
            Walk(HeldTool.None), Walk(HeldTool.Knife), Walk(HeldTool.Pickaxe), enemies,
            _doorFront, items, Texture(session.ObjectPictureIndices("knife", 8, 8, 0, 0, 0), 8, 8),
            Texture(session.ObjectPictureIndices("pickaxe", 8, 8, 0, 0, 0), 8, 8),
            Texture(session.ObjectPictureIndices("rotatingDoor", 16, 24, 0, 0, 0), 16, 24));
    }

    private void DisposeHelpArt()
    {
        foreach (var texture in _helpTextures)
            texture.Dispose();
        _helpTextures.Clear();
        _helpArt = null;
    }

    /// <summary>
    /// Each texture made here is recorded in _helpTextures, so DisposeHelpArt releases it; the pose
    /// textures it borrows are owned by the pose caches instead.
    /// </summary>
    private MonoGameTexture2D? Texture(byte[]? indices, int width, int height)
    {
        if (indices is null)
            return null;
        var texture = new MonoGameTexture2D(GraphicsDevice, width, height);
        texture.SetData(Colors(indices, true));
        _helpTextures.Add(texture);
        return texture;
    }

    /// <summary>
    /// The walking picture is frame 1 facing 2 for the given tool, or null if that pose was not
    /// built.
    /// </summary>
    private MonoGameTexture2D? Walk(HeldTool held) => _poses.TryGetValue((held, 1, 2), out var texture) ? texture : null;

    // Pause menu input: keys, pad and pointer choose options and slots; F1
    // opens help.
    private void UpdateSystemMenu(MonoGameInput.KeyboardState keys, MonoGameInput.GamePadState pad,
        MonoGameInput.MouseState mouse, NativeViewport viewport)
    {
        bool Pressed(MonoGameInput.Keys k) => keys.IsKeyDown(k) && !_previous.IsKeyDown(k);
        bool PadPressed(MonoGameInput.Buttons b) => pad.IsButtonDown(b) && !_prevPad.IsButtonDown(b);
        var mouseMoved = mouse.X != _prevMouse.X || mouse.Y != _prevMouse.Y;
        var clicked = mouse.LeftButton == ButtonState.Released && _prevMouse.LeftButton == ButtonState.Pressed;
        // Snapshot the menu's state once per frame so every key, the pointer
        // bounds and the drawing all agree about which options are selectable
        // at this instant (save and load disappear, not just refuse, away from
        // an ordinary pyramid).
        var context = MenuContext;
        if (Pressed(MonoGameInput.Keys.Escape) || PadPressed(MonoGameInput.Buttons.Start) || PadPressed(MonoGameInput.Buttons.B))
        {
            _systemMenu.Back(context);
            return;
        }
        if (Pressed(MonoGameInput.Keys.F1))
        {
            _help.Open(HelpPage.GoalAndControls);
            return;
        }
        if (Pressed(MonoGameInput.Keys.Up) || Pressed(MonoGameInput.Keys.W) ||
            PadPressed(MonoGameInput.Buttons.DPadUp) || _stick.Up)
            _systemMenu.Move(-1, context);
        if (Pressed(MonoGameInput.Keys.Down) || Pressed(MonoGameInput.Keys.S) ||
            PadPressed(MonoGameInput.Buttons.DPadDown) || _stick.Down)
            _systemMenu.Move(1, context);
        if (Pressed(MonoGameInput.Keys.Left) || Pressed(MonoGameInput.Keys.A) ||
            PadPressed(MonoGameInput.Buttons.DPadLeft) || _stick.Left)
            ApplySystemAction(_systemMenu.AdjustHorizontal(-1, context), -1);
        if (Pressed(MonoGameInput.Keys.Right) || Pressed(MonoGameInput.Keys.D) ||
            PadPressed(MonoGameInput.Buttons.DPadRight) || _stick.Right)
            ApplySystemAction(_systemMenu.AdjustHorizontal(1, context), 1);
        // Pointer routing: in the pause menu each slot card is itself the
        // choice (a whole card picks its number) and the two option lines
        // below keep their own targets; on the result screens OK is the
        // button. Bounds come from the same viewport the draw used.
        if (viewport.Width > 0 && viewport.Height > 0)
        {
            var mx = (mouse.X - viewport.X) * ScreenWidth / viewport.Width;
            var my = (mouse.Y - viewport.Y) * ScreenHeight / viewport.Height;
            // In the main phase each slot card is a pointer target, widened by 2 pixels on every
            // side and extended 20 pixels down over its option line.
            if (_systemMenu.Phase == SystemMenuPhase.Main)
                for (var slot = 1; slot <= 3; slot++)
                {
                    var card = PauseMenuRenderer.CardRect(slot);
                    card.Inflate(2, 2);
                    card.Height += 20; // the option line is part of the card's target
                    if (card.Contains(mx, my))
                    {
                        if (mouseMoved || clicked)
                            _systemMenu.SelectSlot(slot);
                        if (clicked)
                        {
                            ApplySystemAction(_systemMenu.Activate(MenuContext), 1);
                            return;
                        }
                    }
                }
            var bounds = PauseMenuRenderer.ItemBounds(_systemMenu, context);
            var items = _systemMenu.Items(context);
            for (var i = 0; i < bounds.Length; i++)
                if (items[i].Section != MenuSection.SaveState || _systemMenu.Phase != SystemMenuPhase.Main)
                    if (bounds[i].Contains(mx, my))
                    {
                        _systemMenu.Hover(i, mouseMoved, context);
                        if (clicked)
                        {
                            ApplySystemAction(_systemMenu.Activate(context), 1);
                            return;
                        }
                    }
        }
        if (Pressed(MonoGameInput.Keys.Enter) || Pressed(MonoGameInput.Keys.Space) ||
            PadPressed(MonoGameInput.Buttons.A))
            ApplySystemAction(_systemMenu.Activate(context), 1);
    }

    /// <summary>
    /// Carries out a pause-menu action; delta is the horizontal direction, used only when cycling
    /// the audio profile.
    /// </summary>
    private void ApplySystemAction(MenuAction action, int delta)
    {
        if (action != MenuAction.None)
            Console.WriteLine($"[Pause] {action}");
        switch (action)
        {
            case MenuAction.OpenHelp:
                _help.Open(HelpPage.GoalAndControls);
                break;
            case MenuAction.RestartPyramid:
                if (_session is not null && _entrySnapshot is { } snapshot)
                    RestoreRun(snapshot, "pyramid restart");
                break;
            case MenuAction.RestartGame:
                if (_session is null) break;
                _session.EndPlayerLab();
                ResetEntrySnapshot();
                BeginStartingFromMenu();
                break;
            case MenuAction.SaveStateSlot:
                if (_session is null || !CanSaveState) break;
                _saveStates.Save(_systemMenu.SelectedSaveSlot, _session.CaptureSaveState(), _pauseScreenshotBmp);
                RefreshSaveSlots();
                ShowToast($"SAVED TO SLOT {_systemMenu.SelectedSaveSlot}");
                break;
            case MenuAction.LoadSaveStateSlot:
                if (_session is null) break;
                SessionSaveState state;
                // A slot that cannot be read is logged, and the menu stays open.
                try { state = _saveStates.Load(_session.SourceSha1, _systemMenu.SelectedSaveSlot); }
                catch (Exception error) when (error is InvalidDataException or System.Text.Json.JsonException or IOException)
                {
                    Console.WriteLine($"[SaveState] slot {_systemMenu.SelectedSaveSlot} not loaded: {error.Message}");
                    break;
                }
                ResetEntrySnapshot();
                RestoreRun(state, $"slot {_systemMenu.SelectedSaveSlot}");
                break;
            case MenuAction.DeleteSaveStateSlot:
                if (_session is null) break;
                _saveStates.Delete(_session.SourceSha1, _systemMenu.SelectedSaveSlot);
                RefreshSaveSlots();
                ShowToast($"SLOT {_systemMenu.SelectedSaveSlot} DELETED");
                break;
            case MenuAction.ToggleMusic:
                SavePreferences(_preferences with { MusicEnabled = !_preferences.MusicEnabled });
                _audio?.SetMusicEnabled(_preferences.MusicEnabled);
                // Re-enabled mid-stage: the stage music starts now.
                if (_preferences.MusicEnabled && StageMusicExpected)
                    _audio?.Play(11, true);
                break;
            case MenuAction.ToggleSoundEffects:
                SavePreferences(_preferences with { SoundEffectsEnabled = !_preferences.SoundEffectsEnabled });
                _audio?.SetSoundEffectsEnabled(_preferences.SoundEffectsEnabled);
                break;
            case MenuAction.CycleAudioProfile:
                SavePreferences(_preferences.CycleAudioProfile(delta));
                if (_audioPath != null && _session != null)
                {
                    // A profile change rebuilds the player from the same file with the new profile
                    // and the current music and effects settings.
                    _audio?.Dispose();
                    _audio = new GameAudio(_audioPath, _session.SourceSha1, _preferences.NormalizedAudioProfile,
                        _preferences.MusicEnabled, _preferences.SoundEffectsEnabled);
                    // The profile switch reloads the tracks in the picked
                    // sound, so the stage music starts again and the change is
                    // audible straight away.
                    if (_preferences.MusicEnabled && StageMusicExpected)
                        _audio.Play(11, true);
                }
                break;
            case MenuAction.ToggleFullscreen:
                SavePreferences(_preferences with { Fullscreen = !_preferences.Fullscreen });
                _graphics.IsFullScreen = _preferences.Fullscreen;
                _graphics.ApplyChanges();
                break;
            case MenuAction.ToggleDevShortcuts:
                SavePreferences(_preferences with { DevShortcuts = !_preferences.DevShortcuts });
                break;
            case MenuAction.SwitchEdition:
                var other = OtherEdition;
                if (other is null || !other.IsAvailable) break;
                _audio?.Play(0, true);
                ResetEntrySnapshot();
                // An edition that is not cached yet goes through the startup
                // dialog.
                if (other.Availability != EditionAvailability.Ready)
                    _inStartup = true;
                ActivateEdition(other);
                break;
            case MenuAction.OpenLevelEditor:
                if (_session is null) break;
                _audio?.Play(0, true);
                _inStartup = false;
                OpenEditor();
                break;
            case MenuAction.PlayCustomLevels:
                if (_session is null) break;
                _audio?.Play(0, true);
                _inStartup = false;
                OpenEditor();
                _editorScreen!.OpenPlayBrowser();
                break;
            case MenuAction.OpenRomSetup:
                _audio?.Play(0, true);
                ResetEntrySnapshot();
                // A new dialog for a fresh choice; the running session stays
                // underneath until the new cartridge is really installed.
                RefreshEditions();
                // Opening ROM setup keeps the session loaded but hands input and drawing to the
                // dialog, reset to ask for a cartridge.
                _inStartup = true;
                _startupMenu?.ResetToNeedsRom();
                Window.Title = "King's Valley I - ROM Setup";
                break;
            case MenuAction.Quit:
                Exit();
                break;
        }
    }

    /// <summary>
    /// True in live lab play outside door transitions, when the stage track should already be
    /// playing.
    /// </summary>
    private bool StageMusicExpected =>
        _lab && !_attractDemo && _session != null && !_session.DoorTransitionActive;

    // Each option change writes the preferences at once, without a follow-up
    // confirmation.
    private void SavePreferences(UserPreferences next)
    {
        _preferences = next;
        _preferences.Save(_cacheRoot);
    }

    // A state that no longer fits the session (another cartridge, a damaged
    // file) is refused and logged; otherwise play resumes from it.
    private void RestoreRun(SessionSaveState state, string what)
    {
        var session = _session!;
        try
        {
            session.RestoreSaveState(state);
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            Console.WriteLine($"[SaveState] {what} not restored: {error.Message}");
            return;
        }
        _systemMenu.Close();
        _titlePhase = TitlePhase.None;
        _lab = true;
        // The hold is cleared so the restored run steps on the very next frame.
        _stepHold = 0;
        DispatchAudio();
        Refresh();
    }

    // The slot thumbnails are the captured game pictures, drawn on their cards
    // and dimmed outside the main pause page.
    private void DrawSaveThumbnails(NativeViewport viewport)
    {
        if (_help.IsOpen || !PauseMenuRenderer.ShowsThumbnails(_systemMenu))
            return;
        var tint = _systemMenu.Phase == SystemMenuPhase.Main ? MonoGameColor.White : new MonoGameColor(110, 110, 110);
        for (var slot = 1; slot <= 3; slot++)
        {
            var texture = _saveThumbnails[slot - 1];
            if (texture is null)
                continue;
            var rect = PauseMenuRenderer.ThumbnailRect(slot);
            _batch!.Draw(texture,
                new MonoGameRectangle(viewport.X + rect.X * viewport.Scale, viewport.Y + rect.Y * viewport.Scale,
                    rect.Width * viewport.Scale, rect.Height * viewport.Scale),
                tint);
        }
    }
    // Every pad button, for the any-button checks.
    private static readonly MonoGameInput.Buttons[] AllButtons = Enum.GetValues<MonoGameInput.Buttons>();

    /// <summary>
    /// The title flow runs None, KonamiLogo, TitleScreen, Starting, then back to None when play or
    /// the demo begins.
    /// </summary>
    private enum TitlePhase
    {
        None,
        KonamiLogo,
        TitleScreen,
        Starting
    }
}
