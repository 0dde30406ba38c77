/*
 * Tracks the stage's gems, knives and pickaxes against a private copy of the character grid.
 * AfterMotion tests the player against each item in the current room that is not removed or
 * pending. A touched gem becomes pending and scores 500; a touched knife or pickaxe becomes the
 * held tool and its cell is cleared or restored from the knife's saved backing. BeginUpdate later
 * clears the cells around each pending gem and marks it removed, so the grid change lags the
 * pickup. Version rises on most changes, and the Restore and Capture methods save and reload this
 * state.
 */
using KingsValley1.Extraction.Stages;

namespace KingsValley1.Extraction.Gameplay;

/// <summary>Original item table and native round-robin check. Gems award 500; a
/// collected knife or pickaxe becomes the held tool.</summary>
public sealed class ItemCollection
{
    /// <summary>
    /// Private copy, because knife positions are rewritten by ReturnKnife and RestoreDetail.
    /// </summary>
    readonly NativeObject[] _objects;
    /// <summary>
    /// Knife index mapped to the grid pattern its cell shows once the knife is gone.
    /// </summary>
    readonly Dictionary<int,int> _knifeBacking=new();
    /// <summary>
    /// Gems touched but not yet cleared from the grid; State reports these as 2.
    /// </summary>
    readonly HashSet<int> _pending=new();
    readonly HashSet<int> _removed=new();
    readonly PickupRules _rules;
    /// <summary>
    /// A cell's column is Room*32+X/8 and its row is Y/8; room 1, X 40, Y 64 gives column 37, row
    /// 8. Map is copied row by row so grid edits never reach the caller's arrays.
    /// </summary>
    public ItemCollection(NativeObject[] objects,int[][] map,int[][] beforeKnives,PickupRules rules,HeldTool initialHeld=HeldTool.None)
    {
        _objects=[..objects];_rules=rules;Held=initialHeld;
        Map=map.Select(row=>row.ToArray()).ToArray();
        for(int i=0;i<objects.Length;i++)if(objects[i].Kind=="knife")
        {
            NativePosition p=objects[i].Position;
            _knifeBacking[i]=beforeKnives[p.Y/8][p.Room*32+p.X/8];
        }
    }
    public int[][] Map { get; }
    public HeldTool Held{get;private set;}
    public int? HeldKnifeIndex{get;private set;}
    public event Action<int>? SoundRequested;
    /// <summary>Score counter, wrapping at 1,000,000. The native gem path awards exactly 500.</summary>
    public int Score{get;private set;}
    public bool ScoreLocked{get;set;}
    public int GemsCollected{get;private set;}
    public int Version{get;private set;}
    public IReadOnlySet<int> Removed=>_removed;
    public int TotalGems=>_objects.Count(o=>o.Kind=="gem");

    /// <summary>Native item presentation, not object presence. Gems are 1 visible,
    /// 2 pending, 3 removed; knives are 1 visible, 2 removed; pickaxes are 1 visible, 0 removed.</summary>
    public int State(int index)=>_objects[index].Kind switch
    {
        "gem" when _removed.Contains(index)=>3,
        "gem" when !_pending.Contains(index)=>1,
        "gem"=>2,
        "knife" when _removed.Contains(index)=>2,
        "knife"=>1,
        "pickaxe" when !_removed.Contains(index)=>1,
        _=>0
    };

    (int X,int Y)Cell(int index)
    {NativePosition p=_objects[index].Position;return (p.Room*32+p.X/8,p.Y/8);}

    /// <summary>Applies the native background update deferred from collection into
    /// the shared main character-grid buffer at the next frame boundary.</summary>
    public void BeginUpdate()
    {
        // Each pending gem clears the cell above it, the cells to its left and right, and its own
        // cell.
        foreach(int index in _pending)
        {
            (int x,int y)=Cell(index);
            foreach((int tx,int ty)in new[]{(x,y-1),(x-1,y),(x,y),(x+1,y)})
            {
                Map[ty][tx]=0;
                // When a cleared cell holds a knife still in the table, its backing becomes 0 and
                // the cell is set to 0x30.
                foreach(int knife in _knifeBacking.Keys.ToArray())if(!_removed.Contains(knife))
                {(int kx,int ky)=Cell(knife);if(kx==tx&&ky==ty){_knifeBacking[knife]=0;Map[ty][tx]=0x30;}}
            }
            // Pending is emptied below and AfterMotion skips pending and removed gems, so each gem
            // is counted once.
            _removed.Add(index);GemsCollected++;Version++;
        }
        _pending.Clear();
    }
    /// <summary>
    /// Sets the score directly, ignoring ScoreLocked and the wrap.
    /// </summary>
    public void RestoreScore(int score){Score=score;Version++;}
    public void RestoreState(HeldTool held,int score,int gemsCollected,int[] removed,int[][] map)
    {
        // Pending gems are dropped rather than applied. Knife backing, positions and
        // HeldKnifeIndex are left to RestoreDetail.
        Held=held;Score=score;GemsCollected=gemsCollected;_pending.Clear();_removed.Clear();
        foreach(int index in removed)_removed.Add(index);
        // Copies only the region both grids share; extra rows or columns on either side are
        // ignored.
        for(int y=0;y<Math.Min(Map.Length,map.Length);y++)Array.Copy(map[y],Map[y],Math.Min(Map[y].Length,map[y].Length));
        Version++;
    }
    /// <summary>
    /// Knife backing is stored as [index, pattern] pairs and knife positions as [index, Y, X,
    /// Room], both sorted by index. The position order matches the NativePosition arguments used in
    /// RestoreDetail.
    /// </summary>
    public ItemsSnapshot CaptureDetail()=>new(
        _knifeBacking.OrderBy(k=>k.Key).Select(k=>new[]{k.Key,k.Value}).ToArray(),
        _pending.Order().ToArray(),HeldKnifeIndex,Version,
        Enumerable.Range(0,_objects.Length).Where(i=>_objects[i].Kind=="knife").Select(i=>new[]{i,_objects[i].Position.Y,
            _objects[i].Position.X,_objects[i].Position.Room}).ToArray());
    public void RestoreDetail(ItemsSnapshot s)
    {
        _knifeBacking.Clear();
        foreach(int[] k in s.KnifeBacking)_knifeBacking[k[0]]=k[1];
        _pending.Clear();foreach(int p in s.Pending)_pending.Add(p);
        foreach(int[] k in s.KnifePositions)
        {
            // Each saved index must name a knife in this stage's table, or loading stops.
            int i=k[0];if(i<0||i>=_objects.Length||_objects[i].Kind!="knife")
                throw new InvalidDataException("Save state knife identity does not match the stage.");
            _objects[i]=_objects[i] with{Position=new NativePosition(k[1],k[2],k[3])};
        }
        HeldKnifeIndex=s.HeldKnifeIndex;Version=s.Version;
    }
    /// <summary>
    /// Marks every remaining gem pending and applies it at once, clearing its cells and counting it
    /// without adding score.
    /// </summary>
    public void SeedCompletedGems()
    {
        for(int i=0;i<_objects.Length;i++)if(_objects[i].Kind=="gem"&&!_removed.Contains(i))_pending.Add(i);
        BeginUpdate();
    }
    public void RemoveRotatingDoors()
    {
        foreach(NativeObject o in _objects.Where(o=>o.Kind=="rotatingDoor"))
        {
            int x=o.Position.Room*32+o.Position.X/8,y=o.Position.Y/8;
            // Bits 1-2 of the first raw byte plus 2 give the row count; 0x06 gives 3+2, so 5 rows.
            int fixedBytes=((o.RawBytes[0]>>1)&3)+2;
            // Writes 0 in the door's column and 1 in the column to its right.
            for(int i=0;i<fixedBytes;i++){Map[y+i][x]=0;Map[y+i][x+1]=1;}
        }
        Version++;
    }
    /// <summary>
    /// Does not change Version.
    /// </summary>
    public void RefreshKnifeBackgrounds()
    {
        foreach(int index in _knifeBacking.Keys.ToArray())if(!_removed.Contains(index))
        {
            (int x,int y)=Cell(index);int pattern=Map[y][x];
            // A cell not already in the 0x30 range is saved as backing, then redrawn: 0x21 becomes
            // 0x31, 0x22 becomes 0x32, anything else becomes 0x30.
            if((pattern&0xF0)!=0x30){_knifeBacking[index]=pattern;Map[y][x]=pattern is 0x21 or 0x22?pattern+0x10:0x30;}
        }
    }

    /// <summary>Adds points unless the score is locked, wrapping at 1,000,000.</summary>
    public void AddScore(int points)
    {
        if(ScoreLocked)return;
        // For example, 999,800 plus 500 wraps to 300.
        Score=(Score+points)%1000000;Version++;
    }

    public void ConsumeHeldTool(){Held=HeldTool.None;HeldKnifeIndex=null;Version++;}

    /// <summary>Puts a returning knife back into the item table at the given position
    /// with the background pattern it covers.</summary>
    public void ReturnKnife(int index,int x,int y,int backing)
    {
        if(index<0||index>=_objects.Length||_objects[index].Kind!="knife")
            throw new InvalidDataException("Invalid returning knife identity.");
        // A full x splits into a byte X and Room=x/256, so x 300 gives X 44 in room 1.
        _objects[index]=_objects[index] with{Position=new NativePosition(y,x&0xFF,x/256)};
        _knifeBacking[index]=backing;_removed.Remove(index);Version++;
    }
    public void AfterMotion(int x,int y,int room)
    {
        // Kinds are checked in this order, so a knife taken in this call sets Held and then blocks
        // every gem in the same call.
        foreach(string kind in new[]{"knife","gem","pickaxe"})for(int i=0;i<_objects.Length;i++)
        {
            NativeObject o=_objects[i];
            if(o.Kind!=kind||_removed.Contains(i)||_pending.Contains(i)||o.Position.Room!=room)continue;
            // Gems cannot be taken while any tool is held.
            if(kind=="gem"&&Held!=HeldTool.None)continue;
            if(!_rules.Touches(x,y,o.Position.X,o.Position.Y))continue;
            // The sound is requested before any state changes: 9 for a gem, 4 for a tool.
            Version++;SoundRequested?.Invoke(kind=="gem"?9:4);
            // Applies the same lock and wrap rules as AddScore.
            if(kind=="gem"){_pending.Add(i);if(!ScoreLocked)Score=(Score+500)%1000000;}
            else
            {
                // A later tool pickup in the same call replaces the one already held.
                Held=kind=="knife"?HeldTool.Knife:HeldTool.Pickaxe;
                HeldKnifeIndex=kind=="knife"?i:null;
                _removed.Add(i);
                (int cx,int cy)=Cell(i);Map[cy][cx]=kind=="knife"?_knifeBacking[i]:0;
            }
        }
    }
}
