namespace KingsValley1.Extraction.Gameplay;

/// <summary>Mummy tables read from the cartridge firmware, with offsets for
/// the original and revised releases. Jump deltas are shared with player
/// movement.</summary>
public sealed record MummyProfile(
    byte[] Types,
    byte[] Doubts,
    byte[] StairMasks,
    byte[] Frames,
    int[] JumpDeltas,
    PickupRules KnifeBounds,
    bool Revised)
{
    public static MummyProfile FromCartridge(byte[] image)
    {
        var motion = MotionProfile.FromCartridge(image);
        var sha = CartridgeInspector.Inspect(image).Sha1;
        // MotionProfile already rejected unknown images, so anything other than the one original
        // image here is a revised release.
        var revised = sha != "bbbb29b2b4e627e874107faed8445843380b0414";
        // Picks the release's CPU address and subtracts the 0x4000 mapping: 0x6D44 becomes offset
        // 0x2D44.
        byte[] Read(int modern, int earlier, int count) =>
            image.AsSpan((revised ? modern : earlier) - 0x4000, count).ToArray();
        var knifeBounds = Read(0x5BA9, 0x5B84, 4);
        return new MummyProfile(
            Read(0x6D44, 0x6D3C, 5),
            Read(0x7078, 0x7070, 5),
            Read(0x7179, 0x716D, 5),
            Read(0x70BE, 0x70B6, 11),
            motion.JumpDeltas,
            new(knifeBounds[0], knifeBounds[1], knifeBounds[2], knifeBounds[3]),
            revised);
    }
}
