/*
 * Records, for each battle, every destroyed squad, vehicle, aircraft, ability and building with
 * its killer, and every reinforcement, then writes them as compact JSON and splices that into
 * saved replay JSON. Two Harmony postfixes on the entity system's spawn and removal handlers feed
 * Spawned and Removed. Both of these go through Live, which rebinds to a new battle view when the
 * view pointer changes, clearing all state, and keeps the first and last tick. Squad records are
 * keyed by unit id and are made at spawn or rebuilt later by SquadOf. Reinforcement spawns wait in
 * pending until Resolve finds their parent unit. Text such as weapon identifiers is interned into
 * stringList, so each kill row stays an array of ints.
 */
using System.Text;
using Il2CppInterop.Runtime.Injection;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Messages.Public;

namespace Dow4Observer
{
    internal static class KillLog
    {
        /// <summary>
        /// Tick is -1 when the record was rebuilt at a kill rather than seen spawning; Kind comes
        /// from KindOf.
        /// </summary>
        private sealed class Squad { public int Id; public int Slot; public int Tick; public string Ident; public byte Kind; }
        private static KingArt.Application.ServiceGame game;
        private static readonly Dictionary<int, Squad> squads = new Dictionary<int, Squad>();
        /// <summary>
        /// Each row has eight ints: tick, kind (3 for buildings, otherwise KindOf), victim squad,
        /// victim slot, killer squad, killer slot, weapon string index and ability string index,
        /// where -1 means no text.
        /// </summary>
        private static readonly List<int[]> kills = new List<int[]>();
        private static readonly List<int[]> reinforced = new List<int[]>();   // spawn tick, squad id, slot
        /// <summary>
        /// p[3] counts the Resolve passes an entry has waited through.
        /// </summary>
        private static readonly List<int[]> pending = new List<int[]>();      // entity id, spawn tick, slot, resolve passes
        /// <summary>
        /// strings maps text to its index in stringList; Str keeps the two in step and Bind clears
        /// them together.
        /// </summary>
        private static readonly Dictionary<string, int> strings = new Dictionary<string, int>();
        private static readonly List<string> stringList = new List<string>();
        /// <summary>
        /// Holds the bound BattleView pointer as a number; -1 means nothing is bound yet.
        /// </summary>
        private static long battle = -1;
        private static int firstTick = -1, lastTick;
        internal static string Scenario = "";
        internal static int Kills => kills.Count;
        internal static long Battle => battle;
        internal static int LastTick => lastTick;

        private static int errors;
        /// <summary>
        /// Only the first eight failures reach the log, and errors is never reset, so later
        /// failures stay silent even in later battles.
        /// </summary>
        private static void Note(string where, Exception ex) { if (errors++ < 8) Plugin.Note("kill log " + where + ": " + ex.Message); }

        internal static void Bind(KingArt.Application.ServiceGame g)
        {
            // A battle that is not running yet is refused, which leaves battle unchanged, so Live
            // keeps returning false until the battle starts.
            if (g == null || !g.IsBattleRunning || g.BattleView == null) return;
            var id = g.BattleView.Pointer.ToInt64();
            // Same view: only refresh the service and retry waiting reinforcements, keeping all
            // data gathered so far.
            if (id == battle) { game = g; Resolve(); return; }
            battle = id; game = g;
            squads.Clear(); kills.Clear(); strings.Clear(); stringList.Clear(); reinforced.Clear(); pending.Clear();
            firstTick = -1; lastTick = 0;
            try { Scenario = g.ScenarioConfig?.Identifier ?? ""; } catch { Scenario = ""; }
        }

        /// <summary>
        /// Returns false when there is no service, no view, or a new view that Bind refused.
        /// firstTick is set once per battle and lastTick only grows: ticks 120, 130 and then 125
        /// give firstTick 120 and lastTick 130.
        /// </summary>
        private static bool Live(out int tick)
        {
            tick = 0;
            if (game == null) game = ReplayControl.Game();
            var g = game; if (g == null) return false;
            try
            {
                var view = g.BattleView; if (view == null) return false;                // loading or mid-battle rebuild
                if (view.Pointer.ToInt64() != battle)
                {
                    Bind(g);
                    // Bind returned early, so the new view belongs to a battle that is not running
                    // yet.
                    if (view.Pointer.ToInt64() != battle) return false;                 // not past the Run reset yet
                }
                tick = view.CurrentTick;
                if (firstTick < 0) firstTick = tick;
                if (tick > lastTick) lastTick = tick;
                return true;
            }
            catch { return false; }
        }

        private static int Str(string s)
        {
            // Null or empty text gives -1 and is never stored; repeated text reuses its index, so
            // "a", "b", "a" give 0, 1, 0.
            if (string.IsNullOrEmpty(s)) return -1;
            if (strings.TryGetValue(s, out var i)) return i;
            i = stringList.Count; stringList.Add(s); strings[s] = i;
            return i;
        }

        /// <summary>
        /// Kind code: 1 for vehicles, 2 for aircraft and abilities, 0 for anything else, including
        /// squads.
        /// </summary>
        private static byte KindOf(EntityType t) => t switch
        {
            EntityType.Vehicle => 1,
            EntityType.Aircraft or EntityType.Ability => 2,
            _ => 0
        };

        private static void Resolve()
        {
            // Walks backwards so that RemoveAt does not skip the next entry. When Army.UnitOf maps
            // an entity to a different id, the reinforcement has joined a unit, and a row [spawn
            // tick, owning squad, slot] is logged.
            if (pending.Count == 0 || game == null) return;
            try
            {
                var us = game.BattleView?.UnitSystemActor;
                var es = game.BattleView?.EntitySystemActor;
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var p = pending[i];
                    int unit = Army.UnitOf(us, p[0]);
                    if (unit != p[0])
                    {
                        reinforced.Add(new int[] { p[1], SquadOf(us, es, unit, p[2]), p[2] });
                        pending.RemoveAt(i);
                    }
                    else if (++p[3] > 20) pending.RemoveAt(i);    // still standalone
                }
            }
            catch (System.Exception ex) { Note("reinforce", ex); }
        }

        /// <summary>
        /// Plain squads are not recorded at spawn; SquadOf rebuilds them when they kill or die.
        /// </summary>
        internal static void Spawned(EntitySpawnedMessage m)
        {
            if (m == null) return;
            EntityType t;
            try { t = m.EntityType; } catch { return; }
            // Filters early so that other entity types never reach Live.
            if (t != EntityType.Squad && t != EntityType.Building && t != EntityType.Vehicle && t != EntityType.Aircraft && t != EntityType.Ability) return;
            if (!Live(out var tick)) return;
            try
            {
                // Reinforcing squads and vehicles wait in pending, which is capped at 5000
                // entries; a vehicle also gets its own squad record below.
                if ((t == EntityType.Squad || t == EntityType.Vehicle) && m.SpawnSource == EntitySpawnedSource.Reinforce && pending.Count < 5000)
                {
                    pending.Add(new int[] { m.EntityId, tick, (int)m.BattleSlotId, 0 });
                    if (t == EntityType.Squad) return;   // a crewless vehicle really does own itself
                }
                if (t != EntityType.Building && t != EntityType.Vehicle && t != EntityType.Aircraft && t != EntityType.Ability) return;
                int id = m.EntityId;
                if (id <= 0) return;
                // A second spawn with the same id replaces the earlier record.
                squads[id] = new Squad { Id = id, Slot = (int)m.BattleSlotId, Tick = tick, Ident = m.EntityIdentifier ?? "", Kind = KindOf(t) };
            }
            catch (System.Exception ex) { Note("spawn", ex); }
        }

        /// <summary>
        /// Returns the unit id owning an entity and makes sure squads has a record for it. It tries
        /// an existing record first, then the entity's info actor, then a fallback record with the
        /// given slot, an empty identifier and kind 0. A non-positive entity gives 0, so killer 0
        /// in a row means no attacker entity.
        /// </summary>
        private static int SquadOf(KingArt.BattleLib.Actors.UnitSystemActor us, KingArt.BattleLib.Actors.EntitySystemActor es, int entity, int fallbackSlot)
        {
            if (entity <= 0) return 0;
            int unit = Army.UnitOf(us, entity);
            if (squads.ContainsKey(unit)) return unit;
            // Not spawn-logged: rebuild the record from the entity.
            try
            {
                if (es != null && es._entityIdToActorId.TryGetValue(unit, out var actor))
                {
                    var info = es.GetEntityInfoActor(actor);
                    if (info != null)
                    {
                        squads[unit] = new Squad { Id = unit, Slot = (int)info.BattleSlotId, Tick = -1, Ident = info.Identifier ?? "", Kind = KindOf(info.Type) };
                        return unit;
                    }
                }
            }
            catch {}
            // Also reached when the info lookup throws, so the call always leaves a record behind.
            squads[unit] = new Squad { Id = unit, Slot = fallbackSlot, Tick = -1, Ident = "", Kind = 0 };
            return unit;
        }

        internal static void Removed(EntityRemovedMessage m)
        {
            // Rows stop at 200,000 per battle; removals other than destruction are ignored.
            if (m == null || kills.Count >= 200_000) return;
            try { if (m.RemovalType != EntityRemovalType.Destroyed) return; }
            catch { return; }
            if (!Live(out var tick)) return;
            try
            {
                var type = m.EntityType;
                if (type == EntityType.Building)
                {
                    var view = game.BattleView;
                    int attackerSlot = (int)m.AttackerBattleSlotId;
                    // Buildings are rowed under their own lookup with kind 3, before the unit-type
                    // filter below.
                    int killer = SquadOf(view.UnitSystemActor, view.EntitySystemActor, m.AttackerEntityId, attackerSlot);
                    int dead = SquadOf(view.UnitSystemActor, view.EntitySystemActor, m.EntityId, (int)m.BattleSlotId);
                    kills.Add(new int[] { tick, 3, dead, (int)m.BattleSlotId, killer, attackerSlot, Str(m.AttackerWeaponIdentifierOnDeath), Str(m.AbilityDeathCauseIdentifier) });
                    return;
                }
                if (type != EntityType.Squad && type != EntityType.Vehicle && type != EntityType.Aircraft && type != EntityType.Ability) return;
                var units = game.BattleView.UnitSystemActor;
                var entities = game.BattleView.EntitySystemActor;
                int entityId = m.EntityId;
                // A dying squad member reports its squad as TopEntityId; if that is not positive,
                // the unit is looked up through Army.UnitOf.
                int squadId = type == EntityType.Squad && m.TopEntityId > 0 ? m.TopEntityId : Army.UnitOf(units, entityId);
                squadId = SquadOf(units, entities, squadId, (int)m.BattleSlotId);
                int aSlot = (int)m.AttackerBattleSlotId;
                int aSquad = SquadOf(units, entities, m.AttackerEntityId, aSlot);
                kills.Add(new int[] { tick, KindOf(type), squadId, (int)m.BattleSlotId, aSquad, aSlot, Str(m.AttackerWeaponIdentifierOnDeath), Str(m.AbilityDeathCauseIdentifier) });
            }
            catch (System.Exception ex) { Note("removal", ex); }
        }

        private static string Esc(string s)
        {
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Output layout: v, from, to, mod, squads as [id, slot, identifier, tick, kind], strings,
        /// reinf and kills. from clamps an unset firstTick of -1 to 0.
        /// </summary>
        internal static string Json()
        {
            var sb = new StringBuilder(64 + kills.Count * 32 + squads.Count * 48);
            sb.Append("{\"v\":1,\"from\":").Append(Math.Max(0, firstTick)).Append(",\"to\":").Append(lastTick);
            sb.Append(",\"mod\":").Append(Esc("Dow4Observer " + Plugin.Version));
            sb.Append(",\"squads\":[");
            bool first = true;
            foreach (var s in squads.Values)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[').Append(s.Id).Append(',').Append(s.Slot).Append(',').Append(Esc(s.Ident)).Append(',').Append(s.Tick.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(s.Kind).Append(']');
            }
            sb.Append("],\"strings\":[");
            // Kill rows hold string indexes into this array, so its order must match the order in
            // which Str assigned them.
            for (int i = 0; i < stringList.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Esc(stringList[i])); }
            // Reinforcements: [spawn tick, squad, slot].
            sb.Append("],\"reinf\":[");
            for (int i = 0; i < reinforced.Count; i++)
            {
                var r = reinforced[i];
                if (i > 0) sb.Append(',');
                sb.Append('[').Append(r[0]).Append(',').Append(r[1]).Append(',').Append(r[2]).Append(']');
            }
            sb.Append("],\"kills\":[");
            for (int i = 0; i < kills.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var k = kills[i];
                sb.Append('[');
                for (int j = 0; j < k.Length; j++) { if (j > 0) sb.Append(','); sb.Append(k[j].ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                sb.Append(']');
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// True only when kills were logged in a battle whose scenario is known and equals the
        /// given one, ignoring case.
        /// </summary>
        internal static bool Matches(string scenario) => kills.Count > 0 && Scenario.Length > 0 && string.Equals(Scenario, scenario, StringComparison.OrdinalIgnoreCase);

        // Last tick covered by a stored kill log: -1 when the save carries none, 0 when it has no end tick.
        internal static int CoveredTo(string json)
        {
            // Uses the last occurrence of the key, which is where Embed puts it.
            int at = json.LastIndexOf("\"Dow4Kills\":", StringComparison.Ordinal);
            if (at < 0) return -1;
            int to = json.IndexOf("\"to\":", at, StringComparison.Ordinal);
            if (to < 0) return 0;
            // Reads the digits after "to":, so "to":4812 gives 4812; no digits give 0.
            int v = to + 5, n = 0;
            while (v < json.Length && char.IsDigit(json[v])) n = n * 10 + (json[v++] - '0');
            return n;
        }

        internal static string Embed(string json) => Embed(json, Json());

        /// <summary>
        /// An old block is cut at the comma before its key and the object is closed again, on the
        /// assumption that the block is last, where Embed puts it. Then the new block goes in
        /// before the final closing brace. {"a":1,"Dow4Kills":{...}} becomes {"a":1} and then
        /// {"a":1,"Dow4Kills":NEW}.
        /// </summary>
        internal static string Embed(string json, string killJson)
        {
            int at = json.LastIndexOf("\"Dow4Kills\":", StringComparison.Ordinal);
            if (at >= 0)
            {
                int comma = json.LastIndexOf(',', at);
                // An old key with no comma before it leaves the JSON unchanged, and no new block
                // is written.
                if (comma < 0) return json;
                json = json.Substring(0, comma) + "}";
            }
            int brace = json.LastIndexOf('}');
            if (brace < 0) return json;
            return json.Substring(0, brace) + ",\"Dow4Kills\":" + killJson + json.Substring(brace);
        }
    }

    /// <summary>
    /// Postfix, so logging runs after the game has handled the spawn.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntitySystemActor), "HandleEntitySpawnedMessage")]
    internal static class KillLogSpawnPatch
    {
        private static void Postfix(EntitySpawnedMessage message) => KillLog.Spawned(message);
    }

    [HarmonyLib.HarmonyPatch(typeof(EntitySystemActor), "HandleEntityRemovedMessage")]
    internal static class KillLogRemovePatch
    {
        private static void Postfix(EntityRemovedMessage message) => KillLog.Removed(message);
    }
}
