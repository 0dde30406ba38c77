/*
 * Runs a digging action on the shared tile map. TryStart checks for ground and a diggable cell
 * ahead and below, or for walls on both sides, and records the hole. Update is then called each
 * tick to dig three pixels per stage until Remaining reaches 0. Cleared cells are written into the
 * map, and per-cell replacement patterns go into VisualTiles, with Version bumped on each change.
 * PickaxeProfile picks the cartridge's 19-byte pattern table and whether the revised rules apply.
 */
using System.IO;

namespace KingsValley1.Extraction.Gameplay;

public sealed record PickaxeProfile(bool Revised, byte[] AnimationPatterns)
{
    public static PickaxeProfile FromCartridge(byte[] image)
    {
        var profile = CartridgeInspector.Inspect(image).Sha1;
        int patterns = profile switch
        {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or "43dc3911b9a336bb7b17bdbe6e48464e01f2c425"
                or "a4383f789482a9e868a9f136aa722129673c2a81" => 0x6593,
            "bbbb29b2b4e627e874107faed8445843380b0414" => 0x657e,
            _ => throw new InvalidDataException("No measured pickaxe profile exists for this cartridge."),
        };
        // Revised is true only for the table at 0x6593; 19 bytes cover every Remaining value used
        // as an index, at most 18.
        return new PickaxeProfile(patterns == 0x6593, image.AsSpan(patterns - 0x4000, 19).ToArray());
    }
}

public sealed class PickaxeAction
{
    private int[][] _map;
    private PickaxeProfile _profile;
    private readonly Dictionary<(int X, int Y), byte> _visualTiles = new();
    public event Action<int>? SoundRequested;
    public int X { get; private set; }
    public int Y { get; private set; }
    public int HoleX { get; private set; }
    public int HoleY { get; private set; }
    public int Remaining { get; private set; }
    public int Wait { get; private set; }
    public int Frame { get; private set; }
    public bool Complete { get; private set; }
    public int Version { get; private set; }
    public IReadOnlyDictionary<(int X, int Y), byte> VisualTiles => _visualTiles;
    public PickaxeAction(int[][] map, PickaxeProfile profile) { _map = map; _profile = profile; }
    public PickaxeSnapshot Capture() => new(X, Y, HoleX, HoleY, Remaining, Wait, Frame, Complete, Version,
        VisualTileCodec.Encode(_visualTiles));
    public void Restore(PickaxeSnapshot s)
    {
        X = s.X; Y = s.Y; HoleX = s.HoleX; HoleY = s.HoleY; Remaining = s.Remaining; Wait = s.Wait;
        Frame = s.Frame; Complete = s.Complete; Version = s.Version;
        VisualTileCodec.Decode(s.VisualTiles, _visualTiles);
    }
    /// <summary>
    /// Off-map points read as 0x12, which Solid counts as solid.
    /// </summary>
    private int Tile(int x, int y) => x < 0 || x >= 768 || y < 0 || y >= 192 ? 0x12 : _map[y / 8][x / 8];
    private bool Solid(int x, int y) => (Tile(x, y) & 0xf0) is 0x10 or 0x50;
    private bool SideBlocked(int x, int y, int facing)
    {
        int offset = x & 7;
        if (offset != 0 && offset != 4) return false;
        int required = offset == 0 ? 0x50 : 0x10;
        int column = x / 8 + ((facing & 1) == 0 ? offset == 0 ? 1 : 2 : 0);
        return (Tile(column * 8, y) & 0xf0) == required || (Tile(column * 8, y + 8) & 0xf0) == required;
    }
    /// <summary>
    /// High nibble 0x10 with low nibble under 4, or exactly 9 under the revised rules.
    /// </summary>
    private bool Diggable(int tile) => (tile & 0xf0) == 0x10 && ((tile & 0x0f) < 4
        || _profile.Revised && (tile & 0x0f) == 9);

    public bool TryStart(int x, int y, int facing, int wait, int frame)
    {
        // Requires ground under at least one foot.
        if (!Solid(x + 6, y + 17) && !Solid(x + 10, y + 17)) return false;
        int hole, below, remaining = 21; bool sideTrigger = false;
        if (SideBlocked(x, y, facing) && SideBlocked(x, y, facing ^ 3))
        {
            // With walls on both sides, the hole is at the body's left edge or 16 pixels right. If
            // that cell is not 0x10, digging starts a row lower with only the last three stages.
            sideTrigger = true; hole = x + ((facing & 1) != 0 ? 0 : 16); below = y;
            // Holes in the first or last 8-pixel column of a 256-pixel screen are refused.
            int holeOffset = hole & 0xff & 0xf8; if (holeOffset is 0 or 0xf8) return false;
            wait = 2; if ((Tile(hole, below) & 0xf0) != 0x10) { below += 8; remaining = 9; }
        }
        else
        {
            int forward = (facing & 1) != 0 ? (x & 7) >= 5 ? 8 : 0 : 16;
            // The forward offset wraps inside the current 256-pixel screen instead of crossing
            // into the next one.
            hole = x & -256 | (x + forward & 255); below = y + 16 & 255;
            int holeOffset = hole & 0xff & 0xf8; if (holeOffset is 0 or 0xf8 || !Diggable(Tile(hole, below))) return false;
            int tileBelow = Tile(hole, below + 8) & 0xf0;
            // Refuses when the cell under the hole is 0x50 or the cell above is neither empty nor
            // of kind 0x20.
            if (tileBelow == 0x50 || (Tile(hole, below - 8) & 0xf0) is not (0 or 0x20)) return false;
            // Facing left at offset 5-7 moves to the next multiple of 8 plus 2 (38 becomes 42).
            // Facing right, offsets 1-3 stay, and the others round down to a multiple of 4.
            if ((facing & 1) != 0) { if ((x & 7) >= 5) x = (x + 4 & -8) + 2; }
            else if ((((x & 7) - 1) & 255) >= 3) x &= -4;
        }
        X = x; Y = y; HoleX = hole; HoleY = below; Remaining = remaining; Wait = wait; Frame = frame; Complete = false;
        if (sideTrigger) SoundRequested?.Invoke(5);
        return true;
    }

    public void Update()
    {
        Wait = Wait - 1 & 255;
        // Between stages only the frame changes, following bit 4 of Wait.
        if ((Wait & 15) != 0) { Frame = (Wait & 16) != 0 ? 8 : 9; return; }
        int waitStore = 4;
        if ((Wait & 16) == 0)
        {
            // Stages run 21 to 18, 15, 12, 9, 6, 3 and 0. The first stage leaves HoleY in place,
            // cells are cleared at 12 and 3, and at 9 digging stops early if the new cell is not
            // diggable.
            waitStore = 8; Remaining -= 3;
            if (Remaining != 0)
            {
                if (Remaining != 18) HoleY = HoleY + 3 & 255;
                if (Remaining == 9 && !Diggable(Tile(HoleX, HoleY)))
                    Remaining = 0;
                else
                {
                    if (Remaining is 3 or 12) _map[HoleY / 8][HoleX / 8] = _profile.Revised ? 1 : 0;
                    byte pattern = _profile.AnimationPatterns[Remaining];
                    var key = (HoleX / 8, HoleY / 8);
                    if (pattern == 0) _visualTiles.Remove(key); else _visualTiles[key] = pattern;
                    Version++;
                    SoundRequested?.Invoke(5);
                }
            }
        }
        // Keeps the upper bits, reloads the low nibble and toggles bit 4: a 0x00 after a stage
        // becomes 0x18, then 0x10 reloads as 0x04, and 0x00 digs again, so stages come every 12
        // ticks.
        Wait = (Wait & 0xf0 | waitStore) ^ 16;
        if (Remaining != 0) return;
        // On completion X is moved onto a multiple of 4, rounding up when the probe at X+4 is
        // obstructed and down when the one at X+11 is.
        if (!ClearColumn(X + 4)) X = X + 4 & -4;
        else if (!ClearColumn(X + 11)) X &= -4;
        Frame = 1; Complete = true;
    }

    private bool ClearColumn(int x)
    {
        // If the cell at Y+12 is open, only Y+4 must be open; otherwise Y+4 and Y-4 at x, and Y-4
        // at X+8, must all be open.
        if (!Solid(x, Y + 12)) return !Solid(x, Y + 4);
        return !Solid(x, Y + 4) && !Solid(x, Y - 4) && !Solid(X + 8, Y - 4);
    }
}
