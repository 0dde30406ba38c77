// Plain stand-in for the outside MSX library's emulated MSX machine (Garmetix.MsxAudio.Extraction).
// No MSX machine is emulated here: it holds and returns memory, VRAM, VDP registers, ports and keys
// as they are written, and every call that would run Z80 code fails with a clear error.
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

public enum RomMapper { Konami }

public sealed class MiniMsx
{
    private readonly byte[] _memory = new byte[0x10000];
    private readonly byte[] _ports = new byte[0x100];
    private readonly byte[] _keys = new byte[11];
    private readonly List<VgmEvent> _captured = [];

    /// <summary>The cartridge is mapped from 0x4000.</summary>
    public MiniMsx(byte[] rom) => rom.AsSpan(0, Math.Min(rom.Length, 0xc000)).CopyTo(_memory.AsSpan(0x4000));

    public MiniMsx(byte[] rom, RomMapper mapper, object? options) : this(rom) { }

    public bool CapturePsg { get; set; }
    public bool CaptureScc { get; set; }
    public double RefreshRate { get; set; } = 60.0;
    public int SamplesPerFrame => (int)(VgmFile.SampleRate / RefreshRate);
    public byte[] Vram { get; } = new byte[0x4000];
    public byte[] VdpRegisters { get; } = new byte[8];
    public int Pc { get; private set; }
    public IReadOnlyList<string> Warnings { get; } = [];

    public byte Memory(ushort address) => _memory[address];
    public void Write(ushort address, byte value) => _memory[address] = value;
    public void WritePort(byte port, byte value) => _ports[port] = value;

    public void PressKey(int row, int bit = 0, bool pressed = true)
    {
        if (pressed) _keys[row] |= (byte)(1 << bit); else _keys[row] &= (byte)~(1 << bit);
    }

    public void ReleaseAllKeys() => Array.Clear(_keys);
    public void ResetCapture(bool skipPendingFrames = false) => _captured.Clear();

    /// <summary>The sound writes captured since the last reset, as a VGM stream.</summary>
    public VgmFile BuildVgm(string name, long totalSamples) => VgmFile.FromEvents(_captured, totalSamples, VgmFile.DefaultAyClock, name);

    public void Boot(int maxCycles = 0) => Run();
    public void Frame(int maxCycles = 0) => Run();
    public void Advance(int frames = 1) => Run();
    public void CallAddress(ushort address, int maxCycles) => Run();
    public void TriggerSound(ushort routine, byte command, int maxCycles) => Run();
    public void CallRoutine(ushort address, byte b = 0, ushort bc = 0, ushort de = 0, ushort hl = 0, int maxCycles = 0) => Run();

    private static void Run() => throw new NotSupportedException(
        "No MSX machine is emulated in this build: extracting content from an original image needs the outside MSX library.");
}
