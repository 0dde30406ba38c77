/*
 * Builds a 24-row by 96-column tile map for a stage by padding its 22 terrain rows with tile 20
 * and stamping gems, pickaxes, rotating doors and staircases onto it. While stamping, it records
 * which object index owns each cell. Owned cells are then grouped into one layer per object, and a
 * template is made where those cells go back to terrain. Knife layers can be appended at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Extraction.Rooms;

public static class NativeRoomAssembler
{
    public const int NativeStride=96,NativeRows=24;

    public static NativeRoomAssembly Assemble(this NativeStage stage,bool initializeKnives=false)
    {
        // The stage must have exactly 22 rows that share a width of 32, 64 or 96 columns.
        if(stage.Terrain.Length!=22||stage.Width is not(32 or 64 or 96)||stage.Terrain.Any(row=>row.Length!=stage.Width))
            throw new InvalidDataException("Invalid native terrain dimensions.");
        // Rows 22 and 23, and any columns past the stage width, stay filled with tile 20.
        var terrain=Enumerable.Range(0,NativeRows).Select(_=>Enumerable.Repeat(20,NativeStride).ToArray()).ToArray();
        for(int row=0;row<22;row++)stage.Terrain[row].CopyTo(terrain[row],0);

        var map=terrain.Select(row=>row.ToArray()).ToArray();
        var owner=Enumerable.Range(0,NativeRows).Select(_=>Enumerable.Repeat(-1,NativeStride).ToArray()).ToArray();
        // Later calls overwrite both the tile and its owner, so overlapping stamps belong to
        // whichever was written last.
        void Set(int x,int y,int id,int objectIndex)
        {
            if(x<0||x>=NativeStride||y<0||y>=NativeRows)throw new InvalidDataException("A native object extends outside the map.");
            map[y][x]=id;owner[y][x]=objectIndex;
        }
        // Kinds are processed in this fixed order, so pickaxes overwrite gems and doors overwrite
        // both where they overlap.
        foreach(var kind in new[]{"gem","pickaxe","rotatingDoor"})
        {
            for(int index=0;index<stage.Objects.Length;index++)
            {
                var obj=stage.Objects[index];
                if(obj.Kind!=kind)continue;
                // Column is room*32 plus X/8, so room 1 with X 40 gives column 37.
                int x=obj.Position.Room*32+obj.Position.X/8,y=obj.Position.Y/8;
                if(kind=="gem")
                {
                    Set(x,y-1,64,index);
                    Set(x-1,y,65,index);
                    // The centre tile is 64 plus the high nibble of the first raw byte, so 0x30
                    // gives 67.
                    Set(x,y,64+(obj.RawBytes[0]>>4),index);
                    Set(x+1,y,66,index);
                }
                else if(kind=="pickaxe")
                {
                    Set(x,y,128,index);
                }
                else
                {
                    // Bits 1 and 2 of the first raw byte give a height of 2 to 5; for example 0x06
                    // gives 3+2=5. Bit 0 of the third byte picks tile pair 80/81 or 82/83.
                    int height=((obj.RawBytes[0]>>1)&3)+2;
                    int id=(obj.RawBytes[2]&1)==0?80:82;
                    for(int row=0;row<height;row++){Set(x,y+row,id,index);Set(x+1,y+row,id+1,index);}
                }
            }
        }

        // Staircase cells take owner -1, so they appear in no layer and remove any object cells
        // they cross from that object's layer.
        foreach(var stair in stage.Objects.Where(obj=>obj.Kind=="stair"))
        {
            int x=stair.Position.Room*32+stair.Position.X/8,y=stair.Position.Y/8;
            bool rising=(stair.RawBytes[1]&1)!=0;
            // Walks one row up per step, moving right when rising and left otherwise, until it
            // reaches a nonzero map cell. That cell gets pair 21/22 (23/24 when rising) and the
            // cells before it get 32/33 (34/35 when rising).
            for(int step=0;;step++)
            {
                if(step>=NativeRows||x<0||x+1>=NativeStride||y<0||y>=NativeRows)throw new InvalidDataException("A staircase does not reach a native endpoint.");
                bool supported=map[y][x]!=0;
                int id=(supported?21:32)+(rising?2:0);
                Set(x,y,id,-1);Set(x+1,y,id+1,-1);
                if(supported)break;
                x+=rising?1:-1;y--;
            }
        }


        // Layers follow object index order, and each layer's cells are listed row by row.
        var layers=new List<NativeTileLayer>();
        for(int index=0;index<stage.Objects.Length;index++)
        {
            var cells=new List<NativeTileCell>();
            for(int y=0;y<NativeRows;y++)
            for(int x=0;x<NativeStride;x++)
                if(owner[y][x]==index)cells.Add(new NativeTileCell(x,y,map[y][x]));
            if(cells.Count>0)layers.Add(new NativeTileLayer(index,stage.Objects[index].Kind,cells.ToArray()));
        }

        // The template keeps staircases but restores terrain under every cell that belongs to a
        // layer.
        var template=map.Select(row=>row.ToArray()).ToArray();
        foreach(var layer in layers)
        foreach(var cell in layer.Cells)template[cell.Y][cell.X]=terrain[cell.Y][cell.X];
        if(initializeKnives)
        for(int index=0;index<stage.Objects.Length;index++)
        {
            var obj=stage.Objects[index];
            if(obj.Kind!="knife")continue;
            int x=obj.Position.Room*32+obj.Position.X/8,y=obj.Position.Y/8;
            if(x<0||x>=NativeStride||y<0||y>=NativeRows)throw new InvalidDataException("A grounded knife lies outside the map.");
            int background=map[y][x];
            // Knife tiles depend on the map beneath them: 33 and 34 become 49 and 50, and anything
            // else becomes 48. Knife cells are not removed from the template.
            int id=background is 33 or 34 ? background+16 : 48;
            layers.Add(new NativeTileLayer(index,"knife",new[]{new NativeTileCell(x,y,id)}));
        }
        return new(template,layers.ToArray());
    }
}
