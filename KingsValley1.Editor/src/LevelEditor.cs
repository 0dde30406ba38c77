/*
 * Edits one custom level by building a new immutable CustomLevel for every change and swapping it
 * into Level, so dirtiness and "did anything change" are both reference comparisons. A pointer
 * gesture snapshots Level in _strokeStart at PointerDown, then PaintCell, EraseCell, FloodFill,
 * Place or Drag replace Level live, and PointerUp records the snapshot into History as one entry.
 * One-shot commands such as delete, variant cycling, paste, rename and room insertion or removal
 * go through Commit, which records the old level immediately. Most of these refuse while a stroke
 * is active, so the stroke's snapshot stays the correct undo point. Room, selection, clipboard and
 * per-kind placement variants are editor-side state kept beside the level; Undo and Redo re-clamp
 * them after swapping Level. Cells are 8 pixels square, and terrain columns are global: Room *
 * Columns + cellX.
 */
using System.Collections.Immutable;
using KingsValley1.Extraction;

namespace KingsValley1.Editor;

/// <summary>
/// Mutates one <see cref="CustomLevel"/> with editor operations. This type owns no
/// windowing, rendering or game-session state.
/// </summary>
/// <remarks>
/// A pointer gesture is a stroke: start and finish a live terrain change or object drag
/// at <see cref="PointerDown"/>/<see cref="PointerMove"/>, commit it as one history
/// entry at <see cref="PointerUp"/>. <see cref="Level"/> is always immutable and replaced
/// wholesale.
/// </remarks>
public sealed class LevelEditor
{
    /// <summary>
    /// Level instance last marked saved; IsDirty compares by reference, so any new instance counts
    /// as unsaved even if its content matches, and null keeps the editor dirty until the next
    /// MarkSaved.
    /// </summary>
    private CustomLevel? _saved;
    /// <summary>
    /// Level as it was at PointerDown; non-null exactly while a stroke is active, and PointerUp
    /// records it as the undo point if Level changed meanwhile.
    /// </summary>
    private CustomLevel? _strokeStart;
    /// <summary>
    /// Cell the last drag step was applied from; Drag moves by the difference from here and then
    /// advances it, so a drag accumulates cell by cell.
    /// </summary>
    private (int, int)? _dragFrom;
    /// <summary>
    /// Set when the stroke began with the alternate gesture, so PointerMove keeps erasing whatever
    /// Tool says.
    /// </summary>
    private bool _strokeErases;
    /// <summary>
    /// Corner where a rectangle selection began; while set, Drag extends the rectangle instead of
    /// moving anything.
    /// </summary>
    private (int, int)? _areaAnchor;
    /// <summary>
    /// History label for the current stroke, set by PointerDown or, for Place, by Place and PickUp.
    /// </summary>
    private string _strokeLabel = "";
    public EditHistory History { get; } = new(256);
    /// <summary>
    /// Tile value written by Paint and Fill strokes.
    /// </summary>
    public byte PaintTile { get; set; } = 18;

    // Remembered per kind, but not persisted.
    private readonly Dictionary<string, int> _placeVariants = [];
    /// <summary>
    /// Last message for display, set by commits, finished strokes and refused commands.
    /// </summary>
    public string Status { get; private set; } = "";

    public LevelEditor(CustomLevel level)
    {
        // Level and _saved start as the same instance, so a freshly opened level is not dirty.
        Level = _saved = level;
        PlaceKind = "gem";
    }

    public CustomLevel Level { get; private set; }
    public int Room { get; private set; }
    public EditorTool Tool { get; set; } = EditorTool.Paint;
    public string PlaceKind { get; set; }
    public int PlaceVariant => PlaceVariantFor(PlaceKind);

    /// <summary>Variant the next placement would use for this kind.</summary>
    public int PlaceVariantFor(string kind) =>
        _placeVariants.TryGetValue(kind, out int variant) ? variant : DefaultVariant(kind);

    /// <summary>Step the variant used by the next placement. Never edits placed objects.</summary>
    public void CyclePlaceVariant(int delta)
    {
        _placeVariants[PlaceKind] = NextVariant(PlaceKind, PlaceVariant, delta);
        Status = $"Place {PlaceKind}: {DescribeVariant(PlaceKind, PlaceVariant).ToLowerInvariant()}";
    }

    /// <summary>Index into <see cref="CustomLevel.Objects"/> of the selected object.</summary>
    public int? SelectedObject { get; private set; }

    /// <summary>Slot (0-3) of the selected pyramid doorway.</summary>
    public int? SelectedDoor { get; private set; }
    /// <summary>
    /// Reference test: content-identical levels built by separate edits still count as dirty.
    /// </summary>
    public bool IsDirty => !ReferenceEquals(Level, _saved);
    public bool StrokeActive => _strokeStart is not null;

    /// <summary>Kinds the editor may select before placing: all objects, plus doors.</summary>
    public const string DoorKind = "door";

    /// <summary>
    /// Built on every read; the door pseudo-kind is always appended after the edition's object
    /// kinds.
    /// </summary>
    public IReadOnlyList<string> PlaceableKinds => [.. ObjectKinds.For(Level.Edition), DoorKind];

    public void MarkSaved() => _saved = Level;

    /// <summary>The level could not be written: keep edits reopenable after a restart.</summary>
    public void MarkUnsaved() => _saved = null;

    /// <summary>Switches rooms; ignored while a stroke is active.</summary>
    public void SetRoom(int room)
    {
        // Keeps a stroke inside the room it started in, since the stroke's cell coordinates are
        // resolved against Room.
        if (StrokeActive)
        {
            return;
        }

        // Wraps in both directions: with 5 rooms, -1 becomes ((-1 % 5) + 5) % 5 = 4 and 7 becomes
        // 2.
        Room = ((room % Level.Rooms) + Level.Rooms) % Level.Rooms;
        // Object indices and door slots belong to the old room's hit tests, so the selection is
        // dropped.
        ClearSelection();
    }

    public void Rename(string name)
    {
        string trimmed = name.Trim();
        // Rejects empty names, names over 64 characters after trimming, and unchanged names, so no
        // empty history entry is recorded.
        if (trimmed.Length is 0 or > 64 || trimmed == Level.Name)
        {
            return;
        }

        Commit(Level with { Name = trimmed }, "Rename");
    }

    public const int Columns = 32;

    /// <summary>First row the editor paints.</summary>
    public const int FirstEditableRow = 1;

    /// <summary>Last editable row: the fixed bottom wall band starts at row 22.</summary>
    public const int LastEditableRow = 21;

    /// <summary>
    /// Primary gesture. PAINT/ERASE/FILL/PLACE act once; SELECT drags the selected
    /// object. The alternate gesture (right mouse) always erases.
    /// </summary>
    public void PointerDown(int cellX, int cellY, bool alternate = false)
    {
        // Presses on row 0, rows below 21 or outside columns 0..31 are ignored, as is a second
        // press during a stroke.
        if (!InRoom(cellX, cellY) || StrokeActive)
        {
            return;
        }

        // Snapshot taken before any change so PointerUp can compare and record it.
        _strokeStart = Level;
        _strokeErases = alternate;
        // The alternate gesture overrides Tool; Place sets its own label inside Place, PlaceDoor
        // or PickUp depending on what it hits.
        switch (alternate ? EditorTool.Erase : Tool)
        {
            case EditorTool.Paint:
                _strokeLabel = "Paint";
                PaintCell(cellX, cellY, PaintTile);
                break;
            case EditorTool.Erase:
                _strokeLabel = "Erase";
                EraseCell(cellX, cellY);
                break;
            case EditorTool.Place:
                Place(cellX, cellY);
                break;
            case EditorTool.Select:
                _strokeLabel = "Move";
                Select(cellX, cellY);
                break;
            case EditorTool.Fill:
                _strokeLabel = "Fill";
                FloodFill(cellX, cellY, PaintTile);
                break;
        }
    }

    /// <summary>Drag: continues the current terrain stroke or moves the selection.</summary>
    public void PointerMove(int cellX, int cellY)
    {
        if (!StrokeActive || !InRoom(cellX, cellY))
        {
            return;
        }

        // Tool is read again on each move; only the erase override is fixed for the stroke.
        EditorTool tool = _strokeErases ? EditorTool.Erase : Tool;
        if (tool == EditorTool.Paint)
        {
            PaintCell(cellX, cellY, PaintTile);
        }
        else if (tool == EditorTool.Erase)
        {
            EraseCell(cellX, cellY);
        }
        else if (tool == EditorTool.Place || tool == EditorTool.Select)
        {
            // Place and Select both drag: Place leaves the new or picked-up item selected with
            // _dragFrom set, so the same stroke positions it. Fill does nothing on move.
            Drag(cellX, cellY);
        }
    }

    public void PointerUp()
    {
        if (_strokeStart is not { } start)
        {
            return;
        }

        // Stroke state is cleared before recording so StrokeActive is already false afterwards.
        _strokeStart = null;
        _dragFrom = null;
        // Strokes that produced no new Level instance, such as a plain selection click, record
        // nothing and leave Status untouched.
        if (!ReferenceEquals(start, Level))
        {
            // The pre-stroke level is recorded, so one undo reverts the whole drag or paint
            // stroke.
            History.Record(start, _strokeLabel);
            Status = _strokeLabel;
        }
    }

    public bool Undo()
    {
        // Refused mid-stroke; History.Undo receives the current level and yields the level to
        // restore, or null when there is nothing to undo.
        if (StrokeActive || History.Undo(Level) is not { } previous)
        {
            return false;
        }

        Status = "Undo";
        Level = previous;
        // The restored level may have fewer rooms, objects or doors than the current one.
        ClampRoomAndSelection();
        return true;
    }

    public bool Redo()
    {
        if (StrokeActive || History.Redo(Level) is not { } next)
        {
            return false;
        }

        Status = "Redo";
        Level = next;
        ClampRoomAndSelection();
        return true;
    }

    /// <summary>Removes the selected object or doorway (undoable).</summary>
    public void DeleteSelection()
    {
        if (StrokeActive)
        {
            return;
        }

        // A rectangle selection takes precedence; ClearArea commits and clears the selection
        // itself.
        if (SelectionArea is { } area)
        {
            ClearArea(area);
            return;
        }

        if (SelectedObject is { } index)
        {
            string kind = Level.Objects[index].Kind;
            // Removing by index shifts later objects down, which is why the selection is cleared
            // afterwards.
            Commit(Level with { Objects = Level.Objects.RemoveAt(index) }, $"Delete {kind}");
        }
        else if (SelectedDoor is { } slot)
        {
            // Every door with the selected slot is removed.
            Commit(Level with { Doors = Level.Doors.RemoveAll(d => d.Slot == slot) }, "Delete door");
        }

        ClearSelection();
    }

    /// <summary>Steps the selected object's variant (gem colour, mummy type, slope direction).</summary>
    public void CycleVariant(int delta)
    {
        if (StrokeActive || SelectedObject is not { } index)
        {
            return;
        }

        LevelObject before = Level.Objects[index];
        // For gems the high nibble is the colour, clamped to 3..8 and wrapped over six steps: 0x50
        // with delta +1 gives 5-3+1=3, then 3+3=6, so 0x60; 0x80 with +1 wraps to 0x30. The low
        // nibble is kept.
        int variant = NextVariant(before.Kind, before.Variant, delta);
        // Kinds NextVariant leaves unchanged produce no commit.
        if (variant == before.Variant)
        {
            return;
        }

        // Also becomes the variant for the next placement of this kind.
        _placeVariants[before.Kind] = variant;
        Commit(
            Level with { Objects = Level.Objects.SetItem(index, before with { Variant = variant }) },
            $"Change {before.Kind}"
        );
    }

    /// <summary>Steps the selected doorway's destination pyramid (1..<paramref name="pyramidCount"/>).</summary>
    public void CycleDestination(int delta, int pyramidCount)
    {
        // Guarding pyramidCount < 1 keeps the modulo below from dividing by zero.
        if (StrokeActive || SelectedDoor is not { } slot || pyramidCount < 1)
        {
            return;
        }

        LevelDoor door = Level.Doors.First(d => d.Slot == slot);
        // Wraps within 1..pyramidCount: destination 1, delta -1, count 5 gives (0 - 1) % 5 = -1,
        // +5 = 4, +1 = 5.
        int destination = ((door.Destination - 1 + delta) % pyramidCount + pyramidCount) % pyramidCount + 1;
        Commit(Level with { Doors = Level.Doors.Replace(door, door with { Destination = destination }) }, "Change door");
    }

    /// <summary>Stepping order of the original: colour 3..8 (six colours), type 0..4.</summary>
    public static int NextVariant(string kind, int variant, int delta) => kind switch
    {
        "gem" => (((Math.Clamp(variant >> 4, 3, 8) - 3 + delta) % 6) + 6) % 6 + 3 << 4 | variant & 0xF,
        "mummy" => (((variant + delta) % 5) + 5) % 5,
        "stair" => variant ^ 1,
        "rotatingDoor" => NextRotatingDoorVariant(variant, delta),
        _ => variant,
    };

    /// <summary>
    /// Packs bits 1-2 and bit 8 into a 3-bit orientation, steps it, and unpacks it, so stepping
    /// runs through the four heights on one swing side and then the four on the other. Example:
    /// 0x106 gives orientation 3|4 = 7; +1 wraps to 0, and the result is 0x106 &amp; 0xF9 = 0.
    /// </summary>
    private static int NextRotatingDoorVariant(int variant, int delta)
    {
        // Orientation: bits 1-2 give the height, bit 8 the swing side.
        int orientation = (variant >> 1) & 3 | (variant >> 6) & 4;
        // Double modulo keeps negative deltas inside 0..7.
        orientation = ((orientation + delta) % 8 + 8) % 8;
        // The 0xF9 mask clears bits 1-2 and everything from bit 8 up before the new orientation
        // bits are written back.
        return variant & 0xF9 | (orientation & 3) << 1 | (orientation & 4) << 6;
    }

    /// <summary>What the variant word does in the game, for the HUD.</summary>
    public static string DescribeVariant(string kind, int variant) => kind switch
    {
        "gem" => $"COLOUR {(variant >> 4) - 2}",
        "mummy" => $"TYPE {variant}",
        "stair" => (variant & 1) == 0 ? "UP LEFT" : "UP RIGHT",
        "rotatingDoor" => $"HEIGHT {((variant >> 1) & 3) + 2} {(((variant >> 8) & 1) != 0 ? "R" : "L")}",
        _ => "",
    };

    /// <summary>Cells an object occupies, used for hit testing; render from the actual sprite.</summary>
    public static IEnumerable<(int X, int Y)> Footprint(LevelObject o)
    {
        // Cells come from the object's pixel position; the shapes below are offsets from that
        // cell.
        int x = o.CellX;
        int y = o.CellY;
        // The rotating door spans ((variant >> 1) & 3) + 2 rows, so 2 to 5 rows by two columns,
        // matching the height shown by DescribeVariant.
        return o.Kind switch
        {
            "gem" => [(x, y - 1), (x - 1, y), (x, y), (x + 1, y)],
            // 16x16 sprite.
            "mummy" => [(x, y), (x + 1, y), (x, y + 1), (x + 1, y + 1)],
            "stair" => [(x, y), (x + 1, y)],
            // Covers its whole swing arc, so selecting and dragging work anywhere on it.
            "rotatingDoor" => Enumerable.Range(0, ((o.Variant >> 1) & 3) + 2)
                .SelectMany(row => new[] { (x, y + row), (x + 1, y + row) }),
            _ => [(x, y)],
        };
    }

    /// <summary>
    /// A doorway covers 5 columns by 3 rows from its Left/Top cell, the same box Drag keeps inside
    /// the room.
    /// </summary>
    public static IEnumerable<(int X, int Y)> Footprint(LevelDoor door) =>
        from row in Enumerable.Range(0, 3)
        from col in Enumerable.Range(0, 5)
        select (door.Left + col, door.Top + row);

    public int? ObjectAt(int cellX, int cellY)
    {
        // Scans from the end so the most recently added object wins where footprints overlap; only
        // the current room is tested.
        for (int i = Level.Objects.Length - 1; i >= 0; i--)
        {
            LevelObject o = Level.Objects[i];
            if (o.Room == Room && Footprint(o).Contains((cellX, cellY)))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the slot of the first matching doorway in list order, or null.
    /// </summary>
    public int? DoorAt(int cellX, int cellY) =>
        Level.Doors.FirstOrDefault(d => d.Room == Room && Footprint(d).Contains((cellX, cellY)))?.Slot;

    public void ClearSelection()
    {
        SelectedObject = null;
        SelectedDoor = null;
        SelectionArea = null;
        _areaAnchor = null;
    }

    /// <summary>
    /// Accepts columns 0..31 and rows 1..21 of a single room.
    /// </summary>
    internal static bool InRoom(int cellX, int cellY) =>
        cellX is >= 0 and < Columns && cellY is >= FirstEditableRow and <= LastEditableRow;

    private void PaintCell(int cellX, int cellY, byte tile)
    {
        // Global column: room 2, cell 5 becomes 2 * 32 + 5 = 69.
        TerrainGrid grid = Level.Terrain.With(Room * Columns + cellX, cellY, tile);
        // Keeps the existing Level instance when the grid instance is unchanged, so PointerUp and
        // IsDirty see no edit.
        if (!ReferenceEquals(grid, Level.Terrain))
        {
            Level = Level with { Terrain = grid };
        }
    }

    private void EraseCell(int cellX, int cellY)
    {
        // Clears the terrain, then removes at most one object or doorway under the cell, so each
        // move event removes a single item.
        PaintCell(cellX, cellY, 0);
        if (ObjectAt(cellX, cellY) is { } index)
        {
            // Indices shift after removal, so the selection is cleared.
            Level = Level with { Objects = Level.Objects.RemoveAt(index) };
            ClearSelection();
        }
        else if (DoorAt(cellX, cellY) is { } slot)
        {
            Level = Level with { Doors = Level.Doors.RemoveAll(d => d.Slot == slot) };
            ClearSelection();
        }
    }

    private void Place(int cellX, int cellY)
    {
        // Clicking an existing object with Place picks it up for moving instead of stacking a new
        // one; doorways are picked up only while doors are the placement kind.
        if (ObjectAt(cellX, cellY) is { } existing)
        {
            PickUp(cellX, cellY, objectIndex: existing);
            return;
        }

        if (PlaceKind == DoorKind && DoorAt(cellX, cellY) is { } slot)
        {
            PickUp(cellX, cellY, doorSlot: slot);
            return;
        }

        _strokeLabel = $"Place {PlaceKind}";
        if (PlaceKind == DoorKind)
        {
            PlaceDoor(cellX, cellY);
            return;
        }

        // Stored in pixels: cell (3, 4) becomes (24, 32).
        var placed = new LevelObject(PlaceKind, Room, cellX * 8, cellY * 8, PlaceVariant);
        Level = Level with { Objects = Level.Objects.Add(placed) };
        ClearSelection();
        // The new object is last in the list; selecting it lets the same stroke drag it into
        // place.
        SelectedObject = Level.Objects.Length - 1;
        _dragFrom = (cellX, cellY);
    }

    private void PickUp(int cellX, int cellY, int? objectIndex = null, int? doorSlot = null)
    {
        ClearSelection();
        SelectedObject = objectIndex;
        SelectedDoor = doorSlot;
        _dragFrom = (cellX, cellY);
        // Label such as "Move gem"; the door case is used when no object index was given.
        _strokeLabel = $"Move {(objectIndex is int i ? Level.Objects[i].Kind : DoorKind)}";
    }

    /// <summary>
    /// Doorways reference the destination pyramid by 1-based index; a new doorway takes
    /// the first free slot and leads to the pyramid after the template's.
    /// </summary>
    private void PlaceDoor(int cellX, int cellY)
    {
        HashSet<int> used = Level.Doors.Select(d => d.Slot).ToHashSet();
        // Slots 0..3; -1 when all four are taken.
        int slot = Enumerable.Range(0, 4).FirstOrDefault(s => !used.Contains(s), -1);
        if (slot < 0)
        {
            // No level change, so PointerUp records nothing and this message stays visible.
            Status = "All four door slots are in use";
            return;
        }

        int nextPyramid = Level.TemplatePyramid + 2;
        var placed = new LevelDoor(slot, Room, cellX * 8 + 16, cellY * 8 + 8, nextPyramid, 1);
        Level = Level with { Doors = Level.Doors.Add(placed) };
        ClearSelection();
        SelectedDoor = slot;
        _dragFrom = (cellX, cellY);
    }

    private void Select(int cellX, int cellY)
    {
        ClearSelection();
        // Objects win over doorways when both occupy the cell.
        SelectedObject = ObjectAt(cellX, cellY);
        if (SelectedObject is null)
        {
            SelectedDoor = DoorAt(cellX, cellY);
        }

        _dragFrom = SelectedObject is not null || SelectedDoor is not null ? (cellX, cellY) : null;
        // An empty cell starts a rectangle selection instead of a move.
        if (_dragFrom is null)
        {
            StartArea(cellX, cellY);
        }
    }

    private void Drag(int cellX, int cellY)
    {
        // Rectangle selection takes precedence over moving.
        if (_areaAnchor is not null)
        {
            ExtendArea(cellX, cellY);
            return;
        }

        if (_dragFrom is not var (fromX, fromY))
        {
            return;
        }

        // Cell difference converted to pixels: moving two cells right gives deltaX = 16.
        int deltaX = (cellX - fromX) * 8;
        int deltaY = (cellY - fromY) * 8;
        // Moves within the same cell change nothing.
        if (deltaX == 0 && deltaY == 0)
        {
            return;
        }

        if (SelectedObject is int index)
        {
            LevelObject before = Level.Objects[index];
            int movedX = before.X + deltaX;
            int movedY = before.Y + deltaY;
            // X 0..248 and Y 8..168 are columns 0..31 and rows 1..21 in pixels. A move that would
            // leave them is dropped and _dragFrom is not advanced, so the object stays put until
            // the pointer returns to a reachable offset.
            if (movedX is < 0 or > 248 || movedY is < 8 or > 168)
            {
                return;
            }

            Level = Level with
            {
                Objects = Level.Objects.SetItem(index, before with { X = before.X + deltaX, Y = before.Y + deltaY }),
            };
        }
        else if (SelectedDoor is int slot)
        {
            LevelDoor before = Level.Doors.First(d => d.Slot == slot);
            LevelDoor moved = before with { X = before.X + deltaX, Y = before.Y + deltaY };
            // The 5x3 doorway must fit within columns 0..31 and rows 1..22.
            if (moved.Left < 0 || moved.Left + 5 > Columns || moved.Top < 1 || moved.Top + 3 > 23)
            {
                return;
            }

            Level = Level with { Doors = Level.Doors.Replace(before, moved) };
        }

        // Advancing only after a successful move keeps the offset between pointer and item fixed.
        _dragFrom = (cellX, cellY);
    }

    /// <summary>
    /// The gem default 0x50 shows in the HUD as COLOUR 3.
    /// </summary>
    public static int DefaultVariant(string kind) => kind switch
    {
        "gem" => 5 << 4,
        "stair" => 1, // up right
        _ => 0,
    };

    /// <summary>
    /// For one-shot commands: records the current level as the undo point and swaps in the new one;
    /// an unchanged instance records nothing. Stroke edits bypass this and are recorded by
    /// PointerUp.
    /// </summary>
    internal void Commit(CustomLevel next, string label)
    {
        if (ReferenceEquals(next, Level))
        {
            return;
        }

        History.Record(Level, label);
        Level = next;
        Status = label;
    }

    private void ClampRoomAndSelection()
    {
        // After undoing an added room, Room can exceed the last valid index.
        Room = Math.Min(Room, Level.Rooms - 1);
        SelectionArea = null;
        // Only bounds are checked; an index still in range may now refer to a different object.
        if (SelectedObject is { } index && index >= Level.Objects.Length)
        {
            SelectedObject = null;
        }

        // A slot that no longer exists in the restored doors is dropped.
        if (SelectedDoor is { } slot && Level.Doors.All(d => d.Slot != slot))
        {
            SelectedDoor = null;
        }
    }

    /// <summary>Rectangle selected for clearing; null means none.</summary>
    public CellArea? SelectionArea { get; private set; }

    /// <summary>The copied rectangle; paste it anywhere with <see cref="Paste"/>.</summary>
    public LevelClipboard? Clipboard { get; private set; }
    public bool CanAddRoom => Level.Rooms < CustomLevel.MaxRoomsFor(Level.Edition);
    public bool CanRemoveRoom => Level.Rooms > 1;

    private void StartArea(int cellX, int cellY)
    {
        _areaAnchor = (cellX, cellY);
        // A press starts a 1x1 rectangle at the anchor cell.
        SelectionArea = new CellArea(cellX, cellY, 1, 1);
    }

    private void ExtendArea(int cellX, int cellY)
    {
        if (_areaAnchor is var (anchorX, anchorY))
        {
            // The rectangle is rebuilt from the anchor and the current cell on every move, so it
            // can grow in any direction.
            SelectionArea = CellArea.Between(anchorX, anchorY, cellX, cellY);
        }
    }

    /// <summary>Copies the selected rectangle (terrain + objects, doors excluded). Undo-free and non-destructive.</summary>
    public bool Copy()
    {
        if (StrokeActive)
        {
            return false;
        }

        CellArea? area = SelectionArea;
        // With no rectangle, a selected object is copied as the 1x1 area around its cell.
        if (area is null && SelectedObject is int index)
        {
            LevelObject single = Level.Objects[index];
            area = new CellArea(single.CellX, single.CellY, 1, 1);
        }

        if (area is null)
        {
            Status = "Select an area first (SELECT tool, drag on an empty cell)";
            return false;
        }

        var tiles = ImmutableArray.CreateBuilder<byte>(area.Width * area.Height);
        for (int y = 0; y < area.Height; y++)
        {
            for (int x = 0; x < area.Width; x++)
            {
                // Tiles are stored row-major with index y * Width + x, the layout Paste reads
                // back.
                tiles.Add(Level.Terrain[Room * Columns + area.X + x, area.Y + y]);
            }
        }

        // Positions are made relative to the source rectangle's origin; pasting places the whole thing.
        ImmutableArray<LevelObject> objects = [.. Level.Objects
            .Where(o => o.Room == Room && area.Contains(o.CellX, o.CellY))
            .Select(o => o with { Room = 0, X = o.X - area.X * 8, Y = o.Y - area.Y * 8 })];
        // The copy neither changes Level nor touches History.
        Clipboard = new LevelClipboard(area.Width, area.Height, tiles.MoveToImmutable(), objects);
        Status = $"Copied {area.Width}x{area.Height} cells and {objects.Length} objects";
        return true;
    }

    /// <summary>Pastes the clipboard with its top-left cell at (cellX, cellY). Clips at the room edges; doors are skipped.</summary>
    public bool Paste(int cellX, int cellY)
    {
        if (StrokeActive || Clipboard is not { } clip || !InRoom(cellX, cellY))
        {
            return false;
        }

        // Terrain: drop whatever falls outside the room.
        var changes = new List<(int Column, int CellY, byte Tile)>();
        for (int dy = 0; dy < clip.Height; dy++)
        {
            for (int dx = 0; dx < clip.Width; dx++)
            {
                // Each tile is clipped separately, so a paste near the edge keeps the part that
                // fits.
                if (InRoom(cellX + dx, cellY + dy))
                {
                    changes.Add((Room * Columns + cellX + dx, cellY + dy, clip.Tiles[dy * clip.Width + dx]));
                }
            }
        }

        // Objects keep their offsets; anything past column 31 or below the last editable row is dropped.
        List<LevelObject> pasted = [.. clip.Objects
            .Select(o => o with { Room = Room, X = o.X + cellX * 8, Y = o.Y + cellY * 8 })
            .Where(o => o.X <= 248 && o.CellY <= LastEditableRow)];

        // Objects inside the pasted area are replaced.
        var area = new CellArea(cellX, cellY, Math.Min(clip.Width, Columns - cellX), Math.Min(clip.Height, LevelCodec.RoomHeight - cellY));
        // Objects of this room whose cell lies in the covered area are removed before the pasted
        // ones are appended.
        IEnumerable<LevelObject> kept = Level.Objects.Where(o => o.Room != Room || !area.Contains(o.CellX, o.CellY));
        Commit(
            Level with
            {
                Terrain = Level.Terrain.WithCells(changes),
                Objects = [.. kept, .. pasted],
            },
            "Paste");
        ClearSelection();
        // The pasted rectangle becomes the selection, so DeleteSelection can clear it again.
        SelectionArea = area;
        return true;
    }

    /// <summary>Clears the terrain and removes the objects inside the selected rectangle.</summary>
    private void ClearArea(CellArea area)
    {
        var changes = new List<(int Column, int CellY, byte Tile)>();
        for (int y = area.Y; y < area.Y + area.Height; y++)
        {
            for (int x = area.X; x < area.X + area.Width; x++)
            {
                // Every covered cell is set to tile 0, as EraseCell does.
                changes.Add((Room * Columns + x, y, 0));
            }
        }

        ImmutableArray<LevelObject> objects = [.. Level.Objects
            .Where(o => o.Room != Room || !area.Contains(o.CellX, o.CellY))];
        // Terrain and objects change in one commit, so a single undo restores both.
        Commit(Level with { Terrain = Level.Terrain.WithCells(changes), Objects = objects }, "Clear area");
        ClearSelection();
    }

    /// <summary>
    /// Flood-fills the 4-connected cells of the clicked terrain type with <paramref name="tile"/>.
    /// </summary>
    private void FloodFill(int cellX, int cellY, byte tile)
    {
        int baseColumn = Room * Columns;
        // The tile under the click is the one replaced; clicking a cell that already holds the
        // paint tile changes nothing.
        byte target = Level.Terrain[baseColumn + cellX, cellY];
        if (target == tile)
        {
            return;
        }

        var visited = new HashSet<(int, int)>();
        // Breadth-first search; the visited set stops cells from being processed twice, and InRoom
        // stops the fill at room and row edges.
        var pending = new Queue<(int, int)>([(cellX, cellY)]);
        var changes = new List<(int Column, int CellY, byte Tile)>();
        while (pending.Count > 0)
        {
            var (x, y) = pending.Dequeue();
            if (InRoom(x, y) && visited.Add((x, y)) && Level.Terrain[baseColumn + x, y] == target)
            {
                changes.Add((baseColumn + x, y, tile));
                pending.Enqueue((x + 1, y));
                pending.Enqueue((x - 1, y));
                pending.Enqueue((x, y + 1));
                pending.Enqueue((x, y - 1));
            }
        }

        // Applied live rather than committed; PointerUp records it under the "Fill" label.
        Level = Level with { Terrain = Level.Terrain.WithCells(changes) };
    }

    /// <summary>Doorway directions in the order the selected doorway is turned through.</summary>
    public static readonly int[] DoorDirections = [1, 2, 4, 8];

    public void CycleDirection(int delta)
    {
        if (StrokeActive || SelectedDoor is not { } slot)
        {
            return;
        }

        LevelDoor door = Level.Doors.First(d => d.Slot == slot);
        int at = Array.IndexOf(DoorDirections, door.Direction);
        // An unknown direction gives IndexOf -1, treated as index 0. Direction 8 with delta +1
        // wraps (3 + 1) % 4 = 0, so 1.
        int direction = DoorDirections[((Math.Max(at, 0) + delta) % 4 + 4) % 4];
        Commit(Level with { Doors = Level.Doors.Replace(door, door with { Direction = direction }) }, "Change door");
    }

    /// <summary>Inserts a blank room (shell frame) right after the current one and moves there. No-op at the room cap.</summary>
    public bool AddRoom()
    {
        if (StrokeActive || !CanAddRoom)
        {
            Status = $"This edition holds at most {CustomLevel.MaxRoomsFor(Level.Edition)} rooms";
            return false;
        }

        int at = Room + 1;
        // The blank room is inserted at index Room + 1.
        TerrainGrid terrain = Level.Terrain.WithRoomInserted(at,
            (x, y) => LevelTemplates.ShellTile(x, y, false, false));
        Commit(
            Level with
            {
                Terrain = terrain,
                Objects = [.. Level.Objects.Select(o => o.Room < at ? o : o with { Room = o.Room + 1 })],
                Doors = [.. Level.Doors.Select(d => d.Room < at ? d : d with { Room = d.Room + 1 })],
            },
            "Add room");
        // Called after Commit, so Level.Rooms already counts the new room.
        SetRoom(at);
        return true;
    }

    /// <summary>Deletes the current room and its objects and doorways; later rooms shift down. No-op with one room left.</summary>
    public bool RemoveRoom()
    {
        if (StrokeActive || !CanRemoveRoom)
        {
            Status = "A level needs at least one room";
            return false;
        }

        int room = Room;
        Commit(
            Level with
            {
                Terrain = Level.Terrain.WithRoomRemoved(room),
                Objects = [.. Level.Objects.Where(o => o.Room != room).Select(o => o.Room < room ? o : o with { Room = o.Room - 1 })],
                Doors = [.. Level.Doors.Where(d => d.Room != room).Select(d => d.Room < room ? d : d with { Room = d.Room - 1 })],
            },
            "Remove room");
        // Stays in range when the last room is removed: with 3 rooms, removing room 2 leaves Room
        // = min(2, 1) = 1.
        SetRoom(Math.Min(room, Level.Rooms - 1));
        return true;
    }
}
