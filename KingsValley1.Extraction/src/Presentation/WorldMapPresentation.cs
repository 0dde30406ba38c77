/*
 * Loads the captured world-map screens named by a passed audit manifest and checks each page's
 * VRAM and register dumps against recorded SHA-256 hashes. The expanded disk yields four pages
 * read from per-page files; any other source yields one page whose hashes sit on the manifest
 * root.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KingsValley1.Extraction.Disks;

namespace KingsValley1.Extraction.Presentation;

public sealed record WorldMapPage(byte[] Vram, byte[] Registers);

public sealed record WorldMapPresentation(WorldMapPage[] Pages, int GoalMusicGateCall)
{
    /// <summary>
    /// Vram and Registers are shorthand for the first page.
    /// </summary>
    public byte[] Vram=>Pages[0].Vram;
    public byte[] Registers=>Pages[0].Registers;
    public WorldMapPage Page(int index)=>Pages[index];

    public static WorldMapPresentation Load(string directory,string sourceSha1)
    {
        using var document=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory,"world-map-audit.json")));
        var root=document.RootElement;
        // Unlike the capture file manifest, this check needs the source SHA-1 to match exactly,
        // including letter case.
        if(!root.GetProperty("Passed").GetBoolean()||root.GetProperty("SourceSha1").GetString()!=sourceSha1)
            throw new InvalidDataException("The native world-map capture does not match this image.");
        int gate=root.GetProperty("GoalMusicGateCall").GetInt32();
        // GoalMusicGateCall must be positive and the goal position check must have passed.
        if(gate<=0||!root.GetProperty("GoalPositionPassed").GetBoolean())
            throw new InvalidDataException("Native GOAL map data is incomplete.");

        WorldMapPage LoadPage(string vramFile,string regFile,JsonElement entry)
        {
            var vram=File.ReadAllBytes(Path.Combine(directory,vramFile));
            var regs=File.ReadAllBytes(Path.Combine(directory,regFile));
            // Each page needs exactly 0x4000 bytes of VRAM and 8 register bytes, and both hashes
            // come from the manifest entry passed in.
            if(vram.Length!=0x4000||regs.Length!=8||
                !Convert.ToHexString(SHA256.HashData(vram)).Equals(entry.GetProperty("VramSha256").GetString(),StringComparison.OrdinalIgnoreCase)||
                !Convert.ToHexString(SHA256.HashData(regs)).Equals(entry.GetProperty("RegistersSha256").GetString(),StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Native world-map capture integrity failed.");
            return new WorldMapPage(vram,regs);
        }

        if(sourceSha1==ExpandedDisk.Sha1)
        {
            var entries=root.GetProperty("Pages").EnumerateArray().ToArray();
            if(entries.Length!=4) throw new InvalidDataException("Expanded world-map capture must contain four map pages.");
            var pages=new WorldMapPage[4];
            for(int i=0;i<4;i++)
            {
                // Entries must list pages 1 to 4 in order; page 3, for example, loads
                // world-map-page-03.vram.bin and world-map-page-03.registers.bin.
                if(entries[i].GetProperty("Page").GetInt32()!=i+1) throw new InvalidDataException("Expanded world-map page order is invalid.");
                pages[i]=LoadPage($"world-map-page-{i+1:D2}.vram.bin",$"world-map-page-{i+1:D2}.registers.bin",entries[i]);
            }
            return new WorldMapPresentation(pages,gate);
        }

        return new WorldMapPresentation([LoadPage("world-map.vram.bin","world-map.registers.bin",root)],gate);
    }
}
