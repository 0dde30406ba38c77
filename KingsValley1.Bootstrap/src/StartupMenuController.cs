/*
 * Holds the startup screen's phase, selection and messages, and builds the menu rows for the
 * current phase. The host reports extraction through BeginExtraction, UpdateProgress,
 * CompleteExtraction and FailExtraction, sends input through Move, Hover, Activate and Back, and
 * acts on the MenuAction they return. Items is rebuilt on every read from Phase, Editions,
 * ActiveEdition and ReportAvailable, so SelectedIndex points into whichever list is current. The
 * extraction, reset and guide methods set the index back to 0. Guide is a sub-phase that remembers
 * the phase it was entered from.
 */
namespace KingsValley1.Bootstrap;

public enum StartupPhase { NeedsRom, Extracting, Error, Ready, Guide }

public sealed record MenuItem(string Label, MenuAction Action, MenuSection Section = MenuSection.Game);

public sealed class StartupMenuController
{
    /// <summary>
    /// The phase to restore when the guide closes. It is set only when the guide row is activated.
    /// </summary>
    private StartupPhase _beforeGuide;

    public StartupPhase Phase { get; private set; }
    public string StatusMessage { get; private set; } = "";
    public string ErrorMessage { get; private set; } = "";
    public string ReadyEdition { get; private set; } = "";
    public int SelectedIndex { get; private set; }

    public EditionKind? ActiveEdition { get; set; }
    public EditionEntry[] Editions { get; private set; } = Array.Empty<EditionEntry>();
    public bool ReportAvailable { get; set; }

    /// <summary>
    /// Without ready content the controller starts in the ROM picker and ignores readyEdition. A
    /// null editions argument keeps the empty array.
    /// </summary>
    public StartupMenuController(bool hasReadyContent = false, string readyEdition = "", EditionEntry[]? editions = null)
    {
        if (editions != null) Editions = editions;
        if (hasReadyContent)
        {
            Phase = StartupPhase.Ready;
            ReadyEdition = readyEdition;
        }
        else
        {
            Phase = StartupPhase.NeedsRom;
        }
    }

    // Replace the edition snapshot.
    public void SetEditions(EditionEntry[] editions)
    {
        Editions = editions;
    }

    // Edition under the selection in the edition picker, or null.
    public EditionEntry? HoveredEdition =>
        Phase == StartupPhase.NeedsRom && SelectedIndex >= 0 && SelectedIndex < Editions.Length
            ? Editions[SelectedIndex]
            : null;

    /// <summary>
    /// Only the Error and Ready lists get the optional report row.
    /// </summary>
    public IReadOnlyList<MenuItem> Items => Phase switch
    {
        StartupPhase.NeedsRom => BuildNeedsRomItems(),
        StartupPhase.Extracting => Array.Empty<MenuItem>(),
        StartupPhase.Error => WithReport(new[]
        {
            new MenuItem("RETRY", MenuAction.RetryExtraction),
            new MenuItem("SELECT ROM / DISK", MenuAction.SelectRom),
            new MenuItem("QUIT", MenuAction.Quit)
        }),
        StartupPhase.Ready => WithReport(BuildReadyItems()),
        StartupPhase.Guide => new[] { new MenuItem("BACK", MenuAction.None) },
        _ => Array.Empty<MenuItem>()
    };

    private IEnumerable<MenuItem> OtherEditionItems()
    {
        // Offer a switch for each edition we can reach.
        for (int i = 0; i < Math.Min(2, Editions.Length); i++)
        {
            var ed = Editions[i];
            if (ed.Kind == ActiveEdition || !ed.IsAvailable) continue;
            string verb = ed.Availability == EditionAvailability.Ready ? "SWITCH TO" : "EXTRACT";
            yield return new MenuItem($"{verb} {ed.ShortTitle}", i == 0 ? MenuAction.ActivateEdition1 : MenuAction.ActivateEdition2);
        }
    }

    private MenuItem[] WithReport(MenuItem[] items)
    {
        if (!ReportAvailable) return items;
        // Place the report row above the last row so the exit path stays last.
        var allButLast = items[..^1];
        int i = 0;
        // Needs at least one input row. For example, [RETRY, SELECT, QUIT] becomes [RETRY, SELECT,
        // EXTRACTION REPORT, QUIT].
        var result = new MenuItem[allButLast.Length + 2];
        allButLast.AsSpan().CopyTo(result.AsSpan(i));
        i += allButLast.Length;
        result[i++] = new MenuItem("EXTRACTION REPORT", MenuAction.OpenReport);
        result[i++] = items[^1];
        return result;
    }

    private MenuItem[] BuildNeedsRomItems()
    {
        // Two-edition picker.
        if (Editions.Length == 2)
        {
            return new[]
            {
                new MenuItem($"1. {Editions[0].ShortTitle} [{Editions[0].StatusTag}]", MenuAction.ActivateEdition1),
                new MenuItem($"2. {Editions[1].ShortTitle} [{Editions[1].StatusTag}]", MenuAction.ActivateEdition2),
                new MenuItem("BROWSE FILE...", MenuAction.SelectRom),
                new MenuItem("ROM GUIDE", MenuAction.None),
                new MenuItem("QUIT", MenuAction.Quit),
            };
        }
        return new[]
        {
            new MenuItem("SELECT ROM / DISK", MenuAction.SelectRom),
            new MenuItem("ROM GUIDE", MenuAction.None),
            new MenuItem("QUIT", MenuAction.Quit)
        };
    }

    private MenuItem[] BuildReadyItems()
    {
        // The current edition's own items.
        var items = new List<MenuItem>
        {
            new MenuItem("PLAY", MenuAction.Play),
            new MenuItem("LEVEL EDITOR", MenuAction.OpenLevelEditor),
            new MenuItem("CUSTOM LEVELS", MenuAction.PlayCustomLevels),
        };
        // Switch entries: always show the other edition when it's reachable from here.
        items.AddRange(OtherEditionItems());
        items.Add(new MenuItem("ADD ROM / DISK...", MenuAction.SelectRom));
        items.Add(new MenuItem("QUIT", MenuAction.Quit));
        return items.ToArray();
    }

    public void BeginExtraction(string status = "Preparing content...")
    {
        // Repeated calls during extraction keep the current status text.
        if (Phase == StartupPhase.Extracting) return;
        Phase = StartupPhase.Extracting;
        StatusMessage = status;
        ErrorMessage = "";
        SelectedIndex = 0;
    }

    public void UpdateProgress(string status)
    {
        // Ignored outside Extracting, so late progress cannot overwrite a finished or failed
        // state.
        if (Phase == StartupPhase.Extracting) StatusMessage = status;
    }

    public void CompleteExtraction(string editionName)
    {
        Phase = StartupPhase.Ready;
        ReadyEdition = editionName;
        StatusMessage = "";
        ErrorMessage = "";
        SelectedIndex = 0;
    }

    public void FailExtraction(string error)
    {
        Phase = StartupPhase.Error;
        ErrorMessage = error;
        StatusMessage = "";
        SelectedIndex = 0;
    }

    public void ResetToNeedsRom()
    {
        Phase = StartupPhase.NeedsRom;
        StatusMessage = "";
        ErrorMessage = "";
        SelectedIndex = 0;
    }

    public void Move(int delta)
    {
        var items = Items;
        if (items.Count == 0) return;
        // Wraps in both directions: delta % count keeps the step below count, and adding count
        // makes the sum non-negative. With 5 rows, index 0 and delta −7 gives (0 − 2 + 5) % 5 = 3.
        SelectedIndex = (SelectedIndex + delta % items.Count + items.Count) % items.Count;
    }

    public void Hover(int index, bool pointerMoved)
    {
        // Only pointer motion changes the selection, so a still pointer over a row does not
        // override keyboard moves.
        if (!pointerMoved) return;
        var items = Items;
        if (index >= 0 && index < items.Count)
            SelectedIndex = index;
    }

    public MenuAction Activate()
    {
        if (Phase == StartupPhase.Extracting) return MenuAction.None;
        // In the guide, any activation returns to the saved phase.
        if (Phase == StartupPhase.Guide)
        {
            Phase = _beforeGuide;
            SelectedIndex = 0;
            return MenuAction.None;
        }
        var items = Items;
        if (SelectedIndex < 0 || SelectedIndex >= items.Count) return MenuAction.None;
        var item = items[SelectedIndex];

        // The guide row is found by its label, not its action (both guide and Back use None), so
        // renaming the label changes this branch.
        if (item.Label == "ROM GUIDE")
        {
            _beforeGuide = Phase;
            Phase = StartupPhase.Guide;
            SelectedIndex = 0;
            return MenuAction.None;
        }

        return item.Action;
    }

    public MenuAction Back()
    {
        // Back only has an effect in the guide. In every other phase it returns None without
        // changing state.
        if (Phase == StartupPhase.Guide)
        {
            Phase = _beforeGuide;
            SelectedIndex = 0;
        }
        return MenuAction.None;
    }
}
