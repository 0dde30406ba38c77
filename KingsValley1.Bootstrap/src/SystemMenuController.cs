/*
 * Runs the in-game system menu as a state machine: it tracks the current phase (main list,
 * save-slot actions, options, or one of several confirmations) and the highlighted row, and turns
 * navigation and activation input into phase changes plus a MenuAction for the caller to carry
 * out. The row lists are rebuilt from a SystemMenuContext on every call, so the caller should pass
 * the same context to Move, Hover, AdjustHorizontal, Activate and Back for indices to match what
 * was drawn. Destructive main-menu choices and slot deletion pass through a two-row confirmation
 * that starts on CANCEL. Preferences and save data are never changed here; a returned action other
 * than None is left for the caller to perform.
 */
namespace KingsValley1.Bootstrap;

/// <summary>
/// Snapshot of outside state the menu needs to build its rows; Slots is indexed by slot number
/// minus one.
/// </summary>
public sealed record SystemMenuContext(
    UserPreferences Preferences,
    SaveStateSummary[]? Slots = null,
    bool CanSave = true,
    string? SwitchEditionLabel = null,
    bool CanRestartPyramid = true)
{
    /// <summary>
    /// Slot numbers are 1-based, so slot 1 reads Slots[0]; a null Slots array or an out-of-range
    /// slot counts as not existing.
    /// </summary>
    public bool SlotExists(int slot) => Slots != null && slot >= 1 && slot <= Slots.Length && Slots[slot - 1].Exists;
}

public sealed class SystemMenuController
{
    /// <summary>
    /// Row index of CONTINUE in MainItems, which is always second after SAVE STATE.
    /// </summary>
    public const int ContinueIndex = 1;
    public SystemMenuPhase Phase { get; private set; } = SystemMenuPhase.Closed;
    public int SelectedIndex { get; private set; }
    /// <summary>
    /// Slot number from 1 to 3, changed by SelectSlot or by left/right on the SAVE STATE row.
    /// </summary>
    public int SelectedSaveSlot { get; private set; } = 1;
    public bool IsOpen => Phase != SystemMenuPhase.Closed;
    public bool IsConfirming => Phase is
        SystemMenuPhase.ConfirmRestartPyramid or
        SystemMenuPhase.ConfirmRestart or
        SystemMenuPhase.ConfirmSwitchEdition or
        SystemMenuPhase.ConfirmRomSetup or
        SystemMenuPhase.ConfirmQuit or
        SystemMenuPhase.ConfirmLevelEditor or
        SystemMenuPhase.ConfirmCustomLevels or
        SystemMenuPhase.ConfirmDeleteSlot;

    /// <summary>
    /// Confirmation phases all share the same two rows, CONFIRM at index 0 and CANCEL at index 1; a
    /// closed menu has no rows.
    /// </summary>
    public IReadOnlyList<MenuItem> Items(SystemMenuContext context) => Phase switch
    {
        SystemMenuPhase.Main => MainItems(context),
        SystemMenuPhase.SlotActions => SlotActionItems(context),
        SystemMenuPhase.Options => OptionItems(context.Preferences),
        _ when IsConfirming => [new("CONFIRM", ConfirmedAction), new("CANCEL", MenuAction.None)],
        _ => [],
    };

    public static MenuItem[] MainItems(SystemMenuContext context)
    {
        var items = new List<MenuItem>(10)
        {
            new("SAVE STATE", MenuAction.SaveSlotStrip, MenuSection.SaveState),
            new("CONTINUE", MenuAction.Resume),
        };
        // Optional rows shift the indices of everything below them, which is why OptionsIndex
        // searches for the OPTIONS row instead of using a fixed number.
        if (context.CanRestartPyramid)
            items.Add(new("RESTART PYRAMID", MenuAction.RestartPyramid));
        items.Add(new("NEW GAME", MenuAction.RestartGame));
        items.Add(new("OPTIONS", MenuAction.OpenOptions));
        items.Add(new("HELP (F1)", MenuAction.OpenHelp));
        if (!string.IsNullOrEmpty(context.SwitchEditionLabel))
            items.Add(new(context.SwitchEditionLabel!, MenuAction.SwitchEdition, MenuSection.App));
        items.Add(new("CHANGE ROM / DISK", MenuAction.OpenRomSetup, MenuSection.App));
        items.Add(new("LEVEL EDITOR", MenuAction.OpenLevelEditor, MenuSection.App));
        items.Add(new("CUSTOM LEVELS", MenuAction.PlayCustomLevels, MenuSection.App));
        items.Add(new("QUIT", MenuAction.Quit, MenuSection.App));
        return items.ToArray();
    }

    private MenuItem[] SlotActionItems(SystemMenuContext context)
    {
        // With CanSave false and an empty slot, only CANCEL is offered.
        var exists = context.SlotExists(SelectedSaveSlot);
        var items = new List<MenuItem>(4);
        if (context.CanSave)
            items.Add(new(exists ? "OVERWRITE" : "SAVE HERE", MenuAction.SaveStateSlot, MenuSection.SaveState));
        if (exists)
        {
            items.Add(new("LOAD", MenuAction.LoadSaveStateSlot, MenuSection.SaveState));
            items.Add(new("DELETE", MenuAction.DeleteSaveStateSlot, MenuSection.SaveState));
        }

        items.Add(new("CANCEL", MenuAction.None, MenuSection.SaveState));
        return items.ToArray();
    }

    /// <summary>
    /// Row labels show current values, but the toggle actions are only returned to the caller; this
    /// class does not flip the preferences itself.
    /// </summary>
    public static MenuItem[] OptionItems(UserPreferences prefs) =>
    [
        new("MUSIC: " + (prefs.MusicEnabled ? "ON" : "OFF"), MenuAction.ToggleMusic),
        new("SOUND EFFECTS: " + (prefs.SoundEffectsEnabled ? "ON" : "OFF"), MenuAction.ToggleSoundEffects),
        new("AUDIO PROFILE: " + prefs.NormalizedAudioProfile.ToUpperInvariant(), MenuAction.CycleAudioProfile),
        new("DISPLAY: " + (prefs.Fullscreen ? "FULLSCREEN" : "WINDOWED"), MenuAction.ToggleFullscreen),
        new("DEV SHORTCUTS: " + (prefs.DevShortcuts ? "ON" : "OFF"), MenuAction.ToggleDevShortcuts),
        new("CONTROLS & HELP", MenuAction.OpenHelp),
        new("BACK", MenuAction.None),
    ];

    /// <summary>
    /// Any confirmation phase not listed, which is ConfirmQuit, falls through to Quit.
    /// </summary>
    private MenuAction ConfirmedAction => Phase switch
    {
        SystemMenuPhase.ConfirmRestartPyramid => MenuAction.RestartPyramid,
        SystemMenuPhase.ConfirmRestart => MenuAction.RestartGame,
        SystemMenuPhase.ConfirmSwitchEdition => MenuAction.SwitchEdition,
        SystemMenuPhase.ConfirmRomSetup => MenuAction.OpenRomSetup,
        SystemMenuPhase.ConfirmLevelEditor => MenuAction.OpenLevelEditor,
        SystemMenuPhase.ConfirmCustomLevels => MenuAction.PlayCustomLevels,
        SystemMenuPhase.ConfirmDeleteSlot => MenuAction.DeleteSaveStateSlot,
        _ => MenuAction.Quit,
    };

    /// <summary>
    /// Returns an empty string outside the confirmation phases.
    /// </summary>
    public string ConfirmPrompt => Phase switch
    {
        SystemMenuPhase.ConfirmRestartPyramid => "RESTART THIS PYRAMID?",
        SystemMenuPhase.ConfirmRestart => "START A NEW GAME?",
        SystemMenuPhase.ConfirmSwitchEdition => "SWITCH EDITION? RUN ENDS.",
        SystemMenuPhase.ConfirmRomSetup => "LEAVE RUN TO CHANGE ROM?",
        SystemMenuPhase.ConfirmQuit => "QUIT KING'S VALLEY I?",
        SystemMenuPhase.ConfirmLevelEditor => "LEAVE RUN FOR LEVEL EDITOR?",
        SystemMenuPhase.ConfirmCustomLevels => "LEAVE RUN FOR CUSTOM LEVELS?",
        SystemMenuPhase.ConfirmDeleteSlot => $"DELETE SLOT {SelectedSaveSlot}?",
        _ => "",
    };

    public void Open()
    {
        Phase = SystemMenuPhase.Main;
        // Opening always highlights CONTINUE, so activating straight away resumes play.
        SelectedIndex = ContinueIndex;
    }

    public void Close()
    {
        Phase = SystemMenuPhase.Closed;
        SelectedIndex = 0;
    }

    public void Move(int delta, SystemMenuContext context)
    {
        var items = Items(context);
        if (items.Count == 0) return;
        // Wraps in both directions, even for steps larger than the list. With 4 rows, index 0 and
        // delta -5: -5 % 4 is -1, so (0 - 1 + 4) % 4 gives 3.
        SelectedIndex = (SelectedIndex + delta % items.Count + items.Count) % items.Count;
    }

    public void Hover(int index, bool pointerMoved, SystemMenuContext context)
    {
        // Only a moving pointer changes the selection; indices outside the current row list are
        // ignored.
        if (!pointerMoved) return;
        if (index >= 0 && index < Items(context).Count)
            SelectedIndex = index;
    }

    public void SelectSlot(int slot)
    {
        // Slot picks are accepted only on the main list and only for slots 1 to 3.
        if (Phase != SystemMenuPhase.Main || slot < 1 || slot > 3)
            return;
        SelectedSaveSlot = slot;
        SelectedIndex = 0; // SAVE STATE
    }

    public MenuAction AdjustHorizontal(int delta, SystemMenuContext context)
    {
        var items = Items(context);
        if (SelectedIndex < 0 || SelectedIndex >= items.Count)
            return MenuAction.None;
        var item = items[SelectedIndex];

        // In Options, left or right on a toggle row returns that row's action, the same as
        // activating it; BACK and CONTROLS & HELP ignore it.
        if (Phase == SystemMenuPhase.Options)
            return item.Action is MenuAction.ToggleMusic or MenuAction.ToggleSoundEffects
                or MenuAction.CycleAudioProfile or MenuAction.ToggleFullscreen
                or MenuAction.ToggleDevShortcuts
                ? item.Action
                : MenuAction.None;

        if (Phase != SystemMenuPhase.Main)
            return MenuAction.None;

        // In the System Menu: horizontal movement on the SAVE STATE row changes
        // the selected slot (left = previous, right = next, wrapping).
        if (item.Section == MenuSection.SaveState)
        {
            // Cycles 1 to 3 with wraparound: slot 1 with delta -1 gives (0 - 1 + 3) % 3 + 1 = 3,
            // and slot 3 with delta +1 gives (2 + 1 + 3) % 3 + 1 = 1.
            SelectedSaveSlot = ((SelectedSaveSlot - 1 + delta % 3 + 3) % 3) + 1;
            return MenuAction.None;
        }

        // On other rows, jump to the matching row of the other command section.
        var current = items
            .Select((it, i) => (item: it, index: i))
            .Where(p => p.item.Section == item.Section)
            .Select(p => p.index)
            .ToList();
        // Collects rows in the Game or App section other than the current row's section; the
        // position of the current row within its own section picks the target, clamped to the last
        // row of the other section. For example, the fourth row of one section lands on the fourth
        // row of the other, or on its last row if the other section is shorter.
        var other = items
            .Select((it, i) => (item: it, index: i))
            .Where(p => p.item.Section is MenuSection.Game or MenuSection.App && p.item.Section != item.Section)
            .Select(p => p.index)
            .ToList();
        // If no row belongs to another section, the selection stays where it is.
        if (other.Count > 0)
            SelectedIndex = other[Math.Min(current.IndexOf(SelectedIndex), other.Count - 1)];
        return MenuAction.None;
    }

    /// <summary>
    /// A return of None means the menu handled the input itself by changing phase or selection.
    /// </summary>
    public MenuAction Activate(SystemMenuContext context)
    {
        var items = Items(context);
        if (SelectedIndex < 0 || SelectedIndex >= items.Count)
            return MenuAction.None;
        var item = items[SelectedIndex];
        return Phase switch
        {
            SystemMenuPhase.Main => ActivateMain(item),
            SystemMenuPhase.SlotActions => ActivateSlotAction(item),
            SystemMenuPhase.Options => ActivateOption(item, context),
            _ when IsConfirming => ActivateConfirm(item),
            _ => MenuAction.None
        };
    }

    private MenuAction ActivateMain(MenuItem item)
    {
        switch (item.Action)
        {
            case MenuAction.SaveSlotStrip:
                // Opens actions for the slot already chosen with SelectSlot or horizontal
                // movement.
                Phase = SystemMenuPhase.SlotActions;
                SelectedIndex = 0;
                return MenuAction.None;
            case MenuAction.Resume:
                Close();
                return MenuAction.Resume;
            case MenuAction.OpenOptions:
                Phase = SystemMenuPhase.Options;
                SelectedIndex = 0;
                return MenuAction.None;
            case MenuAction.OpenHelp:
                // Help is returned without changing phase, so the menu is still open on return.
                return MenuAction.OpenHelp;
            case MenuAction.RestartPyramid:
                return Confirm(SystemMenuPhase.ConfirmRestartPyramid);
            case MenuAction.RestartGame:
                return Confirm(SystemMenuPhase.ConfirmRestart);
            case MenuAction.SwitchEdition:
                return Confirm(SystemMenuPhase.ConfirmSwitchEdition);
            case MenuAction.OpenRomSetup:
                return Confirm(SystemMenuPhase.ConfirmRomSetup);
            case MenuAction.OpenLevelEditor:
                return Confirm(SystemMenuPhase.ConfirmLevelEditor);
            case MenuAction.PlayCustomLevels:
                return Confirm(SystemMenuPhase.ConfirmCustomLevels);
            case MenuAction.Quit:
                return Confirm(SystemMenuPhase.ConfirmQuit);
            default:
                return item.Action;
        }
    }

    private MenuAction Confirm(SystemMenuPhase phase)
    {
        Phase = phase;
        // Confirmation rows are CONFIRM then CANCEL, so index 1 starts on CANCEL.
        SelectedIndex = 1; // CANCEL (safe default)
        return MenuAction.None;
    }

    private MenuAction ActivateSlotAction(MenuItem item)
    {
        switch (item.Action)
        {
            case MenuAction.SaveStateSlot:
                // Saving keeps the menu open and returns to the SAVE STATE row; loading closes it.
                ReturnToMain(0);
                return MenuAction.SaveStateSlot;
            case MenuAction.LoadSaveStateSlot:
                Close();
                return MenuAction.LoadSaveStateSlot;
            case MenuAction.DeleteSaveStateSlot:
                return Confirm(SystemMenuPhase.ConfirmDeleteSlot);
            default: // CANCEL returns to main
                ReturnToMain(0);
                return MenuAction.None;
        }
    }

    private MenuAction ActivateOption(MenuItem item, SystemMenuContext context)
    {
        if (item.Action == MenuAction.None) // BACK
        {
            // Returns to the OPTIONS row, whose index depends on which optional rows the context
            // shows.
            ReturnToMain(OptionsIndex(context));
            return MenuAction.None;
        }
        return item.Action;
    }

    private MenuAction ActivateConfirm(MenuItem item)
    {
        var deleting = Phase == SystemMenuPhase.ConfirmDeleteSlot;
        // CANCEL is recognised by its label because its action is None, which is not unique among
        // the rows.
        if (item.Label == "CANCEL")
        {
            if (deleting)
            {
                // Cancelling a delete goes back to that slot's action list, not to the main list.
                Phase = SystemMenuPhase.SlotActions;
                SelectedIndex = 0;
            }
            else
            {
                // Cancelling any other confirmation returns to the CONTINUE row.
                ReturnToMain(1);
            }
            return MenuAction.None;
        }

        var action = item.Action;
        if (deleting)
        {
            // A confirmed delete keeps the menu open on the SAVE STATE row; every other confirmed
            // action closes the menu.
            ReturnToMain(0);
            return action;
        }
        Close();
        return action;
    }

    /// <summary>
    /// Returns -1 if no OPTIONS row is found, although MainItems always includes one.
    /// </summary>
    private static int OptionsIndex(SystemMenuContext context) =>
        Array.FindIndex(MainItems(context), i => i.Action == MenuAction.OpenOptions);

    private void ReturnToMain(int index)
    {
        Phase = SystemMenuPhase.Main;
        SelectedIndex = index;
    }

    /// <summary>
    /// Steps back one level: main closes, options return to the OPTIONS row, slot actions return to
    /// SAVE STATE, and a delete confirmation returns to the slot actions.
    /// </summary>
    public void Back(SystemMenuContext context)
    {
        switch (Phase)
        {
            case SystemMenuPhase.Main:
                Close();
                break;
            case SystemMenuPhase.Options:
                ReturnToMain(OptionsIndex(context));
                break;
            case SystemMenuPhase.SlotActions:
                ReturnToMain(0);
                break;
            case SystemMenuPhase.ConfirmDeleteSlot:
                Phase = SystemMenuPhase.SlotActions;
                SelectedIndex = 0;
                break;
            case SystemMenuPhase.Closed:
                break;
            // Covers every confirmation except delete, which is handled above.
            default: // any confirmation
                ReturnToMain(1);
                break;
        }
    }
}
