/*
 * One byte per thumbnail pixel, classing what a map spot holds; Outside is zero.
 */
namespace KingsValley1.Editor;

public enum ThumbnailPixel : byte
{
    Outside, Empty, Stair, Soft, Wall, Mechanism, Tool, Mummy, Gem, Door,
}
