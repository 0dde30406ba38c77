/*
 * Turns a tile dictionary into [x, y, pattern] arrays sorted by row and then column, and rebuilds
 * a dictionary from such arrays.
 */
using System.Text.Json;
namespace KingsValley1.Extraction.Gameplay;
internal static class VisualTileCodec
{
    public static int[][] Encode(IReadOnlyDictionary<(int X,int Y),byte> tiles)
        { return tiles.OrderBy(t=>t.Key.Y).ThenBy(t=>t.Key.X).Select(t=>new[]{t.Key.X,t.Key.Y,t.Value}).ToArray(); }
    public static void Decode(int[][] encoded,Dictionary<(int X,int Y),byte> target)
    {
        // The target is emptied first; a repeated coordinate keeps its last pattern, cast to a
        // byte.
        target.Clear();
        foreach(int[] e in encoded)
        {
            if(e.Length!=3)throw new InvalidDataException("A visual tile entry needs x, y and pattern.");
            target[(e[0],e[1])]=(byte)e[2];
        }
    }
}
