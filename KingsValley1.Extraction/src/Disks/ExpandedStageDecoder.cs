/*
 * Decodes a bank of expanded-disk stages from one byte buffer into records that keep the raw
 * metadata and terrain slices along with the parsed exits and objects. DecodeBank first checks a
 * length word at offset 0, then reads up to 60 pointer pairs and stops at the first invalid pair.
 * Each stage's bytes run from its metadata pointer to the next stage's metadata pointer, or to the
 * buffer end. Metadata is read in sequence through a local reader that cannot cross the terrain
 * offset, and every validation failure throws InvalidDataException.
 */
using System.Buffers.Binary;

namespace KingsValley1.Extraction.Disks;

public sealed record ExpandedStage(
    int Number,
    int MetadataOffset,
    int TerrainOffset,
    int EndOffset,
    int RoomCount,
    byte[] Metadata,
    byte[] Terrain,
    ExpandedDoor[] Doors,
    ExpandedObject[] Objects,
    byte[] ExtraMetadata);

public static class ExpandedStageDecoder
{
    public static ExpandedStage[] DecodeBank(byte[] data, int firstNumber)
    {
        // The first little-endian word must equal the buffer length, and 0xF2 is the header size:
        // 2 length bytes plus 60 four-byte pointer pairs (2 + 240 = 242).
        if (data.Length < 0xF2 || Word(data, 0) != data.Length)
        {
            throw new InvalidDataException("Invalid expanded stage-bank length.");
        }

        var offsets = new List<(int Metadata, int Terrain)>();
        for (var i = 0; i < 60; ++i)
        {
            var metadata = Word(data, 2 + i * 4);
            var terrain = Word(data, 4 + i * 4);
            // A pair ends the table if it points into the header, puts terrain at or before
            // metadata, reaches the buffer end, or starts inside the previous stage, so unused
            // slots need no sentinel.
            if (metadata < 0xF2 || terrain <= metadata || terrain >= data.Length || offsets.Count > 0 && metadata <= offsets[^1].Terrain)
            {
                break;
            }

            offsets.Add((metadata, terrain));
        }

        // The first stage must begin directly after the header.
        if (offsets.Count == 0 || offsets[0].Metadata != 0xF2)
        {
            throw new InvalidDataException("Missing expanded stage pointers.");
        }

        var stages = new List<ExpandedStage>();
        for (var number = 0; number < offsets.Count; ++number)
        {
            var metadataOffset = offsets[number].Metadata;
            var terrainOffset = offsets[number].Terrain;
            var endOffset = number + 1 < offsets.Count ? offsets[number + 1].Metadata : data.Length;
            // Terrain holds 0x2E0 bytes per room, so a 0x5C0-byte span gives two rooms, and any
            // remainder is rejected.
            var roomCount = (endOffset - terrainOffset) / 0x2E0;
            if ((endOffset - terrainOffset) % 0x2E0 != 0 || roomCount is < 1 or > 3 || terrainOffset - metadataOffset < 0x1F)
            {
                throw new InvalidDataException("Invalid expanded room dimensions or metadata bounds.");
            }

            // The first three metadata bytes are skipped and are kept only inside the raw Metadata
            // slice.
            var cursor = metadataOffset + 3;
            byte[] Read(int count)
            {
                if (cursor + count > terrainOffset)
                {
                    throw new InvalidDataException("Expanded objects exceed metadata boundary.");
                }

                // The range expression advances cursor, so each Read continues where the previous
                // one stopped.
                return data[cursor..(cursor += count)];
            }

            var doors = new List<ExpandedDoor>();
            for (var i = 0; i < 4; ++i)
            {
                var raw = Read(5);
                var active = raw[0] != 0xFF;
                // An active exit needs a room index inside this stage, a target in 1..60 and a
                // final byte of 1, 2, 4 or 8.
                if (active && (raw[2] >= roomCount || raw[3] is < 1 or > 60 || raw[4] is not (1 or 2 or 4 or 8)))
                {
                    throw new InvalidDataException("Invalid expanded exit link.");
                }

                doors.Add(new ExpandedDoor(i, raw, active, raw[0], raw[1], raw[2], raw[3], raw[4]));
            }

            var objects = new List<ExpandedObject>();
            // Each kind is a count byte followed by fixed-size records, read in this order; the
            // tuple gives the record size and the positions of x, y and room.
            foreach (var (kind, size, xIndex, yIndex, roomIndex) in new[]
            {
                ("mummy", 4, 0, 1, 2),
                ("gem", 4, 1, 2, 3),
                ("knife", 3, 0, 1, 2),
                ("pickaxe", 3, 0, 1, 2),
                ("rotatingDoor", 5, 1, 2, 3),
                ("trapWall", 3, 0, 1, 2)
            })
            {
                var count = Read(1)[0];
                for (var i = 0; i < count; ++i)
                {
                    var raw = Read(size);
                    if (raw[roomIndex] >= roomCount || raw[xIndex] >= 192)
                    {
                        throw new InvalidDataException("Expanded object lies outside its rooms.");
                    }

                    objects.Add(new ExpandedObject(kind, raw, raw[xIndex], raw[yIndex], raw[roomIndex]));
                }
            }

            // The bytes left between the last object and the terrain must number at least two.
            var extra = data[cursor..terrainOffset];
            if (extra.Length < 2)
            {
                throw new InvalidDataException("Missing native metadata trailer.");
            }

            stages.Add(new ExpandedStage(firstNumber + number, metadataOffset, terrainOffset, endOffset, roomCount,
                data[metadataOffset..terrainOffset], data[terrainOffset..endOffset], doors.ToArray(), objects.ToArray(), extra));
        }

        return stages.ToArray();
    }

    private static int Word(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
}
