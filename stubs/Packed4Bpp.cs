// Stand-in for the outside MSX library's pixel packer (Garmetix.MsxGraphics.Formats): a small
// working replacement.
namespace Garmetix.MsxGraphics.Formats;

public static class Packed4Bpp
{
    /// <summary>Two 4-bit palette indexes a byte, the first pixel in the high nibble.</summary>
    public static byte[] Pack(byte[] indexes)
    {
        var packed = new byte[(indexes.Length + 1) / 2];
        for (int i = 0; i < indexes.Length; i++) packed[i / 2] |= (byte)((indexes[i] & 0x0f) << (i % 2 == 0 ? 4 : 0));
        return packed;
    }
}
