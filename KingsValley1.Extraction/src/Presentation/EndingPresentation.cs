/*
 * Replays a captured ending: a 16 KiB starting VRAM image and 8 register bytes, followed by frames
 * that each hold byte spans to copy into VRAM and a new 8-byte register snapshot. VramAt and
 * EndingSequence both rebuild video memory the same way, by copying the start image and applying
 * frames in order through Apply. Save writes the start image, registers, a binary frame stream and
 * optional events. Load first checks an audit JSON against the cartridge SHA-1, then validates the
 * header, every span and the stream length before building the presentation. EndingSequence
 * advances one frame per Step and raises music and bonus flags only on the step right after their
 * frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace KingsValley1.Extraction.Presentation;

public sealed record EndingSpan(int Address, byte[] Bytes);
public sealed record EndingFrame(EndingSpan[] Spans, byte[] Registers);
public sealed record EndingEvents(int TimerFrame, Dictionary<int,int[]> Sounds);

public sealed class EndingPresentation
{
    public const string VramName="ending.vram.bin", RegistersName="ending.registers.bin", FramesName="ending.frames.bin", AuditName="ending-audit.json", EventsName="ending-events.json";
    const int VramSize=0x4000;

    public EndingPresentation(byte[] start,byte[] registers,EndingFrame[] frames,int musicFrame,int bonusFrame)
    {
        Start=start;Registers=registers;Frames=frames;MusicFrame=musicFrame;BonusFrame=bonusFrame;
    }
    public EndingEvents? Events{get;init;}
    public byte[] Start{get;}
    public byte[] Registers{get;}
    public IReadOnlyList<EndingFrame> Frames{get;}
    public int MusicFrame{get;}
    public int BonusFrame{get;}

    /// <summary>
    /// Frame -1 returns an untouched copy of Start, and frame n applies frames 0 through n to that
    /// copy, so frame 2 replays three frames; the cost grows with the frame index.
    /// </summary>
    public byte[] VramAt(int frame)
    {
        if(frame<-1||frame>=Frames.Count)throw new ArgumentOutOfRangeException(nameof(frame));
        var vram=Start.ToArray();
        for(int index=0;index<=frame;index++)Apply(vram,Frames[index]);
        return vram;
    }

    /// <summary>
    /// Spans are copied in list order, so a later span overwrites earlier bytes where they overlap,
    /// and CopyTo throws if a span runs past the array.
    /// </summary>
    public static void Apply(byte[] vram,EndingFrame frame)
    {
        foreach(var span in frame.Spans)span.Bytes.CopyTo(vram,span.Address);
    }

    /// <summary>
    /// Stream layout is count, MusicFrame and BonusFrame as Int32, then for each frame 8 register
    /// bytes, a ushort span count, and for each span a ushort address, a ushort length and the
    /// bytes; casts keep only the low 16 bits.
    /// </summary>
    public void Save(string directory)
    {
        File.WriteAllBytes(Path.Combine(directory,VramName),Start);
        File.WriteAllBytes(Path.Combine(directory,RegistersName),Registers);
        using var stream=File.Create(Path.Combine(directory,FramesName));
        using var writer=new BinaryWriter(stream);
        writer.Write(Frames.Count);writer.Write(MusicFrame);writer.Write(BonusFrame);
        foreach(var frame in Frames){writer.Write(frame.Registers,0,8);writer.Write((ushort)frame.Spans.Length);
            foreach(var span in frame.Spans){writer.Write((ushort)span.Address);writer.Write((ushort)span.Bytes.Length);writer.Write(span.Bytes);}}
        if(Events!=null)File.WriteAllText(Path.Combine(directory,EventsName),JsonSerializer.Serialize(Events));
    }

    /// <summary>
    /// The events file is optional, so it is not part of this check.
    /// </summary>
    public static bool Exists(string directory)=>new[]{VramName,RegistersName,FramesName,AuditName}.All(name=>File.Exists(Path.Combine(directory,name)));

    public static EndingPresentation Load(string directory,string sourceSha1)
    {
        using var audit=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory,AuditName)));
        var root=audit.RootElement;
        // The capture is rejected unless the audit names the same source SHA-1 and records Passed
        // as true.
        if(root.GetProperty("SourceSha1").GetString()!=sourceSha1||!root.GetProperty("Passed").GetBoolean())
            throw new InvalidDataException("The native ending capture belongs to another cartridge or did not pass.");
        var start=File.ReadAllBytes(Path.Combine(directory,VramName));
        var registers=File.ReadAllBytes(Path.Combine(directory,RegistersName));
        if(start.Length!=VramSize||registers.Length!=8)throw new InvalidDataException("The native ending capture is incomplete.");
        using var reader=new BinaryReader(File.OpenRead(Path.Combine(directory,FramesName)));
        int count=reader.ReadInt32();int music=reader.ReadInt32();int bonus=reader.ReadInt32();
        // Bonus is either -1 for none, or strictly after the music frame and inside the stream;
        // with count 100 and music 10, valid bonus values are -1 or 11 through 99.
        if(count<=0||count>4000||music<0||music>=count||(bonus!=-1&&(bonus<=music||bonus>=count)))
            throw new InvalidDataException("The native ending stream header is invalid.");
        var frames=new EndingFrame[count];
        for(int index=0;index<count;index++)
        {
            var outputs=reader.ReadBytes(8);int spans=reader.ReadUInt16();var list=new EndingSpan[spans];
            for(int i=0;i<spans;i++)
            {
                int address=reader.ReadUInt16(),length=reader.ReadUInt16();
                // Zero-length spans are rejected, and a span must end within VRAM, so address
                // 0x3FFF with length 2 reaches 0x4001 and fails.
                if(length==0||address+length>VramSize)throw new InvalidDataException("The native ending stream writes outside VRAM.");
                list[i]=new EndingSpan(address,reader.ReadBytes(length));
                // ReadBytes returns fewer bytes at the end of the stream, so a short array means
                // the file was cut off.
                if(list[i].Bytes.Length!=length)throw new InvalidDataException("The native ending stream is truncated.");
            }
            frames[index]=new EndingFrame(list,outputs);
        }
        // The whole file must be consumed, so extra bytes after the last frame are an error.
        if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException("The native ending stream has trailing data.");
        EndingEvents? events=null;var eventsPath=Path.Combine(directory,EventsName);
        if(File.Exists(eventsPath))
        {
            events=JsonSerializer.Deserialize<EndingEvents>(File.ReadAllBytes(eventsPath))??throw new InvalidDataException("The native ending events are empty.");
            // Timer and sound frame indices must fall within the loaded frame count.
            if(events.TimerFrame<0||events.TimerFrame>=count||events.Sounds.Keys.Any(f=>f<0||f>=count))
                throw new InvalidDataException("The native ending events are out of range.");
        }
        return new(start,registers,frames,music,bonus){Events=events};
    }
}

/// <summary>
/// Calls counts the frames already applied to this object's own VRAM copy, and the flags below are
/// read against it after each Step.
/// </summary>
public sealed class EndingSequence
{
    EndingPresentation data;
    readonly byte[] _vram;
    byte[] _registers;
    /// <summary>
    /// Registers start as the shared start array, and each Step swaps in that frame's array rather
    /// than copying it.
    /// </summary>
    public EndingSequence(EndingPresentation data){this.data=data;_vram=data.Start.ToArray();_registers=data.Registers;}
    public int Calls{get;private set;}
    public bool Complete=>Calls>=data.Frames.Count;
    public byte[] Vram=>_vram;
    public byte[] Registers=>_registers;
    public EndingPresentation Data=>data;
    /// <summary>
    /// True only right after the step that applied MusicFrame; the next Step makes it false again.
    /// </summary>
    public bool MusicStarted=>Calls==data.MusicFrame+1;
    public bool BonusAwarded=>data.BonusFrame>=0&&Calls==data.BonusFrame+1;
    /// <summary>
    /// Without events the timer frame defaults to MusicFrame+2, so with music at 10 the timer runs
    /// once Calls reaches 13.
    /// </summary>
    public bool TimerRunning=>Calls>=((data.Events?.TimerFrame ?? data.MusicFrame+2)+1);
    /// <summary>
    /// Returns the sounds for the frame applied most recently, and an empty array before the first
    /// Step or when no events were loaded.
    /// </summary>
    public int[] Sounds=>Calls>0 && (data.Events?.Sounds.TryGetValue(Calls-1,out var values)??false) ? values : Array.Empty<int>();
    public void Step()
    {
        if(Complete)return;
        var frame=data.Frames[Calls++];
        EndingPresentation.Apply(_vram,frame);
        _registers=frame.Registers;
    }
    /// <summary>
    /// Seek only moves forward; a target at or below Calls leaves the state unchanged.
    /// </summary>
    public void Seek(int calls){if(calls is<0||calls>data.Frames.Count)throw new ArgumentOutOfRangeException(nameof(calls));while(Calls<calls)Step();}
}
