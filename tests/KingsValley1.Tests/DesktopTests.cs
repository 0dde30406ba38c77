/*
 * Checks the desktop help book, the pause menu's on-screen layout and the input recorder. The
 * layout test walks a SystemMenuController through each phase and asks PauseMenuRenderer for one
 * rectangle per item. It then checks that every rectangle fits on the screen, that no two overlap,
 * and that in the main list the save cards stay clear of every other row.
 */
using KingsValley1.Bootstrap;
using KingsValley1.Desktop;
using Microsoft.Xna.Framework;

namespace KingsValley1.Tests;

public class DesktopTests
{
    [Fact]
    public void HelpPagesTurnAdvanceAndClose()
    {
        var book = new HelpBook();
        Assert.False(book.IsOpen);
        // Turning back from GoalAndControls wraps round to RemakeAndRom, so Turn wraps at both
        // ends.
        book.Open(HelpPage.GoalAndControls);
        book.Turn(-1);
        Assert.Equal((true, HelpPage.RemakeAndRom), (book.IsOpen, book.Page));
        Assert.False(HelpBook.IsGamePage(book.Page));
        book.Turn(1);
        // Advance from GoalAndControls goes to Items; two more steps reach RemakeAndRom, and
        // advancing past it closes the book rather than wrapping.
        book.Advance();
        Assert.Equal(HelpPage.Items, book.Page);
        book.Advance(); book.Advance();
        Assert.Equal((true, HelpPage.RemakeAndRom), (book.IsOpen, book.Page));
        book.Advance();
        Assert.False(book.IsOpen);
        Assert.Equal(4, HelpBook.Pages.Select(HelpBook.Title).Distinct().Count());
        book.Open(HelpPage.DangersAndDoors);
        book.Close();
        Assert.False(book.IsOpen);
    }

    /// <summary>
    /// Only slot 1 holds a save; full adds the restart-pyramid and switch-edition rows, so both row
    /// counts are tested.
    /// </summary>
    private static SystemMenuContext Context(bool full) => new(new UserPreferences(),
        [new(1, true, 2, 500, null, ""), new(2, false, 0, 0, null, ""), new(3, false, 0, 0, null, "")],
        CanRestartPyramid: full, SwitchEditionLabel: full ? "SWITCH EDITION" : null);

    private static void AssertLaidOut(SystemMenuController menu, SystemMenuContext context)
    {
        var bounds = PauseMenuRenderer.ItemBounds(menu, context);
        Assert.Equal(menu.Items(context).Count, bounds.Length);
        // Every item's rectangle must lie within the pause screen and must not intersect any other
        // item's rectangle.
        var screen = new Rectangle(0, 0, PauseMenu.Width, PauseMenu.Height);
        Assert.All(bounds, b => Assert.True(screen.Contains(b), $"{b} leaves the screen"));
        for (int i = 0; i < bounds.Length; i++)
            for (int j = i + 1; j < bounds.Length; j++)
                Assert.False(bounds[i].Intersects(bounds[j]), $"rows {i} and {j} overlap");
        if (menu.Phase != SystemMenuPhase.Main) return;
        // The mouse takes a card with its line under it before any row.
        for (int slot = 1; slot <= 3; slot++)
        {
            var card = PauseMenuRenderer.CardRect(slot);
            // Each card grows by 2 pixels on every side and by 20 pixels below for its caption
            // line, and no row other than a save-state row may touch that area.
            card.Inflate(2, 2);
            card.Height += 20;
            var items = menu.Items(context);
            Assert.All(bounds.Where((_, i) => items[i].Section != MenuSection.SaveState), b => Assert.False(card.Intersects(b)));
        }
    }

    [Fact]
    public void PauseMenuBoundsFollowTheControllerInEveryPhase()
    {
        foreach (var full in new[] { true, false })
        {
            var context = Context(full);
            var menu = new SystemMenuController();
            menu.Open();
            AssertLaidOut(menu, context);
            Assert.True(PauseMenuRenderer.ShowsThumbnails(menu));
            menu.Move(-1, context);
            menu.Activate(context);
            Assert.Equal(SystemMenuPhase.SlotActions, menu.Phase);
            AssertLaidOut(menu, context);
            menu.Move(2, context);
            menu.Activate(context);
            Assert.Equal(SystemMenuPhase.ConfirmDeleteSlot, menu.Phase);
            Assert.True(PauseMenuRenderer.ShowsThumbnails(menu));
            AssertLaidOut(menu, context);
            menu.Back(context);
            menu.Back(context);
            menu.Move(-1, context);
            menu.Activate(context);
            Assert.Equal(SystemMenuPhase.ConfirmQuit, menu.Phase);
            Assert.False(PauseMenuRenderer.ShowsThumbnails(menu));
            AssertLaidOut(menu, context);
            menu.Back(context);
            // With the restart row present, the options row is one step further down, so three
            // steps from Continue reach it instead of two.
            menu.Move(full ? 3 : 2, context);
            menu.Activate(context);
            Assert.Equal(SystemMenuPhase.Options, menu.Phase);
            AssertLaidOut(menu, context);
        }
    }

    [Fact]
    public void ARecordingSavesIdleTicksAsWaitSteps()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("kv1-record-").FullName, "recorded.json");
        // Setting this variable turns recording on and names the output file.
        Environment.SetEnvironmentVariable("KV1_RECORD_INPUT", path);
        DemoInput.Tick(); DemoInput.Tick();
        DemoInput.SaveRecording();
        var step = Assert.Single(System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray());
        // Two ticks with no input are saved as one step that waits for 2 ticks, not as two
        // separate steps.
        Assert.Equal(2, step.GetProperty("wait").GetInt32());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void TheSaveStateRowIsTheChosenCardAndEachCardHoldsItsThumbnail()
    {
        var context = Context(true);
        var menu = new SystemMenuController();
        menu.Open();
        menu.SelectSlot(3);
        // Choosing slot 3 makes the first item's rectangle the third card, so clicks on the save
        // row follow the chosen card.
        Assert.Equal(PauseMenuRenderer.CardRect(3), PauseMenuRenderer.ItemBounds(menu, context)[0]);
        for (int slot = 1; slot <= 3; slot++)
        {
            var thumbnail = PauseMenuRenderer.ThumbnailRect(slot);
            Assert.True(PauseMenuRenderer.CardRect(slot).Contains(thumbnail));
            // 4 × height equal to 3 × width means a 4:3 thumbnail; for example, 40 × 30 gives 120
            // on both sides.
            Assert.Equal(4 * thumbnail.Height, 3 * thumbnail.Width);
        }
        Assert.False(PauseMenuRenderer.CardRect(1).Intersects(PauseMenuRenderer.CardRect(2)));
    }
}
