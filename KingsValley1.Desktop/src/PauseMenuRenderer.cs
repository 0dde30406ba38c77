/*
 * Lays out and paints the pause menu in 256x192 menu space. ItemBounds maps each menu item to a
 * rectangle according to the controller's phase. Draw takes its row positions from ItemBounds, so
 * the two never disagree. Draw paints a dimmed backdrop, a header with pyramid and score, the slot
 * cards when the phase shows them, a phase heading, the rows, an optional toast and a key hint.
 * Slot summaries come from the context and may be absent.
 */
using KingsValley1.Bootstrap;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace KingsValley1.Desktop;

/// <summary>
/// Draws the pause menu over the scene in MenuRenderer's style: three save-slot cards with their
/// thumbnails, the GAME and APP commands side by side below them, and the slot actions, options
/// and confirmations in their phases. The bounds it gives are the ones it draws, in 256x192 pixels.
/// </summary>
internal static class PauseMenuRenderer
{
    /// <summary>
    /// Cards span y 26 to 82. The two command columns start at y 106 with 12-pixel rows.
    /// </summary>
    private const int CardTop = 26, CardWidth = 72, CardHeight = 56, RowsTop = 106, RowHeight = 12;
    private static readonly Color IconBox = new(0x0E, 0x11, 0x1E);

    /// <summary>
    /// Slots are 1-based. Cards are 72 wide with 6-pixel gaps from x 14, so slot 1 spans 14-85,
    /// slot 2 spans 92-163 and slot 3 spans 170-241, leaving 14 pixels on each side.
    /// </summary>
    public static Rectangle CardRect(int slot) => new(14 + (slot - 1) * (CardWidth + 6), CardTop, CardWidth, CardHeight);

    public static Rectangle ThumbnailRect(int slot)
    {
        var card = CardRect(slot);
        // The 4-pixel inset fills the card's width exactly (72-8=64) and leaves 4 pixels under the
        // thumbnail (56-4-48).
        return new(card.X + 4, card.Y + 4, 64, 48);
    }

    /// <summary>The cards show on the main page and while a slot is being acted on.</summary>
    public static bool ShowsThumbnails(SystemMenuController menu) =>
        menu.Phase is SystemMenuPhase.Main or SystemMenuPhase.SlotActions or SystemMenuPhase.ConfirmDeleteSlot;

    /// <summary>One rectangle per row of menu.Items(context), in the same order.</summary>
    public static Rectangle[] ItemBounds(SystemMenuController menu, SystemMenuContext context)
    {
        var items = menu.Items(context);
        var bounds = new Rectangle[items.Count];
        // Separate counters stack GAME and APP rows in their own columns in item order. For
        // example, the third App item lands at y 106+2*12=130.
        int game = 0, app = 0;
        for (int i = 0; i < items.Count; i++)
            bounds[i] = menu.Phase switch
            {
                // The SAVE STATE row is the chosen slot's card.
                SystemMenuPhase.Main when items[i].Section == MenuSection.SaveState => CardRect(menu.SelectedSaveSlot),
                SystemMenuPhase.Main when items[i].Section == MenuSection.App => new(130, RowsTop + app++ * RowHeight, 118, RowHeight),
                SystemMenuPhase.Main => new(8, RowsTop + game++ * RowHeight, 118, RowHeight),
                SystemMenuPhase.Options => new(24, 38 + i * 14, 208, RowHeight),
                SystemMenuPhase.SlotActions or SystemMenuPhase.ConfirmDeleteSlot => new(64, 116 + i * 13, 128, RowHeight),
                _ => new(64, 96 + i * 14, 128, RowHeight),
            };
        return bounds;
    }

    /// <summary>
    /// Must be called between SpriteBatch Begin and End. It only draws and leaves the controller
    /// unchanged.
    /// </summary>
    public static void Draw(SpriteBatch batch, PixelFont font, SystemMenuController menu, SystemMenuContext context, PauseInfo info)
    {
        var pixel = font.Pixel;
        batch.Draw(pixel, new Rectangle(0, 0, PauseMenu.Width, PauseMenu.Height), MenuRenderer.Bg * 0.75f);
        MenuRenderer.DrawBox(batch, pixel, new Rectangle(2, 2, PauseMenu.Width - 4, PauseMenu.Height - 4), MenuRenderer.Panel * 0.9f, MenuRenderer.Border);
        font.DrawString(batch, "PAUSED", 8, 7, MenuRenderer.TitleColor);
        // Pyramid is held 0-based and shown 1-based in two digits, with the score in six. For
        // example, pyramid 0 with score 1234 gives "PYR 01  001234", right-aligned 8 pixels from
        // the edge.
        var standing = $"PYR {info.Pyramid + 1:00}  {info.Score:000000}";
        font.DrawString(batch, standing, PauseMenu.Width - 8 - PixelFont.MeasureWidth(standing), 7, MenuRenderer.TextColor);
        font.DrawCentered(batch, info.EditionName.ToUpperInvariant(), 128, 16, MenuRenderer.MutedColor);

        var items = menu.Items(context);
        var bounds = ItemBounds(menu, context);
        if (ShowsThumbnails(menu)) DrawCards(batch, font, menu, context);
        switch (menu.Phase)
        {
            case SystemMenuPhase.Main:
                break;
            case SystemMenuPhase.Options:
                font.DrawCentered(batch, "OPTIONS", 128, 26, MenuRenderer.TitleColor);
                break;
            case SystemMenuPhase.SlotActions:
                font.DrawCentered(batch, $"SLOT {menu.SelectedSaveSlot}", 128, 104, MenuRenderer.TitleColor);
                break;
            default:
                // The confirmation prompt sits 13 pixels above the first row, or at y 80 when
                // there are no rows.
                font.DrawCentered(batch, menu.ConfirmPrompt, 128, bounds.Length > 0 ? bounds[0].Y - 13 : 80, MenuRenderer.TitleColor);
                break;
        }
        // In Main the SAVE STATE item is drawn as its card, so it gets no text row.
        for (int i = 0; i < items.Count; i++)
            if (menu.Phase != SystemMenuPhase.Main || items[i].Section != MenuSection.SaveState)
                MenuRenderer.DrawMenuRow(batch, font, bounds[i], items[i].Label, i == menu.SelectedIndex);

        if (!string.IsNullOrEmpty(info.Toast))
            font.DrawCentered(batch, info.Toast.ToUpperInvariant(), 128, 170, MenuRenderer.TitleColor);
        // The code treats index 0 in Main as the save-slot card, the only place where left and
        // right change slots.
        font.DrawCentered(batch, menu.Phase == SystemMenuPhase.Main && menu.SelectedIndex == 0
            ? "< > SLOT   ENTER: SAVE / LOAD" : "ARROWS MOVE  ENTER SELECT  ESC BACK", 128, 181, MenuRenderer.MutedColor);
    }

    /// <summary>The cards and the line under each; the chosen slot is framed, brightest while its row is selected.</summary>
    private static void DrawCards(SpriteBatch batch, PixelFont font, SystemMenuController menu, SystemMenuContext context)
    {
        for (int slot = 1; slot <= 3; slot++)
        {
            var card = CardRect(slot);
            bool chosen = slot == menu.SelectedSaveSlot;
            // The brightest frame appears only when the chosen slot's row is selected. Otherwise
            // the chosen slot gets the border colour and the others a half-faded muted frame.
            bool selected = chosen && menu.Phase == SystemMenuPhase.Main && menu.SelectedIndex == 0;
            MenuRenderer.DrawBox(batch, font.Pixel, card, selected ? MenuRenderer.SelectedBg : IconBox,
                selected ? MenuRenderer.TitleColor : chosen ? MenuRenderer.Border : MenuRenderer.MutedColor * 0.5f);
            var thumbnail = ThumbnailRect(slot);
            // A null Slots array, or one shorter than the slot number, shows that slot as EMPTY.
            var summary = context.Slots is { } slots && slot <= slots.Length ? slots[slot - 1] : null;
            if (summary is not { Exists: true })
                font.DrawCentered(batch, "EMPTY", thumbnail.Center.X, thumbnail.Center.Y - 3, MenuRenderer.MutedColor);
            font.DrawCentered(batch, $"SLOT {slot}", card.Center.X, card.Bottom + 3, chosen ? MenuRenderer.TitleColor : MenuRenderer.TextColor);
            if (summary is { Exists: true })
                font.DrawCentered(batch, $"P{summary.Pyramid + 1:00} {summary.Score:000000}", card.Center.X, card.Bottom + 12, MenuRenderer.MutedColor);
        }
    }
}
