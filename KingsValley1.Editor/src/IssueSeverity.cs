/*
 * Two issue severities; LevelValidator.HasErrors counts Error issues and ignores Warning ones.
 */
namespace KingsValley1.Editor;

public enum IssueSeverity { Error, Warning }
