/*
 * Simulates one player's movement over a 24×96 tile map, with one Step call per tick. Status
 * selects the mode: 0 standing or walking, 1 jumping, 2 falling, 3 on stairs, 4 throwing, 5
 * digging, 6 pushing through a rotating door. In the input, bits 1 and 2 try to board stairs, 4
 * and 8 choose direction (4 toward lower X), and 16 is the action. Tool modes defer to
 * PickaxeAction and KnifeThrowAction and copy back their position, frame and wait. A long push on
 * a door tile raises RotatingDoorRequested; RotatingDoorAction checks such a position, animates
 * the door and rewrites map tiles.
 */
namespace KingsValley1.Extraction.Gameplay;

using System.Collections.Generic;
using System.Linq;
using KingsValley1.Extraction.Stages;

public sealed class PlayerMotion
{
    private readonly bool _allowRotatingDoors;
    private int _doorPush;
    private int _blockingTile;
    private readonly int[][] _map;
    private readonly MotionProfile _profile;
    private int _previous;
    private int _control;
    private int _jumpIndex;
    private int _movement;
    private int _tick = -1;
    private int _actionWait;
    private bool _descending;
    private bool _verticalJump;
    public event Action<int>? SoundRequested;
    public event Action<int, int, int>? RotatingDoorRequested;
    public PickaxeAction? Digging { get; }
    public KnifeThrowAction? Throwing { get; }
    public bool KnifeReleased { get; private set; }
    public int Tick => _tick;
    public bool ToolConsumed { get; private set; }
    public int StairDirection { get; private set; }
    public int X { get; private set; }
    public int Fraction { get; private set; }
    public int Y { get; private set; }
    public int Status { get; private set; }
    public int Facing { get; private set; } = 1;
    public int Frame { get; private set; } = 1;

    public PlayerMotion(
        int[][] map,
        MotionProfile profile,
        int x,
        int y,
        PickaxeProfile? pickaxe = null,
        KnifeProfile? knife = null,
        bool allowRotatingDoors = false)
    {
        // Step indexes the jump table and Tile indexes the map by pixel/8 within 768×192, so both
        // shapes are checked up front.
        if (map.Length != 24 ||
            map.Any(row => row.Length != 96) || profile.JumpDeltas.Length == 0)
        {
            throw new InvalidDataException("Invalid player motion data.");
        }
        _map = map;
        _profile = profile;
        X = x;
        Y = y;
        _allowRotatingDoors = allowRotatingDoors;
        if (pickaxe is not null)
        {
            Digging = new(map, pickaxe);
            // Digging sounds are forwarded through this object's own SoundRequested event.
            Digging.SoundRequested += (id) => SoundRequested?.Invoke(id);
        }
        if (knife is not null)
        {
            Throwing = new(map, knife);
        }
    }

    public void SetDoorPose(int x, int y, int fraction, int frame, int facing)
    {
        X = x;
        Y = y;
        Fraction = fraction;
        Frame = frame;
        Facing = facing;
        Status = 0;
    }

    /// <summary>
    /// Changes only X, keeping Fraction and every mode field.
    /// </summary>
    public void ScrollTo(int x) => X = x;

    public void RestorePose(int x, int y, int fraction, int status, int facing, int frame)
    {
        X = x;
        Y = y;
        Fraction = fraction;
        Status = status;
        Facing = facing;
        Frame = frame;
    }

    public PlayerSnapshot Capture() => new(
        _doorPush,
        _blockingTile,
        _previous,
        _control,
        _jumpIndex,
        _movement,
        _tick,
        _actionWait,
        _descending,
        _verticalJump,
        StairDirection,
        KnifeReleased,
        ToolConsumed,
        X,
        Y,
        Fraction,
        Facing,
        Status,
        Frame,
        Digging?.Capture(),
        Throwing?.Capture());

    public void Restore(PlayerSnapshot s)
    {
        _doorPush = s.DoorPush;
        _blockingTile = s.BlockingTile;
        _previous = s.Previous;
        _control = s.Control;
        _jumpIndex = s.JumpIndex;
        _movement = s.Movement;
        _tick = s.Tick;
        _actionWait = s.ActionWait;
        _descending = s.Descending;
        _verticalJump = s.VerticalJump;
        StairDirection = s.StairDirection;
        KnifeReleased = s.KnifeReleased;
        ToolConsumed = s.ToolConsumed;
        X = s.X;
        Y = s.Y;
        Fraction = s.Fraction;
        Facing = s.Facing;
        Status = s.Status;
        Frame = s.Frame;
        if (s.Digging is not null)
        {
            Digging?.Restore(s.Digging);
        }
        if (s.Throwing is not null)
        {
            Throwing?.Restore(s.Throwing);
        }
    }

    /// <summary>
    /// Tile 18 has high nibble 0x10, so Solid treats the outside as blocking.
    /// </summary>
    private int Tile(int x, int y) =>
        y is >= 0 and < 192 && x is >= 0 and < 768
            ? _map[y / 8][x / 8]
            : 18; // Outside native map resolves to an impassable brick.
    /// <summary>
    /// Tiles 0x10–0x1F always block; tiles 0x50–0x5F block only when not falling, so a falling
    /// player drops through them.
    /// </summary>
    private bool Solid(int x, int y, bool falling = false) =>
        ((Tile(x, y) & 0xF0) == 0x10 ||
            (!falling && (Tile(x, y) & 0xF0) == 0x50));
    /// <summary>
    /// Standing is tested at Y+17 under two points, X+6 and X+10, and either one suffices.
    /// </summary>
    private bool Ground(bool falling = false) =>
        Solid(X + 6, Y + 17, falling) || Solid(X + 10, Y + 17, falling);

    /// <summary>
    /// Moves X to the 8k+4 position of its 8-pixel column: every X from 16 to 23 becomes 20.
    /// </summary>
    private void SnapX()
    {
        if ((X & 7) < 4)
        {
            X += 4;
        }
        X &= ~3;
    }

    /// <summary>
    /// Aligns Y down to a multiple of 4, then lands with sound 2 if ground is found, ignoring door
    /// tiles. Otherwise it centres X and drops 4 pixels, e.g. Y 13 → 12 → 16.
    /// </summary>
    private void Fall()
    {
        Status = 2;
        Y &= ~3;
        if (Ground(true))
        {
            SoundRequested?.Invoke(2);
            Status = 0;
            return;
        }
        SnapX();
        Y = (Y + 4) & 0xFC;
    }
    /// <summary>
    /// Walls are tested only at X mod 8 of 0 (against 0x5n door tiles) or 4 (against 0x1n solid
    /// tiles). The column checked is X/8 when facing lower X, else X/8+1 or X/8+2, at rows Y and
    /// Y+8.
    /// </summary>
    private bool WalkingBlocked()
    {
        switch (X & 7)
        {
            case 0:
            case 4:
            {
                var type = (X & 7) == 0 ? 0x50 : 0x10;
                var edge = X / 8;
                if ((Facing & 1) == 0)
                {
                    edge += (X & 7) == 0 ? 1 : 2;
                }
                // _blockingTile keeps the last tile read, which Step's door-push test inspects.
                _blockingTile = Tile(edge * 8, Y);
                if ((_blockingTile & 0xF0) == type)
                {
                    return true;
                }
                _blockingTile = Tile(edge * 8, Y + 8);
                return (_blockingTile & 0xF0) == type;
            }
            default: return false;
        }
    }

    /// <summary>
    /// A jump needs Y above 0 and clear space at Y−2 under X+4 and X+10. An action-only input
    /// (exactly 16) jumps straight up. Otherwise the leading edge (X+3 or X+12) must be clear at
    /// Y−4. If that edge is blocked at Y+4, Y−12 must also be clear there and at X+8.
    /// </summary>
    private bool CanJump(int input)
    {
        if (Y == 0 || Solid(X + 4, Y - 2) || Solid(X + 10, Y - 2))
        {
            return false;
        }
        if (input == 16)
        {
            return true;
        }
        var edge = (Facing & 1) != 0 ? 3 : 12;
        if (!Solid(X + edge, Y + 4))
        {
            return !Solid(X + edge, Y - 4);
        }
        return !Solid(X + edge, Y - 4) &&
            !Solid(X + edge, Y - 12) && !Solid(X + 8, Y - 12);
    }

    /// <summary>
    /// Bit 1 boards from any X off a multiple of 8 when the tile one column and one row ahead is
    /// 33/34 or 49/50; tile 34 is used when X mod 8 is under 5. Bit 2 boards only at X mod 8 = 4
    /// over tile 22 or 23 two rows down, adding 4 to Y. The tile's low bit sets StairDirection.
    /// </summary>
    private bool TryAcquireStair(int input)
    {
        var startX = X & 7;
        if ((input & 1) != 0)
        {
            if (startX == 0)
            {
                return false;
            }
            var descending = startX < 5 ? 34 : 33;
            var landing = Tile(((X / 8) + 1) * 8, ((Y / 8) + 1) * 8);
            if (landing != descending && landing != descending + 16)
            {
                return false;
            }
            StairDirection = (landing & 1) ^ 1;
            // Y drops by the distance to the nearest column edge: X mod 8 of 6 gives 2, and 3
            // gives 3.
            Y -= Math.Min(startX, 8 - startX);
            Status = 3;
            return true;
        }
        if ((input & 2) != 0 && startX == 4)
        {
            var ascending = Tile(((X / 8) + 1) * 8, ((Y / 8) + 2) * 8);
            if (ascending != 22 && ascending != 23)
            {
                return false;
            }
            StairDirection = ascending & 1;
            Y += 4;
            Status = 3;
            return true;
        }
        return false;
    }

    public void Step(
        int input,
        HeldTool held = HeldTool.None,
        int? worldTick = null)
    {
        ToolConsumed = false;
        KnifeReleased = false;
        // newInput keeps only bits absent last tick, so holding the action button acts once.
        var newInput = input & ~_previous;
        _previous = input;
        // The tick wraps at 256; a supplied worldTick replaces the local count.
        _tick = (worldTick ?? _tick + 1) & 0xFF;
        // Input is latched into _control and Facing only when standing or on stairs, so a jump
        // keeps the direction it began with.
        if (Status == 0 || Status == 3)
        {
            _control = input;
            if ((input & 12) != 0)
            {
                Facing = (input >> 2) & 3;
            }
        }
        // Tool modes hand the tick to the action object; ToolConsumed is set only on the tick the
        // action completes.
        if (Status == 4)
        {
            Throwing!.Update();
            Frame = Throwing.Frame;
            _actionWait = Throwing.Wait;
            KnifeReleased = Throwing.Released;
            if (Throwing.Complete)
            {
                Status = 0;
                ToolConsumed = true;
            }
            return;
        }
        if (Status == 5)
        {
            Digging!.Update();
            X = Digging.X;
            Y = Digging.Y;
            Frame = Digging.Frame;
            _actionWait = Digging.Wait;
            if (Digging.Complete)
            {
                Status = 0;
                ToolConsumed = true;
            }
            return;
        }
        // The door push moves only on even ticks, 31 times: _actionWait starts at 32, and the tick
        // it reaches 0 returns to standing without moving.
        if (Status == 6)
        {
            if ((_tick & 1) == 0)
            {
                if (--_actionWait == 0)
                {
                    Status = 0;
                    return;
                }
                _movement = (_movement + 1) & 0xFF;
                // Position is kept as X*256+Fraction so sub-pixel speed accumulates. For example,
                // X 10, Fraction 200 and speed 128 toward higher X give 2888, which is X 11,
                // Fraction 72.
                var displacement = X * 256 + Fraction +
                    ((Facing & 1) != 0 ? -_profile.WalkingSpeed256 :
                        _profile.WalkingSpeed256);
                X = displacement >> 8;
                Fraction = displacement & 255;
                Frame = (_movement >> 2) & 7;
            }
            return;
        }
        if (Status == 0)
        {
            // A new action press tries the held tool, or a jump with no tool held; the tick ends
            // here whether or not anything started.
            if ((newInput & 16) != 0)
            {
                switch (held)
                {
                    case HeldTool.Pickaxe:
                        // When no action object exists for the held tool, the null result compares
                        // unequal to true and nothing starts.
                        if (Digging?.TryStart(X, Y, Facing, _actionWait, Frame) == true)
                        {
                            Status = 5;
                            X = Digging.X;
                        }
                        break;
                    case HeldTool.Knife:
                        if (Throwing?.TryStart(X, Y, Facing, false) == true)
                        {
                            Status = 4;
                            Frame = Throwing.Frame;
                            _actionWait = Throwing.Wait;
                        }
                        break;
                    default:
                        if (CanJump(input))
                        {
                            Status = 1;
                            // Dropping bit 16 leaves only direction bits to steer the jump.
                            _control &= ~16;
                            Frame = 2;
                            _jumpIndex = 0;
                            _descending = false;
                            _verticalJump = input == 16;
                        }
                        break;
                }
                return;
            }
            // Walking off support plays sound 1 and takes the first fall step in the same tick.
            if (!Ground())
            {
                SoundRequested?.Invoke(1);
                SnapX();
                Fall();
                return;
            }
            if (TryAcquireStair(input))
            {
                return;
            }
            if ((input & 12) == 0)
            {
                Frame = 1;
                _actionWait = 0;
                return;
            }
            _movement = (_movement + 1) & 0xFF;
            // With doors enabled, a block by a 0x5n tile with low nibble 0 or 3 counts toward a
            // push. The 16th such tick starts status 6 with a 32-count wait, plays sound 3 and
            // reports the position; an unblocked step resets the count.
            if (!WalkingBlocked())
            {
                _doorPush = 0;
                var displacement = X * 256 + Fraction +
                    ((Facing & 1) != 0 ? -_profile.WalkingSpeed256 : _profile.WalkingSpeed256);
                X = displacement >> 8;
                Fraction = displacement & 255;
            }
            else if (_allowRotatingDoors && (_blockingTile & 0xF0) == 0x50 &&
                (_blockingTile & 0xF) is 0 or 3 && ++_doorPush == 16)
            {
                Status = 6;
                _actionWait = 32;
                SoundRequested?.Invoke(3);
                RotatingDoorRequested?.Invoke(X, Y, Facing);
                return;
            }
            // Walk frames cycle 0–7, one step per 4 movement ticks, and keep animating while
            // blocked.
            Frame = (_movement >> 2) & 7;
            return;
        }
        // On stairs, the player moves one pixel diagonally on even ticks while a direction is
        // latched, and StairDirection plus Facing picks the vertical sign. The player leaves at
        // X%4 = 0 and Y%8 = 0 when the tile under X+8, Y+16 is solid.
        if (Status == 3)
        {
            if ((_control & 12) == 0)
            {
                return;
            }
            if ((_tick & 1) == 0)
            {
                if ((X & 3) == 0 && (Y & 7) == 0 && (Tile(X + 8, Y + 16) & 240) == 16)
                {
                    Status = 0;
                    return;
                }
                X += (Facing & 1) != 0 ? -1 : 1;
                Y += ((StairDirection + Facing) & 1) != 0 ? -1 : 1;
                _movement = (_movement + 1) & 0xFF;
            }
            Frame = (_movement >> 2) & 7;
            return;
        }
        if (Status == 2)
        {
            Fall();
            return;
        }
        // Any other status runs as a jump, drifting X one pixel per tick toward the latched
        // direction.
        if ((_control & 12) != 0)
        {
            X += (_control & 4) != 0 ? -1 : 1;
        }
        // Rising walks JumpDeltas forward, then descends through them in reverse and falls 4 per
        // tick once the index passes 0. With deltas {3,2,1}, Y changes −3, −2, −1, +1, +2, +3, +4,
        // +4…
        var delta = _jumpIndex < 0 ? 4 : _profile.JumpDeltas[_jumpIndex];
        Y += _descending ? delta : -delta;
        if (_descending)
        {
            _jumpIndex--;
        }
        else if (++_jumpIndex == _profile.JumpDeltas.Length)
        {
            _jumpIndex--;
            _descending = true;
        }
        var wall = false;
        // A sideways jump checks walls only at X mod 8 = 4, on the leading edge: at Y+8, at Y+14,
        // or at both Y and Y+20.
        if (!_verticalJump && (X & 7) == 4)
        {
            var edge = (Facing & 1) != 0 ? 3 : 12;
            wall = (Solid(X + edge, Y) && Solid(X + edge, Y + 20)) ||
                Solid(X + edge, Y + 8) ||
                Solid(X + edge, Y + 14);
        }
        // While descending, a solid tile ahead at Y+15 or ground underfoot also ends the jump.
        if (_descending)
        {
            wall |= (Tile(X + ((Facing & 1) != 0 ? 5 : 11), Y + 15) & 0xF0) == 0x10 || Ground();
        }
        if (wall)
        {
            // Y is aligned to 8 so the fall's landing check starts on a tile row.
            Y &= ~7;
            Fall();
        }
    }
}

/// <summary>
/// Animates one rotating door built from a stage object. Request arms it when the player stands at
/// the door. Step then advances a frame every eighth tick, and on the sixth frame flips the door's
/// direction and writes its tiles into the map.
/// </summary>
public sealed class RotatingDoorAction
{
    private readonly Stages.NativeObject _source;
    private readonly RotatingDoorProfile _profile;
    private readonly int _x, _y, _height;
    private int _direction, _frame;

    public RotatingDoorAction(
        Stages.NativeObject source,
        RotatingDoorProfile profile)
    {
        _source = source;
        _profile = profile;
        // Tile coordinates combine room*32 with X/8, so X 40 in room 2 is column 69. The height,
        // 2–5 tiles, comes from bits 1–2 of the first raw byte.
        _x = _source.Position.Room * 32 + (_source.Position.X / 8);
        _y = _source.Position.Y / 8;
        _height = ((_source.RawBytes[0] >> 1) & 3) + 2;
        // The direction is 8 or 4 from bit 0 of the third raw byte; Step toggles it by XOR with
        // 12.
        _direction = (_source.RawBytes[2] & 1) == 0 ? 8 : 4;
        VisualTiles = [];
    }

    public bool Active { get; private set; }
    public Dictionary<(int X, int Y), byte> VisualTiles { get; }
    public RotatingDoorSnapshot Capture()
    {
        return new(
            _direction, _frame, Active, VisualTileCodec.Encode(VisualTiles));
    }
    public void Restore(RotatingDoorSnapshot s)
    {
        _direction = s.Direction;
        _frame = s.Frame;
        Active = s.Active;
        VisualTileCodec.Decode(s.VisualTiles, VisualTiles);
    }

    public bool Request(int x, int y, int facing)
    {
        // The player's X must equal the door X plus 8 when facing bit 0 is set, or minus 8
        // otherwise. The match includes the room or only the low byte, depending on the profile.
        var boundaryX = _source.Position.X + ((facing & 1) != 0 ? 8 : -8);
        var sameBoundary = _profile.ComparesRoom
            ? x == _source.Position.Room * 256 + boundaryX
            : (x & 255) == (boundaryX & 255);
        // A turning door rejects new requests, and Y must equal the door Y plus (first byte &
        // 6)*4.
        if (Active || !sameBoundary || y != _source.Position.Y + ((_source.RawBytes[0] & 6) * 4))
        {
            return false;
        }
        Active = true;
        _frame = 0;
        return true;
    }

    public bool Step(int tick, int[][] map)
    {
        // Runs only on ticks divisible by 8 while active, so a full turn spans six such ticks.
        if (!Active || (tick & 7) != 0)
        {
            return false;
        }
        var frame = _frame++;
        // The final frame clears the overlay and writes the pair 0x50/0x51 or 0x52/0x53 into each
        // door row. Tiles 0x50 and 0x53 then match the motion code's push test.
        if (frame == 5)
        {
            Active = false;
            _direction ^= 12;
            VisualTiles.Clear();
            var value = (_direction & 4) == 0 ? 0x50 : 0x52;
            for (var i = 0; i < _height; i++)
            {
                map[_y + i][_x] = value;
                map[_y + i][_x + 1] = value + 1;
            }
            return true;
        }
        // Frames 0–4 read two pattern bytes per row, starting at frame*8 for direction 8 or 32 −
        // frame*8 for 4. For example, direction 4, frame 1, row 2 reads indices 28 and 29.
        var start = _direction == 8 ? frame * 8 : 32 - frame * 8;
        for (var i = 0; i < _height; i++)
        {
            for (var x = 0; x < 2; x++)
            {
                VisualTiles[(_x + x, _y + i)] = _profile.Patterns[start + i * 2 + x];
            }
        }
        return true;
    }
}
