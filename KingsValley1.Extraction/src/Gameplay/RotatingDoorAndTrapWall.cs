/*
 * Finds the native rotating-door pattern table in a cartridge or program image by scanning for its
 * step routine, and runs a trap wall that drops down one map column. The wall waits for the player
 * to stand exactly on its spawn point, then jumps up past the empty cells above it. After that it
 * falls four pixels every 32 ticks, writing wall cells into the shared map until it lands.
 * TrapWallRules selects how the variants differ in the climb and the stop.
 */
using System.IO;
using System.Linq;
using KingsValley1.Extraction;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Extraction.Gameplay;

public sealed record RotatingDoorProfile(byte[] Patterns, bool ComparesRoom)
{
    public const int TableLength = 40;
    /// <summary>
    /// Null entries match any byte; the two bytes right after a match hold the table address.
    /// </summary>
    private static readonly int?[] StepSignature=[58,3,null,230,7,0xC0,0xE5,0xDD,0xE1,0xDD,0x7E,6,0xDD,0x34,6,0xFE,5,40,0x31,0x87,0x87,0x87,0x47,0xDD,0x7E,5,0xFE,8,120,40,3,0x3E,32,0x90,0x11];

    public static RotatingDoorProfile FromCartridge(byte[] rom)=>new(ReadTable(rom,0x4000),false);
    public static RotatingDoorProfile FromProgram(byte[] program)=>new(ReadTable(program,0),true);
    private static byte[] ReadTable(byte[] image,int baseAddress)
    {
        int start=-1;
        // The first match wins; the bound keeps the two trailing address bytes inside the image.
        for(int i=0;i+StepSignature.Length+2<=image.Length&&start<0;++i)if(StepSignature.Select((w,o)=>w is not { } value||image[i+o]==value).All(x=>x))start=i;
        if(start<0) throw new InvalidDataException("The native rotating-door step routine was not found.");
        // Little-endian address, rebased to the image: a cartridge operand of 0x5000 gives offset
        // 0x1000.
        int operand=start+StepSignature.Length,address=(image[operand]|image[operand+1]<<8)-baseAddress;
        if(address<0||address+TableLength>image.Length) throw new InvalidDataException("The native rotating-door table lies outside the image.");
        return image[address..(address+TableLength)];
    }
}

public sealed class TrapWallAction(NativeObject source,TrapWallRules rules=TrapWallRules.ExpandedDisk)
{
    public int State{get;private set;}
    public int Y{get;private set;}=source.Position.Y;
    public bool ResetTimer{get;private set;}
    public bool KilledPlayer{get;private set;}
    private NativeObject trap=source;
    private TrapWallRules wallRules=rules;
    public TrapWallSnapshot Capture()=>new(State,Y);
    public void Restore(TrapWallSnapshot s){State=s.State;Y=s.Y;ResetTimer=false;KilledPlayer=false;}
    /// <summary>
    /// Each room spans 32 map cells of 8 pixels, so room 2 with X 40 gives column 69.
    /// </summary>
    private int Column=>trap.Position.Room*32+trap.Position.X/8;
    public bool Step(int tick,int[][] map,int playerX,int playerY,int playerStatus)
    {
        ResetTimer=false;KilledPlayer=false;
        if(State==0)return Activate(map,playerX,playerY);
        // Only state 1 moves, and only on ticks that are multiples of 32.
        if(State!=1||(tick&31)!=0)return false;
        Y=(Y+4)&255;int row=Y/8,col=Column;int encountered=map[row][col];
        // On a cell boundary a non-empty cell ends the fall: cells 0x10–0x1F, or 1 under
        // CartridgeRevised, finish the wall as 19 or 20, and any other cell blocks it.
        if((Y&7)==0&&encountered!=0)
        {if(!((encountered&0xF0)==0x10||(wallRules==TrapWallRules.CartridgeRevised&&encountered==1)))
                {if(wallRules!=TrapWallRules.CartridgeFirst)Y=(Y-4)&255;return false;}
            State=2;map[row][col]=encountered==20?20:19;return true;
        }
        // While falling, 26 marks a cell-aligned wall and 25 a half-cell one.
        map[row][col]=(Y&7)==0?26:25;
        // An idle player dies if the probe point at X+5 or at X+11 lands on a wall cell.
        if(playerStatus==PlayerStatus.Idle)foreach(int cx in new[]{playerX+5,playerX+11})
            {int pr=playerY/8,pc=cx/8;if(cx>=0&&cx<768&&playerY>=0&&playerY<192&&(map[pr][pc]==25||map[pr][pc]==26))KilledPlayer=true;}
        return true;
    }
    private bool Activate(int[][] map,int playerX,int playerY)
    {
        // The trigger needs an exact pixel match with the trap's absolute X and the wall's Y.
        if(playerX!=trap.Position.Room*256+trap.Position.X||playerY!=Y)return false;
        int above=Y/8,length=0;
        // CartridgeFirst never scans row 0, and writes 18 there when the climb reaches it.
        if(wallRules==TrapWallRules.CartridgeFirst)
        {while(above>=1&&map[above][Column]==0){above--;length++;}if(above==0)map[above][Column]=18;}
        else while(above>=0&&map[above][Column]==0){length++;above--;}
        bool v3Wall=wallRules!=TrapWallRules.CartridgeRevised;
        // With three empty cells above, Y rises by 20 pixels, or by 24 under CartridgeRevised,
        // which also leaves ResetTimer false.
        Y=(Y-(length*8-(v3Wall?4:0)))&255;State=1;ResetTimer=v3Wall;return true;
    }
}

public sealed record MapPoint(byte Y,byte X);
public sealed record MapArrowOffset(sbyte Y,sbyte X);
