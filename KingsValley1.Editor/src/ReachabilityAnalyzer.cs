using System.Collections.Immutable;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Rooms;

namespace KingsValley1.Editor;

public sealed record ReachabilityReport(
    IReadOnlyList<LevelObject> UnreachableGems, int StandingPlaces, bool Truncated);

// A flood fill over whole moves, not frames: every turnaround and every jump
// inside a step is real and never observable from outside, so the frame engine
// is stepped and every pixel it occupies is marked.
public static class ReachabilityAnalyzer
{
    /// <summary>
    /// Bit flags that combine into the single input passed to PlayerMotion.Step.
    /// </summary>
    private const int Up = 1, Down = 2, Left = 4, Right = 8, Jump = 16;
    private const int MaxSettleFrames = 600;
    private const int MaxWalkFrames = 64;
    private const int MaxPlaces = 40_000;

    private static readonly int[][] Moves =
    [
        [Left], [Right], [Left | Jump], [Right | Jump], [Jump],
        [Left | Up], [Right | Up], [Left | Down], [Right | Down],
        [Up], [Down],
    ];

    public static ReachabilityReport Analyze(
        CustomLevel level, MotionProfile motion, PickupRules pickup)
    {
        int[][] map = LevelConverter.ToNative(level).Assemble(true)
            .Compose(null);
        var gems = level.Objects.Where(o => o.Kind == "gem").ToList();
        // A gem counts as reached if any simulated frame touched it, even frames from a move whose
        // end place is rejected.
        var touched = new bool[gems.Count];
        Action<int, int> visit = (x, y) =>
        {
            for (int i = 0; i < gems.Count; i++)
                if (!touched[i] && gems[i].Room == x / 256
                    && pickup.Touches(x & 255, y, gems[i].X, gems[i].Y))
                    touched[i] = true;
        };

        var seen = new HashSet<(int, int)>();
        var queue = new Queue<(int X, int Y)>();
        // Each door seeds three starts: 8, -16 and 32 pixels across from its X, and 8 pixels above
        // its Y.
        foreach (var door in level.Doors)
            foreach (int entry in new[] { 8, -16, 32 })
                if (Settle(map, motion, door.Room * 256 + door.X + entry,
                        door.Y - 8, visit) is { } p && seen.Add(p))
                    queue.Enqueue(p);

        bool truncated = false;
        while (queue.Count > 0)
        {
            // The cap is checked before each dequeue, so seen can overshoot it by one batch of
            // moves. When truncated, the gems reported unreachable may still be reachable.
            if (seen.Count > MaxPlaces) { truncated = true; break; }
            var (x, y) = queue.Dequeue();
            foreach (var move in Moves)
                if (Run(map, motion, x, y, move[0], visit) is { } to
                    && seen.Add(to)) queue.Enqueue(to);
        }

        return new ReachabilityReport(
            [.. gems.Where((_, i) => !touched[i])], seen.Count, truncated);
    }

    // The map's surfaces sit at offsets the device offers no grid for, so the
    // entry cell of a detection arrives floating above the floor by a few
    // pixels.  It is settled here rather than in PlayerMotion, whose two
    // callers each rely on an exact entry height (see PlayerMotion.Step).
    private static (int X, int Y)? Settle(int[][] map, MotionProfile motion,
        int x, int y, Action<int, int> visit)
    {
        if (x < 0 || x > 751 || y < 0 || y > 175) return null;
        return Finish(new PlayerMotion(map, motion, x, y), visit);
    }

    // Walk under a held direction until the cell offset settles: run-start
    // pixels do not exist, and standing pixels are a per-room constant.
    // A held jump is part of the run: stepping off a ledge ends the frame
    // still latched, and releasing it there would close the gap every frame.
    private static (int X, int Y)? Run(int[][] map, MotionProfile motion,
        int x, int y, int input, Action<int, int> visit)
    {
        var player = new PlayerMotion(map, motion, x, y);
        bool walking = (input & (Up | Down | Jump)) == 0;
        int frames = 0;
        do
        {
            player.Step(input);
            visit(player.X, player.Y);
            frames++;
            // A walk ends idle on a new x that is a multiple of 4. Other moves end when the player
            // is idle after at least one frame.
            if (walking ? player.Status == PlayerStatus.Idle && player.X != x && player.X % 4 == 0
                : frames > 1 && player.Status == PlayerStatus.Idle) break;
        }
        while (frames < (walking ? MaxWalkFrames : MaxSettleFrames));

        // A move that changed nothing is no move: against a wall a held run
        // stutters in place while the offset accumulator keeps cycling.
        if (player.X == x && player.Y == y && player.Status == PlayerStatus.Idle) return null;

        // A motion mode only rises for the frame that changes altitude, so a
        // run that steps onto a ledge and stops the same frame would end with
        // the gap still ahead.  The hold releases one frame later and every
        // frame after it is off the edge, so the edge is the true answer.
        return Finish(player, visit, player.Status == PlayerStatus.Jumping ? input : 0);
    }

    private static (int X, int Y)? Finish(
        PlayerMotion player, Action<int, int> visit, int hold = 0)
    {
        // Always takes at least one step, so a player who arrives idle still settles for a frame.
        for (int i = 0; i < MaxSettleFrames; i++)
        {
            if (player.Status == PlayerStatus.Idle && i > 0) break;
            player.Step(hold);
            visit(player.X, player.Y);
        }

        // Only an idle place inside the map bounds becomes a flood-fill node.
        return player.Status != PlayerStatus.Idle
            || player.Y > 175
            || player.X < 0
            || player.X > 751
            ? null : (player.X, player.Y);
    }
}
