using System.Text.Json;
namespace KingsValley1.Bootstrap;
/// <summary>One process outcome in the strictly validated extraction pipeline.</summary>
public sealed record ExtractionAttempt(string SourceSha1,string Directory,string Outcome,double ElapsedSeconds,string? Failure=null);
