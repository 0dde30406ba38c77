/*
 * Reads gameplay tables from fixed offsets in the expanded disk's loaded program image, building
 * new objects on every property access. Tiles, PlayerPatterns and Exit follow 16-bit little-endian
 * pointers read through Word. Inventory converts the disk's decoded stages into the native stage
 * model.
 */
using System.Buffers.Binary; using KingsValley1.Extraction.Gameplay; namespace KingsValley1.Extraction.Disks; using KingsValley1.Extraction.Stages;
/// <summary>
/// Read returns a copy, so changes made by callers never reach the program image. Word reads low
/// byte first, so bytes 0x34,0x12 give 0x1234.
/// </summary>
public sealed class ExpandedProfiles { private ExpandedDisk _disk; public ExpandedProfiles(ExpandedDisk disk){_disk=disk;} private byte[] P=>_disk.Program; private byte[] Read(int a,int count)=>P.AsSpan(a,count).ToArray(); private int Word(int a)=>BinaryPrimitives.ReadUInt16LittleEndian(P.AsSpan(a,2));
 /// <summary>
 /// Knife bytes are reinterpreted as signed, so 0xFF becomes -1. Mummy reuses Motion's jump deltas.
 /// Exit follows three pointers at 44682, 44684 and 44686, each to a 15-byte block.
 /// </summary>
 public MotionProfile Motion=>new(P[33359],Read(47303,12).Select(b=>(int)b).ToArray(),Read(39205,10)); private PickupRules Bounds(int a)=>new(P[a],P[a+1],P[a+2],P[a+3]); public PickupRules Pickup=>Bounds(43031); public PickaxeProfile Pickaxe=>new(true,Read(44095,19)); public KnifeProfile Knife=>new(true,Read(42532,8).Select(b=>(int)(sbyte)b).ToArray(),Read(42100,5)); public MummyProfile Mummy=>new(Read(43592,5),Read(46060,5),Read(46313,5),Read(46130,11),Motion.JumpDeltas,Bounds(42857),true); public DeathProfile Death=>new(P[34032],new PlayerContactRules(Bounds(43207)),DeathProfile.ReadToneDuration(P.AsSpan(37372)),Read(35406,9)); public NativeRoomAnimation Animation=>new(Read(38888,4),Read(38892,4)); public ExitDoorProfile Exit=>new(Enumerable.Range(0,3).Select(i=>Read(Word(44682+i*2),15)).ToArray(),Bounds(44674),Bounds(44678)); public WorldMapProfile WorldMap=>WorldMapProfile.FromExpandedDisk(_disk);
 /// <summary>
 /// The key is group*16+index, and group i has counts[i] bytes found through the pointer at
 /// 43357+2i. Group 2, entry 3 gives key 35. No count exceeds 16, so keys never collide.
 /// </summary>
 public IReadOnlyDictionary<int,byte> Tiles { get { int[] counts={2,14,4,3,9,4,16,10,1}; var result=new Dictionary<int,byte>(); for(int i=0;i<counts.Length;i++) for(int j=0;j<counts[i];j++) result.Add(i*16+j,P[Word(43357+i*2)+j]); return result; } }
 public byte[] PlayerPatterns(HeldTool held) {
   // Mirrors the bit order, so 0b00000001 becomes 0b10000000.
   static byte Reverse(byte value){int reversed=0;for(int bit=0;bit<8;bit++){reversed=reversed*2+(value&1);value>>=1;} return(byte)reversed;}
   // The pointer is read from 39983 plus the held value integer-divided by 8. The decoded stream
   // is copied to the start of a 2048-byte buffer.
   var runtime=NativePlayerPatterns.DecodeStream(P,Word(39983+(int)held/8)); var result=new byte[2048]; runtime.CopyTo(result,0);
   // For ten 32-byte blocks, the left and right 16-byte halves are swapped and each byte is
   // bit-reversed. This writes a horizontally flipped copy over offsets 768 to 1087.
   for(int row=0;row<10;row++) for(int column=0;column<16;column++){result[768+row*32+column]=Reverse(runtime[row*32+16+column]);result[768+row*32+16+column]=Reverse(runtime[row*32+column]);}
   return result; }
 /// <summary>
 /// Terrain stores 736 bytes (22×32) per room, so x=40, y=3 reads room 1 at 736+96+8=840. A
 /// rotating door folds bit 2 of its fifth raw byte into the low bit of X. Only the first three
 /// metadata bytes are kept.
 /// </summary>
 public NativeStageInventory Inventory=>new(ExpandedDisk.Sha1,0,"Disk structural extraction; runtime room comparisons recorded separately.",_disk.Stages.Select(ToNative).ToArray()); private static NativeStage ToNative(ExpandedStage stage){int width=stage.RoomCount*32; int[][] terrain=Enumerable.Range(0,22).Select(y=>Enumerable.Range(0,width).Select(x=>(int)stage.Terrain[x/32*736+y*32+x%32]).ToArray()).ToArray(); NativeDoor[] doors=stage.Doors.Select(d=>new NativeDoor(d.Slot,d.Exists,d.RawBytes.Select(b=>(int)b).ToArray(),d.Exists?new NativePosition(d.Y,d.X,d.Room):null,d.Exists?d.Destination:null,d.Exists?d.Direction:null)).ToArray(); NativeObject[] objects=stage.Objects.Select(o=>new NativeObject(o.Kind,o.Kind switch{"mummy" =>new[]{o.Y,o.X,o.RawBytes[3]},"gem" =>new[]{o.RawBytes[0],o.Y,o.X},"rotatingDoor" =>new[]{o.RawBytes[0],o.Y,o.X|((o.RawBytes[4]>>2)&1)},_=>new[]{o.Y,o.X}},new NativePosition(o.Y,o.X,o.Room))).ToArray(); return new NativeStage(stage.MetadataOffset,stage.EndOffset,width,stage.Metadata.Take(3).Select(b=>(int)b).ToArray(),terrain,doors,objects); }
}
public sealed record ExpandedObject(string Kind, byte[] RawBytes, int Y, int X, int Room);
/// <summary>
/// ToNative reads position, destination and direction only when Exists is true.
/// </summary>
public sealed record ExpandedDoor(int Slot, byte[] RawBytes, bool Exists, int Y, int X, int Room, int Destination, int Direction);
