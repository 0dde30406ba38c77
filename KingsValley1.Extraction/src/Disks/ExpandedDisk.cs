/*
 * Checks a disk image against one measured size and SHA-1 digest, then reads its FAT12 root files
 * into a 60-stage list and a 64 KiB program image. The constructor is private, so callers go
 * through Open, which rejects unknown images before any parsing.
 */
using System.Security.Cryptography; using Garmetix.MsxGraphics.Disks; using Garmetix.MsxGraphics.Formats;
namespace KingsValley1.Extraction.Disks; public sealed class ExpandedDisk { public const string Sha1="906f91a8e86dfaf2d2321c27b5b5565b4a67c090"; public const int Size=737280; public IReadOnlyDictionary<string,byte[]> Files { get; } public ExpandedStage[] Stages { get; } public byte[] Program { get; }
 /// <summary>
 /// Stage numbering continues across banks: with 29 stages in DATA1, the DATA2 stages start at 30.
 /// KING.USR and then GAME.USR are loaded into the same buffer. A load start below 32768 is
 /// rejected, and a parse failure is rethrown with the file named.
 /// </summary>
 private ExpandedDisk(Dictionary<string,byte[]> files){Files=files; foreach(var required in new[]{"KING.USR","GAME.USR","EDIT.USR","DATA1","DATA2"}) if(!files.ContainsKey(required)) throw new InvalidDataException("Expanded disk is missing "+required); var first=ExpandedStageDecoder.DecodeBank(files["DATA1"],1); var second=ExpandedStageDecoder.DecodeBank(files["DATA2"],first.Length+1); Stages=first.Concat(second).ToArray(); if(first.Length!=29||second.Length!=31||Stages.Length!=60) throw new InvalidDataException("Expanded disk must contain the measured 29 + 31 stage inventory."); Program=new byte[65536]; foreach(var file in new[]{"KING.USR","GAME.USR"}) { MsxBinaryFile parsed; try{parsed=MsxBinaryFile.Parse(files[file]);}catch(InvalidDataException){throw new InvalidDataException("Invalid native binary: "+file);} if(parsed.Start<32768) throw new InvalidDataException("Invalid native load bounds: "+file); parsed.LoadInto(Program); }}
 /// <summary>
 /// The hex digest is compared case-insensitively, and root file names are also looked up
 /// case-insensitively.
 /// </summary>
 public static bool Matches(byte[] image)=>image.Length==Size && Convert.ToHexString(SHA1.HashData(image)).Equals(Sha1,StringComparison.OrdinalIgnoreCase); public static ExpandedDisk Open(byte[] image){ if(!Matches(image))throw new InvalidDataException("No measured expanded-disk profile matches this image."); return new ExpandedDisk(new(Fat12DiskImage.ReadRootFiles(image),StringComparer.OrdinalIgnoreCase)); }
}
