/*
 * Plain records for extracted objects and door slots, each keeping raw bytes and a Y, X, room
 * position.
 */
namespace KingsValley1.Extraction.Stages;
public sealed record NativePosition(int Y,int X,int Room);
public sealed record NativeObject(string Kind,int[] RawBytes,NativePosition Position);
public sealed record NativeDoor(int Slot,bool Exists,int[] RawBytes,NativePosition Position,int? DestinationPyramid,int? Direction);
