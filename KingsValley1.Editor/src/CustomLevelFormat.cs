/*
 * Converts levels to and from a versioned JSON file and validates every field on the way in. Write
 * maps a CustomLevel onto private DTO classes, encodes terrain as one hex string per row,
 * serializes it, and feeds the bytes back through Read. Read caps the size and deserializes
 * strictly, then FromDto checks each field and range before it builds the level. Every rejection
 * surfaces as InvalidDataException.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TerrainGrid = KingsValley1.Editor.TerrainGrid;

namespace KingsValley1.Editor;

public static class CustomLevelFormat
{
    public const string FormatId = "kingsvalley1.level";
    public const int CurrentVersion = 1;
    public const string Extension = ".kv1level";
    /// <summary>
    /// Size cap in bytes (1 MiB) and the character limit for name, author and derivedFrom.
    /// </summary>
    public const int MaxBytes = 1024 * 1024, MaxTextLength = 64;

    /// <summary>
    /// Names are camelCase. Unknown JSON properties raise JsonException, which Read turns into
    /// InvalidDataException. A null DerivedFrom is left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 16, WriteIndented = true
    };

    public static byte[] Write(CustomLevel level)
    {
        // The file stores the template pyramid one-based, so in-memory 0 is written as 1 and
        // FromDto subtracts one again, giving 0..59 from the file's 1..60. Doors are written in
        // slot order, and Expanded is written as "disk".
        var dto = new LevelDto
        {
            Format = FormatId, Version = CurrentVersion, Name = level.Name, Author = level.Author,
            Edition = level.Edition == LevelEdition.Cartridge ? "cartridge" : "disk",
            SourceSha1 = level.SourceSha1, TemplatePyramid = level.TemplatePyramid + 1,
            DerivedFrom = level.DerivedFrom, Rooms = level.Rooms,
            Terrain = Enumerable.Range(0, LevelCodec.RoomHeight).Select(y => RowHex(level.Terrain, y)).ToArray(),
            Doors = level.Doors.OrderBy(d => d.Slot).Select(d => new DoorDto
            { Slot = d.Slot, Room = d.Room, X = d.X, Y = d.Y, Destination = d.Destination, Direction = d.Direction }).ToArray(),
            Objects = level.Objects.Select(o => new ObjectDto
            { Kind = o.Kind, Room = o.Room, X = o.X, Y = o.Y, Variant = o.Variant }).ToArray()
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dto, Options);
        // This round-trip check makes Read throw if the level breaks any rule FromDto enforces, so
        // callers never receive bytes that would fail to load.
        Read(bytes);
        return bytes;
    }

    public static CustomLevel Read(byte[] bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("The level file is larger than 1 MiB.");
        LevelDto dto;
        // A JSON literal null deserializes to null and is reported as empty. That
        // InvalidDataException is not a JsonException, so it passes the catch unchanged.
        try { dto = JsonSerializer.Deserialize<LevelDto>(bytes, Options) ?? throw new InvalidDataException("The level file is empty."); }
        catch (JsonException ex) { throw new InvalidDataException("The level file is not valid King's Valley I level JSON: " + ex.Message, ex); }
        return FromDto(dto);
    }

    private static CustomLevel FromDto(LevelDto dto)
    {
        if (dto.Format != FormatId) throw new InvalidDataException("Not a King's Valley I level file.");
        // A missing version field deserializes as 0 and is rejected here.
        if (dto.Version != CurrentVersion) throw new InvalidDataException($"Unsupported level version {dto.Version}.");
        var name = Text(dto.Name, "name", required: true);
        var author = Text(dto.Author, "author", required: false);
        var edition = dto.Edition switch
        {
            "cartridge" => LevelEdition.Cartridge,
            "disk" => LevelEdition.Expanded,
            _ => throw new InvalidDataException("Unknown edition.")
        };
        var sha = dto.SourceSha1 ?? "";
        // Only lowercase hex is accepted: exactly 40 characters from 0-9 and a-f, so an uppercase
        // hash fails.
        if (sha.Length != 40 || !sha.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException("Invalid source SHA-1.");
        if (dto.TemplatePyramid is < 1 or > 60)
            throw new InvalidDataException("Invalid template pyramid.");
        // A missing rooms field arrives as 0 and fails this check.
        if (dto.Rooms is < 1 or > CustomLevel.MaxRooms) throw new InvalidDataException("A level has one to three rooms.");
        var width = dto.Rooms * LevelCodec.RoomWidth;
        const int height = LevelCodec.RoomHeight;
        var rows = dto.Terrain ?? throw new InvalidDataException("Missing terrain.");
        if (rows.Length != height) throw new InvalidDataException("Terrain must have 22 rows.");
        var terrain = new byte[width * height];
        for (var y = 0; y < rows.Length; y++)
        {
            var row = rows[y] ?? "";
            // Each cell is two hex digits, so a two-room row has 2 × RoomWidth cells and 4 ×
            // RoomWidth characters.
            if (row.Length != width * 2) throw new InvalidDataException($"Terrain row {y} has the wrong length.");
            // AllowHexSpecifier parses each pair without a prefix and in either case, so "1f" or
            // "1F" gives 31. Cells are stored row-major at y * width + x.
            for (var x = 0; x < width; x++)
                if (!byte.TryParse(row.AsSpan(x * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out terrain[y * width + x]))
                    throw new InvalidDataException($"Terrain row {y} is not hexadecimal.");
        }
        var doors = (dto.Doors ?? []).Select(d => new LevelDoor(d.Slot, d.Room, d.X, d.Y, d.Destination, d.Direction)).ToImmutableArray();
        // Slots run from 0 to 3 with no repeats, so a level has at most four doors.
        if (doors.Any(d => d.Slot is < 0 or > 3) || doors.Select(d => d.Slot).Distinct().Count() != doors.Length)
            throw new InvalidDataException("Door slots must be unique and between 0 and 3.");
        var kinds = ObjectKinds.For(edition);
        var objects = (dto.Objects ?? []).Select(o =>
        {
            if (o.Kind is null || !kinds.Contains(o.Kind)) throw new InvalidDataException($"Unknown object kind '{o.Kind}' for this edition.");
            return new LevelObject(o.Kind, o.Room, o.X, o.Y, o.Variant);
        }).ToImmutableArray();
        // Doors and objects share one bounds check: the room must exist, x must be 0..255 and y
        // must be 0..191.
        foreach (var (room, x, y) in doors.Select(d => (d.Room, d.X, d.Y)).Concat(objects.Select(o => (o.Room, o.X, o.Y))))
            if (room < 0 || room >= dto.Rooms || x < 0 || x > 255 || y < 0 || y > 191)
                throw new InvalidDataException("An object or door lies outside the level.");
        // A variant must fit in nine bits, 0 to 0x1FF (511).
        if (objects.Any(o => o.Variant is < 0 or > 0x1FF)) throw new InvalidDataException("Invalid object variant.");
        // A missing derivedFrom stays null, while a present one may be empty because it is not
        // required.
        var derived = dto.DerivedFrom is null ? null : Text(dto.DerivedFrom, "derivedFrom", false);
        return new CustomLevel(name, author, edition, sha, dto.TemplatePyramid - 1, derived, new TerrainGrid(width, terrain), doors, objects);
    }

    /// <summary>
    /// Null becomes empty, and a required field needs at least one non-whitespace character. Every
    /// field is limited to 64 UTF-16 characters with no control characters, and the value is
    /// returned untrimmed.
    /// </summary>
    private static string Text(string? value, string field, bool required)
    {
        value ??= "";
        if (required && value.Trim().Length == 0) throw new InvalidDataException($"The {field} is empty.");
        if (value.Length > MaxTextLength || value.Any(char.IsControl)) throw new InvalidDataException($"The {field} is too long or has control characters.");
        return value;
    }

    /// <summary>
    /// Encodes one terrain row as two lowercase hex digits per cell, so cells 0, 31 and 255 become
    /// "001fff".
    /// </summary>
    private static string RowHex(TerrainGrid terrain, int y)
    {
        var result = new System.Text.StringBuilder(terrain.Width * 2);
        for (var x = 0; x < terrain.Width; x++) result.Append(terrain[x, y].ToString("x2", CultureInfo.InvariantCulture));
        return result.ToString();
    }

    /// <summary>
    /// Nullable members let FromDto detect missing text and arrays, while missing numbers arrive as
    /// 0.
    /// </summary>
    private sealed class LevelDto
    {
        public string? Format { get; set; }
        public int Version { get; set; }
        public string? Name { get; set; }
        public string? Author { get; set; }
        public string? Edition { get; set; }
        public string? SourceSha1 { get; set; }
        public int TemplatePyramid { get; set; }
        public string? DerivedFrom { get; set; }
        public int Rooms { get; set; }
        public string[]? Terrain { get; set; }
        public DoorDto[]? Doors { get; set; }
        public ObjectDto[]? Objects { get; set; }
    }

    private sealed class DoorDto
    {
        public int Slot { get; set; }
        public int Room { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Destination { get; set; }
        public int Direction { get; set; }
    }

    private sealed class ObjectDto
    {
        public string? Kind { get; set; }
        public int Room { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Variant { get; set; }
    }
}
