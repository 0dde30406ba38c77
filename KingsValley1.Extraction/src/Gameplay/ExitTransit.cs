/*
 * Moves a figure to or from an exit door, one step every fourth tick, then runs timed phases. An
 * outgoing figure hides at the door, yields Bonus once the door closes, then Depart 112 steps
 * later. An incoming figure yields Arrived 40 steps after closing.
 */
namespace KingsValley1.Extraction.Gameplay;
/// <summary>
/// Self-running door-to-door visitor.
/// Timer reset 32 when the door is reached.
/// </summary>
public sealed class ExitTransit(ExitDoor door, int x, int y, int fraction,
                                   bool incoming = false, int delay = 0)
{
    private ExitDoor door = door;
    private bool incoming = incoming;
    private int phase = delay > 0 ? 5 : 0; // 0 walk,1 open,2 bonus,3 close-wait,4 arrival-close,5 delay
    private int wait = delay;
    public int X { get; private set; } = x;
    public int Y { get; private set; } = y;
    public int Fraction { get; private set; } = fraction;
    public int Frame { get; private set; } = 1;
    public int Facing => incoming ? 1 : 2;
    public bool Visible { get; private set; } = true;
    public bool Walking { get { int p = phase; return p == 0 || p == 5; } }
    public bool Incoming => incoming;
    public int? TimerReset { get; private set; } // host sets visit timer when not null
    public ExitTransitSnapshot Capture() => new(X, Y, Fraction, Frame, Visible, phase, wait, incoming);
    public static ExitTransit FromSnapshot(ExitDoor door, ExitTransitSnapshot s) =>
        new(door, s.X, s.Y, s.Fraction, s.Incoming) { Frame = s.Frame, Visible = s.Visible, phase = s.Phase, wait = s.Wait };
    public TransitAction Step(int tick, bool closed)
    {
        // Cleared on every call, so the value is non-null only on the step the door is reached.
        TimerReset = null;
        if (phase == 5) { if (--wait == 0) phase = 0; return TransitAction.None; }
        if (phase == 0)
        {
            if ((tick & 3) != 0) return TransitAction.None;
            // Position is fixed-point with 8 fractional bits and moves 480/256 per step; e.g.
            // outgoing X=10, Fraction=0 gives 3040, so X=11, Fraction=224.
            int f = X * 256 + Fraction + (incoming ? -480 : 480);
            X = f >> 8; Fraction = f & 255; Y += incoming ? 1 : -1;
            // Incoming stops when Y hits a multiple of 8; outgoing stops when the low byte of X,
            // plus 8, reaches the door's X plus 16.
            bool reached = incoming ? (Y & 7) == 0 : ((X & 255) + 8) >= door.Door.Position.X + 16;
            if (reached) { phase = 1; Visible = incoming; Frame = 1; TimerReset = 32; }
            else Frame = incoming ? Y & 7 : ((X + 8) & 7);
        }
        else if (phase == 1 && closed) { phase = incoming ? 4 : 2; wait = 40; }
        else if (phase == 2) { phase = 3; wait = 112; return TransitAction.Bonus; }
        else if (phase == 3) { if (--wait == 0) return TransitAction.Depart; }
        else if (phase == 4) { if (--wait == 0) return TransitAction.Arrived; }
        return TransitAction.None;
    }
}
