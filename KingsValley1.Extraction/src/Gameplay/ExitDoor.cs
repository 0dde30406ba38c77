/*
 * Finds the exit door's three 15-byte art frames and two contact rules in a cartridge image, then
 * moves the door through phase-coded Status values on each Step, while ApplyMap stamps the current
 * frame into a tile map. TimerReset and Sound are one-step requests that the next Step or Restore
 * clears.
 */
using System.Buffers.Binary;
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Extraction.Gameplay;

public sealed record ExitDoorProfile(byte[][] Frames,PickupRules Lever,PickupRules Entrance)
{
    public static ExitDoorProfile FromCartridge(byte[] image)
    {
        NativeStageExtractor.Extract(image);
        ReadOnlySpan<byte> table=[8,16,3,5,1,2,4,6];
        int offset=image.AsSpan().IndexOf(table);
        // The pattern must occur exactly once; a second search starting one byte later rejects any
        // repeat.
        if(offset<0||image.AsSpan(offset+1).IndexOf(table)>=0)
            throw new InvalidDataException("The native exit contact/table profile is not unique.");
        var frames=new byte[3][];
        for(int f=0;f<3;f++)
        {
            // Three little-endian pointers follow the eight table bytes, and subtracting 0x4000
            // turns each one into an index into the image.
            int address=BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(offset+8+f*2,2))-0x4000;
            if(address<0||address+15>image.Length) throw new InvalidDataException("Exit art points outside the cartridge.");
            frames[f]=image.AsSpan(address,15).ToArray();
        }
        return new ExitDoorProfile(frames,
            new PickupRules(image[offset],image[offset+1],image[offset+2],image[offset+3]),
            new PickupRules(image[offset+4],image[offset+5],image[offset+6],image[offset+7]));
    }
}

/// <summary>
/// Exit door state machine.  The high nibble of Status is the door phase; while the door
/// opens or closes the low nibble counts the animation steps.
/// </summary>
public sealed class ExitDoor(NativeDoor door,ExitDoorProfile profile,bool completed=false)
{
    public NativeDoor Door{get;}=door;
    /// <summary>
    /// A completed door starts in phase 8, which the first Step turns into phase 2 with frame 0
    /// without waiting for a clear.
    /// </summary>
    public int Status{get;private set;}=completed?0x80:0;
    public int Frame{get;private set;}=-1;
    public bool Entered{get;private set;}
    public int? TimerReset{get;private set;}
    public int? Sound{get;private set;}
    bool entering;

    public bool Closed=>Status>>4 is 6 or 7;
    public ExitDoorSnapshot Capture()=>new(Status,Frame,Entered,entering);
    public void Restore(ExitDoorSnapshot s){Status=s.Status;Frame=s.Frame;Entered=s.Entered;entering=s.Entering;TimerReset=Sound=null;}

    public void StartEntry()
    {
        entering=true;Status=0x50;Frame=2;
    }

    public void FinishEntry(bool keepDoor)
    {
        entering=false;Status=keepDoor?0x20:0x00;Frame=keepDoor?0:-1;Entered=false;
    }

    public bool Step(int timer,bool cleared,int playerX,int playerY,int room,int playerStatus)
    {
        TimerReset=null;Sound=null;
        if(!Door.Exists||Door.Position is not {} at) return false;
        int oldStatus=Status,oldFrame=Frame;
        switch(Status>>4)
        {
            case 0:
                if(cleared)Status=0x10;
                break;
            case 1:
            case 8:
                Frame=0;Status=0x20;
                break;
            case 2:
                // Only a jumping player in the door's room trips the lever, whose contact box sits
                // 16 left and 8 up from the door position.
                if(playerStatus==PlayerStatus.Jumping&&room==at.Room&&profile.Lever.Touches(playerX,playerY,at.X-16,at.Y-8))
                {
                    Status=0x31;Frame=0;TimerReset=20;
                }
                break;
            case 3:
            case 5:
                // The animation advances once every 32 ticks. Opening from 0x31 goes 0x32 to frame
                // 1, then 0x33 to frame 2, then 0x34 to phase 4. Closing from 0x50 goes 0x51 to
                // frame 2, 0x52 to frame 1 and 0x53 to frame 0, then to 0x70 during an entry or to
                // 0x64 otherwise; both of those count as Closed. Each change to frame 1 requests
                // sound 13.
                if((timer&31)==0)
                {
                    Status++;
                    int phase=Status&15;
                    if(phase==4) Status=entering?0x70:Status+16;
                    else
                    {
                        Frame=(Status>>4)==5?3-phase:phase-1;
                        if(Frame==1) Sound=13;
                    }
                }
                break;
            case 4:
                if(room==at.Room&&profile.Entrance.Touches(playerX,playerY,at.X,at.Y))
                {Status=0x50;Entered=true;Sound=0;}
                break;
        }
        return oldStatus!=Status||oldFrame!=Frame;
    }

    public void ApplyMap(int[][] map,bool erase=false)
    {
        if(!Door.Exists||Door.Position is not {} at||(Frame<0&&!erase)) return;
        // Room 1 with X=64 and Y=40 gives column 38 and row 4 in the 96-column map.
        int column=at.Room*32+(at.X-16)/8,row=(at.Y-8)/8;
        if(column<0||column+5>96||row<1||row+3>23) throw new InvalidDataException("The native exit extends outside the playable map.");
        for(int y=0;y<3;y++)for(int x=0;x<5;x++)map[row+y][column+x]=erase?0:profile.Frames[Frame][y*5+x];
    }
}
