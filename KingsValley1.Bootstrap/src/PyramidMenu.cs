/*
 * Declares the enumerations the bootstrap menu code shares: which edition is in play and whether
 * it can be found, the actions a menu entry can raise, the system menu's phases with their
 * confirmation steps, the menu sections and the help pages.
 */
namespace KingsValley1.Bootstrap;

public enum EditionKind { OriginalCartridge, ExpandedDisk }
public enum EditionAvailability { NotFound, FoundInFolder, Ready }
public enum MenuAction
{
    None,
    SelectRom,
    ActivateEdition1,
    ActivateEdition2,
    RetryExtraction,
    Play,
    Resume,
    RestartGame,
    SaveStateSlot,
    LoadSaveStateSlot,
    DeleteSaveStateSlot,
    SwitchEdition,
    OpenRomSetup,
    Quit,
    ToggleMusic,
    ToggleSoundEffects,
    CycleAudioProfile,
    ToggleFullscreen,
    OpenReport,
    OpenLevelEditor,
    PlayCustomLevels,
    SaveSlotStrip,
    RestartPyramid,
    OpenOptions,
    OpenHelp,
    ToggleDevShortcuts
}
public enum SystemMenuPhase
{
    Closed,
    Main,
    SlotActions,
    Options,
    ConfirmRestartPyramid,
    ConfirmRestart,
    ConfirmSwitchEdition,
    ConfirmRomSetup,
    ConfirmQuit,
    ConfirmLevelEditor,
    ConfirmCustomLevels,
    ConfirmDeleteSlot
}
public enum MenuSection { SaveState, Game, App }
public enum HelpPage { GoalAndControls, Items, DangersAndDoors, RemakeAndRom }
