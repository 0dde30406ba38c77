/*
 * Runs the level editor screen: each Update reads the keyboard, mouse and gamepad and sends them
 * either to the open dialog (browser, unsaved-changes prompt or level map) or to the canvas and
 * the LevelEditor it wraps. It then ticks the timed recovery copy and revalidates the level
 * whenever the editor's Level reference has changed. Draw paints the docks, toolbar, issue list
 * and dialogs onto a logical render target 300 pixels high whose width follows the window, copies
 * it scaled to the window, and then redraws the room view and the room and level pictures at
 * window resolution so they stay crisp. Clickable areas are collected into _panelHits while
 * drawing and read back by the next Update, so hit testing uses the areas of the last frame drawn.
 * Commands that would replace unsaved work go through Guard, and the textures for rooms, tiles,
 * thumbnails and map rooms are cached by level reference and size and disposed when the browser or
 * map closes, or in Dispose.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using KingsValley1.Editor;
using KingsValley1.Extraction.Presentation;
using KingsValley1.Extraction.Stages;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Garmetix.MsxGraphics.Video;

namespace KingsValley1.Desktop;

/// <summary>
/// Graphical level editor. Rooms keep their original 256 x 192 pixel size, and the whole
/// screen is drawn on one pixelated logical canvas.
/// </summary>
internal sealed class LevelEditorScreen : IDisposable
{
    /// <summary>
    /// At most one dialog is open at a time; while it is not None, Update sends keys to
    /// HandleModalKeys instead of HandleKeys, and Draw paints the dialog over the workspace after
    /// clearing the workspace's click areas.
    /// </summary>
    enum Modal { None, Browser, UnsavedPrompt, Map }

    /// <summary>
    /// Decides how a browser row's Path is read: a file path for Level, the pyramid index as an
    /// invariant-culture number for Pyramid, and an empty string for NewLevel.
    /// </summary>
    enum RowKind { NewLevel, Level, Pyramid }

    /// <summary>One entry in the browser.</summary>
    sealed record BrowserRow(RowKind Kind, string Label, string Path);

    /// <summary>
    /// Rebuilt by OpenBrowser; _browserCursor indexes into it and is clamped whenever the list
    /// changes.
    /// </summary>
    IReadOnlyList<BrowserRow> _rows = [];
    int _browserCursor;
    /// <summary>
    /// Counted in lines of the current layout: list rows in list view, rows of two cards in card
    /// view, so switching views runs KeepCursorVisible to convert it.
    /// </summary>
    int _browserScroll;
    /// <summary>
    /// While set, the next newly pressed key either deletes the highlighted level (Y) or cancels
    /// the deletion; no other browser key is handled that frame.
    /// </summary>
    bool _confirmDelete;
    bool _cardView = true;
    /// <summary>
    /// Set only by OpenPlayBrowser; it hides the NEW and GAME PYRAMID rows, makes ENTER play
    /// instead of open, and makes closing the browser leave the screen through ExitRequested.
    /// </summary>
    bool _playMode;
    bool _draggingScrollbar;
    /// <summary>
    /// The scrollbar track as last drawn, in logical coordinates; HandleBrowserMouse uses it to
    /// start and follow a drag.
    /// </summary>
    Rectangle _scrollTrack;

    /// <summary>
    /// Cached per browser row. Level is null when the file could not be read, Thumbnail is null
    /// when neither real art nor a schematic could be made, and Detail is extra text for the
    /// details panel.
    /// </summary>
    sealed record BrowserEntry(CustomLevel? Level, Texture2D? Thumbnail, string Detail);
    /// <summary>
    /// Rows per list page, used for drawing, PAGE UP/DOWN steps and scrolling in list view.
    /// </summary>
    const int BrowserRows = 20;

    // Card view: two columns of large thumbnails, up to four visible at once.
    const int CardColumns = 2;
    const int CardRows = 2;
    /// <summary>
    /// Two 212-wide cards with a 4-pixel gap take 432 logical pixels, after which DrawBrowser
    /// places the scrollbar.
    /// </summary>
    const int CardWidth = 212;
    const int CardHeight = 112;
    const int ThumbWidth = 204;
    const int ThumbHeight = 86;
    const int ScrollbarWidth = 7;
    /// <summary>
    /// Keyed by "Kind|Path", the same key DetailPicture and DeleteHighlighted use; its thumbnails
    /// are disposed when the browser closes or the row is deleted.
    /// </summary>
    readonly Dictionary<string, BrowserEntry> _entries = [];
    /// <summary>
    /// Large detail pictures for the browser, under the same keys as _entries; a null result is
    /// cached too, so a level that cannot be drawn is not rebuilt every frame.
    /// </summary>
    readonly Dictionary<string, Texture2D?> _pictures = [];

    /// <summary>
    /// The logical canvas is always this many pixels high, so every layout constant below is
    /// measured against 300 rows.
    /// </summary>
    public const int LogicalHeight = 300;

    // The logical height is fixed so pointer coordinates stay comparable; the width
    // follows the window so the panels keep their size and nothing is stretched.
    public const int MinLogicalWidth = 480;
    public const int MaxLogicalWidth = 800;
    /// <summary>
    /// Changed only by Resize, which also recreates the render target to match.
    /// </summary>
    int _logicalWidth = MinLogicalWidth;

    readonly RoomViewerSession _session;
    readonly CustomLevelStore _store;
    readonly ValidationContext _context;
    /// <summary>
    /// Terrain tile ids offered in the tile palette and cycled by TAB, the wheel and the pad
    /// shoulders.
    /// </summary>
    readonly IReadOnlyList<int> _palette;
    LevelEditor _editor;
    string? _path;
    /// <summary>
    /// Validator output for the current level, with reach hints appended when they belong to the
    /// same level.
    /// </summary>
    IReadOnlyList<LevelIssue> _issues = [];
    /// <summary>
    /// The level reference _issues were computed for; Update revalidates only when the editor's
    /// Level is a different instance, and RunReachabilityHints sets this to null to force a
    /// rebuild.
    /// </summary>
    CustomLevel? _validated;
    /// <summary>
    /// The cell of the current room under the mouse, the pad cursor or the last issue jump; paste,
    /// F6 testing and the status bar fall back to it when the mouse is off the canvas.
    /// </summary>
    Point? _hover;
    /// <summary>
    /// Index of the issue last jumped to; -1 means none, so the first N or CHECK goes to issue 0.
    /// </summary>
    int _issueCursor = -1;
    bool _grid = true;
    string _message = "";
    KeyboardState _previousKeys;
    MouseState _previousMouse;

    /// <summary>
    /// Counted in Update calls, not in time; TickRecovery writes a recovery copy once this many
    /// calls have passed since the last flush.
    /// </summary>
    const int RecoveryIntervalFrames = 900;
    public event Action<CustomLevel>? PlayRequested;
    public event Action<CustomLevel>? TestRequested;
    /// <summary>
    /// Raised with the level, the room and a start position in pixels: cell X times 8 and one row
    /// above the cell times 8.
    /// </summary>
    public event Action<CustomLevel, int, int, int>? TestFromRequested;
    public event Action? ExitRequested;
    Modal _modal = Modal.None;
    string _pendingWhat = "";
    /// <summary>
    /// The command parked by Guard while the unsaved-changes prompt is open; RunPending clears it
    /// before running it.
    /// </summary>
    Action? _pendingAction;
    long _frames;
    /// <summary>
    /// The _frames value at the last flush attempt, whether or not anything was written.
    /// </summary>
    long _lastRecoveryFrame;
    /// <summary>
    /// The level instance last written as a recovery copy, so the same unchanged level is not
    /// written again; cleared when recovery is cleared.
    /// </summary>
    CustomLevel? _recovered;

    readonly GraphicsDevice _device;
    readonly PixelFont _font;
    readonly Func<int, Texture2D?> _mummyTexture;
    /// <summary>
    /// Keyed by template pyramid and tile id, because the same tile id is drawn from a different
    /// pyramid's tile set when another pyramid is the template.
    /// </summary>
    readonly Dictionary<(int Pyramid, int MapId), Texture2D> _tileTextures = [];
    readonly Dictionary<(int Pyramid, int MapId), Color[]> _tilePixels = [];
    RenderTarget2D _target;
    Rectangle _screen = new(0, 0, MinLogicalWidth, LogicalHeight);
    /// <summary>
    /// Rebuilt on every Draw in drawing order and read by ClickPanel on the following Update; the
    /// first rectangle containing the pointer wins.
    /// </summary>
    readonly List<(Rectangle Rect, Action Click)> _panelHits = [];
    /// <summary>
    /// Named logical rectangles for ResolveDemoTarget, looked up case-insensitively and rebuilt
    /// each Draw.
    /// </summary>
    readonly Dictionary<string, Rectangle> _demoTargets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reach-analysis warnings for _hintedLevel; WithHints appends them only while that same level
    /// instance is being edited.
    /// </summary>
    IReadOnlyList<LevelIssue> _hints = [];
    bool _help;
    /// <summary>
    /// The cell marked by the last issue jump; Update clears it once the level changes.
    /// </summary>
    Point? _flash;
    /// <summary>
    /// One target pixel measured in room pixels, set by DrawLevelView to 1 / scale so outlines stay
    /// one pixel thick at any zoom.
    /// </summary>
    float _px = 1f;
    /// <summary>
    /// The pointer in logical canvas coordinates; it starts at (-1, -1) so no button looks hot
    /// before the mouse is read.
    /// </summary>
    Point _pointer = new(-1, -1);
    CustomLevel? _hintedLevel;
    /// <summary>
    /// Frame numbers passed to ExitDoorTiles: the entry door is drawn with the open frame and every
    /// other door with the closed one.
    /// </summary>
    const int ClosedDoorFrame = 0;
    const int OpenDoorFrame = 2;
    const int MapGap = 4;
    /// <summary>
    /// Null shows the level being edited; a number shows that game pyramid, counted from 0.
    /// </summary>
    int? _mapPyramid;
    /// <summary>
    /// One room texture per room of _mapLevel, rebuilt only when the shown level instance changes.
    /// </summary>
    readonly List<Texture2D> _mapRooms = [];
    CustomLevel? _mapLevel;
    /// <summary>
    /// Pad repeat timing in Update calls: a held direction moves once on the first call, then on
    /// call 20, 25, 30 and so on (more than 15 calls held, and then every 5th).
    /// </summary>
    const int RepeatDelay = 15;
    const int RepeatInterval = 5;
    /// <summary>
    /// A stick axis must pass half of its range in either direction before it counts as a
    /// direction.
    /// </summary>
    const float StickThreshold = 0.5f;
    GamePadState _previousPad;
    /// <summary>
    /// True while the pad drives the cursor; any mouse movement clears it through MouseTookOver.
    /// </summary>
    bool _padActive;
    /// <summary>
    /// The pad cursor's cell, kept within columns 0 to 31 and rows 1 to 22; it starts near the
    /// middle of the room.
    /// </summary>
    Point _padCursor = new(16, 11);
    int _padHeld;
    /// <summary>
    /// Marks a stroke started by pad A or B, so the stroke ends once both buttons are released and
    /// not on a mouse release.
    /// </summary>
    bool _padStroke;

    /// <summary>
    /// Thumbnails and level art skip the top 8 pixel rows of a room and keep the next 168 rows (8
    /// to 175).
    /// </summary>
    const int ThumbTop = 8;
    const int ThumbRows = 176 - ThumbTop;
    const int ThumbGap = 4;
    /// <summary>
    /// Room thumbnail boxes gathered while the right dock is drawn, redrawn sharp by DrawSharpRooms
    /// and then cleared.
    /// </summary>
    readonly List<(int Room, Rectangle Box)> _sharpRooms = [];

    const int RoomWidth = 256;
    const int RoomHeight = 192;
    /// <summary>
    /// Top of the room view area in logical pixels; DrawPrompt also uses it as the base height of
    /// the prompt box.
    /// </summary>
    const int ViewTop = 54;
    /// <summary>
    /// Also the horizontal margin DrawBrowser takes off the logical width for the browser box.
    /// </summary>
    const int IssuesHeight = 24;
    /// <summary>
    /// Full-size room textures indexed by room; they grow as rooms are added and are rebuilt by
    /// RefreshRoomTextures when their level instance differs.
    /// </summary>
    readonly List<Texture2D> _roomTextures = [];
    /// <summary>
    /// The level instance each room texture was built from, parallel to _roomTextures; a null entry
    /// forces a rebuild.
    /// </summary>
    readonly List<CustomLevel?> _roomTextureLevels = [];
    /// <summary>
    /// The palette-mapped pixels behind each room texture, kept so thumbnails can be made without
    /// reading back from the GPU; an empty array means not built yet.
    /// </summary>
    readonly List<Color[]> _roomPixels = [];
    /// <summary>
    /// One crisp thumbnail per room, reused only while both the level instance and the requested
    /// size match.
    /// </summary>
    readonly Dictionary<int, (CustomLevel Level, int Width, int Height, Texture2D Texture)> _roomThumbnails = [];
    sealed record LevelArt(Color[] Pixels, int Width, int Height);
    /// <summary>
    /// Keyed by reference, so two equal but separate level instances get separate art; a null value
    /// records that a level cannot be drawn.
    /// </summary>
    readonly Dictionary<CustomLevel, LevelArt?> _art = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Window-resolution pictures per level and pixel size, made by SharpTexture and disposed by
    /// ClearSharpPictures.
    /// </summary>
    readonly Dictionary<(CustomLevel, int, int), Texture2D> _sharp = [];
    /// <summary>
    /// Pictures requested by the browser during the logical pass, drawn at window resolution by
    /// DrawSharpPictures at the end of Draw.
    /// </summary>
    readonly List<(CustomLevel Level, Rectangle Box)> _sharpQueue = [];
    /// <summary>
    /// When set, every room is shown side by side in the view instead of only the current one.
    /// </summary>
    bool _wholeLevel;
    (int Room, Point Cell)? _pointerCell;

    /// <summary>
    /// Both docks are 106 logical pixels wide and run from y 40 to 287, just above the status bar
    /// at 289.
    /// </summary>
    const int DockWidth = 106;
    const int DockTop = 40;
    const int DockBottom = 287;
    /// <summary>
    /// Chooses what the toolbox shows: the object list when true, the tile palette when false.
    /// </summary>
    bool _objectsCategory;

    const int StatusY = 289;

    /// <summary>Colours for the schematic thumbnail's pixel kinds.</summary>
    static readonly Color[] SchematicColors =
    [
        Color.Transparent, new(14, 20, 34), new(111, 182, 216), new(200, 145, 60), new(140, 150, 180),
        new(190, 120, 255), new(155, 227, 123), new(255, 90, 90), new(255, 211, 78), new(245, 245, 245),
    ];

    /// <summary>
    /// Panel, button and highlight colours shared by every drawing helper below.
    /// </summary>
    static readonly Color PanelFill = new(16, 16, 40);
    static readonly Color PanelBorder = new(70, 70, 140);
    static readonly Color Accent = new(255, 220, 80);
    static readonly Color Dim = new(150, 150, 170);
    static readonly Color ErrorColor = new(255, 80, 80);
    static readonly Color WarningColor = new(255, 170, 60);
    static readonly Color GridColor = Color.White * 0.09f;
    static readonly Color GridMajorColor = Color.White * 0.16f;
    static readonly Color EntryColor = new(120, 230, 120);
    static readonly Color PreviewTint = Color.White * 0.45f;

    /// <summary>
    /// Spans 247 logical rows; the right dock is computed per frame because its X depends on the
    /// current logical width.
    /// </summary>
    static readonly Rectangle LeftDock = new(2, DockTop, DockWidth, DockBottom - DockTop);

    static readonly Color ButtonFill = new(26, 30, 62);
    static readonly Color ButtonHot = new(46, 52, 100);
    static readonly Color ButtonOff = new(18, 20, 36);
    static readonly Color SelectedFill = new(72, 60, 18);
    static readonly Color TestFill = new(25, 111, 57);
    static readonly Color SectionFill = new(34, 40, 82);
    static readonly Color SectionText = new(197, 215, 239);
    static readonly Color DoorColor = new(120, 200, 255);

    public LevelEditorScreen(
        GraphicsDevice device, PixelFont font, RoomViewerSession session,
        string cacheRoot, Func<int, Texture2D?> mummyTexture)
    {
        // The editor keeps these references for its lifetime; only the render target and textures
        // it creates itself are disposed in Dispose.
        _device = device;
        _font = font;
        _session = session;
        _mummyTexture = mummyTexture;
        _store = new CustomLevelStore(cacheRoot);
        // Validation limits come from the session: its pyramid count, the tiles it can draw and
        // its mummy limit.
        _context = new ValidationContext(session.PyramidCount, session.DrawableTiles, session.MaxMummies);
        // Every terrain tile the session knows is paintable here.
        _palette = session.TerrainTiles;
        // The editor starts on a converted copy of game pyramid 01 so it always has a level, even
        // if a recovery copy replaces it below.
        _editor = new LevelEditor(FromPyramid(0));
        // The target starts at the minimum width; the first Update's Resize replaces it if the
        // window calls for a wider canvas.
        _target = new RenderTarget2D(device, LogicalWidth, LogicalHeight);

        // A restored recovery copy has already set its own message, so the default greeting is
        // skipped.
        if (RestoredRecovery = TryRestoreRecovery())
        {
            return;
        }

        Say("Opened pyramid 01 as a new level. F1 shows the keys, CTRL+O the levels.");
    }

    public LevelEditor Editor => _editor;
    /// <summary>
    /// Set once in the constructor so the caller can tell whether unsaved work was brought back.
    /// </summary>
    public bool RestoredRecovery { get; }
    public string? Path => _path;
    int LogicalWidth => _logicalWidth;

    /// <summary>
    /// The edition follows the loaded game data and decides compatibility, blank-level templates
    /// and the room limit.
    /// </summary>
    LevelEdition Edition => _session.IsExpanded ? LevelEdition.Expanded : LevelEdition.Cartridge;

    /// <summary>
    /// Converts a game pyramid into an editable level tagged with the current edition, the source
    /// data's SHA-1 and the pyramid index.
    /// </summary>
    CustomLevel FromPyramid(int pyramid) => LevelConverter.FromNative(_session.OriginalStage(pyramid), Edition, _session.SourceSha1, pyramid);

    public void ShowMessage(string message) => Say(message);

    /// <summary>
    /// Takes the current keyboard and mouse as the previous state, so keys or buttons already held
    /// when the screen takes over do not count as new presses on the next Update.
    /// </summary>
    public void ResyncInput()
    {
        _previousKeys = DemoInput.Keyboard();
        _previousMouse = DemoInput.Mouse();
    }

    /// <summary>
    /// Play mode is set before OpenBrowser so the row list leaves out the NEW and GAME PYRAMID
    /// rows.
    /// </summary>
    public void OpenPlayBrowser()
    {
        _playMode = true;
        OpenBrowser();
        Say("Pick a level to play. ENTER plays, ESC returns to the menu.");
    }

    void OpenGameBrowser()
    {
        OpenBrowser();
        // Moves the cursor to the first game pyramid row; with no pyramids the cursor stays where
        // OpenBrowser clamped it.
        int first = _rows.ToList().FindIndex(r => r.Kind == RowKind.Pyramid);
        if (first >= 0)
        {
            _browserCursor = first;
            KeepCursorVisible();
        }

        Say("The game's own pyramids: ENTER opens a copy to edit.");
    }

    public void OpenEditBrowser()
    {
        OpenBrowser();
        Say("Pick a level to edit: yours, a GAME PYRAMID (opens a copy) or a new one. ESC edits pyramid 01.");
    }

    /// <summary>
    /// Builds the row list in a fixed order: the NEW row (edit mode only), the saved levels from
    /// the store, then one row per game pyramid (edit mode only).
    /// </summary>
    void OpenBrowser()
    {
        var rows = new List<BrowserRow>();
        if (!_playMode)
        {
            rows.Add(new BrowserRow(RowKind.NewLevel, "NEW BLANK LEVEL", ""));
        }

        rows.AddRange(_store.List().Select(l => new BrowserRow(RowKind.Level, l.Name, l.Path)));
        if (!_playMode)
        {
            rows.AddRange(Enumerable.Range(0, _session.PyramidCount).Select(p =>
                new BrowserRow(RowKind.Pyramid, $"GAME PYRAMID {p + 1:00}", p.ToString(CultureInfo.InvariantCulture))));
        }

        _rows = rows;
        // Keeps the previous cursor position when it still fits; with no rows the cursor becomes
        // 0, which Highlighted treats as nothing highlighted.
        _browserCursor = Math.Clamp(_browserCursor, 0, Math.Max(0, rows.Count - 1));
        _confirmDelete = false;
        _modal = Modal.Browser;
    }

    /// <summary>
    /// Disposes every browser thumbnail, detail picture and window-resolution picture, because they
    /// are all rebuilt on demand the next time the browser opens.
    /// </summary>
    void CloseBrowser()
    {
        _modal = Modal.None;
        _confirmDelete = false;
        foreach (var entry in _entries.Values)
        {
            DisposeEntry(entry);
        }

        _entries.Clear();
        foreach (Texture2D? picture in _pictures.Values)
        {
            picture?.Dispose();
        }

        _pictures.Clear();
        ClearSharpPictures();
        // In play mode the browser is the whole screen, so closing it also leaves the editor.
        if (_playMode)
        {
            _playMode = false;
            ExitRequested?.Invoke();
        }
    }

    /// <summary>
    /// Null when the list is empty, or when the cursor is past the end.
    /// </summary>
    BrowserRow? Highlighted => _browserCursor < _rows.Count ? _rows[_browserCursor] : null;

    static int PyramidOf(BrowserRow row) => int.Parse(row.Path, CultureInfo.InvariantCulture);

    /// <summary>
    /// A blank level keeps the template pyramid of the level currently open, so its tiles match
    /// what the user was editing.
    /// </summary>
    CustomLevel BlankLevel() =>
        LevelTemplates.Blank(Edition, _session.SourceSha1, _editor.Level.TemplatePyramid, _session.PyramidCount, "New level");

    /// <summary>
    /// A level fits this session only when it was made from the same game data (same SHA-1 and
    /// edition), its template pyramid exists here and its room count is within the edition's limit.
    /// </summary>
    bool Compatible(CustomLevel level) =>
        level.SourceSha1 == _session.SourceSha1 && level.Edition == Edition &&
        level.TemplatePyramid < _session.PyramidCount && level.Rooms <= CustomLevel.MaxRoomsFor(Edition);

    static void DisposeEntry(BrowserEntry entry) => entry.Thumbnail?.Dispose();

    /// <summary>
    /// Loads and caches a row's level and thumbnail on first use. A blank or game-pyramid row is
    /// generated, a saved row is read from the store, and IO, format or permission errors leave the
    /// level null.
    /// </summary>
    BrowserEntry Entry(BrowserRow row)
    {
        string key = row.Kind + "|" + row.Path;
        if (_entries.TryGetValue(key, out var cached))
        {
            return cached;
        }

        CustomLevel? level = null;
        string detail = "";
        try
        {
            switch (row.Kind)
            {
                case RowKind.NewLevel:
                    level = BlankLevel();
                    break;
                case RowKind.Pyramid:
                    level = FromPyramid(PyramidOf(row));
                    detail = "THE GAME'S OWN LEVEL. ENTER OPENS A COPY";
                    break;
                default:
                    level = _store.Load(row.Path);
                    break;
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable level stays null and is shown as such.
        }

        // Real room art is preferred; the schematic is the fallback when the art cannot be drawn
        // (for example an incompatible level), and an unreadable level gets no thumbnail at all.
        var thumbnail = ArtThumbnail(level, ThumbWidth, ThumbHeight) ?? (level is null ? null : Schematic(LevelThumbnail.Of(level)));
        return _entries[key] = new BrowserEntry(level, thumbnail, detail);
    }

    /// <summary>
    /// Turns each schematic pixel kind into a colour by its index in SchematicColors.
    /// </summary>
    Texture2D? Schematic(LevelThumbnail? image)
    {
        if (image is null)
        {
            return null;
        }

        var texture = new Texture2D(_device, image.Width, image.Height);
        texture.SetData(image.Pixels.Select(p => SchematicColors[(int)p]).ToArray());
        return texture;
    }

    /// <summary>The real room art shrunk to fit a box, or null when it cannot be drawn.</summary>
    Texture2D? ArtThumbnail(CustomLevel? level, int maxWidth, int maxHeight)
    {
        // Incompatible levels are not drawn from this session's tiles; the caller falls back to a
        // schematic.
        if (level is null || !Compatible(level))
        {
            return null;
        }

        if (Art(level) is not { } art)
        {
            return null;
        }

        // Scales to fit both limits and keeps the aspect ratio; for a 2-room strip of 512 x 168 in
        // a 204 x 86 box, fit is 0.398, giving 204 x 66.
        float fit = Math.Min((float)maxWidth / art.Width, (float)maxHeight / art.Height);
        int width = Math.Max(1, (int)(art.Width * fit));
        int height = Math.Max(1, (int)(art.Height * fit));
        var texture = new Texture2D(_device, width, height);
        texture.SetData(Downscale(art.Pixels, art.Width, art.Height, width, height));
        return texture;
    }

    /// <summary>
    /// Order of work: read input, fit the canvas to the window, handle keys (dialog or canvas),
    /// mouse and pad, store this frame's input as the previous one, tick recovery, then revalidate
    /// if the level instance changed.
    /// </summary>
    public void Update(int backBufferWidth, int backBufferHeight)
    {
        var keys = DemoInput.Keyboard();
        var mouse = DemoInput.Mouse();
        Resize(backBufferWidth, backBufferHeight);

        if (_modal != Modal.None)
        {
            // Mouse and pad handling still run below while a dialog is open; each checks _modal
            // itself.
            HandleModalKeys(keys);
        }
        else
        {
            HandleKeys(keys);
        }

        HandleMouse(mouse);
        HandlePad();
        // Stored only after all handlers ran, so every edge test in this Update compares against
        // the previous Update.
        _previousKeys = keys;
        _previousMouse = mouse;
        TickRecovery();

        // Validation runs only when the editor holds a different level instance than the one last
        // checked, not on every frame.
        if (!ReferenceEquals(_validated, _editor.Level))
        {
            _issues = WithHints(LevelValidator.Validate(_editor.Level, _context));
            _validated = _editor.Level;
            // The issue marker belongs to the level it was jumped in.
            _flash = null;
        }
    }

    /// <summary>
    /// Pixel-perfect whole-number zoom when the window is large enough, otherwise the
    /// largest fractional fit so even a small split screen shows everything.
    /// </summary>
    internal static Rectangle ScreenArea(int width, int height, int logicalWidth)
    {
        // Example: a 1600 x 900 window with logical width 533 gives fit 3.0, so the whole-number
        // zoom 3 is used; a fit of 3.6 would not round down to 3 (less than 90 % of the fit), so
        // 3.6 is used.
        float fit = Math.Min((float)width / logicalWidth, (float)height / LogicalHeight);
        float integer = MathF.Floor(fit);
        // The whole-number zoom is taken only when it is at least 1 and loses no more than 10 % of
        // the fit; otherwise the fractional fit is used, but never below a quarter scale.
        float scale = integer >= 1f && integer >= fit * 0.9f ? integer : Math.Max(fit, 0.25f);
        int w = (int)(logicalWidth * scale);
        int h = (int)(LogicalHeight * scale);
        // The canvas is centred, leaving black bars on the sides that do not fill.
        return new Rectangle((width - w) / 2, (height - h) / 2, w, h);
    }

    /// <summary>
    /// The logical width for a window: fixed height, width from the window's own shape.
    /// Clamped so a very narrow split screen still has usable docks and a very wide
    /// window does not turn the tools into a postage stamp.
    /// </summary>
    internal static int LogicalWidthFor(int width, int height) =>
        height > 0 ? Math.Clamp((int)MathF.Round((float)LogicalHeight * width / height), MinLogicalWidth, MaxLogicalWidth)
            : MinLogicalWidth;

    /// <summary>
    /// Recreates the render target only when the logical width changes, but recomputes the screen
    /// rectangle every frame since the window may change size without changing its shape.
    /// </summary>
    void Resize(int backBufferWidth, int backBufferHeight)
    {
        int width = LogicalWidthFor(backBufferWidth, backBufferHeight);
        if (width != _logicalWidth)
        {
            _logicalWidth = width;
            _target.Dispose();
            _target = new RenderTarget2D(_device, width, LogicalHeight);
        }

        _screen = ScreenArea(backBufferWidth, backBufferHeight, width);
    }

    /// <summary>
    /// Inverse of the canvas-to-window mapping; points outside the canvas map to negative or
    /// too-large logical coordinates, which no panel rectangle contains.
    /// </summary>
    Point ToLogical(int x, int y) =>
        new((int)MathF.Floor((float)((x - _screen.X) * LogicalWidth) / _screen.Width),
            (int)MathF.Floor((float)((y - _screen.Y) * LogicalHeight) / _screen.Height));

    /// <summary>
    /// True only on the Update in which the key goes down.
    /// </summary>
    bool Pressed(KeyboardState keys, Keys key) => keys.IsKeyDown(key) && !_previousKeys.IsKeyDown(key);

    /// <summary>
    /// Canvas shortcuts. With CTRL held, only the CTRL commands are checked and the method returns,
    /// so CTRL+Z does not also toggle the whole-level view and CTRL+N does not also jump to the
    /// next issue.
    /// </summary>
    void HandleKeys(KeyboardState keys)
    {
        bool ctrl = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);

        if (ctrl)
        {
            if (Pressed(keys, Keys.Z))
            {
                // SHIFT+CTRL+Z redoes, as CTRL+Y does below.
                if (shift ? _editor.Redo() : _editor.Undo())
                {
                    Say(_editor.Status);
                }
            }

            if (Pressed(keys, Keys.Y) && _editor.Redo())
            {
                Say(_editor.Status);
            }

            if (Pressed(keys, Keys.S))
            {
                Save();
            }

            if (Pressed(keys, Keys.O))
            {
                OpenBrowser();
            }

            if (Pressed(keys, Keys.N))
            {
                Guard("start a new level", () => { Replace(BlankLevel(), null); Say("New blank level."); });
            }

            if (Pressed(keys, Keys.C))
            {
                _editor.Copy();
                Say(_editor.Status);
            }

            if (Pressed(keys, Keys.V))
            {
                PasteHere();
            }

            // INSERT, the main-keyboard plus key and the keypad plus all add a room; the matching
            // minus keys and DELETE remove one.
            if (Pressed(keys, Keys.Insert) || Pressed(keys, Keys.OemPlus) || Pressed(keys, Keys.Add))
            {
                _editor.AddRoom();
                Say(_editor.Status);
            }

            if (Pressed(keys, Keys.Delete) || Pressed(keys, Keys.OemMinus) || Pressed(keys, Keys.Subtract))
            {
                _editor.RemoveRoom();
                Say(_editor.Status);
            }

            return;
        }

        // Keys 1 to 5 pick the tools in the order shown in the help text.
        if (Pressed(keys, Keys.D1))
        {
            SetTool(EditorTool.Paint);
        }

        if (Pressed(keys, Keys.D2))
        {
            SetTool(EditorTool.Erase);
        }

        if (Pressed(keys, Keys.D3))
        {
            SetTool(EditorTool.Place);
        }

        if (Pressed(keys, Keys.D4))
        {
            SetTool(EditorTool.Select);
        }

        if (Pressed(keys, Keys.D5))
        {
            SetTool(EditorTool.Fill);
        }

        if (Pressed(keys, Keys.D))
        {
            // D only acts with a door selected; SHIFT+D turns the direction the other way.
            if (_editor.SelectedDoor is not null)
            {
                _editor.CycleDirection(shift ? -1 : 1);
                Say(_editor.Status);
            }
        }

        if (Pressed(keys, Keys.Tab))
        {
            CycleChoice(shift ? -1 : 1);
        }

        if (Pressed(keys, Keys.Left) || Pressed(keys, Keys.Q))
        {
            _editor.SetRoom(_editor.Room - 1);
        }

        if (Pressed(keys, Keys.Right) || Pressed(keys, Keys.E))
        {
            _editor.SetRoom(_editor.Room + 1);
        }

        // Without CTRL, DELETE and BACKSPACE remove the selected object, door or area.
        if (Pressed(keys, Keys.Delete) || Pressed(keys, Keys.Back))
        {
            _editor.DeleteSelection();
            Say(_editor.Status);
        }

        if (Pressed(keys, Keys.OemComma))
        {
            StepSelection(-1);
        }

        if (Pressed(keys, Keys.OemPeriod))
        {
            StepSelection(1);
        }

        if (Pressed(keys, Keys.G))
        {
            _grid = !_grid;
        }

        // Plain Z toggles the whole-level view; undo needs CTRL.
        if (Pressed(keys, Keys.Z))
        {
            ToggleWholeLevel();
        }

        if (Pressed(keys, Keys.N))
        {
            JumpToNextIssue();
        }

        if (Pressed(keys, Keys.H))
        {
            RunReachabilityHints();
        }

        if (Pressed(keys, Keys.M))
        {
            OpenMap();
        }

        if (Pressed(keys, Keys.F1))
        {
            _help = !_help;
        }

        // PAGE UP and PAGE DOWN step the template pyramid; OpenPyramid ignores out-of-range
        // numbers and asks before discarding edits.
        if (Pressed(keys, Keys.PageUp))
        {
            OpenPyramid(_editor.Level.TemplatePyramid - 1);
        }

        if (Pressed(keys, Keys.PageDown))
        {
            OpenPyramid(_editor.Level.TemplatePyramid + 1);
        }

        if (Pressed(keys, Keys.F5))
        {
            RequestTest();
        }

        if (Pressed(keys, Keys.F6))
        {
            RequestTestFromCursor();
        }

        // ESCAPE steps back one layer at a time: first the help panel, then any selection, and
        // only then leaving the editor.
        if (Pressed(keys, Keys.Escape))
        {
            if (_help)
            {
                _help = false;
                return;
            }

            if (_editor.SelectionArea is not null || _editor.SelectedObject is not null || _editor.SelectedDoor is not null)
            {
                _editor.ClearSelection();
                return;
            }

            LeaveEditor();
        }
    }

    /// <summary>
    /// Leaving the editor asks before discarding edits, like every other destructive command.
    /// </summary>
    void LeaveEditor()
    {
        // Recovery is cleared only once leaving is confirmed (or there was nothing unsaved), so a
        // cancelled prompt keeps the recovery copy.
        Guard("leave the editor", () => { _store.ClearRecovery(); ExitRequested?.Invoke(); });
    }

    /// <summary>
    /// Works out where the pointer is before anything else, so hover, status bar and placement
    /// preview reflect this frame; press edges come from comparing with the previous mouse state.
    /// </summary>
    void HandleMouse(MouseState mouse)
    {
        MouseTookOver(mouse);

        var logical = ToLogical(mouse.X, mouse.Y);
        _pointer = logical;
        // Over a dialog, the canvas under it is not considered, so hover and placement preview
        // stop.
        _pointerCell = _modal != Modal.None ? null : CellAt(mouse.X, mouse.Y);
        // _hover only holds cells of the current room; a cell in another shown room stays in
        // _pointerCell only.
        _hover = _pointerCell is { } hovered && hovered.Room == _editor.Room ? hovered.Cell : null;
        bool left = mouse.LeftButton == ButtonState.Pressed;
        bool right = mouse.RightButton == ButtonState.Pressed;
        bool leftDown = left && _previousMouse.LeftButton != ButtonState.Pressed;
        bool rightDown = right && _previousMouse.RightButton != ButtonState.Pressed;

        // The browser handles wheel, scrollbar and clicks itself; other dialogs only take left
        // clicks on their buttons.
        if (_modal == Modal.Browser)
        {
            HandleBrowserMouse(mouse, logical, left, leftDown);
            return;
        }

        if (_modal != Modal.None)
        {
            if (leftDown)
            {
                ClickPanel(logical);
            }

            return;
        }

        // Wheel up goes to the previous tile or object, wheel down to the next.
        int wheel = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
        if (wheel != 0)
        {
            CycleChoice(wheel > 0 ? -1 : 1);
        }

        // While a stroke is active, every move is fed to the editor until both buttons are up, and
        // no new press starts.
        if (_editor.StrokeActive)
        {
            if (_pointerCell is { } over)
            {
                _editor.PointerMove(
                over.Room == _editor.Room ? over.Cell.X : (over.Room > _editor.Room ? 31 : 0),
                over.Cell.Y);
            }

            if (!left && !right)
            {
                _editor.PointerUp();
                Say(_editor.Status);
            }

            return;
        }

        if (!leftDown && !rightDown)
        {
            return;
        }

        // A press on another room's cell first makes that room current and then starts the stroke
        // there; a right press passes true to the editor as the erase flag.
        if (_pointerCell is { } down)
        {
            if (down.Room != _editor.Room)
            {
                _editor.SetRoom(down.Room);
                _hover = down.Cell;
            }

            _editor.PointerDown(down.Cell.X, down.Cell.Y, rightDown);
            return;
        }

        // A press off the canvas is a panel click only with the left button; a right press there
        // does nothing.
        if (leftDown)
        {
            ClickPanel(logical);
        }
    }

    /// <summary>Selects a tool and jumps to the matching toolbox category.</summary>
    void SetTool(EditorTool tool)
    {
        // Place switches the toolbox to objects and Paint to tiles; Select, Fill and Erase keep
        // whichever category is showing.
        _editor.Tool = tool;
        if (tool == EditorTool.Place)
        {
            _objectsCategory = true;
        }
        else if (tool == EditorTool.Paint)
        {
            _objectsCategory = false;
        }

        Say(tool switch
        {
            EditorTool.Paint => "Paint: left button paints the chosen tile, right button erases.",
            EditorTool.Erase => "Erase: clears terrain and removes objects.",
            EditorTool.Place => "Place: click to add the chosen object. TAB or the wheel picks another.",
            EditorTool.Fill => "Fill: click to fill a region of equal tiles with the chosen tile.",
            _ => "Select: drag objects or doors, or drag on empty cells to select an area.",
        });
    }

    /// <summary>
    /// TAB and the wheel cycle the current tile or placeable object. Cycling a tile
    /// outside painting and filling switches to the paint tool.
    /// </summary>
    void CycleChoice(int delta)
    {
        // In place mode the cycle runs over the placeable kinds. The double modulo wraps negative
        // steps: with 5 kinds, index 0 and delta -1 gives ((-1 % 5) + 5) % 5 = 4, the last kind;
        // an unknown current kind (index -1) stepped by +1 gives kind 0.
        if (_editor.Tool == EditorTool.Place)
        {
            var kinds = _editor.PlaceableKinds;
            int index = kinds.ToList().IndexOf(_editor.PlaceKind);
            _editor.PlaceKind = kinds[((index + delta) % kinds.Count + kinds.Count) % kinds.Count];
            return;
        }

        // Nothing to cycle with an empty palette, and this also avoids a modulo by zero below.
        if (_palette.Count == 0)
        {
            return;
        }

        // Same wrap for tiles; a paint tile missing from the palette has index -1, so stepping
        // forward lands on the first palette entry.
        int tileIndex = _palette.ToList().IndexOf(_editor.PaintTile);
        _editor.PaintTile = (byte)_palette[((tileIndex + delta) % _palette.Count + _palette.Count) % _palette.Count];
        // Choosing a tile while selecting, placing or erasing switches to painting so the choice
        // takes effect at once.
        if (_editor.Tool is not (EditorTool.Paint or EditorTool.Fill))
        {
            _editor.Tool = EditorTool.Paint;
        }
    }

    /// <summary>Steps the selected object's variant or a door's destination; else the placed one.</summary>
    void StepSelection(int delta)
    {
        // Order of precedence: a selected object's variant, then a selected door's destination
        // (bounded by the pyramid count), then the variant of the object about to be placed; with
        // none of these the keys do nothing and no status is shown.
        if (_editor.SelectedObject is not null)
        {
            _editor.CycleVariant(delta);
        }
        else if (_editor.SelectedDoor is not null)
        {
            _editor.CycleDestination(delta, _session.PyramidCount);
        }
        else if (_editor.Tool == EditorTool.Place)
        {
            _editor.CyclePlaceVariant(delta);
        }
        else
        {
            return;
        }

        Say(_editor.Status);
    }

    /// <summary>
    /// Jumping moves to the issue's room and marks its cell.
    /// </summary>
    void JumpToNextIssue()
    {
        // Steps to the next issue and wraps; from -1 it goes to issue 0, and a cursor left over
        // from a longer list still wraps into range through the modulo.
        if (_issues.Count == 0)
        {
            Say("No problems found.");
            return;
        }

        JumpToIssue((_issueCursor + 1) % _issues.Count);
    }

    void JumpToIssue(int index)
    {
        // Out-of-range indexes are ignored, which protects clicks on an issue list that has since
        // shrunk.
        if (index < 0 || index >= _issues.Count)
        {
            return;
        }

        _issueCursor = index;
        LevelIssue issue = _issues[_issueCursor];
        // The room switches first so the hover and flash marks below are drawn in the issue's
        // room.
        _editor.SetRoom(issue.Room);
        _hover = new Point(issue.CellX, issue.CellY);
        _flash = new Point(issue.CellX, issue.CellY);
        Say($"{_issueCursor + 1}/{_issues.Count}: {issue.Message}");
    }

    /// <summary>
    /// Only errors block a test run; warnings and reach hints do not.
    /// </summary>
    void RequestTest()
    {
        if (LevelValidator.HasErrors(_issues))
        {
            Say("Fix the errors before testing. N jumps to the next one.");
            return;
        }

        TestRequested?.Invoke(_editor.Level);
    }

    /// <summary>
    /// Tests the level from the cell under the mouse: a room view is used when the
    /// cursor was over the game canvas, otherwise the last hovered cell is used.
    /// </summary>
    void RequestTestFromCursor()
    {
        (int Room, Point Cell)? cell = _pointerCell ?? (_hover is { } hovered ? (_editor.Room, hovered) : null);
        // With neither the mouse over the canvas nor a remembered hover cell there is no start
        // point.
        if (cell is not { } point)
        {
            Say("Point at a cell, then F6 tests from there.");
            return;
        }

        if (LevelValidator.HasErrors(_issues))
        {
            Say("Fix the errors before testing. N jumps to the next one.");
            return;
        }

        // The mouse cell wins over the hover cell, and it may be in another room of the
        // whole-level view.
        TestFromCursor(point.Room, point.Cell);
    }

    /// <summary>Starts a test from a specific cell of a room.</summary>
    internal void TestFromCursor(int room, Point cell) =>
        TestFromRequested?.Invoke(_editor.Level, room, cell.X * 8, (cell.Y - 1) * 8);

    /// <summary>
    /// The store returns the path it wrote, which becomes the document's path. On an IO, permission
    /// or format error the level stays dirty and the message shows why, which PromptSave relies on.
    /// </summary>
    void Save()
    {
        try
        {
            _path = _store.Save(_editor.Level, _path);
            _editor.MarkSaved();
            // The recovery copy is dropped only after the real save succeeded.
            _store.ClearRecovery();
            _recovered = null;
            Say("Saved " + System.IO.Path.GetFileName(_path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Say("Save failed: " + exception.Message);
        }
    }

    /// <summary>Pastes the clipboard where the cursor is, or where the selection started.</summary>
    void PasteHere()
    {
        // The hover cell wins; without one, the top-left of the selected area is used.
        Point? target = _hover ??
            (_editor.SelectionArea is { } area ? new Point(area.X, area.Y) : null);
        if (_editor.Clipboard is null)
        {
            Say("Nothing copied yet. Select an area and press CTRL+C.");
            return;
        }

        // A missing target and a paste the editor refuses produce the same hint.
        if (target is not { } at || !_editor.Paste(at.X, at.Y))
        {
            Say("Point at a cell in the room to paste.");
            return;
        }

        Say(_editor.Status);
    }

    /// <summary>
    /// Out-of-range pyramids return before Guard, so PAGE UP on the first pyramid never raises the
    /// prompt.
    /// </summary>
    void OpenPyramid(int pyramid)
    {
        if (pyramid < 0 || pyramid >= _session.PyramidCount)
        {
            return;
        }

        Guard("open another pyramid", () =>
        {
            Replace(FromPyramid(pyramid), null);
            Say($"Opened pyramid {pyramid + 1:00} as a new level. CTRL+S saves a copy.");
        });
    }

    /// <summary>
    /// Swaps in a new LevelEditor for the level while keeping the chosen tool and paint tile. The
    /// issue cursor resets here and Update clears the flash mark once it sees the new level
    /// instance. keepRecovery is used only when the level being loaded is itself the recovery copy.
    /// </summary>
    void Replace(CustomLevel level, string? path, bool keepRecovery = false)
    {
        if (!keepRecovery)
        {
            _store.ClearRecovery();
            _recovered = null;
        }

        var tool = _editor.Tool;
        var tile = _editor.PaintTile;
        _editor = new LevelEditor(level) { Tool = tool, PaintTile = tile };
        _path = path;
        _issueCursor = -1;
    }

    /// <summary>
    /// The message stays in the status bar until the next Say replaces it.
    /// </summary>
    void Say(string message) => _message = message;

    /// <summary>
    /// Releases every GPU resource the screen created: the render target, room and tile textures,
    /// browser thumbnails and pictures, window-resolution pictures and map rooms.
    /// </summary>
    public void Dispose()
    {
        _target.Dispose();
        ReleaseRoomTextures();
        foreach (Texture2D texture in _tileTextures.Values)
        {
            texture.Dispose();
        }

        foreach (var entry in _entries.Values)
        {
            DisposeEntry(entry);
        }

        foreach (Texture2D? picture in _pictures.Values)
        {
            picture?.Dispose();
        }

        ClearSharpPictures();
        ReleaseMapRooms();
    }

    /// <summary>Where a named demo target currently is, in full-screen pixels.</summary>
    internal Point? ResolveDemoTarget(string target)
    {
        // "cell:x,y" names a cell of the current room; the result is that cell's centre in window
        // pixels.
        if (target.StartsWith("cell:", StringComparison.Ordinal))
        {
            // Level-map target for a specific cell; the room must currently be shown.
            var parts = target[5..].Split(',');
            int x = int.Parse(parts[0]);
            int y = int.Parse(parts[1]);
            // No point is returned when the current room is not among the rooms shown.
            if (_editor.Room < FirstShownRoom || _editor.Room >= FirstShownRoom + ShownRooms)
            {
                return null;
            }

            var (origin, scale) = ScreenView();
            // Adds 4 to reach the middle of the 8-pixel cell; for room offset 0, cell (3, 5) is at
            // room pixel (28, 44) before scaling and moving by the view origin.
            float px = ((_editor.Room - FirstShownRoom) * RoomWidth + x * 8 + 4) * scale + origin.X;
            float py = (y * 8 + 4) * scale + origin.Y;
            return new Point((int)MathF.Round(px), (int)MathF.Round(py));
        }

        // Any other name must be a rectangle recorded during the last Draw.
        if (!_demoTargets.TryGetValue(target, out var rect))
        {
            return null;
        }

        // The width ratio is used for both axes when converting logical to window pixels.
        float toScreen = (float)_screen.Width / LogicalWidth;
        return new Point(
            (int)MathF.Round(_screen.X + rect.Center.X * toScreen),
            (int)MathF.Round(_screen.Y + rect.Center.Y * toScreen));
    }

    /// <summary>
    /// Runs the action at once on a clean document; otherwise stores it with a description for the
    /// prompt text and opens the unsaved-changes prompt, which runs or drops it later.
    /// </summary>
    void Guard(string what, Action action)
    {
        if (!_editor.IsDirty)
        {
            action();
            return;
        }

        _pendingAction = action;
        _pendingWhat = what;
        _modal = Modal.UnsavedPrompt;
    }

    /// <summary>
    /// Sends keys to the open dialog; the browser is the remaining case because Update calls this
    /// only while a dialog is open.
    /// </summary>
    void HandleModalKeys(KeyboardState keys)
    {
        if (_modal == Modal.UnsavedPrompt)
        {
            HandlePromptKeys(keys);
            return;
        }

        if (_modal == Modal.Map)
        {
            HandleMapKeys(keys);
            return;
        }

        HandleBrowserKeys(keys);
    }

    /// <summary>
    /// S or ENTER saves, D discards, ESCAPE or C cancels; only one of them acts per frame because
    /// of the early returns.
    /// </summary>
    void HandlePromptKeys(KeyboardState keys)
    {
        if (Pressed(keys, Keys.S) || Pressed(keys, Keys.Enter))
        {
            PromptSave();
            return;
        }

        if (Pressed(keys, Keys.D))
        {
            PromptDiscard();
            return;
        }

        if (Pressed(keys, Keys.Escape) || Pressed(keys, Keys.C))
        {
            PromptCancel();
        }
    }

    void PromptSave()
    {
        // The pending command runs only if the save cleared the dirty flag.
        Save();

        // A failed save keeps the prompt open instead of losing the work.
        if (!_editor.IsDirty)
        {
            RunPending();
        }
    }

    /// <summary>
    /// The recovery copy is dropped before the parked command runs, since the user chose to throw
    /// those edits away.
    /// </summary>
    void PromptDiscard()
    {
        _store.ClearRecovery();
        _recovered = null;
        RunPending();
    }

    void PromptCancel()
    {
        // The parked command is dropped, so the edits and the recovery copy stay as they were.
        _modal = Modal.None;
        _pendingAction = null;
        Say("Kept editing.");
    }

    void RunPending()
    {
        // The command is taken out and the dialog closed before it runs, so a command that opens a
        // dialog or calls Guard again is not undone by this cleanup.
        var action = _pendingAction;
        _pendingAction = null;
        _modal = Modal.None;
        action?.Invoke();
    }

    /// <summary>Timed rather than per edit, so a drag of tiles does not write the file dozens of times.</summary>
    void TickRecovery()
    {
        // Counts Update calls; with RecoveryIntervalFrames at 900, a flush is attempted on every
        // 900th call after the last one.
        _frames++;
        if (_frames - _lastRecoveryFrame >= RecoveryIntervalFrames)
        {
            FlushRecovery();
        }
    }

    /// <summary>Writes a recovery copy of unsaved work, once per changed level.</summary>
    public void FlushRecovery()
    {
        // The timer restarts even when nothing needs writing, so a clean document is checked again
        // only after another full interval.
        _lastRecoveryFrame = _frames;
        // Nothing is written for a clean document or for a level instance already written.
        if (!_editor.IsDirty || ReferenceEquals(_editor.Level, _recovered))
        {
            return;
        }

        try
        {
            // The current path goes with the copy so a restore reopens the same file.
            _store.SaveRecovery(_editor.Level, _path);
            _recovered = _editor.Level;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A failed write only reports the error; _recovered stays unchanged, so the next
            // interval tries again.
            Say("Recovery copy failed: " + exception.Message);
        }
    }

    bool TryRestoreRecovery()
    {
        // Returns false both when no recovery copy exists and when it was made for other game
        // data.
        if (_store.LoadRecovery() is not { } recovery)
        {
            return false;
        }

        var (level, path) = recovery;
        if (!Compatible(level))
        {
            return false;
        }

        // Replace() clears recovery for new documents; this one is the recovery.
        Replace(level, path, keepRecovery: true);
        // The restored level is marked unsaved so the prompt still guards it, and _recovered is
        // set so the same copy is not written straight back.
        _editor.MarkUnsaved();
        _recovered = level;
        Say("Recovered unsaved work. CTRL+S saves it, CTRL+O opens another level.");
        return true;
    }

    /// <summary>
    /// Exactly one dialog body is drawn, chosen by _modal.
    /// </summary>
    void DrawModal(SpriteBatch batch)
    {
        if (_modal == Modal.Browser)
        {
            DrawBrowser(batch);
            return;
        }

        if (_modal == Modal.UnsavedPrompt)
        {
            DrawPrompt(batch);
            return;
        }

        if (_modal == Modal.Map)
        {
            DrawMap(batch);
        }
    }

    void DrawPrompt(SpriteBatch batch)
    {
        // The question wraps into at most three lines of 44 characters (the width 264 holds 44
        // glyphs of 6 pixels).
        var lines = Wrap("Save them before you " + _pendingWhat + "?", CharsFor(264), 3);
        // The box grows 10 pixels per wrapped line; the three buttons sit 22 pixels above its
        // bottom.
        var area = new Rectangle((LogicalWidth - 280) / 2, 84, 280, ViewTop + lines.Count * 10);
        batch.Draw(_font.Pixel, area, new Color(0, 0, 0, 240));
        Outline(batch, area, Accent);
        _font.DrawCentered(batch, "UNSAVED CHANGES", area.Center.X, area.Y + 8, Accent);
        for (int i = 0; i < lines.Count; i++)
        {
            _font.DrawCentered(batch, lines[i], area.Center.X, area.Y + 22 + i * 10, Color.White);
        }

        int x = area.X + 48;
        int y = area.Bottom - 22;
        // Each button's outline is both its click area and its demo target, and the next button
        // starts 18 pixels after the label.
        foreach (var (label, click) in new (string Label, Action Click)[]
        {
            ("S SAVE", PromptSave), ("D DISCARD", PromptDiscard), ("ESC CANCEL", PromptCancel),
        })
        {
            var box = new Rectangle(x - 3, y - 2, PixelFont.MeasureWidth(label) + 6, 11);
            Outline(batch, box, PanelBorder);
            _font.DrawString(batch, label, x, y, Color.White);
            _panelHits.Add((box, click));
            _demoTargets["button:" + label] = box;
            x += PixelFont.MeasureWidth(label) + 18;
        }
    }

    /// <summary>The entry door is the one with the lowest slot.</summary>
    int? EntrySlot =>
        _editor.Level.Doors.IsEmpty ? null : _editor.Level.Doors.Min(door => door.Slot);

    /// <summary>
    /// Only the first rectangle containing the point fires, so overlapping areas go to whichever
    /// was drawn first.
    /// </summary>
    void ClickPanel(Point logical)
    {
        foreach (var (rect, click) in _panelHits)
        {
            if (rect.Contains(logical))
            {
                click();
                break;
            }
        }
    }

    /// <summary>
    /// Two passes per frame: everything is first drawn on the logical target, which is then copied
    /// to the window; with no help or dialog open, the level view and room thumbnails are drawn
    /// again directly at window resolution on top of the copy.
    /// </summary>
    public void Draw(SpriteBatch batch)
    {
        // Room textures must be current before either pass draws them.
        RefreshRoomTextures();

        _device.SetRenderTarget(_target);
        _device.Clear(Color.Black);

        // The click areas, demo targets and window-resolution queues all describe only this frame,
        // so they start empty.
        _panelHits.Clear();
        _demoTargets.Clear();
        _sharpQueue.Clear();
        _sharpRooms.Clear();
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        DrawWorkspace(batch);

        batch.End();

        // The logical-target copy of the level view keeps the canvas complete for SaveFrame and
        // for when a dialog covers it.
        var (viewOrigin, scale) = LogicalView();
        DrawLevelView(batch, viewOrigin, scale);

        // Help and dialogs cover the level view, so they are drawn on the logical target after it.
        bool overlays = _help || _modal != Modal.None;
        // Help and dialogs are drawn in their own batch after the level view so they cover it.
        if (overlays)
        {
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            if (_help)
            {
                DrawHelp(batch);
            }

            if (_modal != Modal.None)
            {
                // Workspace click areas are dropped so only the dialog's buttons respond on the
                // next Update.
                _panelHits.Clear();
                DrawModal(batch);
            }

            batch.End();
        }

        FrameCapture.BindScreen(_device);
        _device.Clear(Color.Black);
        // The logical canvas is copied opaque with point sampling, so each logical pixel becomes a
        // block of window pixels without blurring.
        batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp);
        batch.Draw(_target, _screen, Color.White);
        batch.End();

        // When an overlay is showing the window-resolution redraw is skipped, because it would
        // paint the rooms on top of the dialog or help text.
        if (!overlays)
        {
            // The level view and the room pictures are drawn again at window resolution.
            var (sharpOrigin, sharpScale) = ScreenView();
            DrawLevelView(batch, sharpOrigin, sharpScale);
            DrawSharpRooms(batch);
        }

        // Only the browser queues pictures, so this draws something only while the browser is
        // open.
        DrawSharpPictures(batch);
    }

    /// <summary>
    /// Writes the logical canvas as an uncompressed BMP.
    /// </summary>
    public void SaveFrame(string path)
    {
        // Reads back whatever the last Draw left on the logical target, which does not include the
        // window-resolution redraws.
        var pixels = new Color[LogicalWidth * LogicalHeight];
        _target.GetData(pixels);
        RoomViewerGame.WriteBmp(path, pixels, LogicalWidth, LogicalHeight);
    }

    /// <summary>
    /// A level that does not assemble is drawn without its stairs, or failing that
    /// without any objects.
    /// </summary>
    static CustomLevel Drawable(CustomLevel level)
    {
        // Tries the level as it is, then without stairs, then without any objects, returning the
        // first version that assembles.
        if (LevelValidator.TryAssemble(level))
        {
            return level;
        }

        // The copy changes only the object list; terrain, doors and rooms stay as in the original.
        var withoutStairs = level with
        {
            Objects = ImmutableCollectionsMarshal.AsImmutableArray(level.Objects.Where(o => o.Kind != "stair").ToArray()),
        };
        return LevelValidator.TryAssemble(withoutStairs) ? withoutStairs : level with { Objects = [] };
    }

    /// <summary>
    /// Maps each palette index to its TMS9918 colour; with transparent set, index 0 becomes fully
    /// transparent instead.
    /// </summary>
    static Color[] Palette(byte[] indices, bool transparent = false) =>
        indices.Select(i =>
        {
            if (transparent && i == 0)
            {
                return Color.Transparent;
            }

            var (r, g, b) = Tms9918.Palette[i];
            return new Color(r, g, b);
        }).ToArray();

    /// <summary>
    /// An 8 x 8 texture per tile of the current template pyramid, created on first use and kept
    /// until Dispose.
    /// </summary>
    Texture2D TileTexture(int mapId)
    {
        var key = (_editor.Level.TemplatePyramid, mapId);
        if (_tileTextures.TryGetValue(key, out var texture))
        {
            return texture;
        }

        texture = new Texture2D(_device, 8, 8);
        texture.SetData(TilePixels(mapId));
        return _tileTextures[key] = texture;
    }

    /// <summary>
    /// Pixel arrays are cached under the same key as the textures so door painting can reuse them
    /// without creating textures.
    /// </summary>
    Color[] TilePixels(int mapId)
    {
        var key = (_editor.Level.TemplatePyramid, mapId);
        return _tilePixels.TryGetValue(key, out var pixels)
            ? pixels
            : _tilePixels[key] = Palette(_session.TileIndices(_editor.Level.TemplatePyramid, mapId));
    }

    void DrawHelp(SpriteBatch batch)
    {
        string[] lines =
        [
            "LEVEL EDITOR KEYS", "",
            "1-5        PAINT ERASE PLACE SELECT FILL",
            "MOUSE      LEFT USES TOOL, RIGHT ERASES",
            "TAB/WHEEL  NEXT TILE OR OBJECT",
            ", .        CHANGE COLOUR, TYPE, STAIR WAY, DOOR",
            "D          CHANGE DOOR DIRECTION",
            "DEL        DELETE SELECTION OR AREA",
            "CTRL+C/V   COPY AREA / PASTE AT MOUSE",
            "Q E / ARROWS  PREVIOUS / NEXT ROOM",
            "CTRL+INS/DEL  ADD / REMOVE ROOM",
            "PGUP PGDN  COPY ANOTHER PYRAMID",
            "CTRL+Z/Y   UNDO / REDO",
            "CTRL+S SAVE  CTRL+O LEVELS  CTRL+N NEW",
            "H          REACH HINTS",
            "M          LEVEL MAP: ALL ROOMS, GAME PYRAMIDS",
            "N          NEXT PROBLEM   G  GRID",
            "Z          WHOLE LEVEL: EVERY ROOM SIDE BY SIDE",
            "F5         TEST-PLAY (ESC RETURNS)",
            "F6         TEST-PLAY FROM THE CELL UNDER THE MOUSE",
            "ESC        BACK TO MENU",
            "PAD  STICK MOVES, A TOOL, B ERASE, X TOOL",
            "     LB RB TILE, Y UNDO, START TEST, BACK LEVELS",
            "     L-STICK CLICK LEVEL MAP, R-STICK CLICK WHOLE LEVEL",
        ];
        // The panel spans the canvas width minus 6-pixel margins and is 10 pixels per line plus
        // 12.
        var panel = new Rectangle(6, 6, LogicalWidth - 12, lines.Length * 10 + 12);
        batch.Draw(_font.Pixel, panel, new Color(0, 0, 0, 230));
        Outline(batch, panel, Accent);
        for (int i = 0; i < lines.Length; i++)
        {
            _font.DrawString(batch, lines[i], panel.X + 8, panel.Y + 7 + i * 10, i == 0 ? Accent : Color.White);
        }
    }

    /// <summary>
    /// A 70 x 9 clickable text row; TryAdd means the first row drawn with a label keeps that
    /// label's demo target.
    /// </summary>
    void Row(SpriteBatch batch, int x, int y, string label, bool selected, Action click)
    {
        var row = new Rectangle(x - 1, y - 1, 70, 9);
        if (selected)
        {
            batch.Draw(_font.Pixel, row, new Color(60, 60, 120));
        }

        _font.DrawString(batch, label, x + 1, y, selected ? Accent : Color.White);
        _demoTargets.TryAdd("button:" + label, row);
        _panelHits.Add((row, click));
    }

    void Box(SpriteBatch batch, Rectangle area)
    {
        batch.Draw(_font.Pixel, area, PanelFill);
        Outline(batch, area, PanelBorder);
    }

    /// <summary>
    /// Draws four one-pixel edges inside the rectangle, so the outline never reaches past its
    /// bounds.
    /// </summary>
    void Outline(SpriteBatch batch, Rectangle r, Color color)
    {
        batch.Draw(_font.Pixel, new Rectangle(r.X, r.Y, r.Width, 1), color);
        batch.Draw(_font.Pixel, new Rectangle(r.X, r.Bottom - 1, r.Width, 1), color);
        batch.Draw(_font.Pixel, new Rectangle(r.X, r.Y, 1, r.Height), color);
        batch.Draw(_font.Pixel, new Rectangle(r.Right - 1, r.Y, 1, r.Height), color);
    }

    /// <summary>
    /// Display names for object kinds; unknown kinds are shown upper-cased.
    /// </summary>
    static string KindLabel(string kind) => kind switch
    {
        "rotatingDoor" => "TURN DOOR",
        "trapWall" => "TRAP WALL",
        "door" => "EXIT DOOR",
        _ => kind.ToUpperInvariant(),
    };

    /// <summary>Cuts text to a number of characters, marking the cut with a dot.</summary>
    static string Fit(string text, int chars) => text.Length <= chars ? text : text[..(chars - 1)] + ".";

    /// <summary>Characters that fit in a pixel width of the pixel font, which is 6 px wide per glyph.</summary>
    static int CharsFor(int pixels) => (pixels + 1) / 6;

    /// <summary>
    /// Breaks text at word boundaries into at most the given number of lines.
    /// </summary>
    internal static IReadOnlyList<string> Wrap(string text, int chars, int maxLines = int.MaxValue)
    {
        // Example: Wrap("ONE TWO THREE", 7) finds the space at index 7, adds "ONE TWO", trims to
        // "THREE", which fits, and returns two lines.
        var lines = new List<string>();
        var rest = text.Trim();
        while (rest.Length > 0)
        {
            // On the last allowed line the rest is added whole and cut by Fit, so nothing beyond
            // maxLines is produced.
            if (lines.Count == maxLines - 1)
            {
                // The last allowed line keeps the remainder, truncated like Fit.
                lines.Add(Fit(rest, chars));
                break;
            }

            if (rest.Length <= chars)
            {
                lines.Add(rest);
                break;
            }

            // The search starts at index chars and goes backwards, so a space right after a full
            // line is still a valid break.
            int split = rest.LastIndexOf(' ', chars);
            // A first word longer than the line, or a space only at index 0, is broken hard at the
            // character limit.
            if (split <= 0)
            {
                split = chars;
            }

            lines.Add(rest[..split].TrimEnd());
            // Leading spaces are trimmed so the next line does not start with the break space.
            rest = rest[split..].TrimStart();
        }

        return lines;
    }

    /// <summary>
    /// Advisory reach analysis: a gem that no walk, jump and stair combination can
    /// reach gets marked, but Save and test-play are never blocked by it.
    /// </summary>
    void RunReachabilityHints()
    {
        // Reach analysis runs only on a level without errors, as testing does.
        if (LevelValidator.HasErrors(_issues))
        {
            Say("Fix the errors first. N jumps to the next one.");
            return;
        }

        // The analysis uses the session's motion and pickup data; it tries standing places reached
        // by walking, jumps and stairs, as the messages below report.
        var report = ReachabilityAnalyzer.Analyze(_editor.Level, _session.Motion, _session.Pickup);
        // The hints are tied to this level instance, so any edit makes WithHints drop them.
        _hintedLevel = _editor.Level;
        _hints = report.UnreachableGems
            .Select(g => new LevelIssue(IssueSeverity.Warning,
                "This gem may be out of reach (walking, jumps and stairs only).", g.Room, g.CellX, g.CellY))
            .ToArray();
        // Clearing _validated makes the next Update rebuild _issues with these hints appended.
        _validated = null;
        Say(report.UnreachableGems.Count == 0
            ? $"Every gem looks reachable ({report.StandingPlaces} standing places tried)."
            : $"{report.UnreachableGems.Count} gem(s) may be out of reach. The pickaxe is not considered. N shows them.");
    }

    /// <summary>
    /// Appends hints only while the hinted level is still the one being edited and hints exist; the
    /// validator's issues come first.
    /// </summary>
    IReadOnlyList<LevelIssue> WithHints(IReadOnlyList<LevelIssue> issues) =>
        ReferenceEquals(_hintedLevel, _editor.Level) && _hints.Count > 0 ? [.. issues, .. _hints] : issues;

    /// <summary>Draws one object at a cell; left and top are the room's origin.</summary>
    void DrawObjectAt(SpriteBatch batch, float left, float top, string kind, int variant,
        int cellX, int cellY, Color tint, Func<int, int, bool>? solid = null, float scale = 1f)
    {
        // Converts a cell to a position in the drawing space: 8 pixels per cell times the icon
        // scale, from the room's origin.
        Vector2 At(int x, int y) => new(left + x * 8 * scale, top + y * 8 * scale);

        switch (kind)
        {
            case "mummy":
                // The mummy texture can be null for a variant without a pose; then nothing is
                // drawn.
                if (_mummyTexture(variant) is { } mummy)
                {
                    batch.Draw(mummy, At(cellX, cellY), null, tint, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                }

                break;
            case "trapWall":
                // A trap wall is drawn as map tile 18 with a red outline; the outline's alpha
                // follows the tint, so the faded preview also gets a faded outline.
                batch.Draw(TileTexture(18), At(cellX, cellY), null, tint, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                var cell = At(cellX, cellY);
                // The outline is never thinner than one target pixel or than the icon's own scale.
                OutlineF(batch, cell.X, cell.Y, 8 * scale, 8 * scale, ErrorColor * (tint.A / 255f), Math.Max(_px, scale));
                break;
            case "door":
                DrawDoorTiles(batch, At(cellX, cellY), ClosedDoorFrame, tint, scale);
                break;
            default:
                // Other kinds are drawn from the tiles ObjectTiles returns for the kind and
                // variant; the solid test lets that layout depend on surrounding terrain.
                foreach (var tile in ObjectTiles.For(kind, variant, cellX, cellY, solid))
                {
                    batch.Draw(TileTexture(tile.Tile), At(tile.X, tile.Y), null, tint, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                }

                break;
        }
    }

    /// <summary>
    /// Lays out up to 15 tiles five per row, making a door 5 x 3 cells (40 x 24 pixels); extra
    /// tiles are ignored.
    /// </summary>
    void DrawDoorTiles(SpriteBatch batch, Vector2 topLeft, int frame, Color tint, float scale = 1f)
    {
        var closed = _session.ExitDoorTiles(frame);
        for (int tile = 0; tile < closed.Count && tile < 15; tile++)
        {
            batch.Draw(TileTexture(closed[tile]), topLeft + new Vector2(tile % 5, tile / 5) * 8 * scale, null, tint, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }
    }

    /// <summary>The cells an object's icon covers.</summary>
    static Rectangle IconCells(string kind, int variant)
    {
        // Fixed footprints for kinds with their own drawing: a 2 x 2 mummy, a 1 x 1 trap wall and
        // a 5 x 3 door.
        if (kind == "mummy")
        {
            return new Rectangle(0, 0, 2, 2);
        }

        if (kind == "trapWall")
        {
            return new Rectangle(0, 0, 1, 1);
        }

        if (kind == "door")
        {
            return new Rectangle(0, 0, 5, 3);
        }

        // Other kinds take the bounding box of their tiles placed at cell (0, 0), which may begin
        // left of or above the origin; an empty layout counts as one cell.
        var tiles = ObjectTiles.For(kind, variant, 0, 0, null);
        if (tiles.Count == 0)
        {
            return new Rectangle(0, 0, 1, 1);
        }

        int x = tiles.Min(t => t.X);
        int y = tiles.Min(t => t.Y);
        return new Rectangle(x, y, tiles.Max(t => t.X) - x + 1, tiles.Max(t => t.Y) - y + 1);
    }

    /// <summary>A small object swatch, centred in a box.</summary>
    void DrawObjectIcon(SpriteBatch batch, Rectangle box, string kind, int variant, Color? tint = null)
    {
        // Picks 2x when the icon fits twice over, else 1x, else half size, and centres it. A 2 x 2
        // mummy (16 x 16) in a 26 x 16 box does not fit at 2x, so it is drawn at 1x starting 5
        // pixels in.
        var cells = IconCells(kind, variant);
        float pixelWidth = cells.Width * 8, pixelHeight = cells.Height * 8;
        float scale = 2 * pixelWidth <= box.Width && 2 * pixelHeight <= box.Height ? 2f
            : pixelWidth <= box.Width && pixelHeight <= box.Height ? 1f : 0.5f;
        float left = box.X + (box.Width - pixelWidth * scale) / 2 - cells.X * 8 * scale;
        // Subtracting the bounding box origin moves icons whose tiles start above or left of cell
        // (0, 0) back into the box.
        float top = box.Y + (box.Height - pixelHeight * scale) / 2 - cells.Y * 8 * scale;
        DrawObjectAt(batch, MathF.Round(left), MathF.Round(top), kind, variant, 0, 0, tint ?? Color.White, null, scale);
    }

    /// <summary>
    /// The entry door is drawn open and labelled IN, other doors closed and labelled OUT; each door
    /// is labelled with its destination below and outlined 40 x 24.
    /// </summary>
    void DrawDoors(SpriteBatch batch, int room, int left)
    {
        foreach (var door in _editor.Level.Doors.Where(d => d.Room == room))
        {
            bool entry = door.Slot == EntrySlot;
            float x = left + door.Left * 8, y = door.Top * 8;
            DrawDoorTiles(batch, new Vector2(x, y), entry ? OpenDoorFrame : ClosedDoorFrame, Color.White);
            var colour = entry ? EntryColor : DoorColor;
            // Plates centre on the door's middle (20 pixels in), one 10 pixels above the door and
            // one just below its 24-pixel height.
            Plate(batch, entry ? "IN" : "OUT", x + 20, y - 10, colour);
            Plate(batch, $"TO {door.Destination:00}", x + 20, y + 24 + 1, colour);
            OutlineF(batch, x, y, 40, 24, colour * 0.8f, _px);
        }
    }

    /// <summary>A pixel-font badge centred on a point.</summary>
    void Plate(SpriteBatch batch, string text, float centerX, float y, Color color)
    {
        // The badge is the text width plus 2 pixels of padding on each side and 9 pixels tall, on
        // a translucent black fill.
        int width = PixelFont.MeasureWidth(text) + 4;
        float x = MathF.Round(centerX - width / 2f);
        Fill(batch, x, y, width, 9, new Color(0, 0, 0, 200));
        OutlineF(batch, x, y, width, 9, color * 0.7f, _px);
        _font.DrawString(batch, text, (int)x + 2, (int)y + 1, color);
    }

    /// <summary>Where the next placement would go, drawn before it is committed.</summary>
    void DrawPlacementPreview(SpriteBatch batch, int room, int left)
    {
        // Only shown with the place tool, outside strokes and dialogs.
        if (_editor.Tool != EditorTool.Place || _editor.StrokeActive || _modal != Modal.None)
        {
            return;
        }

        (int Room, Point Cell)? target = _pointerCell ?? (_hover is { } hovered ? (_editor.Room, hovered) : null);
        if (target is not { } cell || cell.Room != room)
        {
            return;
        }

        int cellX = cell.Cell.X, cellY = cell.Cell.Y;
        // Objects are previewed only on rows 1 to 21; other rows show no preview.
        if (cellY < 1 || cellY > 21)
        {
            return;
        }

        // In the current room no preview is shown over an existing object, or over an existing
        // door when placing a door.
        if (room == _editor.Room &&
            (_editor.ObjectAt(cellX, cellY) is not null || _editor.PlaceKind == "door" && _editor.DoorAt(cellX, cellY) is not null))
        {
            return;
        }

        var level = _editor.Level;
        // The solid test reads terrain from the level's wide grid, where room r owns columns r*32
        // to r*32+31; cells outside the room count as empty.
        DrawObjectAt(batch, left, 0, _editor.PlaceKind, _editor.PlaceVariant, cellX, cellY, PreviewTint,
            (cx, cy) => cx >= 0 && cx < 32 && cy >= 0 && cy < 22 &&
                level.Terrain[room * 32 + cx, cy] != 0);
    }

    /// <summary>
    /// The level the map shows: a converted game pyramid while paging through them, otherwise the
    /// level being edited.
    /// </summary>
    CustomLevel MapLevel => _mapPyramid is { } pyramid ? FromPyramid(pyramid) : _editor.Level;

    void OpenMap()
    {
        // The map always opens on the level being edited.
        _mapPyramid = null;
        _modal = Modal.Map;
        Say("Level map. PGUP/PGDN show the game's pyramids, click a room to edit it, ESC or M closes.");
    }

    /// <summary>
    /// Room textures are disposed so a later open rebuilds them for whatever level is current then.
    /// </summary>
    void CloseMap()
    {
        _modal = Modal.None;
        _mapPyramid = null;
        ReleaseMapRooms();
    }

    void ReleaseMapRooms()
    {
        foreach (var texture in _mapRooms)
        {
            texture.Dispose();
        }

        _mapRooms.Clear();
        _mapLevel = null;
    }

    /// <summary>
    /// LEFT/PAGE UP and RIGHT/PAGE DOWN page, HOME returns to the edited level, ENTER opens the
    /// shown game pyramid, ESCAPE or M closes.
    /// </summary>
    void HandleMapKeys(KeyboardState keys)
    {
        if (Pressed(keys, Keys.PageUp) || Pressed(keys, Keys.Left))
        {
            PageMap(-1);
        }

        if (Pressed(keys, Keys.PageDown) || Pressed(keys, Keys.Right))
        {
            PageMap(1);
        }

        if (Pressed(keys, Keys.Home))
        {
            _mapPyramid = null;
        }

        if (Pressed(keys, Keys.Enter))
        {
            OpenMapPyramid();
        }

        if (Pressed(keys, Keys.Escape) || Pressed(keys, Keys.M))
        {
            CloseMap();
        }
    }

    /// <summary>
    /// The edited level counts as page -1. From it +1 shows pyramid 01 (index 0), from pyramid 01
    /// -1 returns to the edited level, and paging past the last pyramid stays on it.
    /// </summary>
    void PageMap(int delta)
    {
        int page = (_mapPyramid ?? -1) + delta;
        _mapPyramid = page >= 0 ? Math.Min(page, _session.PyramidCount - 1) : null;
    }

    void OpenMapPyramid()
    {
        // The page is read before CloseMap clears it; on the edited level's own page ENTER only
        // closes the map.
        var pyramid = _mapPyramid;
        CloseMap();
        if (pyramid is { } target)
        {
            OpenPyramid(target);
        }
    }

    /// <summary>
    /// Rebuilds every room picture only when a different level instance is shown, using the
    /// drawable version so a level that does not assemble still gets pictures.
    /// </summary>
    void RefreshMapRooms(CustomLevel level)
    {
        if (ReferenceEquals(level, _mapLevel))
        {
            return;
        }

        ReleaseMapRooms();
        var stage = LevelConverter.ToNative(Drawable(level));
        for (int room = 0; room < level.Rooms; room++)
        {
            var texture = new Texture2D(_device, RoomWidth, RoomHeight);
            texture.SetData(Palette(_session.StagePreviewIndices(stage, level.TemplatePyramid, room)));
            _mapRooms.Add(texture);
        }

        _mapLevel = level;
    }

    /// <summary>One frame per room, side by side, as large as fits.</summary>
    static IReadOnlyList<Rectangle> MapFrames(Rectangle area, int rooms)
    {
        // Room width is the smallest of 256, what the height allows at 4:3, and an equal share of
        // the width. A 468 x 236 dialog with 2 rooms gives min(256, 218, 226) = 218, so frames are
        // 218 x 163 starting 14 pixels in and 22 down.
        int width = Math.Min(Math.Min(RoomWidth, (area.Height - 72) * 4 / 3), (area.Width - 12 - (rooms - 1) * MapGap) / rooms);
        int height = width * 3 / 4;
        int x = area.X + (area.Width - (rooms * width + (rooms - 1) * MapGap)) / 2;
        int y = area.Y + 22;
        return Enumerable.Range(0, rooms).Select(room => new Rectangle(x + room * (width + MapGap), y, width, height)).ToArray();
    }

    void DrawMap(SpriteBatch batch)
    {
        // Map textures follow the shown level before any frame is drawn from them.
        var level = MapLevel;
        RefreshMapRooms(level);

        var dialog = new Rectangle(6, 18, LogicalWidth - 12, 236);
        batch.Draw(_font.Pixel, dialog, new Color(0, 0, 0, 240));
        Outline(batch, dialog, Accent);
        string title = _mapPyramid is { } pyramid ? $"GAME PYRAMID {pyramid + 1:00} OF {_session.PyramidCount:00}" : "THIS LEVEL: " + level.Name;
        _font.DrawString(batch, Fit(title, CharsFor(dialog.Width - 12)), dialog.X + 6, dialog.Y + 6, Accent);

        var frames = MapFrames(dialog, level.Rooms);
        for (int i = 0; i < frames.Count; i++)
        {
            var frame = frames[i];
            batch.Draw(_mapRooms[i], frame, Color.White);
            DrawMapObjects(batch, level, i, frame);
            // The current room is highlighted only when the map shows the level being edited.
            bool current = _mapPyramid is null && i == _editor.Room;
            Outline(batch, new Rectangle(frame.X - 1, frame.Y - 1, frame.Width + 2, frame.Height + 2), current ? Accent : PanelBorder);
            _font.DrawCentered(batch, $"ROOM {i + 1}", frame.Center.X, frame.Bottom + 4, current ? Accent : Dim);
            // Only the edited level's rooms are clickable; a click closes the map and switches to
            // that room.
            if (_mapPyramid is null)
            {
                int room = i;
                _panelHits.Add((frame, () => { CloseMap(); _editor.SetRoom(room); Say($"Editing room {room + 1}."); }));
            }
        }

        // Counts go one line below the room numbers, measured from the first frame since all
        // frames share a top.
        int infoY = frames[0].Bottom + 16;
        int gems = level.Objects.Count(o => o.Kind == "gem");
        int mummies = level.Objects.Count(o => o.Kind == "mummy");
        _font.DrawString(batch, $"{level.Rooms} ROOM(S)  {gems} GEMS  {mummies} MUMMIES  {level.Doors.Length} DOOR(S)", dialog.X + 6, infoY, Color.White);
        string help = _mapPyramid is null ? "PGUP/PGDN GAME PYRAMIDS  CLICK A ROOM TO EDIT IT" : "PGUP/PGDN MORE  ENTER OPEN A COPY  HOME THIS LEVEL";
        _font.DrawString(batch, help, dialog.X + 6, dialog.Bottom - 21, Dim);
        _font.DrawString(batch, "M OR ESC CLOSES", dialog.X + 6, dialog.Bottom - 11, Dim);
    }

    /// <summary>Mummy poses and door frames over the map's rooms.</summary>
    void DrawMapObjects(SpriteBatch batch, CustomLevel level, int room, Rectangle frame)
    {
        // Mummy positions are in room pixels, door positions in cells (8 pixels); both are scaled
        // by frame width over 256 and kept at least 1 pixel in size.
        float scale = (float)frame.Width / RoomWidth;
        Rectangle Cell(int x, int y, int w, int h) =>
            new(frame.X + (int)(x * scale), frame.Y + (int)(y * scale),
                Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)));

        foreach (var mummy in level.Objects.Where(o => o.Room == room && o.Kind == "mummy"))
        {
            if (_mummyTexture(mummy.Variant) is { } pose)
            {
                batch.Draw(pose, Cell(mummy.X, mummy.Y, 16, 16), Color.White);
            }
        }

        // Doors are outlined on every pyramid shown.
        foreach (var door in level.Doors.Where(d => d.Room == room))
        {
            Outline(batch, Cell(door.Left * 8, door.Top * 8, 40, 24), new Color(120, 200, 255));
        }
    }

    void HandlePad()
    {
        var pad = DemoInput.Pad();
        // Without a connected pad the state is still stored, so a pad that connects with a button
        // held does not fire on its first frame.
        if (!pad.IsConnected)
        {
            _previousPad = pad;
            return;
        }

        // One step on press, then the same direction repeats while held.
        var direction = Direction(pad);
        // Counts consecutive Update calls with a direction held; releasing resets it to 0, so the
        // next push moves at once.
        _padHeld = direction == Point.Zero ? 0 : _padHeld + 1;
        var move = _padHeld == 1 || (_padHeld > RepeatDelay && (_padHeld - RepeatDelay) % RepeatInterval == 0)
            ? direction : Point.Zero;

        if (_modal != Modal.None)
        {
            HandlePadDialog(pad, move);
        }
        else
        {
            HandlePadCanvas(pad, move);
        }

        _previousPad = pad;
    }

    bool PadPressed(GamePadState pad, Buttons button) => pad.IsButtonDown(button) && !_previousPad.IsButtonDown(button);

    /// <summary>
    /// The D-pad and the left stick both count; the stick's Y axis points up, so it is negated to
    /// match the cursor's downward rows.
    /// </summary>
    static Point Direction(GamePadState pad)
    {
        var stick = pad.ThumbSticks.Left;
        int x = pad.DPad.Left == ButtonState.Pressed || stick.X < -StickThreshold ? -1
            : pad.DPad.Right == ButtonState.Pressed || stick.X > StickThreshold ? 1 : 0;
        int y = pad.DPad.Up == ButtonState.Pressed || stick.Y > StickThreshold ? -1
            : pad.DPad.Down == ButtonState.Pressed || stick.Y < -StickThreshold ? 1 : 0;
        return new Point(x, y);
    }

    /// <summary>Browser, level map and the save prompt: one cursor, buttons only.</summary>
    void HandlePadDialog(GamePadState pad, Point move)
    {
        // In dialogs the pad moves a single cursor and presses buttons; there is no pointer.
        switch (_modal)
        {
            case Modal.Browser:
                if (move.Y != 0)
                {
                    // Up and down move a whole card row in card view, and left and right move
                    // single cards only in card view.
                    MoveBrowser(move.Y * (_cardView ? CardColumns : 1));
                }

                if (move.X != 0 && _cardView)
                {
                    MoveBrowser(move.X);
                }

                if (PadPressed(pad, Buttons.X))
                {
                    ToggleBrowserView();
                }

                // A or START activates; B or BACK closes only when no activation was pressed in
                // the same frame.
                if (PadPressed(pad, Buttons.A) || PadPressed(pad, Buttons.Start))
                {
                    ActivateHighlighted();
                }
                else if (PadPressed(pad, Buttons.B) || PadPressed(pad, Buttons.Back))
                {
                    CloseBrowser();
                }

                break;
            case Modal.Map:
                // Shoulders or left and right page through pyramids; A opens the shown one, B or a
                // left-stick click closes.
                if (PadPressed(pad, Buttons.LeftShoulder) || move.X < 0)
                {
                    PageMap(-1);
                }

                if (PadPressed(pad, Buttons.RightShoulder) || move.X > 0)
                {
                    PageMap(1);
                }

                if (PadPressed(pad, Buttons.A))
                {
                    OpenMapPyramid();
                }
                else if (PadPressed(pad, Buttons.B) || PadPressed(pad, Buttons.LeftStick))
                {
                    CloseMap();
                }

                break;
            case Modal.UnsavedPrompt:
                // A saves, X discards, B cancels, checked in that order so only one acts per
                // frame.
                if (PadPressed(pad, Buttons.A))
                {
                    PromptSave();
                }
                else if (PadPressed(pad, Buttons.X))
                {
                    PromptDiscard();
                }
                else if (PadPressed(pad, Buttons.B))
                {
                    PromptCancel();
                }

                break;
        }
    }

    /// <summary>
    /// The pad drives a cell cursor in the current room; A paints (or uses the tool) and B erases,
    /// and other buttons act only when no stroke is active.
    /// </summary>
    void HandlePadCanvas(GamePadState pad, Point move)
    {
        if (move != Point.Zero)
        {
            _padActive = true;
            // The cursor stays within columns 0 to 31 and rows 1 to 22; during a stroke each step
            // is fed to the editor like a mouse move.
            _padCursor = new Point(Math.Clamp(_padCursor.X + move.X, 0, 31), Math.Clamp(_padCursor.Y + move.Y, 1, 22));
            if (_editor.StrokeActive)
            {
                _editor.PointerMove(_padCursor.X, _padCursor.Y);
            }
        }

        // Overrides the hover cell HandleMouse set this frame, until the mouse moves again.
        if (_padActive)
        {
            _hover = _padCursor;
        }

        bool paint = PadPressed(pad, Buttons.A), erase = PadPressed(pad, Buttons.B);
        // A press starts a stroke only when none is running, so pressing the other button
        // mid-stroke does not start a second one.
        if ((paint || erase) && !_editor.StrokeActive)
        {
            _padActive = true;
            _editor.PointerDown(_padCursor.X, _padCursor.Y, erase);
            _padStroke = true;
        }

        // The stroke ends only when both A and B are up, matching the mouse rule that either
        // button keeps it going.
        if (_padStroke && !pad.IsButtonDown(Buttons.A) && !pad.IsButtonDown(Buttons.B))
        {
            _padStroke = false;
            if (_editor.StrokeActive)
            {
                _editor.PointerUp();
                Say(_editor.Status);
            }
        }

        if (_editor.StrokeActive)
        {
            return;
        }

        if (PadPressed(pad, Buttons.X))
        {
            // X steps through the tools in their enum order and wraps from the last back to the
            // first.
            SetTool((EditorTool)(((int)_editor.Tool + 1) % Enum.GetValues<EditorTool>().Length));
        }

        if (PadPressed(pad, Buttons.LeftShoulder))
        {
            CycleChoice(-1);
        }

        if (PadPressed(pad, Buttons.RightShoulder))
        {
            CycleChoice(1);
        }

        if (PadPressed(pad, Buttons.LeftTrigger))
        {
            _editor.SetRoom(_editor.Room - 1);
        }

        if (PadPressed(pad, Buttons.RightTrigger))
        {
            _editor.SetRoom(_editor.Room + 1);
        }

        if (PadPressed(pad, Buttons.Y) && _editor.Undo())
        {
            Say(_editor.Status);
        }

        if (PadPressed(pad, Buttons.Start))
        {
            RequestTest();
        }

        if (PadPressed(pad, Buttons.Back))
        {
            OpenBrowser();
        }

        if (PadPressed(pad, Buttons.LeftStick))
        {
            OpenMap();
        }

        if (PadPressed(pad, Buttons.RightStick))
        {
            ToggleWholeLevel();
        }
    }

    /// <summary>The pad cursor holds while the real mouse is at rest.</summary>
    void MouseTookOver(MouseState mouse)
    {
        // Any mouse movement hands the cursor back to the mouse; a mouse at rest leaves the pad in
        // control.
        if (mouse.X != _previousMouse.X || mouse.Y != _previousMouse.Y)
        {
            _padActive = false;
        }
    }

    /// <summary>
    /// Two columns of room thumbnails. In the 98-pixel-wide dock each box is 47 wide and (45 * 168
    /// / 256) + 2 = 31 tall; the return value is the y just below the last row, so 3 rooms take 2
    /// rows of 35 pixels.
    /// </summary>
    int DrawRooms(SpriteBatch batch, int x, int y, int width)
    {
        var level = _editor.Level;
        int w = (width - ThumbGap) / 2;
        int h = (w - 2) * ThumbRows / RoomWidth + 2;
        for (int room = 0; room < level.Rooms; room++)
        {
            int index = room;
            int column = room % 2, row = room / 2;
            var box = new Rectangle(x + column * (w + ThumbGap), y + row * (h + ThumbGap), w, h);
            var thumb = new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2);
            batch.Draw(_font.Pixel, box, Color.Black);
            if (room < _roomTextures.Count)
            {
                // A sharp version is drawn later on the window target.
                batch.Draw(_roomTextures[room], thumb, new Rectangle(0, ThumbTop, RoomWidth, ThumbRows), Color.White);
            }

            // Every room is queued for a window-resolution redraw, even one whose texture is
            // missing; DrawSharpRooms skips rooms without pixels.
            _sharpRooms.Add((room, thumb));
            bool selected = room == _editor.Room;
            Outline(batch, box, selected ? Accent : box.Contains(_pointer) ? Color.White : PanelBorder);
            _panelHits.Add((box, () => _editor.SetRoom(index)));
            _demoTargets["room:" + (room + 1)] = box;
        }

        // Rounds the room count up to whole rows.
        return y + (level.Rooms + 1) / 2 * (h + ThumbGap);
    }

    /// <summary>
    /// Crisp room pictures, drawn on the window target from thumbnails made at the
    /// window's own size, with the room numbers on top.
    /// </summary>
    void DrawSharpRooms(SpriteBatch batch)
    {
        // Draws window-resolution room thumbnails over the scaled canvas, then the room number
        // badges in a second batch that keeps alpha blending.
        if (_sharpRooms.Count == 0)
        {
            return;
        }

        // Converts each logical box to a window rectangle; each side is rounded on its own.
        float toScreen = (float)_screen.Width / LogicalWidth;
        // Each axis is scaled on its own, because the integer-rounded screen size can give width
        // and height slightly different ratios.
        float aspect = (float)_screen.Height / LogicalHeight;
        batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp);
        foreach (var (room, box) in _sharpRooms)
        {
            // Rooms whose pixels were never built are left as they were drawn on the canvas.
            if (room >= _roomPixels.Count || _roomPixels[room].Length == 0)
            {
                continue;
            }

            var area = new Rectangle(
                _screen.X + (int)MathF.Round(box.X * toScreen), _screen.Y + (int)MathF.Round(box.Y * aspect),
                (int)MathF.Round(box.Width * toScreen), (int)MathF.Round(box.Height * aspect));
            if (area.Width < 1 || area.Height < 1)
            {
                continue;
            }

            // The thumbnail is made at the exact window size of the box, so it is drawn 1:1
            // without scaling.
            batch.Draw(RoomThumbnail(room, area.Width, area.Height), area, Color.White);
        }

        batch.End();

        // Room numbers are drawn in logical coordinates, scaled to the window.
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            transformMatrix: Matrix.CreateScale(toScreen, aspect, 1) * Matrix.CreateTranslation(_screen.X, _screen.Y, 0));
        foreach (var (room, box) in _sharpRooms)
        {
            bool selected = room == _editor.Room;
            string label = $"{room + 1}";
            int width = PixelFont.MeasureWidth(label) + 4;
            var plate = new Rectangle(box.X, box.Y, width, 9);
            batch.Draw(_font.Pixel, plate, new Color(0, 0, 0, 210));
            _font.DrawString(batch, label, plate.X + 2, plate.Y + 1, selected ? Accent : Color.White);
        }

        batch.End();
        // Cleared so the next frame starts empty even if DrawRooms is not reached.
        _sharpRooms.Clear();
    }

    /// <summary>
    /// A dedicated thumbnail drawn from the real assembled room, with its doors painted
    /// in, downsampled with an area average.
    /// </summary>
    Texture2D RoomThumbnail(int room, int width, int height)
    {
        // Reuses the cached thumbnail only for the same level instance and the same pixel size;
        // otherwise the old texture is disposed and a new one made.
        var level = _editor.Level;
        if (_roomThumbnails.TryGetValue(room, out var cached) &&
            ReferenceEquals(cached.Level, level) && cached.Width == width && cached.Height == height)
        {
            return cached.Texture;
        }

        if (_roomThumbnails.TryGetValue(room, out cached))
        {
            cached.Texture.Dispose();
        }

        var picture = new Color[RoomWidth * ThumbRows];
        // Copies rows 8 to 175 of the room's pixels into a separate array, so painting doors does
        // not touch the cached room pixels.
        System.Array.Copy(_roomPixels[room], RoomWidth * ThumbTop, picture, 0, picture.Length);
        foreach (var door in level.Doors.Where(d => d.Room == room))
        {
            // Doors are painted in with the same frames as on the canvas: open for the entry door,
            // closed for the others.
            PaintDoor(picture, door, door.Slot == EntrySlot ? OpenDoorFrame : ClosedDoorFrame);
        }

        var texture = new Texture2D(_device, width, height);
        texture.SetData(Downscale(picture, RoomWidth, ThumbRows, width, height));
        _roomThumbnails[room] = (level, width, height, texture);
        return texture;
    }

    /// <summary>
    /// Copies the door tiles' pixels into the picture, shifting rows up by ThumbTop and skipping
    /// pixels outside the 256 x 168 band.
    /// </summary>
    void PaintDoor(Color[] picture, LevelDoor door, int frame)
    {
        var closed = _session.ExitDoorTiles(frame);
        for (int tile = 0; tile < closed.Count && tile < 15; tile++)
        {
            var content = TilePixels(closed[tile]);
            int left = (door.Left + tile % 5) * 8;
            int top = (door.Top + tile / 5) * 8 - ThumbTop;
            for (int row = 0; row < 8; row++)
            {
                for (int column = 0; column < 8; column++)
                {
                    int x = left + column, y = top + row;
                    if (x >= 0 && x < RoomWidth && y >= 0 && y < ThumbRows)
                    {
                        picture[y * RoomWidth + x] = content[row * 8 + column];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disposes every room thumbnail and forgets the queued boxes, so the next frame rebuilds them.
    /// </summary>
    void ReleaseRoomThumbnails()
    {
        foreach (var entry in _roomThumbnails.Values)
        {
            entry.Texture.Dispose();
        }

        _roomThumbnails.Clear();
        _sharpRooms.Clear();
    }

    /// <summary>
    /// The real room art, built once per level: every room side by side in one strip,
    /// without the top rows. Null when the level cannot be drawn.
    /// </summary>
    LevelArt? Art(CustomLevel? level)
    {
        // Incompatible levels get no art and nothing is cached for them.
        if (level is null || !Compatible(level))
        {
            return null;
        }

        if (_art.TryGetValue(level, out var art))
        {
            return art;
        }

        LevelArt? made = null;
        try
        {
            // Draws the assemblable version of the level; a level the game format cannot carry
            // throws InvalidDataException and is cached as null.
            var stage = LevelConverter.ToNative(Drawable(level));
            // Rooms sit side by side in one strip 256 pixels per room wide and 168 rows high, so a
            // 3-room level is 768 x 168.
            int width = RoomWidth * level.Rooms;
            var pixels = new Color[width * ThumbRows];
            for (int room = 0; room < level.Rooms; room++)
            {
                var picture = Palette(_session.StagePreviewIndices(stage, level.TemplatePyramid, room));
                for (int row = 0; row < ThumbRows; row++)
                {
                    // Each row of the room picture from row 8 down is copied into the room's
                    // 256-pixel slot of the strip.
                    Array.Copy(picture, (row + ThumbTop) * RoomWidth, pixels, row * width + room * RoomWidth, RoomWidth);
                }
            }

            made = new LevelArt(pixels, width, ThumbRows);
        }
        catch (InvalidDataException)
        {
            // Not a level the game format can carry; the schematic keeps standing in.
        }

        // Caches the result even when null, so a failing level is not converted again until
        // ClearSharpPictures.
        return _art[level] = made;
    }

    void QueueSharp(CustomLevel? level, Rectangle box)
    {
        // Only levels with real art are queued, which lets DrawSharpPictures assume Art is not
        // null.
        if (level is not null && Art(level) is not null)
        {
            _sharpQueue.Add((level, box));
        }
    }

    /// <summary>
    /// Queued level pictures, drawn on the window target: whole-number zoom from twice
    /// the size up, otherwise an area-averaged fit, centred in black.
    /// </summary>
    void DrawSharpPictures(SpriteBatch batch)
    {
        if (_sharpQueue.Count == 0)
        {
            return;
        }

        // Logical boxes become window rectangles with separate horizontal and vertical ratios, and
        // each box is first filled black.
        float toScreen = (float)_screen.Width / LogicalWidth;
        float aspect = (float)_screen.Height / LogicalHeight;
        batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp);
        foreach (var (level, logical) in _sharpQueue)
        {
            var art = Art(level)!;
            var box = new Rectangle(
                _screen.X + (int)MathF.Round(logical.X * toScreen), _screen.Y + (int)MathF.Round(logical.Y * aspect),
                (int)MathF.Round(logical.Width * toScreen), (int)MathF.Round(logical.Height * aspect));
            batch.Draw(_font.Pixel, box, Color.Black);
            float fit = Math.Min((float)box.Width / art.Width, (float)box.Height / art.Height);
            int w, h;
            Texture2D texture;
            // From fit 2 up the art is shown at a whole-number zoom from its full-size texture.
            // Between 1 and 2 the full-size texture is stretched by the exact fit; for 256 x 168
            // art in a 600 x 400 box, fit is 2.34, so it is drawn 512 x 336 and centred.
            if (fit >= 1)
            {
                var scale = fit >= 2 ? MathF.Floor(fit) : fit;
                w = (int)(art.Width * scale); h = (int)(art.Height * scale);
                texture = SharpTexture(level, art, art.Width, art.Height);
            }
            else
            {
                // Below fit 1 an area-averaged texture is made at the exact size and drawn
                // unscaled.
                w = Math.Max(1, (int)(art.Width * fit)); h = Math.Max(1, (int)(art.Height * fit));
                texture = SharpTexture(level, art, w, h);
            }

            batch.Draw(texture, new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h), Color.White);
        }

        batch.End();
        _sharpQueue.Clear();
    }

    /// <summary>
    /// One texture per level instance and size; the full-size version reuses the art pixels without
    /// resampling.
    /// </summary>
    Texture2D SharpTexture(CustomLevel level, LevelArt art, int width, int height)
    {
        if (_sharp.TryGetValue((level, width, height), out var cached))
        {
            return cached;
        }

        var texture = new Texture2D(_device, width, height);
        texture.SetData(width == art.Width && height == art.Height
            ? art.Pixels : Downscale(art.Pixels, art.Width, art.Height, width, height));
        return _sharp[(level, width, height)] = texture;
    }

    /// <summary>
    /// Also forgets the level art, so levels are redrawn from scratch the next time they are shown.
    /// </summary>
    void ClearSharpPictures()
    {
        foreach (var texture in _sharp.Values)
        {
            texture.Dispose();
        }

        _sharp.Clear();
        _art.Clear();
        _sharpQueue.Clear();
    }

    /// <summary>Area-average downsampling: each target pixel is the mean of its source block.</summary>
    internal static Color[] Downscale(Color[] source, int width, int height, int targetWidth, int targetHeight)
    {
        // Each target pixel averages a block of source pixels. Scaling 168 rows to 66, target row
        // 0 takes rows 0 and 1 and target row 1 takes rows 2 to 4; the Max keeps at least one
        // source row and column when enlarging.
        var result = new Color[targetWidth * targetHeight];
        for (int targetY = 0; targetY < targetHeight; targetY++)
        {
            int cyStart = targetY * height / targetHeight;
            int cyEnd = Math.Max(cyStart + 1, (targetY + 1) * height / targetHeight);
            for (int targetX = 0; targetX < targetWidth; targetX++)
            {
                int cxStart = targetX * width / targetWidth;
                int cxEnd = Math.Max(cxStart + 1, (targetX + 1) * width / targetWidth);
                int sumR = 0, sumG = 0, sumB = 0, count = 0;
                for (int y = cyStart; y < cyEnd; y++)
                {
                    for (int x = cxStart; x < cxEnd; x++)
                    {
                        var pixel = source[y * width + x];
                        sumR += pixel.R;
                        sumG += pixel.G;
                        sumB += pixel.B;
                        count++;
                    }
                }

                // Only red, green and blue are averaged; the result is always opaque.
                result[targetY * targetWidth + targetX] = new Color(sumR / count, sumG / count, sumB / count);
            }
        }

        return result;
    }

    /// <summary>
    /// Loads the large room-sized picture for a row once, keeping a null result so unreadable or
    /// incompatible levels are not retried.
    /// </summary>
    Texture2D? DetailPicture(BrowserRow row, BrowserEntry entry)
    {
        string key = row.Kind + "|" + row.Path;
        if (!_pictures.TryGetValue(key, out var picture))
        {
            picture = ArtThumbnail(entry.Level, RoomWidth, RoomHeight);
            _pictures[key] = picture;
        }

        return picture;
    }

    void DrawBrowser(SpriteBatch batch)
    {
        // The browser box spans the canvas width minus 24 pixels and is 264 pixels tall.
        var area = new Rectangle(12, 18, LogicalWidth - IssuesHeight, 264);
        batch.Draw(_font.Pixel, area, new Color(0, 0, 0, 240));
        Outline(batch, area, Accent);
        _font.DrawString(batch, _playMode ? "PLAY CUSTOM LEVELS" : "LEVELS", area.X + 6, area.Y + 5, Accent);

        // The switch is the catalogue's own control, so it belongs in the catalogue.
        string viewLabel = _cardView ? "V: LIST" : "V: CARDS";
        var viewer = new Rectangle(area.Right - 8 - PixelFont.MeasureWidth(viewLabel), area.Y + 3,
            PixelFont.MeasureWidth(viewLabel) + 4, 11);
        Outline(batch, viewer, PanelBorder);
        _font.DrawString(batch, viewLabel, viewer.X + 2, viewer.Y + 2, Dim);
        // The view switch is a click area like the rows and cards, so a click on it goes through
        // ClickPanel.
        _panelHits.Add((viewer, ToggleBrowserView));

        if (_cardView)
        {
            DrawBrowserCards(batch, area);
        }
        else
        {
            DrawBrowserList(batch, area);
        }

        // In card view the bar sits right after the two card columns; in list view right after the
        // 182-pixel rows.
        int barX = _cardView ? area.X + 6 + CardColumns * (CardWidth + 4) : area.X + 6 + 182;
        DrawScrollbar(batch, new Rectangle(barX, area.Y + 18, ScrollbarWidth, area.Height - 32));

        if (_rows.Count == 0)
        {
            _font.DrawString(batch, "NOTHING SAVED YET", area.X + 6, area.Y + 22, Dim);
        }

        string help = _playMode ? "ENTER PLAY  ESC MENU  V VIEW" : "ENTER OPEN  DEL DELETE  ESC CLOSE  V VIEW";
        _font.DrawString(batch, help, area.X + 6, area.Bottom - 11, Dim);
    }

    /// <summary>
    /// The highlighted row uses the accent colour; otherwise new-level rows are green, game
    /// pyramids amber and saved levels white.
    /// </summary>
    Color RowColor(BrowserRow row, bool highlighted) => highlighted ? Accent
        : row.Kind switch
        {
            RowKind.NewLevel => new Color(120, 230, 120),
            RowKind.Pyramid => new Color(230, 190, 120),
            _ => Color.White,
        };

    /// <summary>One text row per entry, with the highlighted entry's details beside the list.</summary>
    void DrawBrowserList(SpriteBatch batch, Rectangle area)
    {
        int x = area.X + 6;
        int y = area.Y + 18;
        // Draws only the rows from the scroll position, at most BrowserRows of them, 11 pixels
        // apart.
        for (int i = _browserScroll; i < _rows.Count && i < _browserScroll + BrowserRows; i++)
        {
            var row = _rows[i];
            int index = i;
            var hit = new Rectangle(x - 2, y - 1, 182, 10);
            if (index == _browserCursor)
            {
                batch.Draw(_font.Pixel, hit, new Color(60, 60, 120));
            }

            _font.DrawString(batch, Fit(row.Label, 30), x, y, RowColor(row, index == _browserCursor));
            _demoTargets["row:" + index] = hit;
            // The first click on a row highlights it and a second click on the highlighted row
            // activates it.
            _panelHits.Add((hit, () => { if (_browserCursor == index) { ActivateHighlighted(); } else { _browserCursor = index; } }));
            y += 11;
        }

        // The level preview panel: real art for what the highlighted row loads.
        if (Highlighted is { } highlighted)
        {
            // The detail panel is 256 x 192 with a border, placed 258 pixels in from the box's
            // right edge.
            DrawBrowserDetails(batch, highlighted, area.Right - 258, area.Y + 18);
        }
    }

    /// <summary>Two columns of large thumbnails with the name and counts under each.</summary>
    void DrawBrowserCards(SpriteBatch batch, Rectangle area)
    {
        // Scroll is in card rows, so the first visible card is scroll times two, and at most four
        // cards are drawn.
        int firstVisible = _browserScroll * CardColumns;
        for (int i = firstVisible; i < _rows.Count && i < firstVisible + CardColumns * CardRows; i++)
        {
            int index = i;
            int slot = i - firstVisible;
            var row = _rows[i];
            // Entries are loaded only for the cards on screen.
            var entry = Entry(row);
            var card = new Rectangle(area.X + 6 + (slot % CardColumns) * (CardWidth + 4), area.Y + 18 + (slot / CardColumns) * (CardHeight + 4), CardWidth, CardHeight);

            bool highlighted = index == _browserCursor;
            batch.Draw(_font.Pixel, card, highlighted ? new Color(40, 40, 90) : PanelFill);
            Outline(batch, card, highlighted ? Accent : PanelBorder);

            var thumb = new Rectangle(card.X + 4, card.Y + 4, ThumbWidth, ThumbHeight);
            batch.Draw(_font.Pixel, thumb, Color.Black);
            if (entry.Thumbnail is not null)
            {
                // The small thumbnail is drawn centred on the canvas, and a window-resolution
                // version is queued to cover it.
                batch.Draw(entry.Thumbnail, new Vector2(thumb.X + (thumb.Width - entry.Thumbnail.Width) / 2, thumb.Y + (thumb.Height - entry.Thumbnail.Height) / 2), Color.White);
                QueueSharp(entry.Level, thumb);
            }
            else
            {
                _font.DrawCentered(batch, "CANNOT READ", thumb.Center.X, thumb.Center.Y - 3, Dim);
            }

            _font.DrawString(batch, Fit(row.Label, 34), card.X + 4, card.Y + ThumbHeight + 7, RowColor(row, highlighted));
            string info = entry.Level is null ? ""
                : $"{entry.Level.Rooms} ROOM(S)  {entry.Level.Objects.Count(o => o.Kind == "gem")} GEMS  {entry.Level.Objects.Count(o => o.Kind == "mummy")} MUMMIES";
            _font.DrawString(batch, Fit(info, 34), card.X + 4, card.Y + ThumbHeight + 16, Dim);
            _demoTargets["row:" + index] = card;
            _panelHits.Add((card, () => { if (_browserCursor == index) { ActivateHighlighted(); } else { _browserCursor = index; } }));
        }
    }

    /// <summary>The real room for the highlighted row; an out-of-range level is named instead of drawn.</summary>
    void DrawBrowserDetails(SpriteBatch batch, BrowserRow row, int x, int y)
    {
        // The details panel always keeps the room's full 256 x 192 size; smaller pictures are
        // centred in it.
        Outline(batch, new Rectangle(x - 1, y - 1, RoomWidth + 2, RoomHeight + 2), PanelBorder);
        var entry = Entry(row);
        var picture = DetailPicture(row, entry);
        if (picture is not null)
        {
            batch.Draw(picture, new Vector2(x + (RoomWidth - picture.Width) / 2, y + (RoomHeight - picture.Height) / 2), Color.White);
            QueueSharp(entry.Level, new Rectangle(x, y, RoomWidth, RoomHeight));
        }
        else
        {
            // A loaded level without a picture could not be drawn with this session's data and is
            // labelled as belonging elsewhere.
            _font.DrawCentered(batch, entry.Level is null ? "CANNOT READ" : "OTHER CARTRIDGE", x + RoomWidth / 2, y + RoomHeight / 2 - 4, ErrorColor);
        }

        y += RoomHeight + 5;
        if (entry.Level is { } level)
        {
            _font.DrawString(batch, Fit(level.Name, 42), x, y, Color.White);
            y += 10;
            _font.DrawString(batch, $"{level.Rooms} ROOM(S)  PYR {level.TemplatePyramid + 1:00}  {level.Objects.Count(o => o.Kind == "gem")} GEMS  {level.Objects.Count(o => o.Kind == "mummy")} MUMMIES", x, y, Dim);
            y += 10;
        }

        // The extra detail text is wrapped into at most two lines of 42 characters.
        var wrapped = Wrap(entry.Detail, 42, 2);
        for (int i = 0; i < wrapped.Count; i++)
        {
            _font.DrawString(batch, wrapped[i], x, y + i * 10, Dim);
        }
    }

    void HandleBrowserKeys(KeyboardState keys)
    {
        // While a deletion waits for confirmation, Y deletes and any other newly pressed key
        // cancels; ESCAPE therefore cancels the deletion rather than closing the browser.
        if (_confirmDelete)
        {
            if (Pressed(keys, Keys.Y))
            {
                DeleteHighlighted();
            }
            else if (keys.GetPressedKeys().Any(k => !_previousKeys.IsKeyDown(k)))
            {
                _confirmDelete = false;
                Say("Kept it.");
            }

            return;
        }

        // Arrows move by a card row in card view; a page is one screen of cards or rows.
        int step = _cardView ? CardColumns : 1;
        int page = _cardView ? CardColumns * CardRows : BrowserRows;

        if (Pressed(keys, Keys.Up))
        {
            MoveBrowser(-step);
        }

        if (Pressed(keys, Keys.Down))
        {
            MoveBrowser(step);
        }

        if (_cardView && Pressed(keys, Keys.Left))
        {
            MoveBrowser(-1);
        }

        if (_cardView && Pressed(keys, Keys.Right))
        {
            MoveBrowser(1);
        }

        if (Pressed(keys, Keys.PageUp))
        {
            MoveBrowser(-page);
        }

        if (Pressed(keys, Keys.PageDown))
        {
            MoveBrowser(page);
        }

        if (Pressed(keys, Keys.V))
        {
            ToggleBrowserView();
        }

        if (Pressed(keys, Keys.Enter) || Pressed(keys, Keys.F5))
        {
            ActivateHighlighted();
        }

        // Only saved levels can be deleted, and never in play mode; the deletion waits for Y.
        if ((Pressed(keys, Keys.Delete) || Pressed(keys, Keys.Back)) && !_playMode && Highlighted is { Kind: RowKind.Level } row)
        {
            _confirmDelete = true;
            Say("Delete " + row.Label + "? Y deletes, any other key keeps it.");
        }

        if (Pressed(keys, Keys.Escape))
        {
            CloseBrowser();
        }
    }

    /// <summary>Wheel scrolls the list or cards; dragging the scrollbar thumb pans it.</summary>
    void HandleBrowserMouse(MouseState mouse, Point logical, bool left, bool leftDown)
    {
        // The wheel moves the view, not the cursor.
        int wheel = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
        if (wheel != 0)
        {
            ScrollBrowser(wheel > 0 ? -1 : 1);
        }

        // A press anywhere on the track starts a drag, not only on the thumb.
        if (leftDown && _scrollTrack.Contains(logical))
        {
            _draggingScrollbar = true;
        }

        if (_draggingScrollbar)
        {
            if (!left)
            {
                _draggingScrollbar = false;
                return;
            }

            var (lines, visible) = BrowserLines();
            float fraction = (float)(logical.Y - _scrollTrack.Y) / Math.Max(1, _scrollTrack.Height);
            // Centres the visible window on the pointer: with 40 lines, 20 visible and the pointer
            // halfway down, the scroll becomes round(20 - 10) = 10, clamped to 0 to 20.
            _browserScroll = Math.Clamp((int)MathF.Round(fraction * lines - visible / 2f), 0, Math.Max(0, lines - visible));
            return;
        }

        if (leftDown)
        {
            ClickPanel(logical);
        }
    }

    /// <summary>The total and the visible lines, whichever layout is showing.</summary>
    (int Lines, int Visible) BrowserLines() => _cardView
        ? ((_rows.Count + CardColumns - 1) / CardColumns, CardRows) : (_rows.Count, BrowserRows);

    /// <summary>
    /// Moves the view by whole lines and keeps it between the top and the last full page.
    /// </summary>
    void ScrollBrowser(int delta)
    {
        var (lines, visible) = BrowserLines();
        _browserScroll = Math.Clamp(_browserScroll + delta, 0, Math.Max(0, lines - visible));
    }

    /// <summary>The drawn bar; its thumb is sized by how much of the catalogue fits.</summary>
    void DrawScrollbar(SpriteBatch batch, Rectangle track)
    {
        // The track is remembered for HandleBrowserMouse, which runs on the next Update.
        _scrollTrack = track;
        var (lines, visible) = BrowserLines();
        batch.Draw(_font.Pixel, track, new Color(20, 22, 44));
        Outline(batch, track, PanelBorder);
        // When everything fits there is no thumb to draw.
        if (lines <= visible)
        {
            return;
        }

        // The thumb is proportional to the visible share and at least 10 pixels tall; with 40
        // lines, 20 visible and a 232-pixel track it is 116 tall and moves over the remaining 116
        // pixels as scroll goes from 0 to 20.
        int height = Math.Max(10, track.Height * visible / lines);
        int max = Math.Max(1, lines - visible);
        int top = track.Y + (track.Height - height) * _browserScroll / max;
        var thumb = new Rectangle(track.X + 1, top, track.Width - 2, height);
        bool hot = _draggingScrollbar || thumb.Contains(_pointer);
        batch.Draw(_font.Pixel, thumb, hot ? Accent : new Color(110, 110, 170));
    }

    void MoveBrowser(int delta)
    {
        if (_rows.Count == 0)
        {
            return;
        }

        // The cursor stops at the first and last rows instead of wrapping.
        _browserCursor = Math.Clamp(_browserCursor + delta, 0, _rows.Count - 1);
        KeepCursorVisible();
    }

    void ToggleBrowserView()
    {
        _cardView = !_cardView;
        // Scroll is measured in a different unit per view, so it is recomputed for the new one.
        KeepCursorVisible();
        Say(_cardView ? "Card view: arrows move, V returns to the list." : "List view: V shows larger cards.");
    }

    void KeepCursorVisible()
    {
        int line = _cardView ? _browserCursor / CardColumns : _browserCursor;
        int visible = _cardView ? CardRows : BrowserRows;
        if (line < _browserScroll)
        {
            _browserScroll = line;
        }

        if (line >= _browserScroll + visible)
        {
            _browserScroll = line - visible + 1;
        }

        int total = _cardView ? (_rows.Count + CardColumns - 1) / CardColumns : _rows.Count;
        // The result is also clamped, so a scroll left past the end after deletions or a view
        // switch comes back in range.
        _browserScroll = Math.Clamp(_browserScroll, 0, Math.Max(0, total - visible));
    }

    /// <summary>
    /// Acts on the highlighted row. New-level and game-pyramid rows close the browser first, and
    /// the following Guard may then open the unsaved-changes prompt in its place. A saved level is
    /// checked for being readable and compatible before it is played or opened.
    /// </summary>
    void ActivateHighlighted()
    {
        if (Highlighted is not { } row)
        {
            return;
        }

        switch (row.Kind)
        {
            case RowKind.NewLevel:
                CloseBrowser();
                Guard("start a new level", () => { Replace(BlankLevel(), null); Say("New blank level. Paint walls and floors, then place gems and mummies."); });
                break;
            case RowKind.Pyramid:
                CloseBrowser();
                OpenPyramid(PyramidOf(row));
                break;
            default:
                if (Entry(row).Level is not { } level)
                {
                    Say(row.Label + " cannot be read.");
                }
                else if (!Compatible(level))
                {
                    Say(row.Label + " belongs to another cartridge or disk.");
                }
                else if (_playMode)
                {
                    // In play mode the browser stays open; the level is handed on only if it has
                    // no errors.
                    PlayLevel(level);
                }
                else
                {
                    CloseBrowser();
                    Guard("open another level", () => { Replace(level, row.Path); Say("Opened " + level.Name + "."); });
                }

                break;
        }
    }

    /// <summary>
    /// Deletes the highlighted saved level, drops its cached thumbnail and picture, and rebuilds
    /// the rows; failures leave the file and report why.
    /// </summary>
    void DeleteHighlighted()
    {
        _confirmDelete = false;
        if (Highlighted is not { } row)
        {
            return;
        }

        try
        {
            _store.Delete(row.Path);
            // When the open document's file is deleted, the path is forgotten and the work marked
            // unsaved, so the next save passes no path.
            if (string.Equals(_path, row.Path, StringComparison.OrdinalIgnoreCase))
            {
                _path = null;
                _editor.MarkUnsaved();
            }

            string key = row.Kind + "|" + row.Path;
            if (_entries.Remove(key, out var entry))
            {
                DisposeEntry(entry);
            }

            if (_pictures.Remove(key, out var picture))
            {
                picture?.Dispose();
            }

            Say("Deleted " + row.Label + ".");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Say("Delete failed: " + exception.Message);
        }

        // Rows are rebuilt whether or not the deletion worked, and the cursor is clamped to the
        // new list.
        OpenBrowser();
    }

    void PlayLevel(CustomLevel level)
    {
        // Validates the chosen level itself, because _issues describe the level in the editor, not
        // this one.
        if (LevelValidator.Validate(level, _context).FirstOrDefault(i => i.Severity == IssueSeverity.Error) is { } first)
        {
            Say("Cannot play " + level.Name + ": " + first.Message);
            return;
        }

        PlayRequested?.Invoke(level);
    }

    /// <summary>
    /// Runs editor commands by name; the same guards apply as for the matching keys, and an unknown
    /// name throws.
    /// </summary>
    internal void SmokeCommand(string command)
    {
        switch (command)
        {
            case "save":
                Save();
                break;
            case "new-blank":
                Guard("start a new level", () => Replace(BlankLevel(), null));
                break;
            case "browser":
                OpenBrowser();
                break;
            case "browser-down":
                MoveBrowser(1);
                break;
            case "browser-view":
                ToggleBrowserView();
                break;
            case "hints":
                RunReachabilityHints();
                break;
            case "help":
                _help = !_help;
                break;
            case "whole":
                ToggleWholeLevel();
                break;
            case "map":
                OpenMap();
                break;
            case "map-next":
                PageMap(1);
                break;
            case "map-close":
                CloseMap();
                break;
            case "play-level":
                PlayLevel(_editor.Level);
                break;
            case "play-browser":
                OpenPlayBrowser();
                break;
            case "close-browser":
                CloseBrowser();
                break;
            case "leave":
                Guard("leave the editor", () => ExitRequested?.Invoke());
                break;
            case "flush-recovery":
                FlushRecovery();
                break;
            case "cancel":
                PromptCancel();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(command), command, "Unknown smoke command.");
        }
    }

    /// <summary>The logical area between the docks where the rooms are shown.</summary>
    Rectangle ViewArea => new(LeftDock.Right + 4, ViewTop, RightDock.X - 4 - (LeftDock.Right + 4), 209);

    /// <summary>
    /// In the whole-level view the rooms start from room 0; otherwise only the current room is
    /// shown.
    /// </summary>
    int FirstShownRoom => _wholeLevel ? 0 : _editor.Room;

    int ShownRooms => _wholeLevel ? _editor.Level.Rooms : 1;

    void ToggleWholeLevel()
    {
        _wholeLevel = !_wholeLevel;
        Say(_wholeLevel ? "Whole level. Click any room to edit it; Z returns." : "One room at a time. Z shows the whole level.");
    }

    /// <summary>
    /// Where the shown rooms go in window pixels. A single room gets a whole-number zoom
    /// when that is close to the best fit.
    /// </summary>
    (Vector2 Origin, float Scale) ScreenView()
    {
        // Builds the room view's window placement from the logical view area. At logical width 480
        // the area is 256 x 209, so at 3x zoom a single room fits exactly at scale 3.
        float toScreen = (float)_screen.Width / LogicalWidth;
        var view = ViewArea;
        float x = _screen.X + view.X * toScreen;
        float y = _screen.Y + view.Y * toScreen;
        float width = view.Width * toScreen;
        float height = view.Height * toScreen;
        float content = RoomWidth * ShownRooms;
        float fit = Math.Min(width / content, height / RoomHeight);
        float whole = MathF.Floor(fit);
        // A single room snaps to a whole-number zoom when that keeps at least 85 % of the best
        // fit; several rooms side by side always use the exact fit.
        float scale = ShownRooms == 1 && whole >= 1f && whole >= fit * 0.85f ? whole : fit;
        // The origin is rounded to whole window pixels so cell edges land on pixel boundaries.
        return (new Vector2(MathF.Round(x + (width - content * scale) / 2), MathF.Round(y + (height - RoomHeight * scale) / 2)), scale);
    }

    /// <summary>The same view as <see cref="ScreenView"/>, in logical canvas pixels.</summary>
    (Vector2 Origin, float Scale) LogicalView()
    {
        // Dividing by the canvas-to-window ratio gives the same placement on the logical target,
        // so both passes put the rooms in the same place.
        var (origin, scale) = ScreenView();
        float toScreen = (float)_screen.Width / LogicalWidth;
        return (new Vector2((origin.X - _screen.X) / toScreen, (origin.Y - _screen.Y) / toScreen), scale / toScreen);
    }

    (int Room, Point Cell)? CellAt(int windowX, int windowY)
    {
        // Maps a window pixel to a room and cell; rows run 0 to 23 because the full 192-pixel room
        // height is included. At scale 1 with two rooms shown, x 300 is room 1 (plus the first
        // shown), cell column (300 % 256) / 8 = 5.
        var (origin, scale) = ScreenView();
        float x = (windowX - origin.X) / scale;
        float y = (windowY - origin.Y) / scale;
        // Points outside the shown rooms give null, which the callers treat as off the canvas.
        if (x < 0 || y < 0 || x >= RoomWidth * ShownRooms || y >= RoomHeight)
        {
            return null;
        }

        return (FirstShownRoom + (int)x / RoomWidth, new Point((int)x % RoomWidth / 8, (int)y / 8));
    }

    /// <summary>Rebuilds the room pictures whose level has changed.</summary>
    void RefreshRoomTextures()
    {
        // Makes sure every room has a texture built from the current level instance, building the
        // drawable version of the level at most once per call and only when some room needs it.
        var level = _editor.Level;
        CustomLevel? drawable = null;
        for (int room = 0; room < level.Rooms; room++)
        {
            // Texture lists grow to the room count; entries beyond it stay and are unused until
            // rooms are added again.
            while (_roomTextures.Count <= room)
            {
                _roomTextures.Add(new Texture2D(_device, RoomWidth, RoomHeight));
                _roomTextureLevels.Add(null);
                _roomPixels.Add([]);
            }

            if (!ReferenceEquals(_roomTextureLevels[room], level))
            {
                drawable ??= Drawable(level);
                var pixels = Palette(_session.StagePreviewIndices(LevelConverter.ToNative(drawable), level.TemplatePyramid, room));
                _roomTextures[room].SetData(pixels);
                _roomPixels[room] = pixels;
                _roomTextureLevels[room] = level;
            }
        }
    }

    /// <summary>
    /// Disposes every room texture and clears the parallel lists and thumbnails together, so
    /// indexes stay aligned.
    /// </summary>
    void ReleaseRoomTextures()
    {
        foreach (var texture in _roomTextures)
        {
            texture.Dispose();
        }

        _roomTextures.Clear();
        _roomTextureLevels.Clear();
        _roomPixels.Clear();
        ReleaseRoomThumbnails();
    }

    void DrawLevelView(SpriteBatch batch, Vector2 origin, float scale)
    {
        // The transform maps room pixels to the target, so drawing sizes are in room pixels and
        // _px is how much one target pixel is in those units. The method is called once per pass
        // with different scales.
        _px = 1f / scale;
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            transformMatrix: Matrix.CreateScale(scale, scale, 1) * Matrix.CreateTranslation(origin.X, origin.Y, 0));
        for (int i = 0; i < ShownRooms; i++)
        {
            int room = FirstShownRoom + i;
            if (room >= _roomTextures.Count)
            {
                break;
            }

            batch.Draw(_roomTextures[room], new Vector2(i * RoomWidth, 0), Color.White);
            DrawRoomOverlays(batch, room, i * RoomWidth);
        }

        // Several rooms are separated by 2-target-pixel bars, and the current room gets a thicker
        // accent outline.
        if (_wholeLevel && ShownRooms > 1)
        {
            for (int i = 1; i < ShownRooms; i++)
            {
                Fill(batch, i * RoomWidth - _px, 0, 2 * _px, RoomHeight, PanelBorder);
            }

            OutlineF(batch, (_editor.Room - FirstShownRoom) * RoomWidth, 0, RoomWidth, RoomHeight, Accent, Thick);
        }

        // The border is drawn one target pixel outside the rooms so it does not cover room pixels.
        OutlineF(batch, -_px, -_px, RoomWidth * ShownRooms + 2 * _px, RoomHeight + 2 * _px, PanelBorder, _px);
        batch.End();
    }

    /// <summary>
    /// Outline thickness: two target pixels, capped at one room pixel and never below one target
    /// pixel. At scale 3, _px is 0.33 and the thickness 0.67 room pixels, which is 2 window pixels.
    /// </summary>
    float Thick => Math.Max(_px, Math.Min(1f, 2f * _px));

    /// <summary>
    /// Draws in this order: grid, mummies, trap walls, doors, placement preview, issue marks, then
    /// the current room's selection and paste marks, and the pointer cell in whichever shown room
    /// it is over.
    /// </summary>
    void DrawRoomOverlays(SpriteBatch batch, int room, int left)
    {
        var level = _editor.Level;
        bool current = room == _editor.Room;
        if (_grid)
        {
            // Vertical lines run from row 1 to row 22 (176 pixels) at every column boundary,
            // horizontal lines at rows 1 to 22; every fourth column line and every fourth row line
            // from row 1 are drawn stronger.
            for (int i = 1; i < 32; i++)
            {
                Fill(batch, left + i * 8, 8, _px, 176, i % 4 == 0 ? GridMajorColor : GridColor);
                if (i < 23)
                {
                    Fill(batch, left, i * 8, RoomWidth, _px, (i - 1) % 4 == 0 ? GridMajorColor : GridColor);
                }
            }
        }

        // Mummies are drawn from their pixel position, while trap walls below use cell positions.
        foreach (var mummy in level.Objects.Where(o => o.Room == room && o.Kind == "mummy"))
        {
            if (_mummyTexture(mummy.Variant) is { } pose)
            {
                batch.Draw(pose, new Rectangle(left + mummy.X, mummy.Y, 16, 16), Color.White);
            }
        }

        foreach (var trap in level.Objects.Where(o => o.Room == room && o.Kind == "trapWall"))
        {
            DrawObjectAt(batch, left, 0, trap.Kind, trap.Variant, trap.CellX, trap.CellY, Color.White);
        }

        DrawDoors(batch, room, left);
        DrawPlacementPreview(batch, room, left);
        // Issues at cell (0, 0) are treated as level-wide and get no cell mark.
        foreach (var issue in _issues.Where(i => i.Room == room && (i.CellX != 0 || i.CellY != 0)))
        {
            Cells(batch, left, issue.CellX, issue.CellY, 1, 1, issue.Severity == IssueSeverity.Error ? ErrorColor : WarningColor, Thick);
        }

        if (current)
        {
            // The selected index is checked against the object list so a stale selection after an
            // edit draws nothing.
            if (_editor.SelectedObject is { } index && index < level.Objects.Length)
            {
                foreach (var (x, y) in LevelEditor.Footprint(level.Objects[index]))
                {
                    Cells(batch, left, x, y, 1, 1, Accent, Thick);
                }
            }

            if (_editor.SelectedDoor is { } slot && level.Doors.FirstOrDefault(d => d.Slot == slot) is { } door)
            {
                Cells(batch, left, door.Left, door.Top, 5, 3, Accent, Thick);
            }

            if (_editor.SelectionArea is { } area)
            {
                Cells(batch, left, area.X, area.Y, area.Width, area.Height, Accent, Thick);
            }

            // The paste preview is drawn only for the select tool outside a stroke, clipped to the
            // 32 x 22 cell room.
            if (_editor.Clipboard is { } clipboard && _hover is { } at && _editor.Tool == EditorTool.Select && !_editor.StrokeActive)
            {
                Cells(batch, left, at.X, at.Y, Math.Min(clipboard.Width, 32 - at.X), Math.Min(clipboard.Height, 22 - at.Y), new Color(120, 230, 120) * 0.65f, Thick);
            }

            // The issue jump marks a 3 x 3 block centred on the issue's cell.
            if (_flash is { } flash)
            {
                Cells(batch, left, flash.X - 1, flash.Y - 1, 3, 3, ErrorColor, Thick);
            }

            // The hover outline is drawn only when the mouse is not over the canvas, which covers
            // the pad cursor and issue jumps.
            if (_hover is { } hover && _pointerCell is null)
            {
                Cells(batch, left, hover.X, hover.Y, 1, 1, Color.White, Thick);
            }
        }

        if (_pointerCell is { } pointer && pointer.Room == room)
        {
            Cells(batch, left, pointer.Cell.X, pointer.Cell.Y, 1, 1, Color.White, Thick);
        }
    }

    /// <summary>
    /// Outlines a block of cells given in cell units, 8 pixels each, from the room's left edge.
    /// </summary>
    void Cells(SpriteBatch batch, int left, int x, int y, int width, int height, Color color, float thickness) =>
        OutlineF(batch, left + x * 8, y * 8, width * 8, height * 8, color, thickness);

    /// <summary>
    /// Stretches the font's one-pixel texture to any float size, which lets outlines be thinner
    /// than a room pixel.
    /// </summary>
    void Fill(SpriteBatch batch, float x, float y, float width, float height, Color color) =>
        batch.Draw(_font.Pixel, new Vector2(x, y), null, color, 0, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0);

    /// <summary>
    /// The four bars are drawn inside the rectangle, each of the given thickness.
    /// </summary>
    void OutlineF(SpriteBatch batch, float x, float y, float width, float height, Color color, float thickness)
    {
        Fill(batch, x, y, width, thickness, color);
        Fill(batch, x, y + height - thickness, width, thickness, color);
        Fill(batch, x, y, thickness, height, color);
        Fill(batch, x + width - thickness, y, thickness, height, color);
    }

    /// <summary>
    /// Mirrors the left dock against the right edge with a 2-pixel margin, so its X follows the
    /// current logical width.
    /// </summary>
    Rectangle RightDock => new(LogicalWidth - 2 - DockWidth, DockTop, DockWidth, DockBottom - DockTop);

    /// <summary>
    /// Drawing order also sets click priority, because ClickPanel takes the first area in the order
    /// drawn.
    /// </summary>
    void DrawWorkspace(SpriteBatch batch)
    {
        DrawHeader(batch);
        DrawToolbar(batch);
        DrawDocumentLine(batch);
        DrawLeftDock(batch);
        DrawCanvasHeader(batch);
        DrawIssues(batch);
        DrawRightDock(batch);
        DrawStatusBar(batch);
    }

    void DrawHeader(SpriteBatch batch)
    {
        _font.DrawString(batch, "KING'S VALLEY I", 4, 2, Accent);
        _font.DrawCentered(batch, "LEVEL EDITOR", LogicalWidth / 2, 2, Color.White);
        // The edition name is cut to 32 characters and right-aligned.
        string edition = Fit(_session.EditionName.ToUpperInvariant(), 32);
        _font.DrawString(batch, edition, LogicalWidth - 4 - PixelFont.MeasureWidth(edition), 2, Dim);
    }

    void DrawToolbar(SpriteBatch batch)
    {
        int x = 4;
        // Places buttons left to right, each 10 pixels wider than its label, with a gap of 3 (9
        // after SAVE).
        Rectangle Next(string label, int gap = 3)
        {
            var box = new Rectangle(x, 12, PixelFont.MeasureWidth(label) + 10, 13);
            x = box.Right + gap;
            return box;
        }

        Button(batch, Next("NEW"), "NEW", NewLevel);
        Button(batch, Next("OPEN"), "OPEN", OpenEditBrowser);
        Button(batch, Next("SAVE", 9), "SAVE", Save);
        Button(batch, Next("FROM GAME"), "FROM GAME", OpenGameBrowser);
        // Disabled UNDO and REDO buttons are drawn but not clickable, as Button registers only
        // enabled ones.
        Button(batch, Next("UNDO"), "UNDO", () => { if (_editor.Undo()) { Say(_editor.Status); } }, enabled: _editor.History.CanUndo);
        Button(batch, Next("REDO"), "REDO", () => { if (_editor.Redo()) { Say(_editor.Status); } }, enabled: _editor.History.CanRedo);
        // TEST and CHECK are right-aligned, TEST last.
        var test = new Rectangle(LogicalWidth - 4 - 42, 12, 42, 13);
        Button(batch, test, "TEST", RequestTest, fill: TestFill);
        var check = new Rectangle(test.X - 3 - 40, 12, 40, 13);
        Button(batch, check, "CHECK", JumpToNextIssue);
    }

    void DrawDocumentLine(SpriteBatch batch)
    {
        string name = Fit(_editor.Level.Name, 34);
        _font.DrawString(batch, name, 4, 30, Color.White);
        // The saved or unsaved marker follows the name and is drawn in the accent colour while
        // there are unsaved edits.
        string state = _editor.IsDirty ? "/  UNSAVED CHANGES" : "/  SAVED";
        _font.DrawString(batch, state, 4 + PixelFont.MeasureWidth(name) + 8, 30, _editor.IsDirty ? Accent : Dim);
        var back = new Rectangle(LogicalWidth - 4 - 34, 28, 34, 11);
        Button(batch, back, "BACK", LeaveEditor);
        var keys = new Rectangle(back.X - 3 - 34, 28, 34, 11);
        Button(batch, keys, "KEYS", () => _help = !_help, _help);
    }

    /// <summary>
    /// The toolbox shows either tiles or objects, then the four mode buttons, then key hints pinned
    /// near the bottom.
    /// </summary>
    void DrawLeftDock(SpriteBatch batch)
    {
        Box(batch, LeftDock);
        int x = LeftDock.X + 4;
        int width = LeftDock.Width - 8;
        int half = width / 2 - 1;
        int y = Section(batch, LeftDock, LeftDock.Y + 3, "TOOLBOX");
        Button(batch, new Rectangle(x, y, half, 12), "TERRAIN", () => SetTool(EditorTool.Paint), !_objectsCategory);
        Button(batch, new Rectangle(x + half + 2, y, half, 12), "OBJECTS", () => SetTool(EditorTool.Place), _objectsCategory);
        y += 17;
        y = _objectsCategory ? DrawObjectPalette(batch, x, y, width) : DrawTilePalette(batch, x, y, width);

        y = Section(batch, LeftDock, y + 4, "PAINT MODE");
        (EditorTool Tool, string Label)[] modes =
        [
            (EditorTool.Select, "SELECT"),
            (_objectsCategory ? EditorTool.Place : EditorTool.Paint, _objectsCategory ? "PLACE" : "BRUSH"),
            (EditorTool.Fill, "FILL"),
            (EditorTool.Erase, "ERASE"),
        ];
        for (int i = 0; i < modes.Length; i++)
        {
            var (tool, label) = modes[i];
            // The four mode buttons form a 2 x 2 grid, 14 pixels between rows.
            var box = new Rectangle(x + i % 2 * (half + 2), y + i / 2 * 14, half, 12);
            Button(batch, box, label, () => SetTool(tool), _editor.Tool == tool);
        }

        string[] hints = ["1-5  MODES", "TAB  NEXT ITEM", "RIGHT  ERASES", "F1   ALL KEYS"];
        // Hints start 41 pixels above the dock's bottom or 30 below the mode buttons, whichever is
        // lower, and stop before running past the dock.
        int hintY = Math.Max(LeftDock.Bottom - 41, y + 30);
        foreach (var hint in hints)
        {
            if (hintY + 7 > LeftDock.Bottom - 2)
            {
                break;
            }

            _font.DrawString(batch, hint, x, hintY, Dim);
            hintY += 10;
        }
    }

    int DrawTilePalette(SpriteBatch batch, int x, int y, int width)
    {
        y = Section(batch, LeftDock, y, $"TILES  {_editor.PaintTile:X2}");
        // Tiles are 24 pixels apart, so the 98-pixel width holds 4 columns; each 20 x 20 box shows
        // its 8 x 8 tile at 16 x 16.
        int columns = width / 24;
        for (int i = 0; i < _palette.Count; i++)
        {
            int id = _palette[i];
            var box = new Rectangle(x + i % columns * 24, y + i / columns * 24, 20, 20);
            batch.Draw(_font.Pixel, box, Color.Black);
            batch.Draw(TileTexture(id), new Rectangle(box.X + 2, box.Y + 2, 16, 16), Color.White);
            // A tile shows as selected only while the tile palette is visible and it is the paint
            // tile.
            bool selected = _editor.PaintTile == id && !_objectsCategory;
            Outline(batch, box, selected ? Accent : box.Contains(_pointer) ? Color.White : PanelBorder);
            _demoTargets["tile:" + id.ToString("X2")] = box;
            _panelHits.Add((box, () =>
            {
                _editor.PaintTile = (byte)id;
                if (_editor.Tool is not (EditorTool.Paint or EditorTool.Fill))
                {
                    SetTool(EditorTool.Paint);
                }
            }));
        }

        // Returns the y under the last row of tiles: 10 tiles in 4 columns take 3 rows, 72 pixels.
        return y + (_palette.Count + columns - 1) / columns * 24;
    }

    int DrawObjectPalette(SpriteBatch batch, int x, int y, int width)
    {
        // One 18-pixel row per placeable kind, with an icon of the variant that kind would be
        // placed with.
        foreach (var kind in _editor.PlaceableKinds)
        {
            string label = KindLabel(kind);
            var row = new Rectangle(x, y, width, 18);
            bool selected = _editor.PlaceKind == kind && _editor.Tool == EditorTool.Place;
            bool hot = row.Contains(_pointer);
            batch.Draw(_font.Pixel, row, selected ? SelectedFill : hot ? ButtonHot : ButtonFill);
            var icon = new Rectangle(row.X + 1, row.Y + 1, 26, 16);
            batch.Draw(_font.Pixel, icon, Color.Black);
            DrawObjectIcon(batch, icon, kind, _editor.PlaceVariantFor(kind));
            Outline(batch, row, selected ? Accent : hot ? Color.White * 0.7f : PanelBorder);
            _font.DrawString(batch, Fit(label, CharsFor(row.Right - icon.Right - 6)), icon.Right + 4, row.Y + 5, selected ? Accent : Color.White);
            _panelHits.Add((row, () =>
            {
                // Picking an object clears any selection so the next click places rather than
                // drags.
                _editor.PlaceKind = kind;
                _editor.ClearSelection();
                SetTool(EditorTool.Place);
            }));
            _demoTargets.TryAdd("button:" + label, row);
            y += 18;
        }

        return y;
    }

    void DrawCanvasHeader(SpriteBatch batch)
    {
        var level = _editor.Level;
        var view = ViewArea;
        // MAP, WHOLE and GRID are right-aligned to the view area in that order, and the title is
        // cut to the space left of GRID.
        var map = new Rectangle(view.Right - 30, 42, 30, 11);
        Button(batch, map, "MAP", OpenMap);
        var whole = new Rectangle(map.X - 3 - 40, 42, 40, 11);
        Button(batch, whole, "WHOLE", ToggleWholeLevel, _wholeLevel);
        var grid = new Rectangle(whole.X - 3 - 30, 42, 30, 11);
        Button(batch, grid, "GRID", () => _grid = !_grid, _grid);
        string title = _wholeLevel
            ? $"ALL {level.Rooms} ROOMS  PYRAMID {level.TemplatePyramid + 1:00}"
            : $"ROOM {_editor.Room + 1} OF {level.Rooms}  PYRAMID {level.TemplatePyramid + 1:00}";
        _font.DrawString(batch, Fit(title, CharsFor(grid.X - 4 - view.X)), view.X, 44, Dim);
    }

    void DrawIssues(SpriteBatch batch)
    {
        var view = ViewArea;
        int y = view.Bottom + 3;
        // The summary shows counts, with the colour following the worst severity; the issues below
        // are listed until they would cross y 288, just above the status bar.
        int chars = CharsFor(view.Width);
        int errors = _issues.Count(i => i.Severity == IssueSeverity.Error);
        int warnings = _issues.Count - errors;
        string summary = _issues.Count == 0
            ? "NO PROBLEMS: READY TO TEST"
            : Counted(errors, "ERROR") + "  " + Counted(warnings, "WARNING") + "  CLICK ONE TO SEE IT";
        _font.DrawString(batch, Fit(summary, chars), view.X, y,
            errors > 0 ? ErrorColor : _issues.Count > 0 ? WarningColor : new Color(120, 230, 120));
        y += 11;
        for (int i = 0; i < _issues.Count; i++)
        {
            var issue = _issues[i];
            // Each issue is prefixed with its 1-based room and wrapped into at most two lines, and
            // the whole block is one click area that jumps to it.
            var lines = Wrap($"R{issue.Room + 1} {issue.Message}", chars, 2);
            if (y + lines.Count * 9 > 288)
            {
                break;
            }

            var hit = new Rectangle(view.X - 2, y - 1, view.Width + 4, lines.Count * 9);
            bool hot = hit.Contains(_pointer) && _modal == Modal.None;
            if (hot || i == _issueCursor)
            {
                batch.Draw(_font.Pixel, hit, new Color(40, 40, 80));
            }

            var color = issue.Severity == IssueSeverity.Error ? ErrorColor : WarningColor;
            foreach (var line in lines)
            {
                _font.DrawString(batch, line, view.X, y, hot ? Color.White : color);
                y += 9;
            }

            int index = i;
            _panelHits.Add((hit, () => JumpToIssue(index)));
        }
    }

    void DrawRightDock(SpriteBatch batch)
    {
        Box(batch, RightDock);
        int x = RightDock.X + 4;
        int width = RightDock.Width - 8;
        // The inspector fills the top of the dock; the ROOMS section starts at a fixed 104 pixels
        // down, and the clipboard and check sections follow the room thumbnails.
        int y = Section(batch, RightDock, RightDock.Y + 3, "INSPECTOR");
        _font.DrawCentered(batch, ToolName(), RightDock.Center.X, y, Accent);
        DrawInspector(batch, x, y + 13, width);

        int roomsTop = RightDock.Y + 104;
        y = Section(batch, RightDock, roomsTop, "ROOMS");
        var remove = new Rectangle(RightDock.Right - 4 - 12, roomsTop, 12, 10);
        var add = new Rectangle(remove.X - 2 - 12, roomsTop, 12, 10);
        // The add and remove buttons are disabled when the editor says the room count cannot
        // change; their demo targets are set directly, overwriting the label-based ones.
        Button(batch, add, "+", () => { _editor.AddRoom(); Say(_editor.Status); }, enabled: _editor.CanAddRoom);
        Button(batch, remove, "-", () => { _editor.RemoveRoom(); Say(_editor.Status); }, enabled: _editor.CanRemoveRoom);
        _demoTargets["button:ADD"] = add;
        _demoTargets["button:REMOVE"] = remove;
        y = DrawRooms(batch, x, y, width);

        int half = width / 2 - 1;
        y = Section(batch, RightDock, y + 1, "CLIPBOARD");
        // COPY is enabled for a selected area or object; PASTE needs something copied.
        Button(batch, new Rectangle(x, y, half, 12), "COPY", () => { _editor.Copy(); Say(_editor.Status); },
            enabled: _editor.SelectionArea is not null || _editor.SelectedObject is not null);
        Button(batch, new Rectangle(x + half + 2, y, half, 12), "PASTE", PasteHere, enabled: _editor.Clipboard is not null);

        y = Section(batch, RightDock, y + 16, "CHECK");
        var problem = new Rectangle(x, y, half, 12);
        var hints = new Rectangle(x + half + 2, y, half, 12);
        Button(batch, problem, "PROBLEM", JumpToNextIssue, enabled: _issues.Count > 0);
        Button(batch, hints, "HINTS", RunReachabilityHints);
        _demoTargets["button:NEXT PROBLEM"] = problem;
        _demoTargets["button:REACH HINTS"] = hints;
    }

    /// <summary>
    /// The inspector title names the active tool and, for brush and fill, the tile id in
    /// hexadecimal.
    /// </summary>
    string ToolName() => _editor.Tool switch
    {
        EditorTool.Paint => $"BRUSH  TILE {_editor.PaintTile:X2}",
        EditorTool.Place => "PLACE " + KindLabel(_editor.PlaceKind),
        EditorTool.Fill => $"FILL  TILE {_editor.PaintTile:X2}",
        EditorTool.Erase => "ERASE",
        _ => "SELECT",
    };

    /// <summary>Details of the selection, or the level's counts and a hint for the tool.</summary>
    void DrawInspector(SpriteBatch batch, int x, int y, int width)
    {
        // Shows the first of these that applies: selected object, selected door, selected area,
        // the place tool's object, or level counts with a tool hint.
        var level = _editor.Level;
        int half = width / 2 - 1;
        // The index is bounds-checked because the selection can point past a list that an edit has
        // shortened.
        if (_editor.SelectedObject is { } index && index < level.Objects.Length)
        {
            var selected = level.Objects[index];
            var icon = new Rectangle(x + width - 34, y - 1, 34, 28);
            batch.Draw(_font.Pixel, icon, Color.Black);
            DrawObjectIcon(batch, icon, selected.Kind, selected.Variant);
            _font.DrawString(batch, KindLabel(selected.Kind), x, y, Color.White);
            foreach (var (line, i) in Wrap(LevelEditor.DescribeVariant(selected.Kind, selected.Variant), CharsFor(width - 38), 2).Select((l, i) => (l, i)))
            {
                _font.DrawString(batch, line, x, y + 10 + i * 9, Accent);
            }

            DrawStepper(batch, x, y + 30, width);
            Button(batch, new Rectangle(x, y + 44, width, 12), "DELETE", () => { _editor.DeleteSelection(); Say(_editor.Status); });
            return;
        }

        if (_editor.SelectedDoor is { } slot && level.Doors.FirstOrDefault(d => d.Slot == slot) is { } door)
        {
            // The entry door is labelled ENTRY; other doors are numbered by slot plus one.
            bool entry = slot == EntrySlot;
            _font.DrawString(batch, entry ? "ENTRY DOOR" : $"EXIT DOOR {slot + 1}", x, y, Color.White);
            _font.DrawString(batch, $"GOES TO PYRAMID {door.Destination:00}", x, y + 10, Dim);
            DrawStepper(batch, x, y + 20, width);
            Button(batch, new Rectangle(x, y + 34, half, 12), $"DIR {door.Direction}".ToUpperInvariant(), () => { _editor.CycleDirection(1); Say(_editor.Status); });
            Button(batch, new Rectangle(x + half + 2, y + 34, half, 12), "DELETE", () => { _editor.DeleteSelection(); Say(_editor.Status); });
            _font.DrawString(batch, entry ? "ALSO AN EXIT" : "OPENS: ALL GEMS", x, y + 50, Dim);
            return;
        }

        if (_editor.SelectionArea is { } area)
        {
            _font.DrawString(batch, $"AREA {area.Width} X {area.Height}", x, y, Color.White);
            Button(batch, new Rectangle(x, y + 12, half, 12), "COPY", () => { _editor.Copy(); Say(_editor.Status); });
            Button(batch, new Rectangle(x + half + 2, y + 12, half, 12), "CLEAR", () => { _editor.DeleteSelection(); Say(_editor.Status); });
            return;
        }

        if (_editor.Tool == EditorTool.Place)
        {
            DrawPlaceInspector(batch, x, y, width);
            return;
        }

        _font.DrawString(batch, Counted(level.Rooms, "ROOM"), x, y, Dim);
        _font.DrawString(batch, Counted(level.Objects.Count(o => o.Kind == "gem"), "GEM"), x, y + 10, Dim);
        _font.DrawString(batch, Counted(level.Objects.Count(o => o.Kind == "mummy"), "MUMMY", "MUMMIES"), x, y + 20, Dim);
        _font.DrawString(batch, Counted(level.Doors.Length, "DOOR"), x, y + 30, Dim);
        foreach (var (line, i) in Wrap(ToolHint(), CharsFor(width), 4).Select((l, i) => (l, i)))
        {
            _font.DrawString(batch, line, x, y + 43 + i * 9, Color.White * 0.8f);
        }
    }

    /// <summary>
    /// Shows a large icon of the object to be placed and its variant name; the PREV/NEXT stepper
    /// appears only when the kind has more than one variant, otherwise a two-line tool hint does.
    /// </summary>
    void DrawPlaceInspector(SpriteBatch batch, int x, int y, int width)
    {
        string kind = _editor.PlaceKind;
        var icon = new Rectangle(x, y, width, 36);
        batch.Draw(_font.Pixel, icon, Color.Black);
        DrawObjectIcon(batch, icon, kind, _editor.PlaceVariant);
        Outline(batch, icon, PanelBorder);
        string variant = kind == "door" ? "FIRST DOOR = IN" : LevelEditor.DescribeVariant(kind, _editor.PlaceVariant);
        if (variant.Length > 0)
        {
            _font.DrawCentered(batch, Fit(variant, CharsFor(width)), x + width / 2, y + 39, Accent);
        }

        // A kind whose next variant equals the current one has a single variant, so stepping would
        // do nothing.
        if (LevelEditor.NextVariant(kind, _editor.PlaceVariant, 1) != _editor.PlaceVariant)
        {
            DrawStepper(batch, x, y + 49, width);
            return;
        }

        foreach (var (line, i) in Wrap(ToolHint(), CharsFor(width), 2).Select((l, i) => (l, i)))
        {
            _font.DrawString(batch, line, x, y + 50 + i * 9, Color.White * 0.8f);
        }
    }

    /// <summary>
    /// Joins a count with a singular or plural word: Counted(1, "GEM") is "1 GEM", Counted(3,
    /// "MUMMY", "MUMMIES") is "3 MUMMIES", and the plural defaults to the singular plus S.
    /// </summary>
    internal static string Counted(int count, string one, string? many = null) =>
        $"{count} {(count == 1 ? one : many ?? one + "S")}";

    string ToolHint() => _editor.Tool switch
    {
        EditorTool.Paint => "CLICK OR DRAG TO PAINT. RIGHT BUTTON ERASES.",
        EditorTool.Erase => "CLICK OR DRAG TO ERASE TILES AND OBJECTS.",
        EditorTool.Place => "CLICK A CELL TO ADD ONE. DRAG ONE TO MOVE IT.",
        EditorTool.Fill => "CLICK TO FILL AN AREA OF EQUAL TILES.",
        _ => "CLICK TO SELECT. DRAG TO MOVE, OR MARK AN AREA.",
    };

    /// <summary>
    /// Two half-width buttons that step the selection or the object to be placed by one, in the
    /// same order as the comma and period keys.
    /// </summary>
    void DrawStepper(SpriteBatch batch, int x, int y, int width)
    {
        int half = width / 2 - 1;
        Button(batch, new Rectangle(x, y, half, 12), "PREV", () => StepSelection(-1));
        Button(batch, new Rectangle(x + half + 2, y, half, 12), "NEXT", () => StepSelection(1));
    }

    /// <summary>
    /// Laid out from the right: room number, then what is under the pointer, then the last message
    /// cut to the space that remains.
    /// </summary>
    void DrawStatusBar(SpriteBatch batch)
    {
        var bar = new Rectangle(2, StatusY, LogicalWidth - 4, 10);
        batch.Draw(_font.Pixel, bar, SectionFill);
        string room = $"ROOM {_editor.Room + 1}/{_editor.Level.Rooms}";
        int x = bar.Right - 3 - PixelFont.MeasureWidth(room);
        _font.DrawString(batch, room, x, bar.Y + 2, SectionText);
        if (UnderPointer() is { } under)
        {
            x -= PixelFont.MeasureWidth(under) + 12;
            _font.DrawString(batch, under, x, bar.Y + 2, Accent);
        }

        _font.DrawString(batch, Fit(_message, CharsFor(x - bar.X - 14)), bar.X + 3, bar.Y + 2, Color.White);
    }

    /// <summary>What is under the pointer: an object, a door, a tile or nothing.</summary>
    string? UnderPointer()
    {
        (int Room, Point Cell)? cell = _pointerCell ??
            (_hover is { } hovered && _modal == Modal.None ? (_editor.Room, hovered) : null);
        // The mouse cell wins; the hover cell is used only when no dialog is open.
        if (cell is not { } at)
        {
            return null;
        }

        var level = _editor.Level;
        int room = at.Room;
        int x = at.Cell.X;
        int y = at.Cell.Y;
        string what;
        // An object is checked first (the last one in the list whose footprint covers the cell),
        // then a door, then the terrain tile.
        if (level.Objects.LastOrDefault(o => o.Room == room && LevelEditor.Footprint(o).Contains((x, y))) is { } item)
        {
            what = KindLabel(item.Kind);
        }
        else if (level.Doors.FirstOrDefault(d => d.Room == room && LevelEditor.Footprint(d).Contains((x, y))) is { } door)
        {
            what = door.Slot == EntrySlot ? "ENTRY DOOR" : "EXIT DOOR";
        }
        else
        {
            // Cell rows can reach 23, but terrain is read only for rows 0 to 21; lower rows count
            // as empty.
            byte tile = y < 22 ? level.Terrain[room * 32 + x, y] : (byte)0;
            what = tile == 0 ? "EMPTY" : $"TILE {tile:X2}";
        }

        return $"R{room + 1} {x},{y} {what}";
    }

    /// <summary>
    /// Draws a 10-pixel section bar and returns the y 13 pixels below it, where the section's
    /// content starts.
    /// </summary>
    int Section(SpriteBatch batch, Rectangle dock, int y, string title)
    {
        batch.Draw(_font.Pixel, new Rectangle(dock.X + 2, y, dock.Width - 4, 10), SectionFill);
        _font.DrawString(batch, title, dock.X + 5, y + 2, SectionText);
        return y + 13;
    }

    /// <summary>
    /// Disabled buttons are drawn dimmed and are neither clickable nor demo targets; TryAdd keeps
    /// the first rectangle drawn for each label.
    /// </summary>
    void Button(SpriteBatch batch, Rectangle area, string label, Action click, bool selected = false, bool enabled = true, Color? fill = null)
    {
        bool hot = enabled && area.Contains(_pointer);
        batch.Draw(_font.Pixel, area, !enabled ? ButtonOff : selected ? SelectedFill : hot ? ButtonHot : fill ?? ButtonFill);
        Outline(batch, area, selected ? Accent : hot ? Color.White * 0.7f : PanelBorder);
        var text = !enabled ? new Color(90, 90, 110) : selected ? Accent : Color.White;
        _font.DrawCentered(batch, Fit(label, CharsFor(area.Width - 4)), area.Center.X, area.Y + (area.Height - 7) / 2, text);
        if (enabled)
        {
            _panelHits.Add((area, click));
            _demoTargets.TryAdd("button:" + label, area);
        }
    }

    void NewLevel()
    {
        // Same guarded command as CTRL+N.
        Guard("start a new level", () => { Replace(BlankLevel(), null); Say("New blank level."); });
    }
}
