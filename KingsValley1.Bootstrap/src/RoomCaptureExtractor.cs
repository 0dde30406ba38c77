/*
 * Runs the cartridge image in the MiniMsx emulator until it reaches a fixed memory state, then
 * saves its sprite tables. For each pyramid it calls native setup, render and background routines
 * and compares the emulator's map bytes with the maps from NativeRoomAssembler. It then renders
 * each 32-column page natively and rebuilds the same page with NativeRoomRenderer to compare
 * decoded SCREEN 2 pixels. Binary, JSON and RGB outputs go into the output directory, and an audit
 * with SHA-256 hashes of those files is written before a failure throws.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;
using KingsValley1.Extraction.Rooms;
using KingsValley1.Extraction.Stages;
namespace KingsValley1.Bootstrap;
/// <summary>
/// Static entry point; the only state is the single MiniMsx instance that Extract reuses across
/// every pyramid and page.
/// </summary>
public static class RoomCaptureExtractor
{
    /// <summary>
    /// Files are written even when comparisons fail; the exception only comes after room-audit.json
    /// is written.
    /// </summary>
    public static void Extract(byte[] image,string output,Action<string>? log=null,bool includeReviews=false)
    {
        Directory.CreateDirectory(output);
        NativeStageInventory inventory=NativeStageExtractor.Extract(image);
        // The source SHA-1 picks one of two fixed sets of routine addresses; any other image uses
        // the second set.
        bool firstCartridge=inventory.SourceSha1=="bbbb29b2b4e627e874107faed8445843380b0414";
        ushort setupAddress=firstCartridge?(ushort)0x4fc9:(ushort)0x4fee;
        ushort render=firstCartridge?(ushort)0x6a90:(ushort)0x6aa3;
        ushort backgroundAddress=firstCartridge?(ushort)0x57da:(ushort)0x57ff;
        ushort tileUpdateAddress=firstCartridge?(ushort)0x5d31:(ushort)0x5d54;
        var tileTable=NativeRoomRenderer.ReadTileTable(image);
        var msx=new MiniMsx(image) { CapturePsg=false,CaptureScc=false };msx.Boot(200_000);
        // Runs 901 frames of 30,000 cycles each and holds the key given by (8,0) only for frames
        // 420 to 479, which is 60 frames.
        for(int i=0;i<=900;i++){msx.PressKey(8,0,i>=420&&i<480);msx.Frame(30_000);}msx.ReleaseAllKeys();
        // All three bytes must match or nothing past the sprite capture is done.
        if(msx.Memory(0xe000)!=5||msx.Memory(0xe054)!=1||msx.Memory(0xe053)!=1)
            throw new InvalidDataException("The cartridge did not reach the verified living first-stage capture gate.");
        // Register 5 bits 0–6 give the sprite attribute table in 128-byte steps (0x36 gives
        // 0x1B00), and register 6 bits 0–2 give the sprite patterns in 2 KB steps.
        int satAddress=(msx.VdpRegisters[5]&0x7f)<<7;int patternAddress=(msx.VdpRegisters[6]&0x07)<<11;
        File.WriteAllBytes(Path.Combine(output,"first-room-native-sat.bin"),msx.Vram[satAddress..(satAddress+128)]);
        File.WriteAllBytes(Path.Combine(output,"first-room-native-sprite-patterns.bin"),msx.Vram[patternAddress..(patternAddress+2048)]);
        File.WriteAllBytes(Path.Combine(output,"first-room-native-sprites.indices.bin"),Tms9918.DecodeSprites(msx.Vram,msx.VdpRegisters,true));
        var results=new List<object>();int failures=0;
        for(int pyramid=0;pyramid<inventory.Stages.Length;pyramid++)
        {
            log?.Invoke($"Preparing pyramid {pyramid+1} of {inventory.Stages.Length}.");
            // These two writes must come before the setup call; the pyramid number is stored
            // 1-based.
            msx.Write(0xE000,4);msx.Write(0xE055,(byte)(pyramid+1));
            msx.CallRoutine(setupAddress);msx.CallRoutine(render);
            var platformRoom=NativeRoomAssembler.Assemble(inventory.Stages[pyramid],false);
            var platformIndices=platformRoom.Compose();
            int platformCells=0;var examples=new List<object>();
            for(int row=1;row<=22;row++)for(int column=0;column<inventory.Stages[pyramid].Width;column++)
            {
                // Map row r, column c is at 0xE700 + r*96 + c, so rows are 96 bytes apart; at most
                // 12 mismatches are kept as examples.
                if(msx.Memory((ushort)(0xE700+row*96+column))!=platformIndices[row][column])
                {platformCells++;if(examples.Count<12)examples.Add(new{column,row,native=msx.Memory((ushort)(0xE700+row*96+column)),model=platformIndices[row][column]});}
            }
            msx.CallRoutine(backgroundAddress);
            var room=NativeRoomAssembler.Assemble(inventory.Stages[pyramid]);
            var indices=room.Compose();
            int roomCells=0;
            for(int row=1;row<=22;row++)for(int column=0;column<inventory.Stages[pyramid].Width;column++)
                if(msx.Memory((ushort)(0xE700+row*96+column))!=indices[row][column])roomCells++;
            // A width of 64 gives pages 0 and 1, with tile updates from 0xE760 and 0xE780; 0xE760
            // is row 1, column 0 of the map.
            for(int page=0;page<inventory.Stages[pyramid].Width/32;page++)
            {
                msx.CallRoutine(tileUpdateAddress,0,0,(ushort)(0xE760+page*32),0,500_000);
                // The range slices copy the first 16 KB of VRAM and the first eight registers, so
                // the native page and every rebuild share one snapshot.
                byte[] nativeVram=msx.Vram[..0x4000],nativeRegisters=msx.VdpRegisters[..8];
                var rebuilt=NativeRoomRenderer.BuildVram(nativeVram,nativeRegisters,indices,page,tileTable);
                var nativePixels=Tms9918.DecodeScreen2(nativeVram,nativeRegisters,true);
                var rebuiltPixels=Tms9918.DecodeScreen2(rebuilt,nativeRegisters,true);
                int differences=nativePixels.Where((value,i)=>value!=rebuiltPixels[i]).Count();
                // Map mismatches are counted per pyramid but added per page, so one bad pyramid of
                // width 64 adds two failures.
                if(differences!=0||platformCells!=0||roomCells!=0)failures++;
                string prefix=$"pyramid-{pyramid+1:D2}-room-{page:D2}";
                File.WriteAllBytes(Path.Combine(output,$"{prefix}.vram.bin"),rebuilt);
                File.WriteAllBytes(Path.Combine(output,$"{prefix}.registers.bin"),nativeRegisters);
                // The clean image uses the platform-only room's Background layer instead of the
                // full composed room.
                var cleanVram=NativeRoomRenderer.BuildVram(nativeVram,nativeRegisters,platformRoom.Background,page,tileTable);
                File.WriteAllBytes(Path.Combine(output,$"{prefix}-clean.vram.bin"),cleanVram);
                File.WriteAllText(Path.Combine(output,$"{prefix}-layers.json"),JsonSerializer.Serialize(room.Layers));
                // Review RGB dumps are made only for the first page of the first pyramid.
                if(includeReviews&&pyramid==0&&page==0)
                {
                    var modelWithItems=NativeRoomRenderer.BuildVram(nativeVram,nativeRegisters,room.Compose(),page,tileTable);
                    WriteRgb(Path.Combine(output,"first-room-with-items.rgb"),Tms9918.DecodeScreen2(modelWithItems,nativeRegisters,true));
                    WriteRgb(Path.Combine(output,"first-room-clean.rgb"),Tms9918.DecodeScreen2(cleanVram,nativeRegisters,true));
                    // Array.FindIndex gives the first gem object's index, or -1 when there is
                    // none.
                    int gemObject=Array.FindIndex(inventory.Stages[pyramid].Objects,o=>o.Kind=="gem");
                    var collected=NativeRoomRenderer.BuildVram(nativeVram,nativeRegisters,room.Compose(new HashSet<int>{gemObject}),page,tileTable);
                    WriteRgb(Path.Combine(output,"first-room-gem-collected.rgb"),Tms9918.DecodeScreen2(collected,nativeRegisters,true));
                }
                results.Add(new{Pyramid=pyramid+1,room=page,platformCells,roomCells,MapDifferences=platformCells+roomCells,PixelDifferences=differences,examples});
            }
        }
        // The file list covers whatever the output directory holds at this point, in sorted order,
        // but not a room-audit.json from an earlier run.
        File.WriteAllText(Path.Combine(output,"room-audit.json"),JsonSerializer.Serialize(new
        {
            SourceSha1=inventory.SourceSha1,imageSha256=Convert.ToHexString(SHA256.HashData(image)),Passed=failures==0,
            roomRenderer=render,stageSetup=setupAddress,tileTableReader=tileUpdateAddress,scrollWriter=backgroundAddress,
            Files=Directory.EnumerateFiles(output).Where(path=>Path.GetFileName(path)!="room-audit.json").Order().Select(path=>new
            {File=Path.GetFileName(path),Sha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))}).ToArray(),
            scope="Static native-setup map and SCREEN 2 background comparison inside MiniMsx. Includes native grounded-knife initialization. Actors, exit animation and independent reference validation remain separate.",
            warnings=msx.Warnings,Results=results
        },new JsonSerializerOptions{WriteIndented=true}));
        // The count is of pyramid pages with any map or pixel mismatch.
        if(failures!=0)throw new InvalidDataException($"Native room validation failed in {failures} comparisons.");
        log?.Invoke($"Validated {results.Count} room backgrounds.");
    }
    static void WriteRgb(string path,byte[] indices)
    {
        // Each palette index becomes three bytes, so 2 pixels give 6 bytes in R, G, B order.
        var rgb=new byte[indices.Length*3];
        for(int id=0;id<indices.Length;id++){var color=Tms9918.Palette[indices[id]];rgb[3*id]=color.Item1;rgb[3*id+1]=color.Item2;rgb[3*id+2]=color.Item3;}
        File.WriteAllBytes(path,rgb);
    }
}
