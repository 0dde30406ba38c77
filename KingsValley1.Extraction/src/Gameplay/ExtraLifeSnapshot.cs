/*
 * Immutable, value-compared pair of a score and a byte-sized counter.
 */
namespace KingsValley1.Extraction.Gameplay;
public sealed record ExtraLifeSnapshot(int Score, byte NativeCounter);
