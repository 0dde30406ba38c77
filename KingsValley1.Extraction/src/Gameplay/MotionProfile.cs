namespace KingsValley1.Extraction.Gameplay;

/// <summary>
/// Player motion read from the cartridge. Walking speed is a fixed 168/256
/// px per step; jumping follows the ROM's twelve-entry delta table and the
/// pose patterns rather than a gravity velocity.
/// </summary>
public sealed record MotionProfile(
    int WalkingSpeed256,
    int[] JumpDeltas,
    byte[] PosePatterns)
{
    public static MotionProfile FromCartridge(byte[] image)
    {
        var revised = new[]
        {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242",
            "43dc3911b9a336bb7b17bdbe6e48464e01f2c425",
            "a4383f789482a9e868a9f136aa722129673c2a81"
        };
        var sha = CartridgeInspector.Inspect(image).Sha1;
        if (!revised.Contains(sha) &&
            sha != "bbbb29b2b4e627e874107faed8445843380b0414")
        {
            throw new InvalidDataException(
                "No measured motion profile exists for this cartridge.");
        }
        var start = revised.Contains(sha) ? 0x7557 : 0x754B;
        // Unlike the knife table, jump bytes stay unsigned, 0–255.
        var jumpDeltas = image.AsSpan(start - 0x4000, 12).ToArray()
            .Select(b => (int)b).ToArray();
        // The 0xFE byte after the twelve deltas confirms the offset actually points at the jump
        // table.
        if (image[start - 0x4000 + 12] != 0xFE)
        {
            throw new InvalidDataException("Native jump-table terminator mismatch.");
        }
        // 168/256 is about 0.66 px per step; the pose patterns share one offset in both releases.
        return new(168, jumpDeltas, image.AsSpan(0x0D46, 10).ToArray());
    }
}
