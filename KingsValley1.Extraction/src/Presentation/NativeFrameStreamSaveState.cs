/*
 * Stores and rebuilds a captured run of VRAM changes, made of a 16 KB start image, an 8-byte
 * register set and, for each frame, a list of address/byte spans. VramAt replays spans over a copy
 * of the start image through EndingPresentation.Apply, and Save and Load write and check the three
 * binary files. Load also needs an audit JSON whose hash matches the source and which reports a
 * pass. NativeViewport centres a scaled 256-wide picture in a window, and SessionSaveState is a
 * record of session fields.
 */
using KingsValley1.Extraction.Gameplay;
using System.Text.Json;

namespace KingsValley1.Extraction.Presentation;

public sealed class NativeFrameStream
{
    const int VramSize = 0x4000;
    const int MaxFrames = 4000;

    public NativeFrameStream(byte[] start, byte[] registers, EndingFrame[] frames, int marker, int startTimer, int endTimer)
    {
        this.Start = start; this.Registers = registers; this.Frames = frames;
        this.Marker = marker; this.StartTimer = startTimer; this.EndTimer = endTimer;
    }

    public byte[] Start { get; }
    public byte[] Registers { get; }
    public IReadOnlyList<EndingFrame> Frames { get; }
    public int Marker { get; }
    public int StartTimer { get; }
    public int EndTimer { get; }

    public byte[] VramAt(int frame)
    {
        // The unsigned cast means frame -1 passes and returns the unchanged start image, the same
        // case where RegistersAt gives the start registers. Frame -2 or lower wraps to a huge
        // value and throws, and so does any frame at or past Count.
        if ((uint)(frame + 1) > (uint)Frames.Count) throw new ArgumentOutOfRangeException(nameof(frame));
        // The replay works on a copy so Start keeps the image from before any frame.
        byte[] vram = Start.ToArray();
        // Every call replays from the start, so the cost grows with the frame index.
        for (int index = 0; index <= frame; index++) EndingPresentation.Apply(vram, Frames[index]);
        return vram;
    }

    public byte[] RegistersAt(int frame) => frame < 0 ? Registers : Frames[frame].Registers;

    public static string AuditName(string stem) => stem + "-audit.json";

    public void Save(string directory, string stem)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, stem + ".vram.bin"), Start);
        File.WriteAllBytes(Path.Combine(directory, stem + ".registers.bin"), Registers);
        using BinaryWriter stream = new(File.Create(Path.Combine(directory, stem + ".frames.bin")));
        stream.Write(Frames.Count);
        stream.Write(Marker);
        // Each timer is stored as one byte, so Load always gets it back in the range 0 to 255.
        stream.Write((byte)StartTimer);
        stream.Write((byte)EndTimer);
        foreach (EndingFrame frame in Frames)
        {
            // Only the first eight register bytes of each frame are written, which matches the
            // ReadBytes(8) in Load.
            stream.Write(frame.Registers, 0, 8);
            stream.Write((ushort)frame.Spans.Length);
            foreach (EndingSpan span in frame.Spans)
            {
                stream.Write((ushort)span.Address);
                stream.Write((ushort)span.Bytes.Length);
                stream.Write(span.Bytes);
            }
        }
    }

    /// <summary>
    /// The audit file is among the four required files even though Save does not write it.
    /// </summary>
    public static bool Exists(string directory, string stem) =>
        new[] { ".vram.bin", ".registers.bin", ".frames.bin", "-audit.json" }
            .All(suffix => File.Exists(Path.Combine(directory, stem + suffix)));

    public static NativeFrameStream Load(string directory, string stem, string sourceSha1)
    {
        using JsonDocument audit = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, AuditName(stem))));
        JsonElement root = audit.RootElement;
        if (root.GetProperty("SourceSha1").GetString() != sourceSha1 || !root.GetProperty("Passed").GetBoolean())
            throw new InvalidDataException($"The native {stem} capture belongs to another cartridge or did not pass.");
        byte[] vram = File.ReadAllBytes(Path.Combine(directory, stem + ".vram.bin"));
        byte[] registers = File.ReadAllBytes(Path.Combine(directory, stem + ".registers.bin"));
        if (vram.Length != VramSize || registers.Length != 8)
            throw new InvalidDataException($"The native {stem} capture is incomplete.");
        using BinaryReader stream = new(File.OpenRead(Path.Combine(directory, stem + ".frames.bin")));
        int count = stream.ReadInt32(), marker = stream.ReadInt32();
        int startTimer = stream.ReadByte(), endTimer = stream.ReadByte();
        // The marker must index an existing frame, and the count must be between 1 and MaxFrames.
        if (count <= 0 || count > MaxFrames || marker < 0 || marker >= count)
            throw new InvalidDataException($"The native {stem} stream header is invalid.");
        EndingFrame[] frames = new EndingFrame[count];
        for (int frameIndex = 0; frameIndex < count; frameIndex++)
        {
            byte[] saved = stream.ReadBytes(8);
            EndingSpan[] spans = new EndingSpan[stream.ReadUInt16()];
            for (int spanIndex = 0; spanIndex < spans.Length; spanIndex++)
            {
                int address = stream.ReadUInt16(), length = stream.ReadUInt16();
                // An address of 0x3FF0 with length 0x20 ends at 0x4010, past VramSize, so the span
                // is rejected.
                if (length == 0 || address + length > VramSize)
                    throw new InvalidDataException($"The native {stem} stream writes outside VRAM.");
                spans[spanIndex] = new EndingSpan(address, stream.ReadBytes(length));
                // ReadBytes returns fewer bytes at the end of the stream, so a short array means
                // the file was cut off.
                if (spans[spanIndex].Bytes.Length != length)
                    throw new InvalidDataException($"The native {stem} stream is truncated.");
            }
            frames[frameIndex] = new EndingFrame(spans, saved);
        }
        // Any bytes left after the last declared frame cause the whole capture to be rejected.
        if (stream.BaseStream.Position != stream.BaseStream.Length)
            throw new InvalidDataException($"The native {stem} stream has trailing data.");
        return new NativeFrameStream(vram, registers, frames, marker, startTimer, endTimer);
    }
}

public sealed record NativeViewport(int X, int Y, int Width, int Height, int Scale)
{
    public static NativeViewport Fit(int width, int height)
    {
        // For a 1280x720 window, the scale is min(5, 3) = 3. The width is 768, X is (1280-768)/2 =
        // 256, Y is (720-636)/2 + 30 = 72, and the height is 576, because the 212-row frame is
        // centred and the 192 visible rows sit 10 scaled rows below its top.
        int scale = Math.Max(1, Math.Min(width / 256, height / 212));
        return new NativeViewport((width - (256 * scale)) / 2, ((height - (212 * scale)) / 2) + (10 * scale), 256 * scale, 192 * scale, scale);
    }
}

public sealed record SessionSaveState(
    string SourceSha1, int Pyramid, int Room, int Score, int HighScore,
    int Reserves, int WorldTick, int AnimationTick, int AttemptX, int AttemptY,
    int[] CompletedPyramids, int PlayerX, int PlayerY, int PlayerFraction,
    int PlayerStatus, int PlayerFacing, int PlayerFrame, HeldTool Held,
    int GemsCollected, int[] RemovedItems, int[][] Map, SessionDetailSnapshot? Detail = null,
    int Loop = 0, int? AttemptDoor = null);
