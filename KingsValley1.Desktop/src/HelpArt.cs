/*
 * Immutable record bundling textures for Vick and his tool poses, mummies, gems, tools and two
 * doors.
 */
using Microsoft.Xna.Framework.Graphics;

namespace KingsValley1.Desktop;

internal sealed record HelpArt(
    Texture2D Vick, Texture2D VickKnife, Texture2D VickPickaxe,
    IReadOnlyList<Texture2D> Mummies, Texture2D ExitDoor,
    IReadOnlyList<Texture2D> Gems, Texture2D Knife, Texture2D Pickaxe,
    Texture2D RotatingDoor);
