/*
 * Cycles two groups of video-memory colour bytes through four per-cartridge values. PhaseAt
 * advances every two world ticks, and Apply writes the current value into the same ranges of three
 * 2048-byte blocks, reporting whether any byte changed.
 */
namespace KingsValley1.Extraction.Gameplay;

public sealed class NativeRoomAnimation
{
    private readonly byte[] _sparkleColors, _leverColors;
    public NativeRoomAnimation(byte[] sparkleColors, byte[] leverColors)
    {
        if (sparkleColors.Length != 4 || leverColors.Length != 4)
            throw new ArgumentException("Room animation requires four native colors for each region.");
        // Copies keep later edits to the caller's arrays from changing the animation.
        _sparkleColors = (byte[])sparkleColors.Clone();
        _leverColors = (byte[])leverColors.Clone();
    }

    public static NativeRoomAnimation FromCartridge(byte[] image)
    {
        var profile = CartridgeInspector.Inspect(image).Sha1;
        if (profile is not ("dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or "bbbb29b2b4e627e874107faed8445843380b0414"
            or "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or "a4383f789482a9e868a9f136aa722129673c2a81"))
            throw new InvalidDataException("No measured room-animation profile exists for this cartridge.");
        // Each range is four bytes with an exclusive end.
        return new NativeRoomAnimation(image[0xc09..0xc0d], image[0xc0d..0xc11]);
    }

    /// <summary>
    /// Tick 5 gives phase 2 and tick 8 wraps back to 0.
    /// </summary>
    public static int PhaseAt(int worldTick) => worldTick >> 1 & 3;
    public bool Apply(byte[] vram, byte[] registers, int worldTick)
    {
        if (vram.Length < 0x4000 || registers.Length < 8)
            throw new ArgumentException("Room animation requires 16 KiB VRAM and eight VDP registers.");
        int phase = PhaseAt(worldTick); bool dirty = false;
        // Sets dirty only when a byte really differs, so applying the same phase again returns
        // false.
        void Fill(int start, int count, byte value) { for (int index = start; index < start + count; index++) if (vram[index] != value) { vram[index] = value; dirty = true; } }
        for (int block = 0; block < 3; block++) Fill(block * 2048 + 648, 24, _sparkleColors[phase]);
        // Covers offsets 648-671 and 741-743 inside each block.
        for (int block = 0; block < 3; block++) Fill(block * 2048 + 740 + 1, 3, _leverColors[phase]);
        return dirty;
    }
}
