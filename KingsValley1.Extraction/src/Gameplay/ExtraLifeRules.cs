/*
 * Awards extra lives as the score crosses 10,000-point marks, keeping a BCD counter that rises by
 * 2 per award and saturates at 0xFF.
 */
namespace KingsValley1.Extraction.Gameplay;
public sealed class ExtraLifeRules(int initialScore = 0, byte nativeCounter = 0)
{
    private int _score = initialScore;
    public byte NativeCounter { get; private set; } = nativeCounter;
    private static byte Bcd(int value) => (byte)((value / 10) << 4 | value % 10);
    public bool ObserveScore(int score)
    {
        var old = _score; _score = score;
        if (score < old || score / 10000 <= old / 10000) return false;
        // E.g. first reaching 10,000: 0x00 < 0x01, counter becomes 0x02, so 20,000 is skipped and
        // 30,000 awards next.
        if (NativeCounter >= Bcd(score / 10000)) return false;
        int next = ((NativeCounter >> 4) * 10 + (NativeCounter & 15)) + 2;
        NativeCounter = next >= 100 ? (byte)0xFF : Bcd(next);
        return true;
    }
    public void RestoreScore(int score) => _score = score;
    public ExtraLifeSnapshot Capture() => new(_score, NativeCounter);
    public void Restore(ExtraLifeSnapshot s) { _score = s.Score; NativeCounter = s.NativeCounter; }
    public void Reset() { _score = 0; NativeCounter = 0; }
}
