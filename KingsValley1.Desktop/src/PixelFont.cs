using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace KingsValley1.Desktop;

/// <summary>
/// A fixed-width 5x7 bitmap font drawn pixel by pixel from a 1-pixel texture, 6 px a character.
/// Lower case is drawn as upper case, and a character it has no glyph for as '?'.
/// </summary>
internal sealed class PixelFont
{
    public const int Advance = 6, Height = 7;

    private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,:;!?'\"-+=/\\()[]<>|&*#_%$@{}·~^";

    /// <summary>Seven rows a glyph, two hex digits a row, bit 4 the leftmost pixel.</summary>
    private const string Rows =
        "0E11111F1111111E11111E11111E0E11101010110E1E11111111111E1F10101E10101F1F10101E1010100E11101711110F1111111F1111110E04040404040E0702020202120C111214181412111010101010101F111B1515111111111119151311110E11111111110E1E11111E1010100E11111115120D1E11111E1412110F10100E01011E1F0404040404041111111111110E11111111110A041111111515150A11110A040A111111110A040404041F01020408101F0E11131519110E040C040404040E0E11010204081F1F02040201110E02060A121F02021F101E0101110E0608101E11110E1F0102040808080E11110E11110E0E11110F01020C00000000000C0C000000000C0408000C0C000C0C00000C0C000C0408040404040400040E110102040004040408000000000A0A00000000000000001F0000000004041F04040000001F001F0000000102040810000010080402010002040808080402080402020204080E08080808080E0E02020202020E0204081008040208040201020408040404040404040C12140815120D0004150E1504000A0A1F0A1F0A0A0000000000001F19190204081313040F140E051E040E11171517100E02040408040402080404020404080000000400000000000815020000040A1100000000";

    public PixelFont(GraphicsDevice device)
    {
        Pixel = new Texture2D(device, 1, 1);
        Pixel.SetData([Color.White]);
    }

    public Texture2D Pixel { get; }

    public static int MeasureWidth(string text) => text.Length == 0 ? 0 : text.Length * Advance - 1;

    public void DrawCentered(SpriteBatch batch, string text, int centerX, int y, Color color) =>
        DrawString(batch, text, centerX - MeasureWidth(text) / 2, y, color);

    public void DrawString(SpriteBatch batch, string text, int x, int y, Color color)
    {
        foreach (var character in text)
        {
            if (character != ' ')
            {
                int glyph = Characters.IndexOf(char.ToUpperInvariant(character));
                if (glyph < 0) glyph = Characters.IndexOf('?');
                for (int row = 0; row < Height; row++)
                {
                    int bits = Convert.ToInt32(Rows.Substring((glyph * Height + row) * 2, 2), 16);
                    // Each run of lit pixels in a row is one rectangle.
                    for (int column = 0; column < 5; column++)
                    {
                        if ((bits & (0x10 >> column)) == 0) continue;
                        int run = 1;
                        while (column + run < 5 && (bits & (0x10 >> (column + run))) != 0) run++;
                        batch.Draw(Pixel, new Rectangle(x + column, y + row, run, 1), color);
                        column += run;
                    }
                }
            }
            x += Advance;
        }
    }
}
