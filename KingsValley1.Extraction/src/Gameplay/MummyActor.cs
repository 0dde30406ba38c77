/*
 * Simulates one mummy over a 24-row by 96-column tile map, advancing one tick per Step call by
 * switching on Status. Tile reads the map in 8-pixel cells and returns 0x14 for any point off the
 * 768x192 area. Solid, Ground, Blocked and CanJump judge tiles by their high nibble. Control bits
 * drive movement: 16 requests a jump, 4 moves toward lower X, 8 toward higher X, and 1 and 2 try
 * to board a stair. Decide rewrites Control when a doubt pause ends, and Capture and Restore copy
 * every mutable field, including the private jump and animation counters.
 */
using System.IO;

namespace KingsValley1.Extraction.Gameplay;

public sealed class MummyActor
{
    /// <summary>
    /// Status codes matched directly in Step's switch; any other value makes Step throw, and
    /// DelayAppear is the constructor default that keeps the mummy hidden.
    /// </summary>
    private const int StatusWalk = 0;
    private const int StatusJump = 1;
    private const int StatusFall = 2;
    private const int StatusStair = 3;
    private const int DelayAppear = 4;
    private const int StatusAppearing = 5;
    private const int StatusDying = 6;
    private const int StatusDoubt = 7;
    private const int StatusDone = 8;

    /// <summary>
    /// Indexed as [row][column]; only the array reference is stored, so changes made to the map
    /// elsewhere show up in the next tile query.
    /// </summary>
    private readonly int[][] _map;
    private readonly MummyProfile _profile;
    /// <summary>
    /// Respawn point used when a vanished mummy restarts, with X rounded down to a multiple of 8 at
    /// that time.
    /// </summary>
    private readonly int _spawnX;
    private readonly int _spawnY;
    /// <summary>
    /// Position in _profile.JumpDeltas: it climbs during the rise and counts back down once
    /// _descending is set at the top of the arc.
    /// </summary>
    private int _jumpIndex;
    /// <summary>
    /// Wrapping 8-bit counter; Animate takes Frame from bits 2-4, so the frame changes every fourth
    /// increment.
    /// </summary>
    private int _movement;
    private int _spriteY;
    private bool _descending;
    public int Type { get; }
    /// <summary>
    /// The per-type profile byte packs colour in the low nibble and speed in the high nibble as
    /// 1/256-pixel units, so a byte of 0x35 gives colour 5 and 48/256 pixel per walking tick.
    /// </summary>
    public int Color => _profile.Types[Type] & 15;
    public int Speed256 => _profile.Types[Type] & 240;
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Fraction { get; private set; }
    public int Status { get; private set; }
    public int Timer { get; private set; }
    public int Control { get; private set; }
    public int Facing { get; private set; }
    public int Frame { get; private set; }
    /// <summary>
    /// Rises each time walking is blocked and slowly decays otherwise; reaching 0xaf makes the
    /// mummy vanish.
    /// </summary>
    public int Stress { get; private set; }
    /// <summary>
    /// Set by Decide: 0 when the player is roughly level, 1 when the player is at or below the
    /// mummy, 2 when above.
    /// </summary>
    public int RelativeHeight { get; private set; }
    public int StairDirection { get; private set; }
    public bool Visible { get; private set; }
    public int SpriteY => _spriteY;
    /// <summary>
    /// The final &amp; applies to the whole sum, so facings with bit 0 set (Control 4) use patterns
    /// 96 higher, wrapped to a byte: frame pattern 10 becomes 106.
    /// </summary>
    public int Pattern => _profile.Frames[Frame] + ((Facing & 1) != 0 ? 96 : 0) & 0xff;

    public MummyActor(int[][] map, MummyProfile profile, int x, int y, int type, int status = DelayAppear,
        int timer = 16, int control = 0, int frame = 0, int fraction = 0)
    {
        // Tile and Cell depend on exactly this shape for their bounds checks.
        if (type < 0 || type >= 5 || map.Length != 24 || map.Any(row => row.Length != 96))
            throw new InvalidDataException("Invalid mummy state or native map.");
        _map = map; _profile = profile; _spawnX = X = x; _spawnY = Y = y; Type = type;
        Status = status; Timer = timer; Control = control; Frame = frame; Fraction = fraction;
        Visible = status != DelayAppear; _spriteY = Y - (Frame & 1);
    }

    public MummySnapshot Capture() =>
        new(_jumpIndex, _movement, _spriteY, _descending, X, Y, Fraction, Status, Timer,
            Control, Facing, Frame, Stress, RelativeHeight, StairDirection, Visible);

    public void Restore(MummySnapshot s)
    {
        _jumpIndex = s.JumpIndex; _movement = s.Movement; _spriteY = s.SpriteY;
        _descending = s.Descending; X = s.X; Y = s.Y; Fraction = s.Fraction; Status = s.Status;
        Timer = s.Timer; Control = s.Control; Facing = s.Facing; Frame = s.Frame;
        Stress = s.Stress; RelativeHeight = s.RelativeHeight; StairDirection = s.StairDirection;
        Visible = s.Visible;
    }

    /// <summary>
    /// Off-map points read as 0x14, whose high nibble 0x10 makes Solid treat the map border as a
    /// wall.
    /// </summary>
    private int Tile(int x, int y)
    {
        if (x < 0 || x >= 768 || y < 0 || y >= 192) return 0x14;
        return _map[y / 8][x / 8];
    }

    /// <summary>
    /// Same lookup by linear index row * 96 + column, with the same value outside the map.
    /// </summary>
    private int Cell(int index)
    {
        if (index < 0 || index >= 24 * 96) return 0x14;
        return _map[index / 96][index % 96];
    }

    /// <summary>
    /// High nibble 0x10 is always solid; 0x50 counts only when not falling, so a faller drops
    /// through tiles a walker stands on.
    /// </summary>
    private bool Solid(int x, int y, bool falling = false) =>
        (Tile(x, y) & 0xf0) == 0x10 || !falling && (Tile(x, y) & 0xf0) == 0x50;

    /// <summary>
    /// Probes one pixel below the 16-pixel-tall body under both feet.
    /// </summary>
    private bool Ground(bool falling = false) =>
        Solid(X + 6, Y + 17, falling) || Solid(X + 10, Y + 17, falling);

    /// <summary>
    /// Moves X to offset 4 inside its current 8-pixel column: 9 becomes 13 and then 12, and 15
    /// becomes 12.
    /// </summary>
    private void SnapX()
    {
        if ((X & 7) < 4) X += 4;
        X &= -4;
    }

    /// <summary>
    /// Aligns Y to 4 first so landing happens on a 4-pixel grid, then either lands as walking or
    /// centres X and drops 4 pixels, wrapped to a byte.
    /// </summary>
    private void Fall()
    {
        Status = StatusFall;
        Y &= 0xfc;
        if (Ground(true))
        {
            Status = StatusWalk;
            return;
        }
        SnapX();
        Y = Y + 4 & 0xfc;
    }

    /// <summary>
    /// Only offsets 0 and 4 inside a cell can block. Facing right at offset 0 tests one column
    /// ahead for 0x50, and at offset 4 two columns ahead for 0x10; facing left tests the current
    /// column. Both body rows are checked, and at X=36 facing right that is column 6 for 0x10.
    /// </summary>
    private bool Blocked(int facing)
    {
        int offset = X & 7;
        if (offset != 0 && offset != 4) return false;
        int required = offset == 0 ? 0x50 : 0x10;
        int column = X / 8 + ((facing & 1) == 0 ? offset == 0 ? 1 : 2 : 0);
        return (Tile(column * 8, Y) & 0xf0) == required || (Tile(column * 8, Y + 8) & 0xf0) == required;
    }

    private bool CanJump()
    {
        // Needs 8 pixels of map above and clear headroom over both sides of the head.
        if (Y < 8 || Solid(X + 4, Y - 2) || Solid(X + 10, Y - 2)) return false;
        // The front probe is X+3 when facing left and X+12 when facing right. The front must be
        // clear at Y-4, and a wall at Y+4 is allowed only if there is also room 12 pixels up.
        int forward = (Facing & 1) != 0 ? 3 : 12;
        return !Solid(X + forward, Y - 4) && (!Solid(X + forward, Y + 4)
            || (!Solid(X + forward, Y - 12) && !Solid(X + 8, Y - 12)));
    }

    private void StartJump()
    {
        Status = StatusJump;
        // Clears the jump request so walking does not start the jump again.
        Control &= ~16;
        Frame = 2;
        _jumpIndex = 0;
        _descending = false;
    }

    private void Animate()
    {
        _movement = _movement + 1 & 0xff;
        Frame = _movement >> 2 & 7;
    }

    /// <summary>
    /// Bit 1 needs a nonzero cell offset and tile 0x22 or 0x32 (offset under 5), or 0x21 or 0x31,
    /// one cell right and one row down. It lifts Y to the nearer cell edge. Bit 2 needs offset 4
    /// and tile 0x16 or 0x17 two rows down, and lowers Y by 4. Either way, Control is replaced by a
    /// pure direction, which drops the request bits.
    /// </summary>
    private bool AcquireStair()
    {
        int offset = X & 7;
        if ((Control & 1) != 0)
        {
            if (offset == 0) return false;
            int required = offset < 5 ? 0x22 : 0x21;
            int tile = Tile((X / 8 + 1) * 8, (Y / 8 + 1) * 8);
            if (tile != required && tile != required + 16) return false;
            Y -= Math.Min(offset, 8 - offset);
            // With tile 0x22 this gives StairDirection 1 and Control 8, and with 0x21 it gives 0
            // and Control 4.
            StairDirection = tile & 1 ^ 1;
            Control = StairDirection == 0 ? 4 : 8;
        }
        else if ((Control & 2) != 0)
        {
            if (offset != 4) return false;
            int tile = Tile((X / 8 + 1) * 8, (Y / 8 + 2) * 8);
            if (tile != 0x16 && tile != 0x17) return false;
            Y += 4;
            StairDirection = tile & 1;
            Control = StairDirection == 0 ? 8 : 4;
        }
        else return false;
        Status = StatusStair;
        return true;
    }

    public bool TryKnifeHit(int knifeX, int knifeY)
    {
        // Only active states can be hit, and only when the knife is on the same 256-pixel screen;
        // the bounds test uses positions within that screen.
        if (Status is not (StatusWalk or StatusJump or StatusFall or StatusStair or StatusDoubt)
            || knifeX / 256 != X / 256 || !_profile.KnifeBounds.Touches(X & 255, Y, knifeX & 255, knifeY))
            return false;
        Status = StatusDying; Control = 4; Y &= 0xf8; Timer = 34;
        return true;
    }

    public void Step(int tick, int playerX, int playerY, int playerStatus, int interruptPage = 0,
        int playerJumpControl = 0)
    {
        // Facing is recomputed from Control before every dispatch. The DelayAppear and respawn
        // paths return early and skip the Visible and SpriteY update at the end.
        Facing = Control >> 2;
        switch (Status)
        {
            case DelayAppear:
                // Counts down only on even ticks, so a timer of 16 lasts 32 ticks; a timer of 0
                // wraps to 255 instead of ending.
                if ((tick & 1) == 0 && (Timer = Timer - 1 & 0xff) == 0) { Status = StatusAppearing; Timer = 0x82; }
                return;
            case StatusAppearing:
                // Frame alternates 8 and 9 every 32 ticks and holds 2 for the last six ticks
                // before walking starts.
                Control = 8; if ((Timer = Timer - 1 & 0xff) == 0) { Status = StatusWalk; Frame = 2; }
                else if (Timer < 7) Frame = 2;
                else if ((Timer & 31) == 0) Frame = (Timer & 0x20) != 0 ? 9 : 8;
                break;
            case StatusDying:
            case StatusDone:
                bool restart = Status == StatusDone;
                Control = 8; if ((Timer = Timer - 1 & 0xff) == 0)
                {
                    // After Vanish the mummy waits 16 and returns to its spawn point; after a
                    // knife death it waits 128 and reappears where it died.
                    Status = DelayAppear; Timer = restart ? 16 : 128; Frame = 9; Visible = false;
                    if (restart) { X = _spawnX & ~7; Y = _spawnY; }
                    return;
                }
                if ((Timer & 31) == 0) Frame = 10;
                break;
            case StatusDoubt:
                if (Timer != 0)
                {
                    // A timer of 255, set when a type-0 mummy is boxed in, reaches 224 after 31
                    // decrements. It then turns around and jumps if the way allows, or vanishes.
                    if (Timer == 224)
                    {
                        Control ^= 12;
                        Facing = Control >> 2 & 3;
                        if (((Tile(X + 15, Y + 12) & 0xf0) != 0x10
                            || (Tile(X + 16, Y - 4) & 0xf0) != 0x10) && CanJump()) StartJump();
                        else Vanish();
                        break;
                    }
                    else
                    {
                        Frame = 2; Facing = Timer & 3;
                        // This break leaves the whole switch, so Timer drops only on ticks that
                        // are multiples of 32 while Facing cycles through its low bits.
                        if ((tick & 31) != 0) break; Timer = Timer - 1 & 0xff;
                        if (Timer != 0) break;
                    }
                }
                Decide(playerX, playerY, playerStatus, interruptPage);
                Status = StatusWalk;
                break;
            case StatusWalk:
                // Walking time is Timer * 16 ticks, so the 5 set by Decide gives 80 ticks before
                // the next doubt.
                if (Timer == 0) { Status = StatusDoubt; Timer = _profile.Doubts[Type]; break; }
                if ((tick & 15) == 0) Timer = Timer - 1 & 0xff;
                AvoidSurprise(playerX);
                if ((Control & 16) != 0)
                { if (CanJump()) StartJump(); }
                else if (!Ground()) { SnapX(); if (Type is not 0 and not 3 && RelativeHeight != 1 && CanJump()) { StartJump(); break; } Fall(); }
                else if (!AcquireStair())
                {
                    if (Blocked(Facing))
                    {
                        // Keeps the high nibble and adds 31: 0 becomes 0x1f, then 0x2f, 0x3f and
                        // so on. Without decay in between, the tenth block in a row reaches 0xaf.
                        Stress = (Stress & 0xf0) + 31 & 0xff;
                        if (Stress == 0xaf) Vanish();
                        else if (Type == 0 && Blocked(Facing ^ 3)) { Timer = 255; Status = StatusDoubt; }
                        else if (CanJump()) StartJump();
                        else Control ^= 12;
                    }
                    else
                    {
                        if (Stress != 0xf0 && (tick & 31) == 0) Stress = Stress - 1 & 0xff;
                        // Fixed-point step: X=100, Fraction=200 and speed 48 moving right give
                        // 25848, so X=100 and Fraction=248; the next tick gives X=101 and
                        // Fraction=40.
                        int step = X * 256 + Fraction + ((Facing & 1) != 0 ? -Speed256 : Speed256);
                        X = step >> 8; Fraction = step & 0xff; Animate();
                    }
                }
                break;
            case StatusJump:
                if ((Control & 12) != 0)
                    X = X + ((Control & 4) != 0 ? -1 : 1);
                // Once the index drops below 0 on the way down, the mummy falls 4 pixels per tick.
                int delta = _jumpIndex < 0 ? 4 : _profile.JumpDeltas[_jumpIndex];
                Y = Y + (_descending ? delta : -delta) & 0xff;
                if (_descending) _jumpIndex--;
                else if (++_jumpIndex == _profile.JumpDeltas.Length) { _jumpIndex--; _descending = true; }
                bool side = false;
                if (_profile.Revised || playerJumpControl != 16)
                {
                    if ((X & 7) == 4)
                    {
                        int offset = (Facing & 1) != 0 ? 3 : 12;
                        side = Solid(X + offset, Y) && Solid(X + offset, Y + 20)
                            || Solid(X + offset, Y + 8) || Solid(X + offset, Y + 14);
                    }
                }
                // While descending, the jump also ends on a 0x10 tile under the front edge or on
                // ground under the feet.
                if (_descending) side |= (Tile(X + ((Facing & 1) != 0 ? 5 : 11), Y + 15) & 0xf0) == 0x10 || Ground();
                // Y is aligned to 8 before Fall, which may land the mummy at once.
                if (side) { Y &= 0xf8; Fall(); }
                break;
            case StatusFall:
                Fall();
                break;
            case StatusStair:
                if ((Control & 12) != 0)
                {
                    // Moves diagonally one pixel only on ticks where tick & StairMasks[Type] is 0,
                    // so a mask of 1 moves every other tick.
                    if ((tick & _profile.StairMasks[Type]) == 0)
                    {
                        if ((X & 3) == 0 && (Y & 7) == 0 && (Tile(X + 8, Y + 16) & 0xf0) == 0x10)
                        { Status = StatusWalk; Timer = 0; break; }
                        X = X + ((Facing & 1) != 0 ? -1 : 1);
                        // The parity of StairDirection + Facing sets the vertical sense:
                        // StairDirection 1 facing right (2) sums to 3, which is odd, so Y goes up.
                        Y = Y + ((StairDirection + Facing & 1) != 0 ? -1 : 1);
                        // Together with Animate, this advances _movement twice on moving ticks.
                        _movement = _movement + 1 & 0xff;
                    }
                    Animate();
                }
                break;
            default:
                throw new InvalidDataException("Invalid native mummy status.");
        }
        Visible = true;
        _spriteY = Y - (Frame & 1);
    }

    private void Vanish() { Status = StatusDone; Control = 4; Timer = 34; }

    /// <summary>
    /// Screens are 256 pixels wide. If the player is on the neighbouring screen within 80 pixels of
    /// the shared edge and the mummy is within 80 pixels on its own side, Control is set to head
    /// away from that edge, dropping any request bits.
    /// </summary>
    private void AvoidSurprise(int playerX)
    {
        int mummyScreen = X / 256;
        int mummyOffset = X & 255;
        int playerScreen = playerX / 256;
        int playerOffset = playerX & 255;
        if (mummyScreen == playerScreen) return;
        if (mummyOffset < 80 && playerScreen == mummyScreen - 1 && playerOffset >= 176)
        { Control = 8; return; }
        if (mummyOffset >= 176 && playerScreen == mummyScreen + 1 && playerOffset < 80)
            Control = 4;
    }

    private void Decide(int playerX, int playerY, int playerStatus, int interruptPage)
    {
        // Scans up to five cells along the row at mid-body height, starting two cells from the
        // centre, first in the current direction and then the opposite one, and stops at a 0x10
        // cell. The farthest cell of kind 0x20, or of kind 0x30 other than 0x30 itself, becomes
        // turn with bit 1. The farthest cell with an empty or low-nibble-5-or-more cell below
        // becomes jump with bit 2. Only a strictly farther cell replaces an earlier candidate, so
        // ties keep the current direction.
        Timer = 5; int turn = 0, jump = 0, bestDistance = -1, bestDanger = -1;
        foreach (int primary in new[] { Control, Control ^ 12 })
        {
            int step = (primary & 4) != 0 ? -1 : 1;
            int index = (Y + 8) / 8 * 96 + (X + 8) / 8 + step;
            for (int distance = 0; distance < 5; distance++)
            {
                index += step; int raw = Cell(index);
                int kind = raw & 0xf0;
                if (kind == 0x10) break;
                if (kind == 0x20 || kind == 0x30 && raw != 0x30)
                    if (distance > bestDistance) { bestDistance = distance; turn = primary & 0xfc | 1; }
                int below = Cell(index + 96);
                if ((below & 0xf0) == 0 || (below & 0xf) >= 5)
                    if (distance > bestDanger) { bestDanger = distance; jump = primary & 0xfc | 2; }
                if ((below & 0xf0) == 0) break;
            }
        }
        int verticalDifference = playerY - Y;
        // The player counts as level only when not on a stair and from 8 pixels above to 9 pixels
        // below the mummy.
        RelativeHeight = playerStatus != StatusStair && verticalDifference is >= -8 and <= 9 ? 0
            : playerY >= Y ? 1 : 2;
        // When no candidate exists, Control keeps its previous value.
        if (RelativeHeight == 1) { if (jump != 0) Control = jump; return; }
        if (RelativeHeight == 2) { if (turn != 0) Control = turn; return; }
        // For a level player the mummy faces them and walks the row up to 32 cells toward their
        // cell. A 0x10 cell on the way switches to turn if interruptPage bit 1 is set and turn
        // exists, otherwise to jump, otherwise it keeps facing the player.
        Control = playerX >= X ? 8 : 4;
        int current = Y / 8 * 96 + X / 8, target = playerY / 8 * 96 + playerX / 8;
        for (int distance = 0; distance < 32 && current != target; distance++)
        {
            if ((Cell(current) & 0xf0) == 0x10)
            {
                if ((interruptPage & 2) != 0 && turn != 0) { Control = turn; return; }
                if (jump == 0) break; Control = jump; return;
            }
            current += (Control & 4) != 0 ? -1 : 1;
        }
    }
}
