/*
 * Stand-in for what the game's battle would simulate: the battle file, which the stand-in battle
 * (Battle.cs) plays instead. JSON, property names case-insensitive:
 *   scenario, version, seed, localSlot,
 *   players:    [{slot, team, id, faction (a Faction name), subFaction, name, commander}]
 *   stratagems: [{slot, id, icon, cooldown, duration (seconds), cost, hidden}]
 *   entities:   [{id, type (an EntityType name; default Squad), ident, slot, x, y, unit (the unit a
 *               model or vehicle belongs to), hp (max health), health, armor, invuln, aoc, pen,
 *               max (members), reserve, point (a capture point), build (construction 0..1),
 *               vet [level, xp, next]}]: there at the start
 *   events:     [{t (tick), do, ...}], applied when the tick is reached, in file order within a tick:
 *     spawn {source: Produced|Reinforce, e: [entities]}   destroy {id, by, bySlot, weapon, ability}
 *     remove {id} (gone, not destroyed: turned into another building)   health {id, hp}
 *     resources {slot, res: {Requisition: [amount, limit, gross/s, net/s], ...}}
 *     stats {slot, stats: {EntitiesKilled: 3, "ResourcesReceived.Requisition": 900, ...}}
 *     produce {id, queue: [idents], progress}   build {id, progress}   upgrade {id, ident, progress}
 *     research {id, ident, progress}   capture {id, slot}   stratagem {slot, ident}
 *     noosphere {slot, level}   vet {id, vet}   end {winner (team)}
 *   savedAt: in a saved replay, the tick it was saved at (a watched replay ends there).
 * Destroying a unit destroys its members; a unit whose last member is destroyed goes with it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KingArt.BattleLib.Timeline;

public class BattleFile
{
    public string Scenario, Version;
    public long Seed;
    public int LocalSlot;
    public int? SavedAt;
    public List<PlayerRec> Players = new();
    public List<StratRec> Stratagems = new();
    public List<EntityRec> Entities = new();
    public List<EventRec> Events = new();

    internal static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true, PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };

    internal static BattleFile Load(string path) => JsonSerializer.Deserialize<BattleFile>(File.ReadAllText(path), Json);
}

public class PlayerRec { public int Slot, Team, Id; public string Faction, SubFaction, Name, Commander; }
public class StratRec { public int Slot, Cost; public string Id, Icon; public float Cooldown, Duration; public bool Hidden; }

public class EntityRec
{
    public int Id, Slot, Unit, Max;
    public string Type, Ident;
    public float? X, Y, Health, Build;
    public float Hp, Armor, Invuln, Aoc, Pen;
    public bool Reserve, Point;
    public float[] Vet;
}

public class EventRec
{
    public int T, Id, Slot, By, BySlot, Winner, Level;
    public string Do, Source, Ident, Weapon, Ability;
    public float Progress, Hp;
    public float[] Vet;
    public List<string> Queue;
    public List<EntityRec> E;
    public Dictionary<string, float[]> Res;
    public Dictionary<string, float> Stats;
}
