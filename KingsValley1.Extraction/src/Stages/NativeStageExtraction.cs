/*
 * Decodes stage records from a 16 KiB cartridge image whose bytes sit at addresses 0x4000 to
 * 0x7FFF. Extract hashes the image to pick a pointer-table address, then reads 15 stage pointers
 * and 4 half-map base addresses from it. Each stage is decoded up to the next higher stage
 * pointer, or up to the table itself for the highest one. Decode reads its fields in a fixed order
 * through a reader that stops at that boundary: half-map descriptors, then four door slots, then
 * seven counted object groups. Extract rejects a stage whose decoded end differs from its
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Linq;

namespace KingsValley1.Extraction.Stages;

public sealed record NativeStage(int Address,int EndAddress,int Width,int[] HalfMapDescriptors,int[][] Terrain,NativeDoor[] Doors,NativeObject[] Objects);
public sealed record NativeStageInventory(string SourceSha1,int PointerTableAddress,string Validation,NativeStage[] Stages);

public static class NativeStageDecoder
{
    public static NativeStage Decode(byte[] image,int address,int endExclusive,IReadOnlyList<ushort> halfMapAddresses)
    {
        if(image.Length!=0x4000||address<0x4000||endExclusive>0x8000||address>=endExclusive||halfMapAddresses.Count!=4)throw new InvalidDataException("Invalid cartridge or stage bounds.");
        var r=new Reader(image,address,endExclusive);var descriptors=new List<int>();
        // The high nibble selects one of four half-map bases, and bank 3 ends the list. So there
        // are at most four descriptors, each adding 16 columns: descriptors 0x12 and 0x30 give a
        // width of 32.
        for(var i=0;i<4;i++){var d=r.Read();if(d>>4>3)throw new InvalidDataException("Invalid half-map bank.");descriptors.Add(d);if(d>>4==3)break;}
        if(descriptors[^1]>>4!=3)throw new InvalidDataException("Missing final half-map descriptor.");
        var width=descriptors.Count*16;var terrain=Enumerable.Range(0,22).Select(_=>new int[width]).ToArray();
        for(var b=0;b<descriptors.Count;b++){
            // The low nibble picks a 44-byte block, which is 22 rows of 2 bytes with one bit per
            // column.
            var d=descriptors[b];var p=halfMapAddresses[d>>4]+(d&15)*44;if(p<0x4000||p+44>0x8000)throw new InvalidDataException("Half-map points outside the cartridge.");
            // Bits are read most significant first within each row's two bytes. Column 9 reads the
            // second byte with mask 0x40, and a set bit becomes tile 18.
            for(var row=0;row<22;row++)for(var col=0;col<16;col++)terrain[row][b*16+col]=(image[p-0x4000+row*2+col/8]&(0x80>>col%8))==0?0:18;
        }
        var doors=new List<NativeDoor>();
        // A first byte of 255 marks an empty slot and uses only one byte. Other slots use three
        // bytes, and their x byte is split into high and low nibbles.
        for(var i=0;i<4;i++){var d=r.Read();if(d==255)doors.Add(new NativeDoor(i,false,[255],null,null,null));else{var y=r.Read();var x=r.Read();doors.Add(new NativeDoor(i,true,[d,y,x],Position(d,y,0),x>>4,x&15));}}
        var objects=new List<NativeObject>();
        // Each tuple gives the record length, the positions of y and packed x inside a record, and
        // the shift for the room bit. Every group starts with its own count byte.
        foreach(var(kind,length,y,x,roomShift) in new(string,int,int,int,int)[]{("mummy",3,0,1,0),("gem",3,1,2,0),("knife",2,0,1,0),("pickaxe",2,0,1,0),("rotatingDoor",3,1,2,2),("trapWall",2,0,1,0),("stair",2,0,1,1)}){
            var count=r.Read();
            for(var i=0;i<count;i++){var data=Enumerable.Range(0,length).Select(_=>r.Read()).ToArray();objects.Add(new(kind,data,Position(data[y],data[x],roomShift)));}
        }
        return new(address,r.Address,width,descriptors.ToArray(),terrain,doors.ToArray(),objects.ToArray());
    }
    /// <summary>
    /// For example, packedX 0x4D with shift 0 gives x 0x48 and room 1.
    /// </summary>
    private static NativePosition Position(int y,int packedX,int roomShift)=>new(y,packedX&0xf8,packedX>>roomShift&1);
    /// <summary>
    /// Address is absolute, so 0x4000 is subtracted to index the image.
    /// </summary>
    private sealed class Reader(byte[] image,int start,int end){public int Address{get;private set;}=start;public int Read(){if(Address>=end)throw new InvalidDataException("Stage data exceeds its declared boundary.");return image[Address++-0x4000];}}
}

public static class NativeStageExtractor
{
    // Exact pointer-table profiles measured from the preserved cartridge images.
    public static NativeStageInventory Extract(byte[] image)
    {
        var sha=Convert.ToHexString(SHA1.HashData(image)).ToLowerInvariant();
        var table = sha switch {
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or "a4383f789482a9e868a9f136aa722129673c2a81"=>0x6d70,
            "bbbb29b2b4e627e874107faed8445843380b0414"=>0x6d68,
            _=>throw new InvalidDataException("No measured stage-table profile exists for this cartridge hash.")};
        if(image.Length!=0x4000)throw new InvalidDataException("The measured profile requires a 16 KiB cartridge.");
        ushort Word(int address)=>BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(address-0x4000,2));
        var pointers=Enumerable.Range(0,15).Select(i=>(int)Word(table+i*2)).ToArray();
        // The half-map bases follow the 15 two-byte stage pointers, which start at table+30.
        var halfMaps=Enumerable.Range(0,4).Select(i=>Word(table+30+i*2)).ToArray();
        if(pointers.Distinct().Count()!=15||pointers.Any(p=>p<0x4000||p>=0x8000))throw new InvalidDataException("Invalid pyramid pointer inventory.");
        var stages=pointers.Select(address=>{
            // This is null for the highest pointer, so that stage ends at the table.
            var nextBoundary=pointers.Where(p=>p>address).Cast<int?>().Min();
            var stage=NativeStageDecoder.Decode(image,address,nextBoundary??table,halfMaps);
            if(nextBoundary is {} end&&stage.EndAddress!=end)throw new InvalidDataException("Decoded stage length does not match the next data boundary.");
            return stage;
        }).ToArray();
        return new(sha,table,"Structural extraction only; independent reference comparison remains pending.",stages);
    }
}
