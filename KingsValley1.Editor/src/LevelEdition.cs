/*
 * Two level editions; the edition sets the room limit and the allowed object kinds.
 */
using KingsValley1.Extraction.Rooms;

namespace KingsValley1.Editor;

public enum LevelEdition { Cartridge, Expanded }
