namespace KingsValley1.Desktop;

/// <summary>Read-only snapshot shown on the pause overlay sheet.</summary>
/// <param name="EditionName">Display label of the edition.</param>
/// <param name="Pyramid">Current pyramid number.</param>
/// <param name="Score">Current player score.</param>
/// <param name="Toast">Last save/load status message.</param>
internal sealed record PauseInfo(string EditionName, int Pyramid, int Score, string Toast);
