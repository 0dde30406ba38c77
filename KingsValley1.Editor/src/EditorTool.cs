/*
 * Lists the five editing tools the editor offers: paint, erase, place, select, fill.
 */
namespace KingsValley1.Editor;

public enum EditorTool { Paint, Erase, Place, Select, Fill }
