using System.Linq;

namespace KingsValley1.Extraction.Gameplay;

/// <summary>
/// Immutable profile of the native attract-demo controller script.  Each entry is
/// held until its counter reaches zero and the next key/count pair is selected.
/// </summary>
public sealed record AttractDemoProfile(byte[] Keys,int InitialHold,int Pyramid,int EntryDirection)
{
    /// <summary>
    /// Caps the scan at 512 bytes (256 key/count pairs), so unterminated data stops the search.
    /// </summary>
    private const int MaxKeys=512;

    // LD HL,pyramid/direction ; LD (nn),HL ; LD HL,script pointer ; LD (nn),HL ;
    // LD A,script count ; LD (nn),A
    private static readonly int?[] Signature=
        [0x21,null,null,0x22,null,null,0x21,null,null,
         0x22,null,null,0x3E,null,0x32];

    /// <summary>
    /// Cartridge code runs from 0x4000 with up to 15 pyramids; the disk program is addressed from
    /// 0, allows up to 60 pyramids and tolerates zero counts.
    /// </summary>
    public static AttractDemoProfile FromCartridge(byte[] rom)=>Find(rom,0x4000,15,false);
    public static AttractDemoProfile FromDisk(byte[] program)=>Find(program,0,60,true);

    private static AttractDemoProfile Find(byte[] image,int baseAddress,int maxPyramid,bool disk)
    {
        for(int cursor=0;cursor+Signature.Length<=image.Length;cursor++)
        {
            // Null entries are wildcards for operand bytes.
            if(!Signature.Select((value,index)=>!value.HasValue||image[cursor+index]==value.Value).All(x=>x)) continue;
            // LD HL,nn is little-endian: the low byte is the pyramid and the high byte the entry
            // direction.
            int pyramid=image[cursor+1], direction=image[cursor+2];
            int pointer=image[cursor+7]|(image[cursor+8]<<8), count=image[cursor+13];
            // Direction must be a single bit; a candidate that fails any check is skipped and the
            // scan goes on.
            if(pyramid<1||pyramid>maxPyramid||direction is not (1 or 2 or 4 or 8)||count==0) continue;
            // For example, a cartridge pointer of 0x5000 becomes image offset 0x1000.
            int start=pointer-baseAddress;
            if(start<0||start>=image.Length) continue;

            var keys=new List<byte>();
            for(int p=start;p+1<image.Length&&keys.Count<MaxKeys;p+=2)
            {
                keys.Add(image[p]); keys.Add(image[p+1]);
                if(image[p+1]==0xFF) return new AttractDemoProfile(keys.ToArray(),count,pyramid,direction);
                // On cartridges a zero count rejects the candidate; a key with either top bit set
                // always does.
                if((image[p+1]==0&&!disk)||(image[p]&0xC0)!=0) break;
            }
        }
        throw new InvalidDataException("The native demo controls (SetDemo) were not found.");
    }
}

/// <summary>
/// Replays the demo script one key per call.  Each key is held for its count before the
/// next pair is taken; a count of 0xFF ends the script and keeps the last key.
/// </summary>
public sealed class AttractDemoInput
{
    private AttractDemoProfile _profile;
    private int _hold,_pointer;
    public bool Ended{get;private set;}
    public int Calls{get;private set;}

    public AttractDemoInput(AttractDemoProfile profile){_profile=profile;_hold=profile.InitialHold;}

    public int Next()
    {
        Calls++;
        int key=_profile.Keys[_pointer];
        if(Ended) return key;
        // Wraps at 8 bits, so a disk count of 0 holds its key for 256 calls.
        _hold=(_hold-1)&0xFF;
        if(_hold!=0) return key;
        // A pair's count times the following key. With Keys [k0,3,k1,0xFF] and InitialHold 2,
        // calls return k0,k0,k1,k1,k1, then k1 forever.
        int hold=_profile.Keys[_pointer+1];
        if(hold==0xFF){Ended=true;return key;}
        _hold=hold; _pointer+=2;
        return key;
    }
}
