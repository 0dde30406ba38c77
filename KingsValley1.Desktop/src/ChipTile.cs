using KingsValley1.Editor;

namespace KingsValley1.Desktop;

/// <summary>Terrain tiles the editor is driven with by name.</summary>
internal enum ChipTile : byte
{
    /// <summary>The brick that floors and platforms are built of.</summary>
    Platform = LevelTemplates.Brick,
}
