/*
 * Draws the game's startup screens on a 256x192 canvas using a SpriteBatch and a PixelFont, with
 * one look for the Ready phase and another for every other phase of the StartupMenuController.
 * DrawStartup checks the phase and either hands off to DrawReady or draws the framed panel with
 * text for that phase. Both paths place their rows with StartupItemBounds, so any caller using
 * that method gets the same rectangles that are drawn. The colour palette, the pointer glyph and
 * the Wrap line breaker are shared helpers, and the internal ones are also open to other desktop
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using KingsValley1.Bootstrap;

namespace KingsValley1.Desktop;

/// <summary>Startup artwork and animation counters used by the ready menu.</summary>
internal readonly record struct StartupArt(Texture2D? Logo, Rectangle LogoSource, int Frame, int StartFrames);

internal static class MenuRenderer
{
    /// <summary>
    /// Shared palette. Faint rules come from alpha-scaled copies such as Border * 0.55f, not from
    /// separate constants.
    /// </summary>
    internal static readonly Color Bg = new(10, 12, 22);
    internal static readonly Color Panel = new(20, 24, 42);
    internal static readonly Color Border = new(218, 178, 72);
    internal static readonly Color TitleColor = new(245, 212, 92);
    internal static readonly Color TextColor = new(226, 230, 240);
    internal static readonly Color MutedColor = new(156, 166, 186);
    internal static readonly Color SelectedBg = new(56, 48, 22);
    internal static readonly Color ErrorColor = new(235, 96, 96);

    // selection pointer, 6x9 (solid = pointer, dot = empty)
    private static readonly string[] Pointer =
    [
        "#.....",
        "##....",
        "###...",
        "####..",
        "#####.",
        "####..",
        "###...",
        "##....",
        "#.....",
    ];

    private const int PanelBottom = 181;   // bottom border of the menu panel
    private const int ReadyItemsTop = 104; // first menu item (just below the READY title artwork)
    private const int ReadyItemsBottom = 180; // last menu row bottom

    /// <summary>
    /// Returns one rectangle per menu item, in the same order as menu.Items. The array is empty
    /// when there are no items.
    /// </summary>
    public static Rectangle[] StartupItemBounds(StartupMenuController menu)
    {
        var items = menu.Items;
        var bounds = new Rectangle[items.Count];
        if (menu.Phase == StartupPhase.Ready)
        {
            // Ready rows use an 11 px pitch, which shrinks so the first and last row tops are
            // never more than 66 px apart. With 8 items, 66 / 7 = 9, so the last row starts at 104
            // + 63 = 167. The Count <= 1 guard avoids dividing by zero.
            var spacing = items.Count <= 1 ? 11 : Math.Min(11, 66 / (items.Count - 1));
            for (var i = 0; i < items.Count; i++)
            {
                bounds[i] = new Rectangle(44, ReadyItemsTop + i * spacing, 168, 10);
            }

            return bounds;
        }

        // The two-edition ROM prompt uses 13 px rows and a higher start (104) so both editions fit
        // below the info box. Other non-Ready phases use 14 px rows.
        var rowH = menu.Phase == StartupPhase.NeedsRom && menu.Editions.Length == 2 ? 13 : 14;
        var top = menu.Phase switch
        {
            StartupPhase.Guide => 168,
            StartupPhase.NeedsRom when menu.Editions.Length == 2 => 104,
            _ => 114,
        };
        // Pulls the list up so the last 12 px row ends above the panel's bottom border. For
        // example, Guide with 3 items gives 181 - 2 - 28 - 12 = 139, so rows start at 139 instead
        // of 168.
        top = Math.Min(top, PanelBottom - 2 - (items.Count - 1) * rowH - 12);
        for (var i = 0; i < items.Count; i++)
        {
            // Non-Ready rows are 208 px wide starting at x = 24, so they stay inside the panel
            // drawn at x 12..244.
            bounds[i] = new Rectangle(24, top + i * rowH, 208, 12);
        }

        return bounds;
    }

    /// <summary>
    /// Entry point for all startup phases. The art argument is only read in the Ready phase.
    /// </summary>
    public static void DrawStartup(
        SpriteBatch batch,
        PixelFont font,
        StartupMenuController menu,
        StartupArt art = default)
    {
        if (menu.Phase == StartupPhase.Ready)
        {
            DrawReady(batch, font, menu, art);
            return;
        }

        // The full-screen background goes first and the bordered panel is drawn over it. The
        // titles and rows that follow rely on this order.
        DrawBox(batch, font.Pixel, new Rectangle(0, 0, 256, 192), Bg, Bg);
        DrawBox(batch, font.Pixel, new Rectangle(12, 10, 232, 172), Panel, Border);
        font.DrawCentered(batch, "KING'S VALLEY I", 128, 20, TitleColor);
        font.DrawCentered(batch, "INDEPENDENT REMAKE", 128, 31, MutedColor);

        if (menu.Phase == StartupPhase.Guide)
        {
            DrawGuideLines(batch, font, 46);
        }
        else if (menu.Phase == StartupPhase.Extracting)
        {
            font.DrawCentered(batch, "PREPARING GAME DATA...", 128, 72, TitleColor);
            // The status text is word-wrapped at 34 characters and cut to 4 lines at a 10 px
            // pitch, so long messages are clipped, not overflowed.
            foreach (var (line, i) in Wrap(menu.StatusMessage, 34).Take(4).Select((l, i) => (l, i)))
            {
                font.DrawCentered(batch, line, 128, 92 + i * 10, TextColor);
            }
        }
        else if (menu.Phase is StartupPhase.Error)
        {
            font.DrawCentered(batch, "UNABLE TO PREPARE SOURCE", 128, 52, ErrorColor);
            foreach (var (line, i) in Wrap(menu.ErrorMessage, 34).Take(4).Select((l, i) => (l, i)))
            {
                font.DrawCentered(batch, line, 128, 66 + i * 10, TextColor);
            }
        }
        else
        {
            // This branch covers NeedsRom and any other phase not named above. It draws an info
            // box whose text depends on whether an edition is hovered.
            DrawBox(batch, font.Pixel, new Rectangle(18, 41, 220, 58), Bg, Border);
            if (menu.HoveredEdition is { } edition)
            {
                font.DrawCentered(batch, edition.ReleaseHint, 128, 46, TitleColor);
                font.DrawCentered(batch, edition.FormatHint, 128, 57, TextColor);
                font.DrawCentered(batch, edition.HashHint, 128, 68, MutedColor);
                // Any availability value other than Ready or FoundInFolder falls through to the
                // "put in folder" advice. The colour depends only on IsAvailable.
                var status = edition.Availability switch
                {
                    EditionAvailability.Ready => "CACHED - READY TO PLAY",
                    EditionAvailability.FoundInFolder => "FOUND IN FOLDER - READY TO EXTRACT",
                    _ => "PUT IN GAME/ROMS FOLDER OR BROWSE",
                };
                font.DrawCentered(
                    batch,
                    status,
                    128,
                    82,
                    edition.IsAvailable ? TitleColor : ErrorColor);
            }
            else
            {
                font.DrawCentered(batch, "AUTO-SCANS GAME & ROMS\\ FOLDER", 128, 46, TitleColor);
                font.DrawCentered(batch, "ORIGINAL: 16 KB .ROM/.ZIP (15 LVL)", 128, 58, TextColor);
                font.DrawCentered(batch, "EXPANDED: 720 KB .DSK/.ZIP (60 LVL)", 128, 69, TextColor);
                font.DrawCentered(batch, "SAVE STATES ARE SEPARATE PER EDITION", 128, 82, MutedColor);
            }
        }

        // The rows are drawn last so their highlight sits on top of the panel and the info box.
        var bounds = StartupItemBounds(menu);
        var items = menu.Items;
        for (var i = 0; i < items.Count; i++)
        {
            DrawMenuRow(batch, font, bounds[i], items[i].Label, i == menu.SelectedIndex);
        }
    }

    /// <summary>
    /// Ready screen: a black backdrop, the logo or a text fallback, the edition caption between two
    /// rules, the centred item labels and a footer.
    /// </summary>
    private static void DrawReady(
        SpriteBatch batch,
        PixelFont font,
        StartupMenuController menu,
        StartupArt art)
    {
        batch.Draw(font.Pixel, new Rectangle(0, 0, 256, 192), Color.Black);
        const int logoHeight = 78;
        const int logoTop = 6;
        if (art.Logo is not null)
        {
            // The logo is clamped to 78 px and centred vertically in its band. A 60 px source
            // gives top = 6 + 9 = 15. The source rectangle always starts at x = 8 and spans 240
            // px, taken from LogoSource.Y.
            var height = Math.Min(logoHeight, art.LogoSource.Height);
            var top = logoTop + (logoHeight - height) / 2;
            batch.Draw(
                art.Logo,
                new Rectangle(8, top, 240, height),
                new Rectangle(8, art.LogoSource.Y, 240, height),
                Color.White);
        }
        else
        {
            font.DrawCentered(batch, "KING'S VALLEY I", 128, 34, TitleColor);
            font.DrawCentered(batch, "INDEPENDENT REMAKE", 128, 46, MutedColor);
        }

        Outline(batch, font.Pixel, new Rectangle(3, 1, 250, 190), Border * 0.55f);
        var edition = string.IsNullOrWhiteSpace(menu.ReadyEdition)
            ? "READY TO PLAY"
            : menu.ReadyEdition.ToUpperInvariant();
        // The rules frame the caption with an 8 px gap on each side. The left rule spans 16..120 -
        // w/2 and the right rule spans 136 + w/2..240. With w = 80 that gives 16..80 and 176..240.
        var editionWidth = PixelFont.MeasureWidth(edition);
        const int editionY = ReadyItemsTop - 12;
        batch.Draw(
            font.Pixel,
            new Rectangle(16, editionY, 128 - editionWidth / 2 - 24, 1),
            Border * 0.5f);
        batch.Draw(
            font.Pixel,
            new Rectangle(128 + editionWidth / 2 + 8, editionY, 128 - editionWidth / 2 - 24, 1),
            Border * 0.5f);
        font.DrawCentered(batch, edition, 128, editionY - 3, TitleColor);

        var bounds = StartupItemBounds(menu);
        var items = menu.Items;
        // A non-negative StartFrames turns on blinking that toggles every 4 frames. Frames 4 to 7,
        // 12 to 15 and so on hide the selected label. A negative value turns blinking off.
        var blink = art.StartFrames >= 0 && art.StartFrames / 4 % 2 == 1;
        for (var i = 0; i < items.Count; i++)
        {
            var rect = bounds[i];
            var selected = i == menu.SelectedIndex;
            // Labels are centred on x = 128 by measuring their text, not from the row rectangle.
            var labelX = 128 - PixelFont.MeasureWidth(items[i].Label) / 2;
            if (selected)
            {
                batch.Draw(font.Pixel, rect, SelectedBg * 0.85f);
                batch.Draw(font.Pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), Border * 0.35f);
                batch.Draw(font.Pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), Border * 0.35f);
                // When no start countdown is running, the pointer shifts 1 px right for 16 frames
                // out of every 32. During the countdown it stays still.
                var pulse = art.StartFrames >= 0 ? 0 : art.Frame / 16 % 2;
                DrawPointer(batch, font.Pixel, labelX - 12 + pulse, rect.Y + 1, TitleColor);
                if (blink)
                {
                    // Only the selected label is skipped while blinking. Its highlight bars and
                    // pointer are still drawn.
                    continue;
                }
            }

            font.DrawString(batch, items[i].Label, labelX, rect.Y + 2, selected ? TitleColor : TextColor);
        }

        // The footer hint sits at ReadyItemsBottom, just under the last row that the 66 px spacing
        // limit allows.
        font.DrawCentered(batch, "ENTER / A: SELECT    ESC IN GAME: MENU", 128, ReadyItemsBottom, MutedColor);
    }

    /// <summary>
    /// Draws the pointer glyph with its top row at y - 1.
    /// </summary>
    internal static void DrawPointer(
        SpriteBatch batch,
        Texture2D pixel,
        int x,
        int y,
        Color color)
    {
        for (var row = 0; row < Pointer.Length; row++)
        {
            // draw each row as one run of solid pixels
            var firstEmpty = Pointer[row].IndexOf('.');
            // Only the leading '#' characters count, since the run ends at the first '.'. The rows
            // of the glyph form a right-pointing triangle 5 px wide and 9 px tall.
            var run = firstEmpty < 0 ? Pointer[row].Length : firstEmpty;
            batch.Draw(pixel, new Rectangle(x, y - 1 + row, run, 1), color);
        }
    }

    /// <summary>
    /// A 1 px frame with no fill, used on the Ready screen where the backdrop is already drawn.
    /// </summary>
    private static void Outline(SpriteBatch batch, Texture2D pixel, Rectangle rect, Color color)
    {
        batch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
        batch.Draw(pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
    }

    /// <summary>
    /// The lines are drawn at an 11 px pitch from y. The empty string leaves a blank gap before the
    /// controls.
    /// </summary>
    private static void DrawGuideLines(SpriteBatch batch, PixelFont font, int y)
    {
        string[] lines =
        [
            "ORIG: KING'S VALLEY 1985 RC-727",
            "  16384B .ROM/.ZIP SHA1 DDA0/BBBB",
            "EXP: KONAMI GAME COLL VOL.1 DISK2",
            "  737280B .DSK/.ZIP SHA1 906F91A8",
            "PUT FILES IN GAME OR ROMS\\ FOLDER",
            "",
            "ARROWS: MOVE/STAIRS  SPACE: JUMP",
            "ESC: PAUSE / SAVE STATES",
            "F1 IN GAME: FULL HELP",
        ];
        for (var i = 0; i < lines.Length; i++)
        {
            font.DrawCentered(
                batch,
                lines[i],
                128,
                y + i * 11,
                i is 0 or 2 ? TitleColor : TextColor);
        }
    }

    /// <summary>
    /// A single menu row: the selected row gets a filled highlight and a pointer 4 px in from its
    /// left edge, and the label is centred in the rectangle.
    /// </summary>
    internal static void DrawMenuRow(
        SpriteBatch batch,
        PixelFont font,
        Rectangle rect,
        string label,
        bool selected)
    {
        if (selected)
        {
            batch.Draw(font.Pixel, rect, SelectedBg);
            DrawPointer(batch, font.Pixel, rect.X + 4, rect.Y + 2, TitleColor);
        }

        font.DrawCentered(
            batch,
            label,
            rect.X + rect.Width / 2,
            rect.Y + 2,
            selected ? TitleColor : TextColor);
    }

    /// <summary>
    /// The fill is drawn first so the four 1 px border strips land on top of its edges.
    /// </summary>
    internal static void DrawBox(
        SpriteBatch batch,
        Texture2D pixel,
        Rectangle rect,
        Color fill,
        Color border)
    {
        batch.Draw(pixel, rect, fill);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), border);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), border);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), border);
        batch.Draw(pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), border);
    }

    /// <summary>
    /// Greedy word wrap on spaces only. Repeated spaces collapse because empty entries are removed.
    /// Null or whitespace input yields no lines. A word longer than maxChars is emitted on its own
    /// line, not split. With maxChars 10, "UNABLE TO READ FILE" yields "UNABLE TO" and "READ FILE".
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = "";
        foreach (var word in words)
        {
            if (current.Length == 0)
            {
                current = word;
            }
            else if (current.Length + 1 + word.Length <= maxChars)
            {
                current += " " + word;
            }
            else
            {
                yield return current;
                current = word;
            }
        }

        // Emits the last partial line, which the loop never yields itself.
        if (current.Length > 0)
        {
            yield return current;
        }
    }
}
