/*
 * Converts native stages into editable custom levels and back. FromNative flattens the terrain
 * rows into one byte grid and keeps only doors that exist. ToNative rebuilds the rows, always four
 * door slots, and raw bytes that differ by edition; VariantOf and RawOf unpack and pack each
 * kind's variant so it survives the round trip.
 */
using System.Collections.Immutable;
using KingsValley1.Extraction;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Editor;

public static class LevelConverter
{
    public static CustomLevel FromNative(NativeStage stage, LevelEdition edition, string sourceSha1, int pyramidIndex)
    {
        // There must be RoomHeight rows, and widths other than 32, 64 or 96 are rejected.
        if (stage.Width is not (32 or 64 or 96) || stage.Terrain.Length != LevelCodec.RoomHeight) throw new InvalidDataException("Unsupported native stage dimensions.");
        var terrain = new byte[stage.Width * LevelCodec.RoomHeight];
        for (var y = 0; y < LevelCodec.RoomHeight; y++)
            for (var x = 0; x < stage.Width; x++)
            {
                var v = stage.Terrain[y][x];
                if (v is < 0 or > 255) throw new InvalidDataException("Terrain tile outside byte range.");
                // Row-major: with width 64, tile (3, 2) lands at index 131.
                terrain[y * stage.Width + x] = (byte)v;
            }

        // A missing destination or direction defaults to 1.
        var doors = stage.Doors.Where(d => d.Exists && d.Position is not null).Select(d => new LevelDoor(
            d.Slot,
            d.Position!.Room,
            d.Position.X,
            d.Position.Y,
            d.DestinationPyramid ?? 1,
            d.Direction ?? 1)).ToImmutableArray();
        var objects = stage.Objects.Select(o => new LevelObject(o.Kind, o.Position.Room, o.Position.X, o.Position.Y, VariantOf(o))).ToImmutableArray();
        var name = edition == LevelEdition.Cartridge ? "cartridge" : "disk";
        // The pyramid index is zero-based, so index 0 is named Pyramid 01.
        return new CustomLevel($"Pyramid {pyramidIndex + 1:00} copy", "", edition, sourceSha1, pyramidIndex,
            $"{name} pyramid {pyramidIndex + 1:00}", new TerrainGrid(stage.Width, terrain), doors, objects);
    }

    public static NativeStage ToNative(CustomLevel level)
    {
        var width = level.Terrain.Width;
        var terrain = Enumerable.Range(0, LevelCodec.RoomHeight).Select(y => Enumerable.Range(0, width).Select(x => (int)level.Terrain[x, y]).ToArray()).ToArray();
        // Slots 0 to 3 are always written; an empty slot becomes a non-existent door whose raw
        // bytes are a single 255.
        var doors = Enumerable.Range(0, 4).Select(slot =>
        {
            var d = level.Doors.FirstOrDefault(d => d.Slot == slot);
            if (d is null) return new NativeDoor(slot, false, [255], null, null, null);
            // Cartridge doors pack the room into bit 0 of X and the destination above the
            // direction: X 37 in room 1 gives 33, and destination 3 with direction 2 gives 50.
            var raw = level.Edition == LevelEdition.Cartridge
                ? new[] { d.Y, (d.X & 0xF8) | (d.Room & 1), (d.Destination << 4) | d.Direction }
                : new[] { d.Y, d.X, d.Room, d.Destination, d.Direction };
            return new NativeDoor(slot, true, raw, new NativePosition(d.Y, d.X, d.Room), d.Destination, d.Direction);
        }).ToArray();
        // Objects are grouped by their kind's position in NativeOrder, and ties keep editor order.
        var objects = level.Objects
            .Select((o, index) => new { O = o, Index = index })
            .OrderBy(p => ObjectKinds.NativeOrder.IndexOf(p.O.Kind))
            .ThenBy(p => p.Index)
            .Select(p => new NativeObject(p.O.Kind, RawOf(p.O, level.Edition), new NativePosition(p.O.Y, p.O.X, p.O.Room)))
            .ToArray();
        return new NativeStage(0, 0, width, [], terrain, doors, objects);
    }

    /// <summary>
    /// Rotating doors carry a 9-bit variant: raw byte 0 holds the low eight bits and bit 0 of byte
    /// 2 holds bit 8, so 5 with that bit set gives 261.
    /// </summary>
    public static int VariantOf(NativeObject o) => o.Kind switch
    {
        "gem" => o.RawBytes[0],
        "mummy" => o.RawBytes[2],
        "stair" => o.RawBytes[1] & 1,
        "rotatingDoor" => o.RawBytes[0] | ((o.RawBytes[2] & 1) << 8),
        _ => 0,
    };

    private static int[] RawOf(LevelObject o, LevelEdition edition)
    {
        var cartridge = edition == LevelEdition.Cartridge;
        var x = cartridge ? (o.X & 0xF8) | (o.Room & 1) : o.X;
        // Stairs put the room in bit 1 and the variant in bit 0 in both editions. Rotating doors
        // put the room in bit 2 on cartridge and clear bit 0 on disk, then store variant bit 8 in
        // bit 0.
        return o.Kind switch
        {
            "mummy" => [o.Y, x, o.Variant & 0xFF],
            "gem" => [o.Variant & 0xFF, o.Y, x],
            "stair" => [o.Y, (o.X & 0xF8) | ((o.Room & 1) << 1) | (o.Variant & 1)],
            "rotatingDoor" => [o.Variant & 0xFF, o.Y, (cartridge ? (o.X & 0xF8) | ((o.Room & 1) << 2) : o.X & 0xFE) | ((o.Variant >> 8) & 1)],
            _ => [o.Y, x],
        };
    }
}
