/*
 * Reads a tile-to-pattern lookup from a cartridge image and writes one room's 22 by 32 window of
 * pattern bytes into a copy of a VRAM template. The pointer table offset is chosen only for known
 * image SHA-1 values. BuildVram converts a room number into a starting column for BuildVramAt.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KingsValley1.Extraction.Rooms;

public static class NativeRoomRenderer
{
    public static IReadOnlyDictionary<int,byte> ReadTileTable(byte[] image)
    {
        var sha=CartridgeInspector.Inspect(image).Sha1;
        var source=sha switch
        {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or "a4383f789482a9e868a9f136aa722129673c2a81" => 0x5D8B,
            "bbbb29b2b4e627e874107faed8445843380b0414" => 0x5D68,
            _ => throw new InvalidDataException("No measured tile table exists for this image.")
        };
        // The image covers cartridge addresses 0x4000 to 0x7FFF, so cartridge address a is found
        // at image index a-0x4000.
        if(image.Length!=0x4000)throw new InvalidDataException("Invalid cartridge size.");
        // Group g, entry i becomes key g*16+i, so group 2 entry 3 is key 35.
        int[] counts={2,14,4,3,9,4,16,10,1};
        var table=new Dictionary<int,byte>();
        for(int group=0;group<counts.Length;group++)
        {
            int target=BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(source-0x4000+group*2,2));
            // The pointer and its whole group must lie inside the image.
            if(target<0x4000||target+counts[group]>0x8000)throw new InvalidDataException("Tile group points outside cartridge.");
            for(int i=0;i<counts[group];i++)table.Add(group*16+i,image[target-0x4000+i]);
        }
        return table;
    }

    public static byte[] BuildVram(byte[] template,byte[] registers,int[][] map,int room,IReadOnlyDictionary<int,byte> tileTable)
    {
        // Rooms 0, 1 and 2 start at columns 0, 32 and 64.
        if(room is<0 or>2)throw new InvalidDataException("Invalid native room render input.");
        return BuildVramAt(template,registers,map,room*32,tileTable);
    }

    public static byte[] BuildVramAt(byte[] template,byte[] registers,int[][] map,int firstColumn,IReadOnlyDictionary<int,byte> tileTable)
    {
        if(template.Length<0x4000||registers.Length<8||firstColumn is<0 or>64||map.Length!=24||map.Any(row=>row.Length!=96))
            throw new InvalidDataException("Invalid native room render input.");
        var vram=template[..0x4000].ToArray();
        // The name table base is the low nibble of register 2 times 0x400, so a value of 6 gives
        // 0x1800.
        int layout=(registers[2]&0xF)<<10;
        // Only rows 1 through 22 are written, so rows 0 and 23 keep the template's bytes.
        for(int row=1;row<=22;row++)
        for(int column=0;column<32;column++)
        {
            int id=map[row][firstColumn+column];
            // Every map tile in the window must have an entry in the table, or the render fails.
            if(!tileTable.TryGetValue(id,out var pattern))throw new InvalidDataException("No authentic pattern exists for a map tile.");
            vram[layout+row*32+column]=pattern;
        }
        // Register 5's low seven bits are shifted left by 7, so 0x36 gives 0x1B00.
        int cursor=(registers[5]&0x7F)<<7;
        vram[cursor]=208;
        return vram;
    }
}
