/*
 * Immutable record holding a ROM path, generation directory and source SHA-1.
 */
namespace KingsValley1.Bootstrap;

public sealed record CachedGame(string RomPath, string GenerationDirectory, string SourceSha1);
