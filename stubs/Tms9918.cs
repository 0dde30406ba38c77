// Stand-in for the outside MSX library's TMS9918 video decoder (Garmetix.MsxGraphics.Video, also
// imported as Wagenheimer.MsxGraphics.Video): a small working replacement with only the members
// the game calls. It turns VRAM and VDP registers into 256x192 palette indices.
namespace Garmetix.MsxGraphics.Video;

public static class Tms9918
{
    public const int Width = 256, Height = 192;

    /// <summary>The chip's 16 colours; index 0 is transparent and shows as black.</summary>
    public static readonly (byte R, byte G, byte B)[] Palette =
    [
        (0, 0, 0), (0, 0, 0), (33, 200, 66), (94, 220, 120),
        (84, 85, 237), (125, 118, 252), (212, 82, 77), (66, 235, 245),
        (252, 85, 84), (255, 121, 120), (212, 193, 84), (230, 206, 128),
        (33, 176, 59), (201, 91, 186), (204, 204, 204), (255, 255, 255)
    ];

    /// <summary>
    /// Decodes the SCREEN 2 (Graphics II) pattern layer: the name table picks a pattern per cell,
    /// each third of the screen has its own 256 patterns, and each pattern line has its own
    /// foreground and background colour. Transparent pixels show the backdrop (register 7).
    /// With <paramref name="includeSprites"/> the sprites are drawn on top.
    /// </summary>
    public static byte[] DecodeScreen2(byte[] vram, byte[] registers, bool includeSprites = false)
    {
        var pixels = new byte[Width * Height];
        int names = (registers[2] & 0x0f) << 10;
        int colors = (registers[3] & 0x80) << 6, colorMask = ((registers[3] & 0x7f) << 3) | 7;
        int patterns = (registers[4] & 0x04) << 11, patternMask = ((registers[4] & 0x03) << 8) | 0xff;
        byte backdrop = (byte)(registers[7] & 0x0f);
        for (int row = 0; row < 24; row++)
            for (int column = 0; column < 32; column++)
            {
                int character = (row / 8) << 8 | Read(vram, names + row * 32 + column);
                for (int line = 0; line < 8; line++)
                {
                    byte bits = Read(vram, patterns + ((character & patternMask) << 3) + line);
                    byte color = Read(vram, colors + ((character & colorMask) << 3) + line);
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int index = (bits & (0x80 >> bit)) != 0 ? color >> 4 : color & 0x0f;
                        pixels[(row * 8 + line) * Width + column * 8 + bit] = index == 0 ? backdrop : (byte)index;
                    }
                }
            }
        if (includeSprites)
        {
            var sprites = DecodeSprites(vram, registers, true);
            for (int i = 0; i < pixels.Length; i++) if (sprites[i] != 0) pixels[i] = sprites[i];
        }
        return pixels;
    }

    /// <summary>
    /// Decodes the sprite layer from the attribute table that register 5 points at; 0 marks a
    /// pixel no sprite covers. With <paramref name="lineLimit"/> only the first four sprites on a
    /// scanline are shown, as on the chip.
    /// </summary>
    public static byte[] DecodeSprites(byte[] vram, byte[] registers, bool lineLimit = false)
    {
        int table = (registers[5] & 0x7f) << 7;
        var attributes = new byte[128];
        for (int i = 0; i < attributes.Length; i++) attributes[i] = Read(vram, table + i);
        return RenderSprites(vram, registers, attributes, lineLimit);
    }

    /// <summary>
    /// Draws the sprites of the given attribute entries with the pattern table of register 6 and
    /// returns the width by height region at (x, y); 0 is transparent.
    /// </summary>
    public static byte[] DecodeSpriteRegion(byte[] vram, byte[] registers, byte[] spriteAttributes, int x, int y, int width, int height)
    {
        var screen = RenderSprites(vram, registers, spriteAttributes, false);
        var region = new byte[width * height];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                int sx = x + column, sy = y + row;
                if (sx is >= 0 and < Width && sy is >= 0 and < Height) region[row * width + column] = screen[sy * Width + sx];
            }
        return region;
    }

    private static byte[] RenderSprites(byte[] vram, byte[] registers, byte[] attributes, bool lineLimit)
    {
        var pixels = new byte[Width * Height];
        var owner = new int[Width * Height];
        var perLine = new int[Height];
        bool large = (registers[1] & 0x02) != 0, magnified = (registers[1] & 0x01) != 0;
        int size = (large ? 16 : 8) * (magnified ? 2 : 1), zoom = magnified ? 2 : 1;
        int patterns = (registers[6] & 0x07) << 11;
        for (int sprite = 0; sprite < 32 && sprite * 4 + 3 < attributes.Length; sprite++)
        {
            int a = sprite * 4;
            // Y 208 ends the table; the sprite is shown one line below its Y, so 255 is line 0.
            if (attributes[a] == 208) break;
            int top = (attributes[a] + 1) & 0xff;
            if (top > 0xe0) top -= 256;
            int left = attributes[a + 1] - ((attributes[a + 3] & 0x80) != 0 ? 32 : 0);
            int pattern = large ? attributes[a + 2] & 0xfc : attributes[a + 2];
            byte color = (byte)(attributes[a + 3] & 0x0f);
            for (int row = 0; row < size; row++)
            {
                int sy = top + row;
                if (sy is < 0 or >= Height) continue;
                if (lineLimit && ++perLine[sy] > 4) continue;
                int line = row / zoom;
                for (int column = 0; column < size; column++)
                {
                    int sx = left + column, dot = column / zoom;
                    if (sx is < 0 or >= Width) continue;
                    // A 16x16 sprite is four 8x8 blocks: left column first, then the right one.
                    byte bits = Read(vram, patterns + pattern * 8 + (dot / 8) * 16 + line);
                    if ((bits & (0x80 >> (dot % 8))) == 0 || color == 0) continue;
                    int i = sy * Width + sx;
                    // Lower-numbered sprites have priority.
                    if (owner[i] == 0) { owner[i] = sprite + 1; pixels[i] = color; }
                }
            }
        }
        return pixels;
    }

    private static byte Read(byte[] vram, int address) => address >= 0 && address < vram.Length ? vram[address] : (byte)0;
}
