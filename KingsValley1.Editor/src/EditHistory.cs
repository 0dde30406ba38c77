/*
 * Keeps level snapshots for undo and redo. Record stores the level as it was before an edit and
 * clears the redo stack. Undo and Redo each take the caller's current level, move it to the other
 * side under the same label, and return the stored snapshot, or null when that side is empty.
 */
namespace KingsValley1.Editor;

public sealed class EditHistory(int limit = 256)
{
    private readonly LinkedList<(CustomLevel Level, string Label)> _undo = new();
    private readonly Stack<(CustomLevel Level, string Label)> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public int UndoCount => _undo.Count;
    public string? NextUndoLabel => _undo.Last?.Value.Label;
    public string? NextRedoLabel => _redo.Count > 0 ? _redo.Peek().Label : null;

    public void Record(CustomLevel before, string label)
    {
        _undo.AddLast((before, label));
        // Once the limit is passed, the oldest snapshot is dropped.
        if (_undo.Count > limit) _undo.RemoveFirst();
        _redo.Clear();
    }

    public CustomLevel? Undo(CustomLevel current)
    {
        var node = _undo.Last;
        if (node is null) return null;
        _undo.RemoveLast();
        _redo.Push((current, node.Value.Label));
        return node.Value.Level;
    }

    public CustomLevel? Redo(CustomLevel current)
    {
        if (_redo.Count == 0) return null;
        var (level, label) = _redo.Pop();
        _undo.AddLast((current, label));
        return level;
    }

    public void Clear() { _undo.Clear(); _redo.Clear(); }
}
