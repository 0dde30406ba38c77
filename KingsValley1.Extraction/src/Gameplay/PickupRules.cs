/*
 * Item-contact box read as four bytes from a recognised cartridge image, plus the byte-wrapped
 * overlap test that uses it.
 */
namespace KingsValley1.Extraction.Gameplay;

public sealed record PickupRules(int OffsetX,int Width,int OffsetY,int Height)
{
    public static PickupRules FromCartridge(byte[] image)
    {
        // The image's SHA-1 picks the address of the row; an unrecognised image throws.
        int start=CartridgeInspector.Inspect(image).Sha1 switch
        {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or
            "a4383f789482a9e868a9f136aa722129673c2a81" => 0x5C4D,
            "bbbb29b2b4e627e874107faed8445843380b0414" => 0x5C28,
            _=>throw new InvalidDataException("No measured item-contact profile exists for this image.")};
        // The address minus 0x4000 is the file offset; the bytes are OffsetX, Width, OffsetY and
        // Height.
        var row=image.AsSpan(start-0x4000,4);
        return new(row[0],row[1],row[2],row[3]);
    }
    /// <summary>
    /// Each axis matches when player-item-offset, wrapped to a byte, lies within the last Width
    /// values; with offset 0 and width 16, a difference of -5 gives 251+16&gt;255, a match.
    /// </summary>
    public bool Touches(int playerX,int playerY,int itemX,int itemY)
        => ((playerX-itemX-OffsetX)&255)+Width>255 && ((playerY-itemY-OffsetY)&255)+Height>255;
}
