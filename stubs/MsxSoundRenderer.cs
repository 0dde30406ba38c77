// Plain stand-in for the outside MSX library's sound-chip renderer (Garmetix.MsxAudio.Mixing): no
// PSG is emulated here, so it gives plain (silent) mono output of the asked length.
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Mixing;

public static class MsxSoundRenderer
{
    /// <summary>A length of 0 seconds renders the rest of the stream from start.</summary>
    public static RenderedAudio Render(VgmFile vgm, AudioProfile profile, int sampleRate, double start, double seconds)
    {
        double length = seconds > 0 ? seconds : Math.Max(0, vgm.Seconds - start);
        return new(new short[(int)Math.Round(length * sampleRate)], sampleRate, 1);
    }
}
