// Stand-in for the outside MSX library's BLOAD file reader (Garmetix.MsxGraphics.Formats): a small
// working replacement. A BLOAD file is 0xFE, then start, end and execution addresses (little
// endian), then the bytes from start to end inclusive.
namespace Garmetix.MsxGraphics.Formats;

public sealed class MsxBinaryFile
{
    private readonly byte[] _body;

    private MsxBinaryFile(int start, byte[] body) { Start = start; _body = body; }

    public int Start { get; }

    public static MsxBinaryFile Parse(byte[] bytes)
    {
        if (bytes.Length < 7 || bytes[0] != 0xfe) throw new InvalidDataException("Not an MSX BLOAD file.");
        int start = bytes[1] | bytes[2] << 8, end = bytes[3] | bytes[4] << 8;
        if (end < start || bytes.Length < 7 + end - start + 1) throw new InvalidDataException("The BLOAD header does not match the file.");
        return new(start, bytes[7..(7 + end - start + 1)]);
    }

    /// <summary>Copies the body to its load address in a 64 KiB memory image.</summary>
    public void LoadInto(byte[] memory) => _body.CopyTo(memory, Start);
}
