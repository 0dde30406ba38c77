using System.Text.Json;
using KingsValley1.Extraction.Presentation;

namespace KingsValley1.Desktop;

/// <summary>One JSON line per simulated tick: actions and the resulting world state, so two runs
/// can be compared step by step.</summary>
internal static class DemoTrace
{
    /// <summary>
    /// Unset or blank disables tracing.
    /// </summary>
    private static readonly string? TracePath = Environment.GetEnvironmentVariable("KV1_TRACE");
    private static StreamWriter? _writer;
    /// <summary>
    /// -1 matches no pyramid, so the first call always writes a stage line.
    /// </summary>
    private static int _stagePyramid = -1;

    public static void Write(RoomViewerSession session, int input)
    {
        if (string.IsNullOrWhiteSpace(TracePath))
            return;
        // Flushed after every line, so a run that ends abruptly still leaves complete lines.
        _writer ??= new StreamWriter(TracePath!) { AutoFlush = true };
        // Geometry changes with the stage, so it is written once per stage rather than per tick.
        if (session.Pyramid != _stagePyramid)
        {
            _stagePyramid = session.Pyramid;
            var stage = session.OriginalStage(session.Pyramid);
            _writer.WriteLine(JsonSerializer.Serialize(new
            {
                stage = session.Pyramid + 1,
                objects = stage.Objects.Select(o => new { o.Kind, room = o.Position.Room, x = o.Position.X, y = o.Position.Y }),
                doors = stage.Doors.Where(d => d.Exists).Select(d => new { slot = d.Slot, room = d.Position?.Room, x = d.Position?.X, y = d.Position?.Y, to = d.DestinationPyramid }),
                // The terrain grid, one hex string per row.
                terrain = stage.Terrain.Select(row => string.Concat(row.Select(t => t.ToString("X2")))),
            }));
        }
        var player = session.Player;
        _writer.WriteLine(JsonSerializer.Serialize(new
        {
            frame = DemoInput.Ticks,
            input,
            stage = session.Pyramid + 1,
            room = session.Room,
            x = player?.X,
            y = player?.Y,
            status = player?.Status,
            gems = session.GemsCollected,
            total = session.TotalGems,
            held = session.Held.ToString(),
            state = session.LifeState.ToString(),
            lives = session.Reserves,
            score = session.Score,
            transition = session.DoorTransitionActive,
            scrolling = session.MapSequence != null,
            mummies = session.Mummies.Where(m => m.Visible).Select(m => new[] { m.X, m.Y }).ToArray(),
        }));
    }
}
