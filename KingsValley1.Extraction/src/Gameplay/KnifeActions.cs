/*
 * Models a thrown knife using tables read from the cartridge image. KnifeProfile uses the image's
 * SHA-1 digest to choose offsets, then reads eight signed bounce deltas and five flight patterns.
 * KnifeThrowAction checks the tile in front of the player to decide whether a throw may start,
 * then counts down the throw animation. KnifeFlight, built from a launch position and optionally
 * the failed-launch flag, runs a numeric Status: 4 sets up, 5 slides, 6 turns round, 7 and 8
 * bounce and fall, 0 writes the knife into the shared tile map, and 1 stops. Both classes read the
 * same int[][] map of 8-pixel tiles, and both can be captured into and restored from snapshots.
 */
namespace KingsValley1.Extraction.Gameplay;

/// <summary>
/// Knife tables read from the cartridge: eight signed bounce deltas and five
/// flight tile patterns. The original and revised releases store them at
/// different offsets.
/// </summary>
public sealed record KnifeProfile(
    bool Revised,
    int[] BounceDeltas,
    byte[] FlightPatterns)
{
    /// <summary>Reads the knife tables from a known cartridge image; unknown
    /// images are rejected.</summary>
    public static KnifeProfile FromCartridge(byte[] image)
    {
        // SHA-1 hex digests of the images that use the revised offsets; one further digest is
        // accepted for the original offsets, and any other image throws.
        var revised = new[]
        {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242",
            "43dc3911b9a336bb7b17bdbe6e48464e01f2c425",
            "a4383f789482a9e868a9f136aa722129673c2a81"
        };
        var sha = CartridgeInspector.Inspect(image).Sha1;
        if (!revised.Contains(sha) && sha != "bbbb29b2b4e627e874107faed8445843380b0414")
        {
            throw new InvalidDataException(
                "No measured knife profile exists for this cartridge.");
        }
        var isRevised = revised.Contains(sha);
        // Offsets are CPU addresses; subtracting 0x4000 turns them into file positions, e.g.
        // 23_139 - 16_384 = 6_755 for the revised bounce table.
        var start = isRevised ? 23_139 : 23_103;
        var pattern = isRevised ? 22_705 : 22_671;
        // Each bounce byte is reinterpreted as a signed byte, so 0xFC becomes -4 and the knife can
        // move up as well as down.
        return new(isRevised,
            image.AsSpan(start - 0x4000, 8).ToArray().Select(b => (int)(sbyte)b).ToArray(),
            image.AsSpan(pattern - 0x4000, 5).ToArray());
    }
}

public sealed class KnifeThrowAction
{
    /// <summary>
    /// The map is indexed map[row][column] in 8-pixel tiles, and the profile decides which
    /// collision rules apply.
    /// </summary>
    private int[][] map;
    private KnifeProfile profile;
    public KnifeThrowAction(int[][] map, KnifeProfile profile)
    {
        this.map = map;
        this.profile = profile;
    }
    /// <summary>
    /// Wait counts down from 21 after TryStart, and Frame holds the throw pose (8, then 9 once the
    /// knife leaves the hand).
    /// </summary>
    public int Wait { get; private set; }
    public int Frame { get; private set; }
    public bool Released { get; private set; }
    public bool Complete { get; private set; }
    public bool FailedLaunch { get; private set; }

    /// <summary>
    /// Capture and Restore cover only the five status properties; the map and profile stay as given
    /// to the constructor.
    /// </summary>
    public KnifeThrowSnapshot Capture() =>
        new(Wait, Frame, Released, Complete, FailedLaunch);
    public void Restore(KnifeThrowSnapshot s)
    {
        (Wait, Frame, Released, Complete, FailedLaunch) =
            (s.Wait, s.Frame, s.Released, s.Complete, s.FailedLaunch);
    }

    /// <summary>
    /// The 768 by 192 pixel area is 96 by 24 tiles, and any point outside it reads as tile 0x14.
    /// </summary>
    private int Tile(int x, int y) =>
        x >= 0 && x < 768 && y >= 0 && y < 192 ? map[y / 8][x / 8] : 0x14;

    /// <summary>Starts a throw if the tile in front of the player allows it.
    /// A set bit 0 in <paramref name="facing"/> means facing left.</summary>
    public bool TryStart(int x, int y, int facing, bool exitOpening = false)
    {
        if (profile.Revised && exitOpening)
        {
            return false;
        }
        // Probes one pixel left of x when bit 0 of facing is set, otherwise x + 18, and keeps only
        // the high nibble of the tile.
        var collision = Tile(x + ((facing & 1) != 0 ? -1 : 18), y) & 0xF0;
        var storedCollision = collision is 0x10 or 0x50;
        if (profile.Revised)
        {
            // The revised profile also treats 0x30, 0x40 and 0x80 as blocking, but the next check
            // refuses the throw for all of them.
            storedCollision |= collision is 0x30 or 0x40 or 0x80;
        }
        FailedLaunch = false;
        if (storedCollision)
        {
            if (profile.Revised && collision != 0x10)
            {
                return false;
            }
            // A blocked throw goes ahead only when x & 7 is 4 and the tile one row up, with y - 1
            // wrapped to 0–255, has high nibble 0.
            if ((x & 7) != 4 || (Tile(x + ((facing & 1) != 0 ? -1 : 18),
                y - 1 & 0xFF) & 0xF0) != 0)
            {
                return false;
            }
            // The throw still starts, and this flag lets KnifeFlight begin straight in its bounce
            // state.
            FailedLaunch = true;
        }
        Wait = 21;
        Frame = 8;
        Released = false;
        Complete = false;
        return true;
    }
    /// <summary>
    /// Call once per tick after a successful TryStart; Released is cleared at the start so it is
    /// true for exactly one call.
    /// </summary>
    public void Update()
    {
        Released = false;
        Wait--;
        // Wait reaches 16 on the fifth call, which releases the knife; Complete is set on the
        // twenty-first call.
        if (Wait == 16) { Released = true; Frame = 9; }
        if (Wait == 0) { Complete = true; }
    }
}

/// <summary>
/// Knife flight state machine: the knife moves two pixels per step through
/// tile patterns, bounces back from obstacles along the bounce table and,
/// once it lands, is written into the map as a tile.
/// </summary>
public sealed class KnifeFlight
{
    public int Facing { get; private set; }
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Fraction { get; private set; }
    public int Counter { get; private set; }
    public int Backing { get; private set; }
    public int BackingRight { get; private set; }
    public bool SpriteVisible { get; private set; }
    public int SpriteX { get; private set; }
    public int SpriteY { get; private set; }
    public int SpritePattern { get; private set; }
    /// <summary>
    /// Bumped each time the map or the visual tiles change, and also when a mummy is hit.
    /// </summary>
    public int Version { get; private set; }

    private readonly int[][] _map;
    private readonly KnifeProfile _profile;
    private readonly int _launchX, _launchY, _launchFraction;

    /// <summary>
    /// Starts at 4 for a normal launch; only the failed-launch constructor path starts at 7.
    /// </summary>
    public int Status { get; private set; } = 4;
    public IReadOnlyDictionary<(int x, int y), byte> VisualTiles => _visualTiles;
    private readonly Dictionary<(int x, int y), byte> _visualTiles = new();

    public KnifeFlight(
        int[][] map,
        KnifeProfile profile,
        int x,
        int y,
        int fraction,
        int facing,
        bool failedLaunch = false)
    {
        _map = map;
        _profile = profile;
        _launchX = x;
        _launchY = y;
        _launchFraction = fraction;
        Facing = facing;
        // A failed launch begins 4 pixels right of x and 8 pixels higher, with Y wrapped into a
        // byte.
        if (failedLaunch)
        {
            Status = 0x7;
            X = x + 4;
            Y = (y - 8) & 0xFF;
        }
    }

    public KnifeFlightSnapshot Capture() => new(
        _launchX, _launchY, _launchFraction, Status, Facing, X, Y, Fraction,
        Counter, Backing, BackingRight, SpriteVisible, SpriteX, SpriteY,
        SpritePattern, Version, VisualTileCodec.Encode(_visualTiles));
    public static KnifeFlight FromSnapshot(
        int[][] map, KnifeProfile profile, KnifeFlightSnapshot s)
    {
        // The object initializer overwrites the constructor's state with every saved field, so the
        // failedLaunch argument has no effect here.
        var flight = new KnifeFlight(map, profile, s.LaunchX, s.LaunchY,
            s.LaunchFraction, s.Facing, failedLaunch: false)
        {
            Status = s.Status,
            X = s.X,
            Y = s.Y,
            Fraction = s.Fraction,
            Counter = s.Counter,
            Backing = s.Backing,
            BackingRight = s.BackingRight,
            SpriteVisible = s.SpriteVisible,
            SpriteX = s.SpriteX,
            SpriteY = s.SpriteY,
            SpritePattern = s.SpritePattern,
            Version = s.Version
        };
        VisualTileCodec.Decode(s.VisualTiles, flight._visualTiles);
        return flight;
    }

    private int Tile(int x, int y) =>
        x >= 0 && x < 768 && y >= 0 && y < 192 ? _map[y / 8][x / 8] : 0x14;
    private static bool Obstacle(int tile) => (tile & 0xF0) is
        0x10 or 0x30 or 0x40 or 0x80;

    private void ClearFlight()
    {
        // Version only changes when there was something to remove.
        if (_visualTiles.Count > 0) { _visualTiles.Clear(); Version++; }
    }

    private void Sprite(int tick)
    {
        SpriteVisible = true;
        SpriteX = X;
        SpriteY = Y + 1;
        // (tick & 12) cycles the pattern through 0xF0, 0xF4, 0xF8 and 0xFC as tick advances in
        // steps of 4.
        SpritePattern = 0xF0 + (tick & 12);
    }

    private void Land()
    {
        Status = 0;
        SpriteVisible = false;
        ClearFlight();
    }

    /// <summary>Advances the flight by one tick. <paramref name="hitMummy"/>
    /// is asked whether the knife hits a mummy at a tile-aligned position.</summary>
    public void Step(int tick, Func<int, int, bool>? hitMummy = null)
    {
        var left = (Facing & 1) != 0;
        // Status 1 is final; once the knife is written into the map, later steps do nothing.
        if (Status == 1) { return; }
        if (Status == 0)
        {
            var tile = Tile(X, Y);
            if ((tile & 0xF0) != 0x30)
            {
                Backing = tile;
            }
            // Example: a tile 0x21 becomes 0x31 in both profiles, tile 0x32 stays 0x32 only in the
            // revised one, and any other tile becomes 0x30.
            var flightTile = _profile.Revised
                ? tile is 0x21 or 0x22 ? tile + 0x10 : tile is 0x31 or 0x32 ? tile : 0x30
                : tile == 0x31 ? 0x31 : tile is 0x21 or 0x22 ? tile + 0x10 : 0x30;
            _map[Y / 8][X / 8] = flightTile;
            Status = 1;
            Version++;
            return;
        }
        if (Status == 4)
        {
            // Snaps the launch column to a tile and sets the low bits to 4, e.g. a rightward throw
            // from 37 gives (45 & ~7) | 4 = 44.
            X = (_launchX + (left ? 0 : 8)) & ~7 | 4;
            Y = _launchY;
            Fraction = _launchFraction;
            Backing = Tile(X, Y);
            BackingRight = Tile(X + 8, Y);
            Counter = 0;
            Status = 5;
            return;
        }
        if (Status == 5)
        {
            // Works in 1/256-pixel units, so every step moves exactly 512 units, i.e. 2 pixels,
            // and the fraction carries over.
            var fine = X * 256 + Fraction + (left ? -512 : 512);
            X = fine >> 8;
            Fraction = fine & 0xFF;
            if ((X & 3) != 0)
            {
                return;
            }
            // Only the low byte of X is tested, so non-aligned positions with a low byte under 8
            // or from 252 up get no tiles.
            var x = X & 0xFF;
            if ((x & 7) != 0 && x is < 8 or >= 252)
            {
                return;
            }
            ClearFlight();
            // Only entries 0–3 are read here; e.g. x = 44 gives (44 >> 2) & 3 = 3.
            var pattern = _profile.FlightPatterns[(x >> 2) & 3];
            _visualTiles[(X / 8, Y / 8)] = pattern;
            // A position between tiles draws the pattern across two tiles; a high-nibble 0x50 tile
            // on the leading side turns the knife round.
            if ((x & 7) != 0)
            {
                _visualTiles[(X / 8 + 1, Y / 8)] = (byte)(pattern + 1);
                Version++;
                if ((Tile(X + (left ? 0 : 8), Y) & 0xF0) == 0x50)
                {
                    Status = 6;
                    ClearFlight();
                }
                return;
            }
            // At each tile boundary, Backing and BackingRight shift one tile to act as a two-tile
            // window in the direction of travel.
            if (left)
            {
                BackingRight = Backing;
                Backing = Tile(X - 8, Y);
            }
            else
            {
                Backing = BackingRight;
                BackingRight = Tile(X + 8, Y);
            }
            if (hitMummy?.Invoke(X, Y) == true)
            {
                Status = 6;
                ClearFlight();
                Version++;
                return;
            }
            // Tile 0x40 itself never stops the knife, while other obstacle tiles do.
            var ahead = Tile(X + (left ? -8 : 8), Y);
            if (Obstacle(ahead) && ahead != 0x40) { Status = 6; ClearFlight(); }
            else if (x is 0 or 248) { ClearFlight(); }
            Version++;
            return;
        }
        if (Status == 6)
        {
            // Facing ^= 3 flips bits 0 and 1; when the knife now faces right, X gains 4 before
            // being floored to a multiple of 8.
            Status = 7; Facing ^= 3; X = (X + (((Facing & 1) == 0) ? 4 : 0)) & ~7;
            Counter = 0; ClearFlight(); return;
        }
        // From status 7 on, movement happens only every fourth tick; the other ticks just refresh
        // the sprite.
        if ((tick & 3) != 0) { Sprite(tick); return; }
        if (Status == 7)
        {
            // Each bounce step moves 1 pixel sideways and applies the next of the eight deltas,
            // keeping Y within a byte.
            X += left ? -1 : 1; Y = (Y + _profile.BounceDeltas[Counter]) & 0xFF;
            var ground = Tile(X + 4, Y + 8);
            // 0x10 ground lands the knife, other obstacles restart the bounce; 0x41/0x42 are
            // passed through. Y wrapped to 192–255 lies above the map, where nothing is ground, so
            // the knife bounces on and falls back in.
            if (Y < 192 && Obstacle(ground) && ground != 0x41 && ground != 0x42)
            {
                if ((ground & 0xF0) == 0x10) { Land(); return; }
                Counter = 0; Status = 7; return;
            }
            // After all eight deltas without touching ground, the knife switches to falling.
            if (++Counter == 8) { Status = 8; } else { Sprite(tick); }
            return;
        }
        if (Status == 8)
        {
            // The fall aligns Y to 4 pixels and probes the tile row below the knife's current row.
            Y &= ~3; var ground = Tile(X, ((Y / 8) + 1) * 8);
            if (Y < 192 && Obstacle(ground) && ground != 0x41 && ground != 0x42)
            {
                if ((ground & 0xF0) == 0x10) { Land(); return; }
                Counter = 0; Status = 7; return;
            }
            // With no ground below, the knife falls 4 pixels per movement step.
            Y = (Y + 4) & 0xFC; Sprite(tick);
        }
    }
}
