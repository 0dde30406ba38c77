/*
 * Draws the pause menu's HELP section as one full frame per call. Draw fills the background,
 * frames the panel, and draws the tab strip, the page title, the rules and the footer. It then
 * switches on book.Page to one page routine, which places text and art at fixed pixel coordinates.
 * Those routines share the Entry, DrawPair and DrawIcon helpers, which put framed icons beside
 * titled text. No state is kept between calls: everything comes from the HelpBook, the HelpArt and
 * the devShortcuts flag, and the SpriteBatch must already be begun.
 */
using KingsValley1.Bootstrap;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace KingsValley1.Desktop;

/// <summary>Draws the pause HELP section's pages.</summary>
internal static class HelpRenderer
{
    // One palette for the whole section: yellow for names, light for
    // text, green/blue for the controls table, red for dangers, gray
    // for the app page.
    private static readonly Color Heading = new(0xF5, 0xD4, 0x5C);
    private static readonly Color Body = new(0xE2, 0xE6, 0xF0);
    private static readonly Color Dim = new(0x9C, 0xA6, 0xBA);
    private static readonly Color KeyColor = new(0x82, 0xD2, 0xFF);
    private static readonly Color PadColor = new(0x96, 0xE6, 0x8C);
    private static readonly Color Danger = new(0xF0, 0x78, 0x6E);
    private static readonly Color AppTint = new(0xB0, 0xBC, 0xD6);
    private static readonly Color IconBox = new(0x0E, 0x11, 0x1E);

    /// <summary>
    /// Text column beside the 36-pixel icon boxes at x=10: the box ends at 46, so text starts 4 px
    /// later.
    /// </summary>
    private const int TextX = 50;

    public static void Draw(SpriteBatch batch, PixelFont font, HelpBook book,
                            HelpArt art, bool devShortcuts)
    {
        var pixel = font.Pixel;
        batch.Draw(pixel, new Rectangle(0, 0,
            PauseMenu.Width, PauseMenu.Height), MenuRenderer.Bg);

        // Game pages get the normal border; any other page gets AppTint scaled to 70%. Multiplying
        // a Color by a float scales every channel, alpha included.
        MenuRenderer.DrawBox(batch, pixel,
            new Rectangle(2, 2, PauseMenu.Width - 4, PauseMenu.Height - 4),
            MenuRenderer.Panel,
            HelpBook.IsGamePage(book.Page) ? MenuRenderer.Border : AppTint * 0.7f);

        DrawTabs(batch, font, book);
        // The title sits between the tab row at y=7 and the rule at y=27.
        font.DrawString(batch, HelpBook.Title(book.Page), 10, 18, Heading);
        batch.Draw(pixel, new Rectangle(8, 27, PauseMenu.Width - 16, 1),
            MenuRenderer.Border * 0.4f);

        switch (book.Page)
        {
            case HelpPage.GoalAndControls: DrawGoalAndControls(batch, font, art); break;
            case HelpPage.Items: DrawItems(batch, font, art); break;
            case HelpPage.DangersAndDoors: DrawDangers(batch, font, art); break;
            // Any page that is not one of the three game pages falls through to the app page.
            default: DrawRemake(batch, font, devShortcuts); break;
        }

        batch.Draw(pixel, new Rectangle(8, PauseMenu.Height - 15,
            PauseMenu.Width - 16, 1), MenuRenderer.Border * 0.4f);
        // The footer is centred on a fixed x of 128, not on a value computed from PauseMenu.Width.
        font.DrawCentered(batch, "< > PAGE    F1 NEXT    ESC CLOSE", 128,
            PauseMenu.Height - 11, Dim);
    }

    /// <summary>Tab strip: HELP, then the GAME and APP groups of numbered pages.</summary>
    private static void DrawTabs(SpriteBatch batch, PixelFont font, HelpBook book)
    {
        font.DrawString(batch, "HELP", 10, 7, Dim);
        // Layout is "GAME" at 88, then numbered tabs 12 px apart starting 30 px later. For
        // example, with three game tabs before RemakeAndRom, they sit at 118, 130 and 142, the
        // divider at 154 and the fourth tab at 190.
        int x = 88;
        font.DrawString(batch, "GAME", x, 7, MenuRenderer.Border);
        x += 30;
        foreach (var page in HelpBook.Pages)
        {
            // The "| APP" divider goes just before the RemakeAndRom tab and pushes later tabs 36 px
            // right. It is drawn only if RemakeAndRom appears in Pages.
            if (page == HelpPage.RemakeAndRom)
            {
                font.DrawString(batch, "| APP", x, 7, AppTint);
                x += 36;
            }
            // The tab number is the page's position in Pages plus one. IndexOf returns the first
            // match, so a repeated page would repeat its number.
            int number = Array.IndexOf(HelpBook.Pages, page) + 1;
            bool current = page == book.Page;
            // The 9x11 highlight starts 2 px left of and 2 px above the digit drawn at y=7, so it
            // frames the digit.
            if (current)
                batch.Draw(font.Pixel, new Rectangle(x - 2, 5, 9, 11),
                    MenuRenderer.SelectedBg);
            font.DrawString(batch, number.ToString(), x, 7,
                current ? Heading : Dim);
            x += 12;
        }
    }

    // ---- game pages -----------------------------------------------

    private static void DrawGoalAndControls(SpriteBatch batch, PixelFont font,
                                            HelpArt art)
    {
        // DrawIcon doubles Vick's texture and centres it in the 36x36 box.
        DrawIcon(batch, font, new Rectangle(10, 32, 36, 36), art.Vick, 2);
        string[] goal =
        {
            "YOU ARE VICK, EXPLORER.",
            "TAKE EVERY SOUL GEM IN THE",
            "PYRAMID. THE EXIT DOOR THEN",
            "APPEARS: JUMP AT ITS LEVER AND",
            "WALK IN TO REACH THE NEXT ONE.",
        };
        // Goal lines are 9 px apart from y=33, so the fifth lands at 69. Only the first line uses
        // the heading colour.
        for (int i = 0; i < goal.Length; i++)
            font.DrawString(batch, goal[i], TextX, 33 + i * 9,
                i == 0 ? Heading : Body);

        // Controls table: one row per action with the keyboard key and
        // joystick button side by side, colour-coded by device.
        int y = 80;
        // Column x positions 10, 96 and 172 must match the row text below so entries line up under
        // their headers.
        font.DrawString(batch, "ACTION", 10, y, Dim);
        font.DrawString(batch, "KEYBOARD", 96, y, KeyColor);
        font.DrawString(batch, "JOYSTICK", 172, y, PadColor);
        batch.Draw(font.Pixel, new Rectangle(8, y + 9, PauseMenu.Width - 16, 1),
            Dim * 0.3f);

        (string action, string keys, string pad)[] rows =
        {
            ("WALK", "LEFT RIGHT", "D-PAD/STICK"),
            ("STAIRS", "UP / DOWN", "UP / DOWN"),
            ("JUMP / TOOL", "SPACE", "A"),
            ("PAUSE & SAVE", "ESC", "START"),
            ("HELP", "F1", "-"),
            ("GIVE UP LIFE", "F2", "-"),
        };
        for (int i = 0; i < rows.Length; i++)
        {
            // Rows start 12 px below the header and step 10 px, so the six rows sit at y=92
            // through 142, above the rule at 152.
            int rowY = y + 12 + i * 10;
            // Rows 0, 2 and 4 get a faint 3% white band starting 2 px above the text, which
            // alternates the row shading.
            if (i % 2 == 0)
                batch.Draw(font.Pixel, new Rectangle(8, rowY - 2,
                    PauseMenu.Width - 16, 10), Color.White * 0.03f);
            font.DrawString(batch, rows[i].action, 10, rowY, Body);
            font.DrawString(batch, rows[i].keys, 96, rowY, KeyColor);
            font.DrawString(batch, rows[i].pad, 172, rowY, PadColor);
        }

        // This rule and the two tip lines use fixed y values, so adding table rows would run into
        // them.
        batch.Draw(font.Pixel, new Rectangle(8, 152, PauseMenu.Width - 16, 1),
            Dim * 0.3f);
        font.DrawString(batch, "TIP: HOLD A DIAGONAL (RIGHT+UP) TO", 10, 157,
            Heading);
        font.DrawString(batch, "KEEP WALKING AND TAKE THE NEXT STAIR.", 10, 166,
            Body);
    }

    private static void DrawItems(SpriteBatch batch, PixelFont font, HelpArt art)
    {
        var icon = new Rectangle(10, 31, 36, 36);
        MenuRenderer.DrawBox(batch, font.Pixel, icon, IconBox, Dim * 0.4f);
        // Up to four gems fill a 2x2 grid of 16-px cells: i%2 picks the column and i/2 the row.
        // Gem 3 lands at (28, 49). Fewer gems leave cells empty, and extras are ignored.
        for (int i = 0; i < Math.Min(4, art.Gems.Count); i++)
            batch.Draw(art.Gems[i], new Rectangle(icon.X + 2 + (i % 2) * 16,
                                                  icon.Y + 2 + (i / 2) * 16, 16, 16),
                Color.White);
        // Entries and their icon boxes share y values 31, 70 and 109, spaced 39 px apart (a 36-px
        // box plus a 3-px gap).
        Entry(batch, font, 31, "SOUL GEMS", Heading,
            "TAKE THEM ALL TO OPEN THE EXIT.", "EACH ONE ADDS TO YOUR SCORE.");

        DrawPair(batch, font, 70, art.Knife, art.VickKnife);
        Entry(batch, font, 70, "KNIFE", Heading,
            "WALK OVER IT TO TAKE IT. SPACE", "THROWS IT AT A MUMMY (+100 PTS).",
            "IT LANDS AND CAN BE TAKEN AGAIN.");

        DrawPair(batch, font, 109, art.Pickaxe, art.VickPickaxe);
        Entry(batch, font, 109, "PICKAXE", Heading,
            "SPACE DIGS THE BRICKS BELOW YOU", "OR IN FRONT. ONE HOLE, THEN IT",
            "IS USED UP.");

        // The closing rule at 148 sits just below the third box, which ends at 145.
        batch.Draw(font.Pixel, new Rectangle(8, 148, PauseMenu.Width - 16, 1),
            Dim * 0.3f);
        font.DrawString(batch, "HOLDING A TOOL, SPACE USES IT", 10, 151, Body);
        font.DrawString(batch, "INSTEAD OF JUMPING.", 10, 160, Body);
        // This line is drawn in the keyboard colour to stand apart from the body text above it.
        font.DrawString(batch, "EXTRA LIFE AT 10,000, THEN +20,000.", 10, 169, KeyColor);
    }

    /// <summary>An item pickup with Vick holding it, at the left margin.</summary>
    private static void DrawPair(SpriteBatch batch, PixelFont font, int y,
                                 Texture2D item, Texture2D vick)
    {
        // DrawPair draws the box even when both textures are null, so the page layout stays
        // intact.
        var icon = new Rectangle(10, y, 36, 36);
        MenuRenderer.DrawBox(batch, font.Pixel, icon, IconBox, Dim * 0.4f);
        // Both 16-px sprites are offset 10 px down to centre them vertically in the 36-px box
        // (10+16+10). The item goes in the left half and Vick in the right.
        if (item != null) batch.Draw(item, new Rectangle(icon.X + 2, icon.Y + 10,
            16, 16), Color.White);
        if (vick != null) batch.Draw(vick, new Rectangle(icon.X + 18, icon.Y + 10,
            16, 16), Color.White);
    }

    private static void DrawDangers(SpriteBatch batch, PixelFont font, HelpArt art)
    {
        var icon = new Rectangle(10, 31, 36, 36);
        // The mummy box uses a red frame at 50%, unlike the dimmed frames used elsewhere.
        MenuRenderer.DrawBox(batch, font.Pixel, icon, IconBox, Danger * 0.5f);
        // Mummies use the same 2x2, at-most-four grid as the gems.
        for (int i = 0; i < Math.Min(4, art.Mummies.Count); i++)
            batch.Draw(art.Mummies[i], new Rectangle(icon.X + 2 + (i % 2) * 16,
                                                     icon.Y + 2 + (i / 2) * 16, 16, 16),
                Color.White);
        Entry(batch, font, 31, "MUMMIES", Danger,
            "A TOUCH COSTS A LIFE. EACH COLOR", "HAS ITS OWN SPEED AND CUNNING.",
            "A KNIFE STOPS ONE FOR A WHILE.");

        var door = new Rectangle(10, 70, 36, 36);
        MenuRenderer.DrawBox(batch, font.Pixel, door, IconBox, Dim * 0.4f);
        // The 16x32 door is offset 10 px across and 2 px down, which centres it in the box.
        if (art.ExitDoor != null)
            batch.Draw(art.ExitDoor, new Rectangle(door.X + 10, door.Y + 2, 16, 32),
                Color.White);
        Entry(batch, font, 70, "EXIT DOOR", Heading,
            "APPEARS ONCE EVERY GEM IS TAKEN.", "JUMP AT THE LEVER ON ITS LEFT,",
            "WAIT FOR IT TO OPEN, WALK IN.");

        var spin = new Rectangle(10, 109, 36, 36);
        MenuRenderer.DrawBox(batch, font.Pixel, spin, IconBox, Dim * 0.4f);
        // The 32x24 door is offset 2 and 6 px, which centres it in the 36x36 box.
        if (art.RotatingDoor != null)
            batch.Draw(art.RotatingDoor, new Rectangle(spin.X + 2, spin.Y + 6,
                32, 24), Color.White);
        Entry(batch, font, 109, "ROTATING DOORS", Heading,
            "PUSH INTO ONE TO TURN IT.", "THEY TURN ONE WAY ONLY.");

        batch.Draw(font.Pixel, new Rectangle(8, 148, PauseMenu.Width - 16, 1),
            Dim * 0.3f);
        font.DrawString(batch, "TRAP WALLS", 10, 152, Danger);
        // x=76 continues the text on the same line as the TRAP WALLS label.
        font.DrawString(batch, "SOME PYRAMIDS DROP A WALL", 76, 152, Body);
        font.DrawString(batch, "WHEN YOU PASS. DON'T WAIT UNDER IT.", 10, 162, Body);
    }

    // ---- app page -------------------------------------------------

    private static void DrawRemake(SpriteBatch batch, PixelFont font,
                                   bool devShortcuts)
    {
        int y = 33;
        // Both local functions advance the shared y they capture, so call order sets the vertical
        // layout. line draws at x=10 and steps 10 px; row indents to x=16 and steps 9 px.
        void line(string text, Color color)
        { font.DrawString(batch, text, 10, y, color); y += 10; }
        void row(string text, Color? color = null)
        { font.DrawString(batch, text, 16, y, color ?? Body); y += 9; }

        line("PAUSE MENU  (ESC / START)", Heading);
        row("SAVE STATE: 3 SLOTS PER EDITION.");
        row("RESTART PYRAMID, NEW GAME, OPTIONS.", Dim);

        // A 3-px gap separates each group from the one above it.
        y += 3;
        line("ROM & EXTRACTION", AppTint);
        row("ORIGINAL 16 KB ROM: 15 PYRAMIDS.");
        row("EXPANDED 720 KB DISK: 60 PYRAMIDS.");
        row("PUT FILES IN THE GAME OR ROMS FOLDER;", Dim);
        row("ESC > CHANGE ROM / DISK PICKS AGAIN.", Dim);

        y += 3;
        // The heading and the shortcut list are drawn whether shortcuts are on or off; only the
        // colours change.
        line(devShortcuts ? "DEV SHORTCUTS: ON" : "DEV SHORTCUTS: OFF (OPTIONS)",
            devShortcuts ? Danger : AppTint);
        // One row is drawn per DevShortcutKeys entry, with the key at x=16 and the action at
        // x=100. Nothing checks the list against the footer rule.
        foreach (var (keyName, action) in UserPreferences.DevShortcutKeys)
        {
            font.DrawString(batch, keyName, 16, y, devShortcuts ? KeyColor : Dim);
            font.DrawString(batch, action, 100, y, devShortcuts ? Body : Dim * 0.8f);
            y += 9;
        }
    }

    // ---- small helpers --------------------------------------------

    /// <summary>A titled entry; lines past the second are dimmed.</summary>
    private static void Entry(SpriteBatch batch, PixelFont font, int y,
                              string title, Color titleColor, params string[] lines)
    {
        // The title is drawn 1 px below the box top, and the lines start 10 px below y at a 9-px
        // pitch.
        font.DrawString(batch, title, TextX, y + 1, titleColor);
        for (int i = 0; i < lines.Length; i++)
            font.DrawString(batch, lines[i], TextX, y + 10 + i * 9, i < 2 ? Body : Dim);
    }

    /// <summary>A framed icon with the texture scaled and centred in it.</summary>
    private static void DrawIcon(SpriteBatch batch, PixelFont font,
                                 Rectangle box, Texture2D texture, int scale)
    {
        MenuRenderer.DrawBox(batch, font.Pixel, box, IconBox, Dim * 0.4f);
        // A null texture leaves an empty framed box.
        if (texture == null) return;
        // Scaling uses the texture's own size. For example, a 16x16 texture at scale 2 becomes
        // 32x32 around the centre (28, 50) of box (10,32,36,36), giving origin (12, 34). Odd sizes
        // round down, and an oversize result spills past the frame.
        int w = texture.Width * scale, h = texture.Height * scale;
        batch.Draw(texture, new Rectangle(box.Center.X - w / 2, box.Center.Y - h / 2,
            w, h), Color.White);
    }
}
