/*
 * Tests the first-run cache, content validation, the extraction report, ROM selection, the edition
 * catalog, the startup and pause menus, preferences and save states. Each test class takes a fresh
 * temporary root and deletes it in Dispose, so no test sees another test's files. The cache tests
 * plug a counting extractor into FirstRunCache that writes the content from BootstrapContent. This
 * shows whether Prepare reused a generation or ran again. The menu tests drive the controllers one
 * step at a time and check phase, selection and returned action after each step.
 */
using System.IO.Compression;
using System.Text.Json;
using KingsValley1.Bootstrap;
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Presentation;

namespace KingsValley1.Tests;

public class CacheAndContentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory under the
    /// system temp folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kv1-cache-").FullName;
    public void Dispose() => Directory.Delete(_root, true);
    private static readonly byte[] Source = [1, 2, 3, 4];
    private static readonly string Sha1 = BootstrapContent.Sha1(Source);
    /// <summary>
    /// Counts how often the extractor lambda ran; it is shared by every cache that Cache() makes
    /// within one test.
    /// </summary>
    private int _extractions;

    /// <summary>
    /// Each call makes a new FirstRunCache over the same root, so reuse and repair across instances
    /// must come from what is on disk, not from object state. The extractor tags its content with
    /// the SHA-1 of the bytes it was given, and the last argument writes a report into the folder
    /// for that source.
    /// </summary>
    private FirstRunCache Cache() => new(_root, (rom, directory, log) => { _extractions++; BootstrapContent.WriteCartridge(directory, BootstrapContent.Sha1(rom)); },
        GameContentExtractor.Validate, BootstrapContent.Sha1, attempt => ExtractionReportBuilder.Build(attempt, ExtractionReportBuilder.DirectoryFor(_root, attempt.SourceSha1)));

    /// <summary>
    /// Writes a generation outside the cache's own layout, for tests that call the validator
    /// directly; calling it again rewrites the same folder and restores any files a test deleted.
    /// </summary>
    private string Generation()
    {
        var directory = Path.Combine(_root, "generation");
        BootstrapContent.WriteCartridge(directory, Sha1);
        return directory;
    }

    [Fact]
    public void PrepareValidatesPublishesReusesAndRepairs()
    {
        var cache = Cache();
        var first = cache.Prepare(Source);
        // The published generation must pass the same validator that the cache was given.
        GameContentExtractor.Validate(first.GenerationDirectory, Sha1);
        Assert.True(cache.HasValidatedGeneration(Sha1));
        Assert.Equal(Source, cache.LoadLastRomBytes());
        Assert.True(File.Exists(cache.LastReportPath));

        var again = cache.Prepare(Source);
        // Comparing one tuple checks both that the second Prepare handed back the same folder and
        // that the extractor still ran only once.
        Assert.Equal((first.GenerationDirectory, 1), (again.GenerationDirectory, _extractions));

        // Replacing a room capture with a file one byte short of 0x4000 makes the published
        // generation fail validation.
        File.WriteAllBytes(Path.Combine(first.GenerationDirectory, "Rooms", "pyramid-03-room-00.vram.bin"), new byte[0x4000 - 1]);
        Assert.False(cache.HasValidatedGeneration(Sha1));
        // A new cache instance has to notice the damage from disk, extract again into a different
        // folder, and bring the count to 2.
        var repaired = Cache().Prepare(Source);
        Assert.NotEqual(first.GenerationDirectory, repaired.GenerationDirectory);
        Assert.Equal(2, _extractions);
    }

    [Fact]
    public void PrepareRefusesWrongIdentitiesAndReportsFailedRuns()
    {
        // The extractor writes nothing, and the hasher reports forty 'a' characters whatever the
        // bytes are, so the identity cannot match the source.
        var lying = new FirstRunCache(_root, (_, _, _) => { }, GameContentExtractor.Validate, _ => new string('a', 40));
        Assert.Throws<InvalidDataException>(() => lying.Prepare(Source));
        // The default cache also refuses these four bytes with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FirstRunCache.CreateDefault(_root).Prepare(Source));
        // This extractor leaves only a stray file "x", so validation fails with
        // FileNotFoundException; the assertions after it show that a failed run still writes a
        // report but publishes no validated generation.
        var broken = new FirstRunCache(_root, (_, directory, _) => File.WriteAllText(Path.Combine(directory, "x"), "x"), GameContentExtractor.Validate, BootstrapContent.Sha1,
            attempt => ExtractionReportBuilder.Build(attempt, ExtractionReportBuilder.DirectoryFor(_root, attempt.SourceSha1)));
        Assert.Throws<FileNotFoundException>(() => broken.Prepare(Source));
        Assert.False(broken.HasValidatedGeneration(Sha1));
        Assert.True(File.Exists(broken.LastReportPath));
    }

    [Fact]
    public void ValidateRefusesMissingAlteredAndForeignContent()
    {
        var directory = Generation();
        GameContentExtractor.Validate(directory, Sha1);
        // Content tagged for one SHA-1 is refused when it is checked against another.
        Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, new string('b', 40)));

        var ending = Path.Combine(directory, "Presentation", EndingPresentation.FramesName);
        var saved = File.ReadAllBytes(ending);
        // Appending one character makes the frames file differ from its manifest hash; deleting it
        // gives a separate "missing" message, and the saved bytes are written back before the
        // manifest cases.
        File.AppendAllText(ending, "!");
        Assert.Contains("changed", Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, Sha1)).Message);
        File.Delete(ending);
        Assert.Contains("missing", Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, Sha1)).Message);
        File.WriteAllBytes(ending, saved);

        var manifestPath = Path.Combine(directory, GameContentExtractor.ManifestName);
        var manifest = JsonSerializer.Deserialize<ContentManifest>(File.ReadAllBytes(manifestPath))!;
        // Each manifest case starts from the original record, so only one fault is present at a
        // time: an entry whose path climbs out of the folder, then schema revision 0.
        File.WriteAllBytes(manifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest with { Files = [.. manifest.Files, new("../outside", 1, "00")] }));
        Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, Sha1));
        File.WriteAllBytes(manifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest with { SchemaRevision = 0 }));
        Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, Sha1));
        File.WriteAllText(manifestPath, "{\"SchemaRevision\":\"one\"}");
        // A string where a number is expected fails during deserialization, and ThrowsAny also
        // accepts JsonException subclasses.
        Assert.ThrowsAny<JsonException>(() => GameContentExtractor.Validate(directory, Sha1));
    }

    [Fact]
    public void ValidateRequiresEveryScreenAndSound()
    {
        var directory = Generation();
        File.Delete(Path.Combine(directory, "Presentation", "title-demo-audit.json"));
        // Rewriting the manifest after the deletion keeps the hash check passing, so the failure
        // must come from the validator requiring the title-demo audit itself.
        GameContentExtractor.WriteManifest(directory, Sha1);
        Assert.Throws<FileNotFoundException>(() => GameContentExtractor.Validate(directory, Sha1));

        // Regenerating restores the deleted audit before the audio cases.
        directory = Generation();
        var audio = Path.Combine(directory, "Audio", "native.msxaudio");
        // The library is saved as JSON text, so a plain string replace changes clip 26's id to 99;
        // the validator must then name the missing sound 26.
        File.WriteAllText(audio, File.ReadAllText(audio).Replace("\"OriginalId\":26", "\"OriginalId\":99"));
        GameContentExtractor.WriteManifest(directory, Sha1);
        Assert.Contains("sound 26", Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, Sha1)).Message);

        File.WriteAllText(audio, File.ReadAllText(audio).Replace("\"Complete\":true", "\"Complete\":false"));
        GameContentExtractor.WriteManifest(directory, Sha1);
        Assert.Throws<InvalidDataException>(() => GameContentExtractor.Validate(directory, Sha1));
    }

    [Fact]
    public void DiskWorldMapAuditLoadsItsFourPages()
    {
        var directory = Directory.CreateDirectory(Path.Combine(_root, "map")).FullName;
        // Each page marks byte 0 of its VRAM with its page number and covers fifteen pyramids:
        // page 1 spans 1 to 15 and page 4 spans 46 to 60 (4×15−14 to 4×15).
        var pages = Enumerable.Range(1, 4).Select(page =>
        {
            var vram = new byte[0x4000]; vram[0] = (byte)page;
            File.WriteAllBytes(Path.Combine(directory, $"world-map-page-{page:D2}.vram.bin"), vram);
            File.WriteAllBytes(Path.Combine(directory, $"world-map-page-{page:D2}.registers.bin"), BootstrapContent.Registers);
            return new { Page = page, FirstPyramid = page * 15 - 14, LastPyramid = page * 15,
                VramSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(vram)).ToLowerInvariant(),
                RegistersSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(BootstrapContent.Registers)).ToLowerInvariant() };
        }).ToArray();
        // ExpandedMapExtractor's world-map-audit.json.
        File.WriteAllText(Path.Combine(directory, "world-map-audit.json"), JsonSerializer.Serialize(new
        { SourceSha1 = ExpandedDisk.Sha1, Passed = true, Pages = pages, GoalPositionPassed = true, GoalMusicGateCall = 40 }));
        var map = WorldMapPresentation.Load(directory, ExpandedDisk.Sha1);
        // Page(2) returns the page whose byte is 3, so Page counts from zero.
        Assert.Equal((4, 40, (byte)3), (map.Pages.Length, map.GoalMusicGateCall, map.Page(2).Vram[0]));
        // The audit names the expanded disk as its source, so loading it against the cartridge
        // SHA-1 is refused.
        Assert.Throws<InvalidDataException>(() => WorldMapPresentation.Load(directory, Sha1));
    }

    [Fact]
    public void ReportDescribesCompletedAndFailedRuns()
    {
        var directory = Generation();
        var reports = Path.Combine(_root, "report");
        // Build returns the path of the HTML index and writes report.json into the same folder.
        var index = ExtractionReportBuilder.Build(new ExtractionAttempt(Sha1, directory, "completed", 1.5), reports);
        Assert.Contains("<canvas", File.ReadAllText(index));
        using (var report = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(reports, "report.json"))))
        {
            var root = report.RootElement;
            var checks = root.GetProperty("Checks").EnumerateArray().ToDictionary(c => c.GetProperty("Id").GetString()!, c => c.GetProperty("Status").GetString());
            Assert.Equal("valid", checks["content-manifest"]);
            Assert.Equal("valid", checks["room-audit"]);
            // 16 sounds are BootstrapContent's fifteen clips plus its one song.
            Assert.Equal((15, 16), (root.GetProperty("StageCount").GetInt32(), root.GetProperty("Sounds").GetArrayLength()));
            Assert.True(root.GetProperty("Pictures").GetArrayLength() >= 20);
            Assert.Contains(root.GetProperty("Files").EnumerateArray(), f => f.GetProperty("Path").GetString() == GameContentExtractor.ManifestName);
        }

        // A failed attempt points at a folder that does not exist and carries the message "no
        // machine", which has to appear in both the HTML and the JSON.
        var failed = ExtractionReportBuilder.Build(new ExtractionAttempt(Sha1, Path.Combine(_root, "none"), "failed", 0.2, "no machine"), Path.Combine(_root, "failed"));
        Assert.Contains("The run did not finish: no machine", File.ReadAllText(failed));
        Assert.Contains("No extracted content", File.ReadAllText(Path.Combine(_root, "failed", "report.json")));
    }

    [Fact]
    public void RomSelectionRefusesUnsupportedImagesAndZipsWithoutOne()
    {
        var raw = Path.Combine(_root, "game.rom");
        // A 16,384-byte image of all zeros is not accepted as a ROM.
        File.WriteAllBytes(raw, new byte[16384]);
        Assert.Throws<InvalidDataException>(() => RomSelection.Read(raw));
        var zip = Path.Combine(_root, "games.zip");
        // The archive holds one .rom entry and one disk-sized .dsk entry; with two candidate
        // images, Read refuses the archive, and its message contains "exactly one".
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "a.rom", "b.dsk" })
                using (var entry = archive.CreateEntry(name).Open()) entry.Write(new byte[name.EndsWith("rom") ? 16384 : ExpandedDisk.Size]);
        Assert.Contains("exactly one", Assert.Throws<InvalidDataException>(() => RomSelection.Read(zip)).Message);
    }

    [Fact]
    public void CatalogListsBothEditionsInMenuOrder()
    {
        var cache = Cache();
        // A fresh root holds no source, so both editions come back in menu order as NotFound with
        // the MISSING tag, and loading their bytes is refused.
        var editions = EditionCatalog.Discover(cache);
        Assert.Equal([EditionKind.OriginalCartridge, EditionKind.ExpandedDisk], editions.Select(e => e.Kind));
        Assert.All(editions, e => Assert.Equal((EditionAvailability.NotFound, false, "MISSING"), (e.Availability, e.IsAvailable, e.StatusTag)));
        Assert.Throws<InvalidDataException>(() => EditionCatalog.LoadSourceBytes(cache, editions[0]));
    }
}

public class MenuAndSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("kv1-menu-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void StartupMenuGoesFromNeedsRomThroughGuideExtractionAndFailureToReady()
    {
        // The expanded edition is ready and the original is missing, so the menu opens in NeedsRom
        // with the original hovered.
        EditionEntry[] editions = [new(EditionKind.OriginalCartridge, EditionAvailability.NotFound), new(EditionKind.ExpandedDisk, EditionAvailability.Ready, ExpandedDisk.Sha1)];
        var menu = new StartupMenuController(editions: editions);
        Assert.Equal(StartupPhase.NeedsRom, menu.Phase);
        Assert.Equal(["1. ORIGINAL 15 [MISSING]", "2. EXPANDED 60 [READY]", "BROWSE FILE...", "ROM GUIDE", "QUIT"], menu.Items.Select(i => i.Label));
        Assert.Same(editions[0], menu.HoveredEdition);
        // From row 0, moving back two wraps round the five rows to row 3, the ROM guide;
        // activating it opens the guide and returns no action.
        menu.Move(-2);
        Assert.Equal(MenuAction.None, menu.Activate());
        Assert.Equal(StartupPhase.Guide, menu.Phase);
        menu.Activate();
        Assert.Equal(StartupPhase.NeedsRom, menu.Phase);
        // Leaving the guide puts the selection back on row 0, so one step down reaches the
        // expanded edition.
        menu.Move(1);
        Assert.Equal(MenuAction.ActivateEdition2, menu.Activate());

        menu.BeginExtraction();
        menu.UpdateProgress("Rooms");
        // While extraction runs, Activate does nothing and progress text shows as the status.
        Assert.Equal((StartupPhase.Extracting, "Rooms", MenuAction.None), (menu.Phase, menu.StatusMessage, menu.Activate()));
        menu.FailExtraction("no machine");
        // Progress that arrives after a failure is ignored, so the status stays empty while the
        // error message is kept.
        menu.UpdateProgress("late");
        Assert.Equal((StartupPhase.Error, "no machine", ""), (menu.Phase, menu.ErrorMessage, menu.StatusMessage));
        Assert.Equal(MenuAction.RetryExtraction, menu.Activate());

        // Completing extraction moves the menu to its ready list, and row 3 then switches to the
        // expanded edition.
        menu.CompleteExtraction("Original cartridge / 15 pyramids");
        menu.ActiveEdition = EditionKind.OriginalCartridge;
        menu.ReportAvailable = true;
        Assert.Equal(["PLAY", "LEVEL EDITOR", "CUSTOM LEVELS", "SWITCH TO EXPANDED 60", "ADD ROM / DISK...", "EXTRACTION REPORT", "QUIT"], menu.Items.Select(i => i.Label));
        menu.Move(3);
        Assert.Equal(MenuAction.ActivateEdition2, menu.Activate());
    }

    /// <summary>
    /// Three slot summaries; only slot 2 is marked as saved, and only when slotTwoSaved is set.
    /// </summary>
    private static SystemMenuContext Context(bool slotTwoSaved) => new(new UserPreferences(),
        [.. Enumerable.Range(1, 3).Select(slot => new SaveStateSummary(slot, slotTwoSaved && slot == 2, 0, 0, null, ""))]);

    [Fact]
    public void PauseMenuSavesToAChosenSlotAndConfirmsDeletion()
    {
        var menu = new SystemMenuController();
        var empty = Context(false);
        menu.Open();
        Assert.Equal((SystemMenuPhase.Main, SystemMenuController.ContinueIndex), (menu.Phase, menu.SelectedIndex));
        // One step back from Continue reaches the save-state row, and moving right changes the
        // chosen slot from 1 to 2.
        menu.Move(-1, empty);
        menu.AdjustHorizontal(1, empty);
        Assert.Equal(2, menu.SelectedSaveSlot);
        menu.Activate(empty);
        Assert.Equal(["SAVE HERE", "CANCEL"], menu.Items(empty).Select(i => i.Label));
        // Saving returns to the main list with the save-state row still selected.
        Assert.Equal(MenuAction.SaveStateSlot, menu.Activate(empty));
        Assert.Equal((SystemMenuPhase.Main, 0), (menu.Phase, menu.SelectedIndex));

        var saved = Context(true);
        // The saved context is a fixed value, so slot 2 still shows as saved even after the delete
        // action below.
        menu.Activate(saved);
        Assert.Equal(["OVERWRITE", "LOAD", "DELETE", "CANCEL"], menu.Items(saved).Select(i => i.Label));
        menu.Move(2, saved);
        menu.Activate(saved);
        // Confirm prompts open on row 1, the cancel choice, so activating straight away goes back
        // to the slot actions.
        Assert.Equal((SystemMenuPhase.ConfirmDeleteSlot, "DELETE SLOT 2?", 1), (menu.Phase, menu.ConfirmPrompt, menu.SelectedIndex));
        menu.Activate(saved);
        Assert.Equal(SystemMenuPhase.SlotActions, menu.Phase);
        // Back in the slot actions the selection starts again at row 0, so it takes two steps to
        // reach DELETE and one step back in the prompt to reach its confirm row.
        menu.Move(2, saved);
        menu.Activate(saved);
        menu.Move(-1, saved);
        Assert.Equal(MenuAction.DeleteSaveStateSlot, menu.Activate(saved));
        Assert.Equal((SystemMenuPhase.Main, 0), (menu.Phase, menu.SelectedIndex));
        menu.Activate(saved);
        menu.Move(1, saved);
        // Choosing LOAD closes the menu as well as returning the action.
        Assert.Equal(MenuAction.LoadSaveStateSlot, menu.Activate(saved));
        Assert.False(menu.IsOpen);
    }

    [Fact]
    public void PauseMenuConfirmsLeavingAndReturnsFromOptions()
    {
        var menu = new SystemMenuController();
        var context = new SystemMenuContext(new UserPreferences(), CanRestartPyramid: false, SwitchEditionLabel: "SWITCH EDITION");
        menu.Open();
        // Without the restart row, two steps back from Continue (row 1) wrap round to QUIT, the
        // last row.
        menu.Move(-2, context);
        Assert.Equal("QUIT", menu.Items(context)[menu.SelectedIndex].Label);
        menu.Activate(context);
        // Cancelling the quit prompt returns no action and puts the selection back on Continue.
        Assert.Equal((SystemMenuPhase.ConfirmQuit, MenuAction.None), (menu.Phase, menu.Activate(context)));
        Assert.Equal((SystemMenuPhase.Main, 1), (menu.Phase, menu.SelectedIndex));
        menu.Move(-2, context);
        menu.Activate(context);
        menu.Move(-1, context);
        Assert.Equal(MenuAction.Quit, menu.Activate(context));
        Assert.False(menu.IsOpen);

        menu.Open();
        // Two steps down from Continue reach the options row (row 3 here); Back from the options
        // list returns to that row.
        menu.Move(2, context);
        menu.Activate(context);
        Assert.Equal(SystemMenuPhase.Options, menu.Phase);
        menu.Move(2, context);
        Assert.Equal(MenuAction.CycleAudioProfile, menu.AdjustHorizontal(-1, context));
        menu.Back(context);
        Assert.Equal((SystemMenuPhase.Main, 3), (menu.Phase, menu.SelectedIndex));
    }

    [Fact]
    public void PreferencesSaveLoadAndFallBackToDefaults()
    {
        // An audio profile name the cycle does not know moves to "Original" when it is cycled back
        // one step.
        var preferences = new UserPreferences(MusicEnabled: false, AudioProfile: "stereo").CycleAudioProfile(-1);
        Assert.Equal("Original", preferences.AudioProfile);
        preferences = preferences.CycleAudioProfile() with { Fullscreen = true };
        preferences.Save(_root);
        Assert.Equal(preferences, UserPreferences.Load(_root));
        File.WriteAllText(Path.Combine(_root, "preferences.json"), "{ damaged");
        // A damaged file falls back to the full default preferences, and an unknown profile falls
        // back to "Original" only for that field.
        Assert.Equal(new UserPreferences(), UserPreferences.Load(_root));
        File.WriteAllText(Path.Combine(_root, "preferences.json"), "{\"AudioProfile\":\"LOUD\"}");
        Assert.Equal("Original", UserPreferences.Load(_root).AudioProfile);
    }

    /// <summary>
    /// Only the SHA-1 and the pyramid vary between states; 1234 appears in the slot label.
    /// </summary>
    private static SessionSaveState State(string sha1, int pyramid) => new(sha1, pyramid, 0, 1234, 5000, 2, 0, 0, 0, 0, [], 40, 152, 0, 0, 1, 1,
        HeldTool.None, 0, [], [[0]]);

    [Fact]
    public void SaveStatesAreKeptPerSource()
    {
        var store = new SaveStateStore(_root);
        string first = new('a', 40), second = new('b', 40);
        store.Save(2, State(first, 4), [66, 77]);
        store.Save(1, State(second, 0), []);
        var slots = store.ListSlots(first);
        // Pyramid 4 is shown as "PYR 05", and 1234 is padded to six digits; the slots of the
        // second SHA-1 do not appear in this list.
        Assert.Equal(["SLOT 1: EMPTY", "SLOT 2: PYR 05  001234", "SLOT 3: EMPTY"], slots.Select(s => s.Label));
        Assert.True(File.Exists(slots[1].ScreenshotPath));
        Assert.Equal(4, store.Load(first, 2).Pyramid);
        // Loading an empty slot throws FileNotFoundException rather than returning defaults.
        Assert.Throws<FileNotFoundException>(() => store.Load(first, 1));
        store.Delete(first, 2);
        Assert.All(store.ListSlots(first), s => Assert.False(s.Exists));
        Assert.True(store.ListSlots(second)[0].Exists);
        // Slots run from 1 to 3, so slot 4 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Save(4, State(first, 0), []));
        // A SHA-1 that would climb out of the save folder is refused before any path is used.
        Assert.Throws<InvalidDataException>(() => store.ListSlots("../" + first[3..]));
        // Slots live under SaveStates/<sha1>/slot-<n>.json; a truncated file makes its slot read
        // as empty instead of throwing.
        File.WriteAllText(Path.Combine(_root, "SaveStates", second, "slot-1.json"), "{");
        Assert.False(store.ListSlots(second)[0].Exists);
    }
}
