/*
 * Tests the level editor, the custom level store and file format, conversion from and to native
 * stages, the validator, the reach analyzer and thumbnails. Pointer positions are in cells, while
 * object coordinates are in pixels at 8 per cell, so a gem placed at cell (10, 20) sits at (80,
 * 160). Most tests start from Blank(), a one-room cartridge level 32 cells wide, and add gems by
 * pixel position through WithGem.
 */
using System.Collections.Immutable;
using System.Text;
using KingsValley1.Editor;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Tests;

public class EditorTests : IDisposable
{
    private const string Sha1 = "0123456789abcdef0123456789abcdef01234567";
    private readonly string _dir = Directory.CreateTempSubdirectory("kv1-editor-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    private static CustomLevel Blank() => LevelTemplates.Blank(LevelEdition.Cartridge, Sha1, 0, 15);
    /// <summary>
    /// Adds one gem at the given pixel position without going through the editor, so it leaves no
    /// undo history.
    /// </summary>
    private static CustomLevel WithGem(CustomLevel level, int x, int y) =>
        level with { Objects = level.Objects.Add(new LevelObject("gem", 0, x, y, 0x10)) };
    /// <summary>
    /// The tile set holds only 0 and Brick, which is why tile 0x30 is reported as one this edition
    /// cannot draw.
    /// </summary>
    private static readonly ValidationContext Context = new(15, new HashSet<int> { 0, LevelTemplates.Brick }, 5);

    [Fact]
    public void EachToolEditsAndUndoRedoWalksBack()
    {
        var editor = new LevelEditor(Blank());
        // Dragging with the default tool paints each cell it passes over, here tile 18 on both
        // cells.
        editor.PointerDown(5, 10); editor.PointerMove(6, 10); editor.PointerUp();
        Assert.Equal((18, 18), (editor.Level.Terrain[5, 10], editor.Level.Terrain[6, 10]));
        Assert.True(editor.IsDirty);

        editor.Tool = EditorTool.Erase;
        editor.PointerDown(5, 10); editor.PointerUp();
        Assert.Equal(0, editor.Level.Terrain[5, 10]);

        editor.Tool = EditorTool.Fill;
        // Fill spreads from (10, 10) through the empty area as far as (20, 15), and a single Undo
        // takes back the whole fill.
        editor.PointerDown(10, 10); editor.PointerUp();
        Assert.Equal(18, editor.Level.Terrain[20, 15]);
        Assert.True(editor.Undo());
        Assert.Equal(0, editor.Level.Terrain[20, 15]);

        editor.Tool = EditorTool.Place;
        // Place follows the pointer and drops one gem on the cell where it is released: cell (10,
        // 20) times 8 gives (80, 160).
        editor.PointerDown(9, 20); editor.PointerMove(10, 20); editor.PointerUp();
        var gem = Assert.Single(editor.Level.Objects);
        Assert.Equal(("gem", 80, 160), (gem.Kind, gem.X, gem.Y));

        editor.Tool = EditorTool.Select;
        // Dragging from (10, 20) to (12, 19) moves the gem by +2 and −1 cells, that is (+16, −8)
        // pixels, giving (96, 152).
        editor.PointerDown(10, 20); editor.PointerMove(12, 19); editor.PointerUp();
        Assert.Equal((96, 152), (editor.Level.Objects[0].X, editor.Level.Objects[0].Y));

        // The first Undo takes back the move and the second the placement; Redo brings back only
        // the placement, at X 80.
        Assert.True(editor.Undo());
        Assert.True(editor.Undo());
        Assert.Empty(editor.Level.Objects);
        Assert.True(editor.Redo());
        Assert.Equal(80, Assert.Single(editor.Level.Objects).X);
        Assert.Equal("Place gem", editor.History.NextUndoLabel);
    }

    [Fact]
    public void EditsOutsideTheRoomOrWithTheSameTileRecordNothing()
    {
        var editor = new LevelEditor(Blank());
        editor.PointerDown(5, 0); editor.PointerUp();
        editor.PointerDown(0, 5); editor.PointerUp();
        Assert.False(editor.History.CanUndo);
        Assert.False(editor.Undo());
        // With returns the very same grid when the cell already holds that tile, which is how an
        // edit that changes nothing leaves no history entry.
        Assert.Same(editor.Level.Terrain, editor.Level.Terrain.With(0, 5, LevelTemplates.Brick));
    }

    [Fact]
    public void AnAreaIsCopiedAndPastedWithItsObjects()
    {
        // The gem at pixel (32, 48) is at cell (4, 6), inside the 3×3 area selected from (3, 4) to
        // (5, 6), together with the brick painted at (3, 5).
        var editor = new LevelEditor(WithGem(Blank(), 32, 48));
        editor.PointerDown(3, 5); editor.PointerUp();
        editor.Tool = EditorTool.Select;
        editor.PointerDown(3, 4); editor.PointerMove(5, 6); editor.PointerUp();
        Assert.Equal(new CellArea(3, 4, 3, 3), editor.SelectionArea);
        Assert.True(editor.Copy());
        // Pasting at (20, 10) shifts the copy by (17, 6) cells: the brick lands at (20, 11), and
        // the gem moves to 32 + 136 = 168 and 48 + 48 = 96.
        Assert.True(editor.Paste(20, 10));
        Assert.Equal(18, editor.Level.Terrain[20, 11]);
        Assert.Equal((168, 96), (editor.Level.Objects[1].X, editor.Level.Objects[1].Y));
        Assert.True(editor.Undo());
        Assert.Single(editor.Level.Objects);
    }

    [Fact]
    public void RoomsAreAddedAndRemovedWithTheirContents()
    {
        var editor = new LevelEditor(WithGem(Blank(), 32, 48));
        Assert.True(editor.AddRoom());
        // A second room doubles the width from 32 to 64 cells and makes it the current room; a
        // third room is refused.
        Assert.Equal((2, 64, 1), (editor.Level.Rooms, editor.Level.Terrain.Width, editor.Room));
        Assert.False(editor.AddRoom());
        editor.SetRoom(0);
        // Removing room 0 also removes the gem inside it, and the last remaining room cannot be
        // removed.
        Assert.True(editor.RemoveRoom());
        Assert.Equal((1, 0), (editor.Level.Rooms, editor.Level.Objects.Length));
        Assert.False(editor.RemoveRoom());
    }

    [Fact]
    public void StoreSavesListsLoadsAndRecovers()
    {
        var store = new CustomLevelStore(_dir);
        var level = WithGem(Blank(), 64, 160) with { Name = "First try" };
        var path = store.Save(level);
        var listed = Assert.Single(store.List());
        Assert.Equal((path, "First try"), (listed.Path, listed.Name));
        // Comparing the serialized bytes checks the whole level round trip, not only the name.
        Assert.Equal(CustomLevelFormat.Write(level), CustomLevelFormat.Write(store.Load(path)));

        var edited = level with { Name = "Edited" };
        // The recovery copy keeps the path of the file it came from, so an edit can be restored
        // against its source.
        store.SaveRecovery(edited, path);
        var recovered = store.LoadRecovery();
        Assert.Equal(("Edited", path), (recovered!.Value.Level.Name, recovered.Value.SourcePath));
        store.ClearRecovery();
        Assert.Null(store.LoadRecovery());
        // Delete refuses a path in the store's folder that is not a saved level.
        Assert.Throws<InvalidDataException>(() => store.Delete(Path.Combine(_dir, "elsewhere.kv1level")));
    }

    [Fact]
    public void LevelFilesThatAreTooLargeOrMalformedAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => CustomLevelFormat.Read(new byte[CustomLevelFormat.MaxBytes + 1]));
        Assert.Throws<InvalidDataException>(() => CustomLevelFormat.Read(Encoding.UTF8.GetBytes("{ not json")));
        var json = Encoding.UTF8.GetString(CustomLevelFormat.Write(Blank()));
        // Renaming the "name" key is refused, and so is an upper-case SHA-1, so the reader expects
        // exact keys and a lowercase digest.
        Assert.Throws<InvalidDataException>(() => CustomLevelFormat.Read(Encoding.UTF8.GetBytes(json.Replace("\"name\"", "\"nickname\""))));
        Assert.Throws<InvalidDataException>(() => CustomLevelFormat.Read(Encoding.UTF8.GetBytes(json.Replace(Sha1, Sha1.ToUpperInvariant()))));
        var stair = Blank() with { Edition = LevelEdition.Expanded, Objects = [new LevelObject("stair", 0, 40, 80, 0)] };
        // Write refuses to save a stair in an expanded-edition level.
        Assert.Throws<InvalidDataException>(() => CustomLevelFormat.Write(stair));
    }

    [Fact]
    public void AGamePyramidBecomesACustomLevelAndBack()
    {
        var (image, halfMaps, end) = StageDecodingTests.Cartridge();
        var stage = NativeStageDecoder.Decode(image, 0x4100, end, halfMaps);
        // Pyramid index 2 becomes the name "Pyramid 03 copy".
        var level = LevelConverter.FromNative(stage, LevelEdition.Cartridge, Sha1, 2);
        Assert.Equal(("Pyramid 03 copy", 2, 1), (level.Name, level.TemplatePyramid, level.Rooms));
        var door = Assert.Single(level.Doors);
        Assert.Equal((2, 1, 2, 18), (door.Destination, door.Direction, door.Left, door.Top));
        // Converting back must give the same terrain and the same raw door and object bytes.
        var back = LevelConverter.ToNative(level);
        Assert.Equal(stage.Terrain, back.Terrain);
        Assert.Equal(stage.Doors.Select(d => d.RawBytes), back.Doors.Select(d => d.RawBytes));
        Assert.Equal(stage.Objects.Select(o => (o.Kind, o.RawBytes)), back.Objects.Select(o => (o.Kind, o.RawBytes)));
        var wide = stage with { Width = 40 };
        // A stage 40 cells wide is refused for the cartridge edition.
        Assert.Throws<InvalidDataException>(() => LevelConverter.FromNative(wide, LevelEdition.Cartridge, Sha1, 0));
    }

    [Fact]
    public void ValidatorPassesAPlayableLevelAndNamesFaults()
    {
        var playable = WithGem(Blank(), 160, 160);
        Assert.False(LevelValidator.HasErrors(LevelValidator.Validate(playable, Context)));

        string[] Errors(CustomLevel level) => [.. LevelValidator.Validate(level, Context)
            .Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Message)];
        Assert.Contains("No exit door: the player has no entry.", Errors(playable with { Doors = [] }));
        Assert.Contains("Door 1 leads to missing pyramid 99.", Errors(playable with { Doors = [playable.Doors[0] with { Destination = 99 }] }));
        // A door at X 250 runs past the right edge of a 256-pixel room, and a gem at X 300 lies
        // outside the level altogether.
        Assert.Contains("Door 1 does not fit in its room.", Errors(playable with { Doors = [playable.Doors[0] with { X = 250 }] }));
        Assert.Contains("A gem lies outside the level.", Errors(WithGem(playable, 300, 160)));
        // The message prints the tile number in hex, so 0x30 appears as "30".
        Assert.Contains("Tile 30 cannot be drawn by this edition.", Errors(playable with { Terrain = playable.Terrain.With(4, 4, 0x30) }));
        Assert.Contains("A stair never reaches a floor.", Errors(playable with { Objects = [new LevelObject("stair", 0, 80, 0, 1)] }));
        // A stair standing on the floor at Y 160 gives no error, so a gem at Y 0 is the only fault
        // and is reported as reaching outside the map.
        var stairAndStrayGem = Errors(WithGem(playable with { Objects = [new LevelObject("stair", 0, 80, 160, 1)] }, 40, 0));
        Assert.Equal(["A gem extends outside the map."], stairAndStrayGem);
        // A level with no gems produces a "No gems" message, but it is not an error, since the
        // playable level above passes with only one gem.
        Assert.Contains(LevelValidator.Validate(Blank(), Context), i => i.Message.StartsWith("No gems"));
    }

    [Fact]
    public void ReachHintsFindAGemOutOfReach()
    {
        // Two gems sit in the same column, one at floor height (Y 160) and one near the top (Y
        // 24); with this motion profile only the high one is out of reach.
        var level = WithGem(WithGem(Blank(), 160, 160), 160, 24);
        var motion = new MotionProfile(168, [6, 5, 4, 3, 2, 2, 1, 1, 1, 0, 0, 0], new byte[10]);
        var report = ReachabilityAnalyzer.Analyze(level, motion, new PickupRules(0, 16, 0, 16));
        var unreachable = Assert.Single(report.UnreachableGems);
        Assert.Equal(24, unreachable.Y);
        Assert.False(report.Truncated);
        Assert.True(report.StandingPlaces > 10);
    }

    [Fact]
    public void ThumbnailMarksWallsDoorsAndObjects()
    {
        var level = WithGem(Blank(), 160, 160) with { Objects = [new LevelObject("gem", 0, 160, 160, 0x10), new LevelObject("trapWall", 0, 80, 80, 0)] };
        var thumbnail = LevelThumbnail.Of(level);
        // One thumbnail pixel per cell: 32 by 22 for a single room.
        Assert.Equal((32, 22), (thumbnail.Width, thumbnail.Height));
        Assert.Equal(ThumbnailPixel.Wall, thumbnail.At(0, 5));
        Assert.Equal(ThumbnailPixel.Empty, thumbnail.At(15, 10));
        Assert.Equal(ThumbnailPixel.Door, thumbnail.At(4, 19));
        Assert.Equal(ThumbnailPixel.Gem, thumbnail.At(20, 19));
        Assert.Equal(ThumbnailPixel.Mechanism, thumbnail.At(11, 11));
        var two = LevelThumbnail.Of(level with { Terrain = level.Terrain.WithRoomInserted(1, (x, y) => 0) });
        // Two rooms give 32 + 1 + 32 = 65 pixels, and column 32 is marked Outside between them.
        Assert.Equal((65, ThumbnailPixel.Outside), (two.Width, two.At(32, 5)));
    }
}
