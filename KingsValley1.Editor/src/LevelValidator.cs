/*
 * Checks a custom level against the rules of its edition and returns a list of located issues,
 * each tagged as an error or a warning. Validate runs four passes in a fixed order (doors,
 * terrain, objects, then a trial assembly), and each pass appends to one shared list, so issues
 * come out grouped by pass. The assembly pass uses TryAssemble, which converts the level to native
 * form and treats an InvalidDataException as failure. When assembly fails, it narrows the blame by
 * re-assembling copies of the level with objects removed. HasErrors lets callers accept a level
 * whose only issues are warnings.
 */
using System.Collections.Immutable;
using KingsValley1.Extraction.Rooms;

namespace KingsValley1.Editor;

public static class LevelValidator
{
    /// <summary>
    /// Every pass runs even after an earlier one has found errors, and a level with no problems
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<LevelIssue> Validate(CustomLevel level, ValidationContext context)
    {
        var issues = new List<LevelIssue>();
        CheckDoors(level, context, issues);
        CheckTerrain(level, context, issues);
        CheckObjects(level, context, issues);
        CheckAssembly(level, issues);
        return issues;
    }

    public static bool HasErrors(IEnumerable<LevelIssue> issues) =>
        issues.Any(i => i.Severity == IssueSeverity.Error);

    private static void CheckDoors(CustomLevel level, ValidationContext context,
        List<LevelIssue> issues)
    {
        // Too many rooms is reported against the last room (Rooms - 1), at cell 0,0.
        if (level.Rooms > CustomLevel.MaxRoomsFor(level.Edition))
            issues.Add(new(IssueSeverity.Error,
                $"This edition holds at most {CustomLevel.MaxRoomsFor(level.Edition)} rooms.",
                level.Rooms - 1, 0, 0));

        // No door means no way in: the one inviolable rule in the level.
        if (level.Doors.IsEmpty)
            issues.Add(new(IssueSeverity.Error, "No exit door: the player has no entry.", 0, 0, 0));

        foreach (var door in level.Doors)
        {
            // Here row holds the door's room, cell its Left and x its Top, each clamped to at
            // least 0 so that an out-of-room door still gets a usable location.
            var (row, cell, x) = (door.Room, Math.Max(0, door.Left), Math.Max(0, door.Top));
            // Pyramids are numbered from 1: with PyramidCount 15, a destination of 0 or 16 is
            // reported.
            if (door.Destination < 1 || door.Destination > context.PyramidCount)
                issues.Add(new(IssueSeverity.Error,
                    $"Door {door.Slot + 1} leads to missing pyramid {door.Destination}.", row, cell, x));
            // The direction must be exactly one of four single bits; zero or a combination such as
            // 3 fails.
            if (door.Direction is not (1 or 2 or 4 or 8))
                issues.Add(new(IssueSeverity.Error,
                    $"Door {door.Slot + 1} has an invalid direction.", row, cell, x));
            // A door spans five columns and three rows, so Left must leave five columns before
            // RoomWidth, and Top must lie in 1..20 because Top + 3 may not pass 23.
            if (door.Left < 0 || door.Left + 5 > LevelCodec.RoomWidth
                || door.Top < 1 || door.Top + 3 > 23)
                issues.Add(new(IssueSeverity.Error,
                    $"Door {door.Slot + 1} does not fit in its room.", row, cell, x));
        }
    }

    private static void CheckTerrain(CustomLevel level, ValidationContext context,
        List<LevelIssue> issues)
    {
        // Scans row by row across the whole terrain width, which holds every room side by side;
        // only the first undrawable tile is reported before the pass stops.
        for (int row = 0; row < LevelCodec.RoomHeight; row++)
            for (int col = 0; col < level.Terrain.Width; col++)
                if (!context.DrawableTiles.Contains(level.Terrain[col, row]))
                {
                    // The flat column splits into a room and a column within it: if RoomWidth were
                    // 32, column 70 would be room 2, cell 6.
                    issues.Add(new(IssueSeverity.Error,
                        $"Tile {level.Terrain[col, row]:X2} cannot be drawn by this edition.",
                        col / LevelCodec.RoomWidth, col % LevelCodec.RoomWidth, row));
                    return;
                }
    }

    private static void CheckObjects(CustomLevel level, ValidationContext context,
        List<LevelIssue> issues)
    {
        // An object of a kind the edition lacks is an error, and its position is still checked as
        // well.
        var kinds = ObjectKinds.For(level.Edition);
        foreach (var o in level.Objects)
        {
            if (!kinds.Contains(o.Kind))
                issues.Add(new(IssueSeverity.Error,
                    $"This edition has no {o.Kind}.", o.Room, o.CellX, o.CellY));
            // Positions are pixels within a room, at most 248 across and 184 down; the reported
            // room is clamped into 0..Rooms-1 so a bad room index still points at a real room.
            if (o.Room < 0 || o.Room >= level.Rooms
                || o.X is < 0 or > 248
                || o.Y is < 0 or > 184)
                issues.Add(new(IssueSeverity.Error, $"A {o.Kind} lies outside the level.",
                    Math.Clamp(o.Room, 0, level.Rooms - 1), 0, 0));
        }

        // A level without gems opens its exit before the player arrives.
        if (!level.Objects.Any(o => o.Kind == "gem"))
            issues.Add(new(IssueSeverity.Warning, "No gems: the exit opens immediately.", 0, 0, 0));

        // Objects are keyed by room and cell, and each crowded cell gives one warning however many
        // objects share it.
        foreach (var group in level.Objects
            .GroupBy(o => (o.Room, o.CellX, o.CellY)).Where(g => g.Count() > 1))
            issues.Add(new(IssueSeverity.Warning, "Two objects share one cell.",
                group.Key.Room, group.Key.CellX, group.Key.CellY));

        // Too many mummies is only a warning, so such a level still passes HasErrors.
        int mummies = level.Objects.Count(o => o.Kind == "mummy");
        if (mummies > context.MaxMummies)
            issues.Add(new(IssueSeverity.Warning,
                $"{mummies} mummies: no original pyramid uses more than {context.MaxMummies}.", 0, 0, 0));
    }

    // A valid level must assemble, and an assembly error that is not located at
    // its offending line makes the validation worthless: bisect against the
    // native assembler by dropping the suspect line.
    private static void CheckAssembly(CustomLevel level, List<LevelIssue> issues)
    {
        // A level that assembles as it stands gets no assembly issue.
        if (TryAssemble(level)) return;

        // When the level minus its stairs assembles, it is tried with each stair added back
        // alone. The first stair that breaks assembly is reported.
        var without = level with { Objects = level.Objects
            .Where(o => o.Kind != "stair").ToArray().ToImmutableArray() };
        if (TryAssemble(without))
            foreach (var stair in level.Objects.Where(o => o.Kind == "stair"))
                if (!TryAssemble(without with { Objects = without.Objects.Add(stair) }))
                {
                    // Returning here keeps the report to the one stair that is blamed.
                    issues.Add(new(IssueSeverity.Error, "A stair never reaches a floor.",
                        stair.Room, stair.CellX, stair.CellY));
                    return;
                }
        // Reached when no stair is blamed: each non-stair object is assembled alone, with the
        // level's terrain and doors, and the first one that fails is reported.
        foreach (var o in without.Objects)
            if (!TryAssemble(level with { Objects = ImmutableArray.Create(o) }))
            {
                issues.Add(new(IssueSeverity.Error, $"A {o.Kind} extends outside the map.",
                    o.Room, o.CellX, o.CellY));
                return;
            }

        // This is the fallback when no single object explains the failure; it is reported at room
        // 0, cell 0,0.
        issues.Add(new LevelIssue(IssueSeverity.Error, "The game cannot assemble this level.",
            0, 0, 0));
    }

    /// <summary>
    /// Only InvalidDataException counts as failure; any other exception from conversion or assembly
    /// reaches the caller.
    /// </summary>
    public static bool TryAssemble(CustomLevel level)
    {
        try
        {
            LevelConverter.ToNative(level).Assemble(true);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
}
