/*
 * Builds the player's 2 KiB sprite-pattern buffer from a cartridge image. The image hash picks a
 * pointer table, and the held tool picks a 16-bit pointer in it. DecodeStream expands the
 * run-length stream that the pointer leads to. The 320 decoded bytes open the result, and mirrored
 * copies of the first ten 32-byte patterns follow at 0x300.
 */
using System.Buffers.Binary;

namespace KingsValley1.Extraction.Gameplay;

public static class NativePlayerPatterns
{
    public static byte[] FromCartridge(byte[] image, HeldTool held)
    {
        var profile = CartridgeInspector.Inspect(image).Sha1;
        // Unrecognised images throw; table values are cartridge addresses, which start at 0x4000.
        int table = profile switch
        {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or "43dc3911b9a336bb7b17bdbe6e48464e01f2c425"
                or "a4383f789482a9e868a9f136aa722129673c2a81" => 0x5075,
            "bbbb29b2b4e627e874107faed8445843380b0414" => 0x5050,
            _ => throw new InvalidDataException("No measured player-pattern profile exists for this cartridge."),
        };
        if (held is not (HeldTool.None or HeldTool.Knife or HeldTool.Pickaxe))
            throw new InvalidDataException("Invalid held tool.");
        // The held tool's numeric value divided by 8 is the byte offset of its little-endian
        // entry.
        int pointer = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(table - 0x4000 + (int)held / 8, 2));
        if (pointer is < 0x4000 or >= 0x8000)
            throw new InvalidDataException("Player patterns point outside cartridge.");
        var decoded = DecodeStream(image, pointer - 0x4000);
        var result = new byte[0x800]; decoded.CopyTo(result, 0);
        // Swaps the two 16-byte halves of each pattern and bit-reverses every byte, flipping it
        // horizontally when the halves hold the left and right columns.
        for (int row = 0; row < 10; row++) for (int column = 0; column < 16; column++)
        {
            result[0x300 + row * 0x20 + column] = Reverse(decoded[row * 0x20 + 16 + column]);
            result[0x300 + row * 0x20 + 16 + column] = Reverse(decoded[row * 0x20 + column]);
        }
        return result;
    }
    /// <summary>
    /// Mirrors the bit order: 0x01 becomes 0x80 and 0xC0 becomes 0x03.
    /// </summary>
    private static byte Reverse(byte value) { int result = 0; for (int bit = 0; bit < 8; bit++) { result = result << 1 | value & 1; value >>= 1; } return (byte)result; }

    /// <summary>
    /// Stream layout: a little-endian destination address, then commands. 0 ends the stream, and
    /// 0x80 reads a new address. A high bit with count n copies n literal bytes (0x83 a b c), and
    /// otherwise the next byte is repeated n times (0x05 0xFF). Destinations 0x1800-0x193f map onto
    /// the 320-byte result, and the loop bound makes a stream without a terminator fail.
    /// </summary>
    public static byte[] DecodeStream(byte[] source, int offset)
    {
        var result = new byte[20 * 16]; int destination = Address();
        int Read() { if (offset < 0 || offset >= source.Length) throw new InvalidDataException("Truncated player-pattern stream."); return source[offset++]; }
        int Address() => Read() | Read() << 8;
        void Put(int value) { if (destination is < 0x1800 or >= 0x1940) throw new InvalidDataException("Player-pattern output exceeds its native region."); result[destination++ - 0x1800] = (byte)value; }
        for (int command = 0; command < source.Length; command++)
        {
            int control = Read();
            if (control == 0) return result;
            if (control == 0x80) destination = Address();
            else
            {
                int count = control & 0x7f;
                if ((control & 0x80) != 0) for (int index = 0; index < count; index++) Put(Read());
                else { int value = Read(); for (int index = 0; index < count; index++) Put(value); }
            }
        }
        throw new InvalidDataException("Player-pattern terminator is missing.");
    }
}
