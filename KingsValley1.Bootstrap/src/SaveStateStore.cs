using System.Text.Json;
using KingsValley1.Extraction.Presentation;

namespace KingsValley1.Bootstrap;

/// <summary>The save-state metadata envelope around the committed session state.</summary>
public sealed record SaveStateRecord(int Slot,int Pyramid,int Score,DateTimeOffset SavedAtUtc,SessionSaveState State);

/// <summary>Slot listing row: title metadata and an empty slot's label together.</summary>
public sealed record SaveStateSummary(int Slot,bool Exists,int Pyramid,int Score,DateTimeOffset? SavedAtUtc,string ScreenshotPath)
{
    /// <summary>
    /// Pyramid is stored 0-based and shown 1-based. Pyramid 0 with score 1234 reads "SLOT 1: PYR 01
    /// 001234".
    /// </summary>
    public string Label => Exists? $"SLOT {Slot}: PYR {Pyramid+1:00}  {Score:000000}" : $"SLOT {Slot}: EMPTY";
}

/// <summary>Three-slot save states, organised per source identity. Each slot holds the
/// committed game/session state plus a screenshot. Writes are atomic; a corrupt slot file
/// reads as an empty slot.</summary>
public sealed class SaveStateStore
{
    public const int SlotCount=3;
    private readonly string _root;
    public SaveStateStore(string root){_root=Path.GetFullPath(root);}

    string SlotDir(string sourceSha1)
    {
        // Only 40 lowercase hex characters pass, so the identity cannot bring separators or ".."
        // into the path. Uppercase hex is rejected.
        if(sourceSha1.Length!=40||!sourceSha1.All(c=>c is>='0'and<='9'||c is>='a'and<='f')) throw new InvalidDataException("Invalid source identity.");
        return Path.Combine(_root,"SaveStates",sourceSha1);
    }

    static void ValidateSlot(int slot)
    {
        // Slots are numbered 1 to SlotCount, not from 0.
        if(slot is<1 or>SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
    }

    public SaveStateSummary[] ListSlots(string sourceSha1)
    {
        string directory=SlotDir(sourceSha1);
        var rows=new SaveStateSummary[SlotCount];
        for(int index=0;index<SlotCount;index++)
        {
            int slot=index+1;
            string file=Path.Combine(directory,$"slot-{slot}.json");
            string shot=Path.Combine(directory,$"slot-{slot}.bmp");
            if(File.Exists(file))
            {
                try
                {
                    var record=JsonSerializer.Deserialize<SaveStateRecord>(File.ReadAllBytes(file));
                    // A null record, or one whose state carries another identity, lists as an
                    // empty slot.
                    if(record is not null&&record.State.SourceSha1==sourceSha1)
                    {
                        rows[index]=new SaveStateSummary(slot,true,record.Pyramid,record.Score,record.SavedAtUtc,File.Exists(shot)?shot:"");
                        continue;
                    }
                }
                catch(Exception error) when(error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
            }
            rows[index]=new SaveStateSummary(slot,false,0,0,null,"");
        }
        return rows;
    }

    /// <summary>Write a slot's game state and screenshot atomically (write to a temporary file
    /// then replace), so a crashed save can never corrupt an existing slot.</summary>
    public void Save(int slot,SessionSaveState state,byte[] screenshotBmp)
    {
        ValidateSlot(slot);
        string directory=SlotDir(state.SourceSha1);
        Directory.CreateDirectory(directory);
        var record=new SaveStateRecord(slot,state.Pyramid,state.Score,DateTimeOffset.UtcNow,state);
        string file=Path.Combine(directory,$"slot-{slot}.json");
        // Each write gets its own temporary name, so two saves never write the same temporary
        // file.
        string temporaryJson=file+".tmp."+Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temporaryJson,JsonSerializer.SerializeToUtf8Bytes(record,new JsonSerializerOptions{WriteIndented=true}));
        // The JSON is replaced before the screenshot. A failure between the two moves pairs the
        // new state with the earlier screenshot.
        File.Move(temporaryJson,file,overwrite:true);
        // A null or empty screenshot leaves any earlier slot-N.bmp in place.
        if(screenshotBmp is{Length:>0})
        {
            string shot=Path.Combine(directory,$"slot-{slot}.bmp");
            string temporaryShot=shot+".tmp."+Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporaryShot,screenshotBmp);
            File.Move(temporaryShot,shot,overwrite:true);
        }
    }

    /// <summary>Read a slot's state. Throws <see cref="FileNotFoundException"/> for an empty
    /// slot or <see cref="InvalidDataException"/> when the envelope belongs to another cartridge.</summary>
    public SessionSaveState Load(string sourceSha1,int slot)
    {
        ValidateSlot(slot);
        string file=Path.Combine(SlotDir(sourceSha1),$"slot-{slot}.json");
        // A missing file throws FileNotFoundException from ReadAllBytes. A file holding JSON null
        // throws InvalidDataException.
        var record=JsonSerializer.Deserialize<SaveStateRecord>(File.ReadAllBytes(file))??throw new InvalidDataException("Save state is empty.");
        if(record.State.SourceSha1!=sourceSha1) throw new InvalidDataException("Save state does not match this cartridge or disk.");
        return record.State;
    }

    public void Delete(string sourceSha1,int slot)
    {
        ValidateSlot(slot);
        string directory=SlotDir(sourceSha1);
        string file=Path.Combine(directory,$"slot-{slot}.json");
        string shot=Path.Combine(directory,$"slot-{slot}.bmp");
        // Deleting an empty slot does nothing. A missing screenshot alone is also fine.
        if(File.Exists(file)) File.Delete(file);
        if(File.Exists(shot)) File.Delete(shot);
    }
}
