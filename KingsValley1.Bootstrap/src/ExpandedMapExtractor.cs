/*
 * Captures four world-map video pages by running the emulated expanded-disk program, then checks
 * the emulated tick routine against the WorldMapSequence model and the WorldMapProfile tables. It
 * checks sprite bytes, page selection, group-boundary transitions, all 240 node/direction cases,
 * goal timing and every existing door link. The mismatch and pixel-difference counters are shared
 * by the local functions and loops. Any nonzero count throws before anything is written. The pages
 * must be captured first because each later comparison uses them as the reference VRAM and
 * registers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;
using KingsValley1.Extraction.Disks;
using KingsValley1.Extraction.Gameplay;
using KingsValley1.Extraction.Stages;
namespace KingsValley1.Bootstrap;
/// <summary>
/// Runs and validates the expanded world-map transitions. No frames are
/// stored; the generated 4-page-compatible VRAM/register files allow the existing renderer to
/// select the correct 15-pyramid page and direction-specific map graphic.
/// </summary>
public static class ExpandedMapExtractor{public static void Extract(ExpandedDisk disk,string outputDirectory,Action<string>?log=null){
 // The byte read from the program image is the value that VDP register 7 of every captured page
 // must hold.
 var profile=WorldMapProfile.FromExpandedDisk(disk);var backdrop=disk.Program[0x8467];var pages=new List<(byte[] Vram,byte[] Registers)>(4);
 // The starts 1, 16, 31 and 46 are the first pyramids of the four 15-pyramid groups. A fresh
 // machine per page keeps state from leaking between captures, and only the 16 KB VRAM and eight
 // registers are kept.
 foreach(var start in new[]{1,16,31,46}){var pageMachine=ExpandedDiskMachine.Create(disk);ExpandedDiskMachine.PrepareMapVideo(pageMachine);pageMachine.Write(0xd854,(byte)start);pageMachine.Write(0xd855,(byte)(start+1));pageMachine.Write(0xd856,4);pageMachine.Write(0xd857,8);pageMachine.Write(0xd800,5);pageMachine.Write(0xd80d,0);pageMachine.Write(0xd803,0);pageMachine.CallRoutine(0xbbfc,0,0,0,0);var vram=pageMachine.Vram[..0x4000];var registers=pageMachine.VdpRegisters[..8];if(registers[7]!=backdrop)throw new InvalidDataException("Expanded world-map capture retained an unexpected backdrop register.");pages.Add((vram,registers));}
 int mismatches=0,pixelDifferences=0;
 // Drives the emulated tick and the model in lockstep for one transition. The boundary flag
 // selects which completion signal is checked.
 void ValidateColors(int src,int dst,int inDir,int outDir,bool boundary){
  var machine=ExpandedDiskMachine.Create(disk);ExpandedDiskMachine.PrepareMapVideo(machine);machine.Write(0xd854,(byte)src);machine.Write(0xd855,(byte)dst);machine.Write(0xd856,(byte)inDir);machine.Write(0xd857,(byte)outDir);machine.Write(0xd800,5);machine.Write(0xd80d,0);machine.Write(0xd803,0);machine.CallRoutine(0xbbfc,0,0,0,0);
  // The TMS9918 sprite attribute table base comes from register 5. For example, 0x36 & 0x7f
  // shifted left by 7 gives 0x1b00.
  int sat=(machine.VdpRegisters[5]&0x7f)<<7;
  // Maps the single-bit direction to a slot, so 1, 2, 4 and 8 become 0 to 3. For example, 8
  // becomes 3, and any other value throws.
  var sequence=new WorldMapSequence(profile,0,src,new NativeDoor(outDir switch{1=>0,2=>1,4=>2,8=>3,_=>throw new InvalidDataException("Invalid outgoing direction.")},true,[],new(0,0,0),dst,inDir),0);
  // After one step, 33 waits and one more step, the model must already be Showing before the
  // first tick.
  sequence.Step();for(int wait=0;wait<33;wait++)sequence.Step();sequence.Step();if(sequence.Phase!=WorldMapPhase.Showing)mismatches++;
  // Picks the page as (src-1)/15. For example, 15 gives page 0, 16 gives page 1 and 46 gives page
  // 3.
  var sourcePage=pages[(src-1)/15].Vram;var sourceRegs=pages[(src-1)/15].Registers;
  for(int count=1;count<=profile.CompletionCall;count++){
   // The call number is written before each tick, and the model steps once per tick so both stay
   // on the same call.
   byte call=(byte)count;machine.Write(0xd803,call);machine.CallRoutine(profile.TickRoutine,0,0,0,0);sequence.Step();
   // The colour cycles through eight entries by call&7. The sprites switch to the destination once
   // the call reaches DestinationUpdateCall.
   byte color=profile.Colors[call&7];bool incoming=count>=profile.DestinationUpdateCall;
   byte[] ram=Expected(incoming?dst:src,incoming?inDir:outDir,incoming,color);
   // RAM expectations follow the call count, while the VRAM expectation follows the model's
   // DisplayDestination, so the displayed copy may lag RAM.
   byte[] displayed=Expected(sequence.DisplayDestination?dst:src,sequence.DisplayDestination?inDir:outDir,sequence.DisplayDestination,color);
   // Checks eight RAM bytes and the two four-byte sprite entries starting at attribute offset 0x4c
   // (sprites 19 and 20). The call counter must also equal count.
   bool ok=Enumerable.Range(0,8).All(i=>machine.Memory((ushort)(0xd8fc+i))==ram[i]&&machine.Vram[sat+0x4c+i]==displayed[i]);
   ok&=machine.Memory(0xd930)==count;
   // Completion must be signalled exactly on CompletionCall and on no earlier call.
   if(boundary)ok&=(machine.Memory(0xd800)==13)==(count==profile.CompletionCall);else ok&=(machine.Memory(0xd80d)!=0)==(count==profile.CompletionCall);
   // The model's background page must switch to the destination group from DestinationUpdateCall
   // onward.
   if(sequence.BackgroundPage!=(((count>=profile.DestinationUpdateCall)?dst:src)-1)/15)mismatches++;
   if(count==profile.DestinationUpdateCall){
    // From here on, the reference page is the one the model selected.
    sourcePage=pages[sequence.BackgroundPage].Vram;sourceRegs=pages[sequence.BackgroundPage].Registers;
   }
   // Compares two VRAM ranges with the reference page. The sprite attribute bytes are excluded
   // from this check and checked separately.
   if(!machine.Vram[..0x1800].SequenceEqual(sourcePage[..0x1800])||!machine.Vram[0x3800..0x3b00].SequenceEqual(sourcePage[0x3800..0x3b00]))mismatches++;
   if(!ok)mismatches++;
   // The expected VRAM is the reference page with the expected displayed sprite entries patched
   // in.
   var expectedVram=sourcePage.ToArray();displayed.CopyTo(expectedVram,sat+0x4c);
   // The marker entry occupies sprite 21 in TMS9918 attribute order: Y, X, pattern, colour.
   if(sequence.PageMarker is {} visibleMarker){var visibleMarkerBytes=new[]{visibleMarker.Y,visibleMarker.X,visibleMarker.Pattern,visibleMarker.Color};visibleMarkerBytes.CopyTo(expectedVram,sat+0x54);if(!machine.Vram.AsSpan(sat+0x54,4).SequenceEqual(visibleMarkerBytes))mismatches++;}
   var expectedPixels=Tms9918.DecodeSprites(expectedVram,sourceRegs,true);var actualPixels=Tms9918.DecodeSprites(machine.Vram,machine.VdpRegisters,true);
   // Counts decoded sprite pixels that differ between the expected and actual VRAM.
   pixelDifferences+=expectedPixels.Where((value,index)=>value!=actualPixels[index]).Count();
  }
 }
 // Builds two sprite entries: an outline at the node and an arrow displaced by the direction's
 // offset. The byte casts wrap, so Y 250 plus an offset of 10 gives 4.
 byte[] Expected(int pyramid,int direction,bool incoming,byte color){var point=profile.Nodes[pyramid-1];var index=profile.ArrowIndex(direction);var offset=profile.ArrowOffsets[index];return[point.Y,point.X,profile.OutlinePattern,color,(byte)(point.Y+offset.Y),(byte)(point.X+offset.X),(incoming?profile.IncomingPatterns:profile.OutgoingPatterns)[index],color];}
 // Checks one transition within a group and the three group crossings 15→16, 30→31 and 45→46.
 ValidateColors(1,2,4,8,false);ValidateColors(15,16,4,8,true);ValidateColors(30,31,4,8,true);ValidateColors(45,46,4,8,true);
 // One machine without video preparation is reused for every case, because only RAM is compared.
 var machine=ExpandedDiskMachine.Create(disk);machine.Write(0xd854,1);machine.Write(0xd855,2);machine.Write(0xd856,4);machine.Write(0xd857,8);machine.CallRoutine(0xbbfc,0,0,0,0);
 for(int destination=1;destination<=60;destination++)foreach(int direction in new[] {1,2,4,8}){
  // Setting the counter to DestinationUpdateCall-1 makes a single tick reach the destination
  // update. The loops cover 60 × 4 = 240 cases.
  machine.Write(0xd854,1);machine.Write(0xd855,(byte)destination);machine.Write(0xd856,(byte)direction);machine.Write(0xd930,(byte)(profile.DestinationUpdateCall-1));machine.Write(0xd80d,0);machine.Write(0xd800,5);machine.CallRoutine(profile.TickRoutine,0,0,0,0);
  // The call byte is not rewritten in this loop, so the colour comes from whatever it currently
  // holds.
  var color=profile.Colors[machine.Memory(0xd803)&7];var expected=Expected(destination,direction,true,color);if(Enumerable.Range(0,8).Any(i=>machine.Memory((ushort)(0xd8fc+i))!=expected[i]))mismatches++;
 }
 // The 60→1 goal case must hide the outline and place the arrow at GoalPoint plus ArrowOffsets[0].
 // The loop then records the first call where the gate byte reads zero and the call where the
 // state becomes 0xa, giving up after 1200 calls.
 machine.Write(0xd854,60);machine.Write(0xd855,1);machine.Write(0xd856,1);machine.Write(0xd857,8);machine.CallRoutine(0xbbfc,0,0,0,0);int arrowY=(byte)(profile.GoalPoint.Y+profile.ArrowOffsets[0].Y),arrowX=(byte)(profile.GoalPoint.X+profile.ArrowOffsets[0].X);machine.Write(0xd930,(byte)(profile.DestinationUpdateCall-1));machine.Write(0xd800,5);machine.CallRoutine(profile.TickRoutine,0,0,0,0);bool goalObserved=machine.Memory(0xd8fc)==profile.GoalHiddenOutlineY&&machine.Memory(0xd900)==arrowY&&machine.Memory(0xd901)==arrowX&&machine.Memory(0xd902)==profile.IncomingPatterns[0];if(!goalObserved)mismatches++;machine.CallRoutine(0x8eb5,0x20);machine.CallRoutine(0x8f4e);foreach(var tableRestore in new ushort[]{0xd812,0xd820,0xd82e})machine.Write(tableRestore,0);machine.CallRoutine(0x8eb5,156);machine.Write(0xd854,60);machine.Write(0xd855,1);machine.Write(0xd930,0);machine.Write(0xd940,0);machine.Write(0xd800,5);machine.Write(0xd80d,0);int reached=0,advanced=0;for(int count=1;count<=1200;count++){machine.CallRoutine(0x8f4e);if(reached==0&&machine.Memory(0xd810)==0)reached=count;machine.Write(0xd803,(byte)count);machine.CallRoutine(profile.TickRoutine,0,0,0,0);if(machine.Memory(0xd800)==0xa){advanced=count;break;}}
 // The advance must fall GoalPauseCalls-1 calls after the gate. For example, reached 100 with a
 // pause of 240 requires 339.
 if(reached==0||advanced!=reached+profile.GoalPauseCalls-1)mismatches++;
 var goalDoor=new NativeDoor(3,true,[],new(0,0,0),1,1);
 // The model, gated at the same call, must not complete early and must end as a goal on page 3.
 var goal=new WorldMapSequence(profile,0,60,goalDoor,goalMusicGateCall:reached);goal.Step();foreach(int _ in Enumerable.Range(0,33))goal.Step();goal.Step();for(int count=1;count<=advanced;count++){goal.Step();if(count<advanced&&goal.Complete)mismatches++;}if(!goal.Complete||!goal.IsGoal||goal.BackgroundPage!=3)mismatches++;
 int transitions=0;
 foreach(var stage in disk.Stages)foreach(var source in stage.Doors.Where(d=>d.Exists)){
  var door=new NativeDoor(source.Slot,true,source.RawBytes.Select(b=>(int)b).ToArray(),new(source.Y,source.X,source.Room),source.Destination,source.Direction);
  // After the same warm-up, the background page must be the source group, and the display must not
  // yet show the destination after DestinationUpdateCall steps.
  var sequence=new WorldMapSequence(profile,0,stage.Number,door,reached);sequence.Step();foreach(int _ in Enumerable.Range(0,33))sequence.Step();sequence.Step();if(sequence.BackgroundPage!=(stage.Number-1)/15)mismatches++;for(int count=0;count<profile.DestinationUpdateCall;count++)sequence.Step();if(sequence.DisplayDestination)mismatches++;
  // Only the 60→1 link is a goal, and it uses page 3. One further step must show the destination.
  bool boundary=stage.Number==60&&source.Destination==1;if(sequence.IsGoal!=boundary||sequence.BackgroundPage!=(boundary?3:(source.Destination-1)/15))mismatches++;sequence.Step();if(!sequence.DisplayDestination)mismatches++;transitions++;
 }
 // Nothing is written unless every check passed.
 if(mismatches!=0||pixelDifferences!=0)throw new InvalidDataException($"Expanded world-map audit failed: {mismatches} mismatches and {pixelDifferences} sprite pixel differences.");
 // Files are numbered 01 to 04 and listed with lowercase SHA-256 hashes of their bytes.
 Directory.CreateDirectory(outputDirectory);var files=new List<object>(4);for(int i=0;i<4;i++){string vramName=$"world-map-page-{i+1:D2}.vram.bin",registersName=$"world-map-page-{i+1:D2}.registers.bin";File.WriteAllBytes(Path.Combine(outputDirectory,vramName),pages[i].Vram);File.WriteAllBytes(Path.Combine(outputDirectory,registersName),pages[i].Registers);files.Add(new{Page=i+1,FirstPyramid=i*15+1,LastPyramid=(i+1)*15,VramSha256=Convert.ToHexString(SHA256.HashData(pages[i].Vram)).ToLowerInvariant(),RegistersSha256=Convert.ToHexString(SHA256.HashData(pages[i].Registers)).ToLowerInvariant()});}
 // Passed is always true here, because failures throw before this point.
 File.WriteAllText(Path.Combine(outputDirectory,"world-map-audit.json"),JsonSerializer.Serialize(new{SourceSha1=ExpandedDisk.Sha1,Passed=true,Width=256,Height=192,Pages=files,DestinationUpdateCall=profile.DestinationUpdateCall,CompletionCall=profile.DestinationUpdateCall+1,PropellerCompletionCall=profile.CompletionCall,GoalPoint=profile.GoalPoint,GoalHiddenOutlineY=profile.GoalHiddenOutlineY,GoalPauseCalls=profile.GoalPauseCalls,GoalPositionPassed=goalObserved,GoalMusicGateCall=reached,GoalAdvanceCall=advanced,HardwarePauseFrames=240,ValidatedTransitions=transitions,Mismatches=mismatches,SpritePixelDifferences=pixelDifferences},new JsonSerializerOptions{WriteIndented=true}));log?.Invoke("Validated expanded 4-page world map, group boundaries, 240 node/direction cases and all exit links.");}
}
