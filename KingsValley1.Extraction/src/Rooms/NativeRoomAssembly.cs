using System.Collections.Generic;
using System.Linq;

namespace KingsValley1.Extraction.Rooms;

/// <summary>A map-tile cell decoded from a measured level object.</summary>
public sealed record NativeTileCell(int X, int Y, int MapId);

/// <summary>One native object's visible map-tile occupancy.</summary>
public sealed record NativeTileLayer(int ObjectIndex, string Kind, NativeTileCell[] Cells);

/// <summary>A room assembly of a background and object tile layers from native data.</summary>
public sealed record NativeRoomAssembly(int[][] Background, NativeTileLayer[] Layers)
{
    public int[][] Compose(IReadOnlySet<int>? hiddenObjects=null)
    {
        // This copies the background, so Background itself is left unchanged.
        var composed=Background.Select(row=>row.ToArray()).ToArray();
        foreach(var layer in Layers)
        {
            if(hiddenObjects?.Contains(layer.ObjectIndex)==true)continue;
            // Later layers overwrite earlier ones. A cell outside the background throws.
            foreach(var cell in layer.Cells)composed[cell.Y][cell.X]=cell.MapId;
        }
        return composed;
    }
}
