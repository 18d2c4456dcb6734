/*
 * Polls the running battle from Tick and keeps one Side record per battle slot, plus a feed of
 * recent events capped at 60. Tick resets everything when the battle view changes. It then runs
 * the unit, structure, point and stratagem scans once a second; these compare against the previous
 * scan to raise feed events through Add. Statistics and production are read half a second after
 * each scan, and army value is sampled every 80 ticks. DrawStats and DrawFeed only read this
 * state, and only a click on a feed row does anything, moving the camera. Add stays silent while
 * baseline is set, so the first scan only records what already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KingArt.Application;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Actors.Production;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Players;
using KingArt.BattleLib.Public.Actors;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Statistic;
using KingArt.RTSCamera.Internal;
using Vectrics;
using UnityEngine;

namespace Dow4Observer;

/// <summary>
/// The live side of spectating: every number the battle keeps ticking, per
/// side, and a log of what just happened. The engine is the only source.
///
/// Where each number comes from:
///   economy      ResourceSystemActor (banked, gross and net income) and
///                StatisticSystemActor (earned, spent)
///   production   each producer's ActiveProductionProgress(), structures under
///                construction, running upgrades and research
///   units        EntitySystemActor's units and annihilators; models lost and
///                reinforced from UnitSystemActor's model counts
///   buildings    StructureSystemActor
///   points       ConquerSystemActor
/// </summary>
internal static class Observe
{
    /// <summary>
    /// These flags only gate the two Draw methods; Tick keeps scanning and collecting while either
    /// panel is hidden.
    /// </summary>
    internal static bool StatsOn = true;
    internal static bool FeedOn = true;
    /// <summary>
    /// Index into Tabs. 0 draws the production queues, 1 to 4 pick a case in Rows, and 2 also
    /// reserves space for the army graph.
    /// </summary>
    internal static int Tab;
    /// <summary>
    /// First visible row of the production window. DrawStats clamps it to 0..over on every frame,
    /// so a stale value from a longer queue cannot scroll past the end.
    /// </summary>
    internal static int ProdScroll;

    private static readonly string[] Tabs = { "Production", "Economy", "Army", "Combat", "Map" };

    /// <summary>
    /// Created lazily by SideOf and dropped when a new battle starts. The economy, statistic and
    /// count fields are overwritten on every read. LostValue, KilledValue, ModelsLost, Bleed,
    /// BleedValue and Reinforced only ever grow within a battle.
    /// </summary>
    private sealed class Side
    {
        public int Slot, Team;
        public string Name, Faction, Sub;
        public Faction Fac;

        // economy: rates per minute, then banked and totals
        public float ReqIncome, PowIncome, ReqUpkeep, PowUpkeep;
        /// <summary>
        /// Banked amounts, replaced on every ReadStats pass.
        /// </summary>
        public float Req, Pow;
        public float Earned, Spent;

        // combat
        public float Killed, Lost, Damage, StructuresDestroyed, Researched, Produced;
        /// <summary>
        /// ArmyValue is re-summed from the live armies on every unit scan. LostValue and
        /// KilledValue accumulate the value of armies that vanished.
        /// </summary>
        public float ArmyValue, LostValue, KilledValue;
        /// <summary>
        /// Bleed counts models lost from squads that still have models left. BleedValue prices each
        /// of those models at the squad's value divided by its largest size.
        /// </summary>
        public float ModelsLost, Bleed, BleedValue, Reinforced;
        /// <summary>
        /// Number of tracked armies on the field, recounted on every unit scan.
        /// </summary>
        public int Squads;

        // what is being made, right now
        public readonly List<Line> Production = new();
        /// <summary>
        /// One ArmyValue sample per 80 ticks, at most 240 entries, with the oldest dropped first.
        /// </summary>
        public readonly List<float> ArmyHistory = new();
        /// <summary>
        /// Both counts are rewritten on every ScanPoints and ScanStructures pass.
        /// </summary>
        public int Points, Structures;
    }

    /// <summary>
    /// One row of the production tab. ReadProduction rebuilds every side's list from scratch on
    /// each pass, so no Line survives between reads.
    /// </summary>
    private sealed class Line
    {
        public string Text;
        public string Id;          // for the icon, when it is still recognisable
        public float Progress;     // 0..1
        public bool Unit;          // drives the sub-faction icon lookup
    }

    /// <summary>
    /// Keyed by battle slot id, the same id used by the feed and by the unit and structure records.
    /// </summary>
    private static readonly Dictionary<int, Side> sides = new();
    /// <summary>
    /// Oldest first. Add drops from the front past 60 entries, and DrawFeed shows only the last
    /// six.
    /// </summary>
    private static readonly List<FeedEvent> feed = new();

    /// <summary>
    /// Tick is the battle tick of the latest update; merged loss bursts move it forward. Count and
    /// Value grow as losses merge into one entry.
    /// </summary>
    private sealed class FeedEvent
    {
        public int Tick, Slot;
        public string Text, Kind;
        public Vector3 Pos;
        public bool HasPos;
        public float Value;
        public int Count;
        public float At;
    }

    /// <summary>
    /// Carried from one scan to the next, so Max and Models keep their last readings. Models starts
    /// at -1, meaning no count has been read yet, which suppresses loss and reinforcement deltas on
    /// the first reading.
    /// </summary>
    private sealed class UnitRec
    {
        public int Slot;
        public string Ident;
        public float X, Y;
        public bool HasPos;
        public float Value;
        public int Max, Models = -1;
    }

    /// <summary>
    /// Built fresh on each structure scan and compared with the record of the same entity from the
    /// previous scan.
    /// </summary>
    private sealed class StructRec
    {
        public int Slot;
        public string Ident;
        public bool Done;
        public float X, Y, Progress;
    }

    /// <summary>
    /// Keyed by the top entity id of each army. The whole dictionary is replaced at the end of
    /// every ScanUnits pass.
    /// </summary>
    private static Dictionary<int, UnitRec> units = new();
    private static Dictionary<int, StructRec> structs = new();
    /// <summary>
    /// Last owner slot seen for each point entity; 0 or less means nobody held it.
    /// </summary>
    private static readonly Dictionary<int, int> pointOwner = new();
    /// <summary>
    /// Keyed by "slot|identifier", so the same stratagem of two players is tracked separately.
    /// </summary>
    private static readonly Dictionary<string, bool> stratBusy = new();

    /// <summary>
    /// The BattleView pointer of the battle being tracked. Starting at -1 makes the first Tick
    /// always take the reset path.
    /// </summary>
    private static long battle = -1;
    /// <summary>
    /// True from a reset until the end of the first scan pass. Add ignores everything while it is
    /// set.
    /// </summary>
    private static bool baseline;
    /// <summary>
    /// Deadlines in real seconds since startup, not battle ticks, so they keep running while the
    /// battle is paused.
    /// </summary>
    private static float nextStats, nextScan;
    private static int nextArmyTick;
    /// <summary>
    /// Counts every failure, but only the first eight reach Plugin.Note. The reset block in Tick
    /// never clears this counter.
    /// </summary>
    private static int errors;
    private static void Note(string where, Exception ex)
    {
        if (errors++ < 8) Plugin.Note($"observe {where}: {ex.Message}");
    }

    /// <summary>
    /// Meant to be called often. It returns at once unless a battle is running and its system
    /// actors are ready, so the scans never see a half-built battle view.
    /// </summary>
    internal static void Tick(ServiceGame g)
    {
        if (g == null || !g.IsBattleRunning || g.BattleView == null || !g.BattleView.SystemActorsReady) return;
        // A different BattleView pointer is taken as a different battle, and every cache is
        // cleared so nothing leaks from the last one.
        long b = g.BattleView.Pointer.ToInt64();
        if (b != battle)
        {
            battle = b;
            sides.Clear(); feed.Clear();
            units.Clear(); structs.Clear(); pointOwner.Clear(); stratBusy.Clear();
            baseline = true;          // first scan records what already exists
            nextArmyTick = 0;          // first tick of this battle, not a saved value from the last
            // Reassigned on every reset so the callback uses this battle's game. It goes through
            // Add, so completions are also muted during the baseline.
            Research.Completed = (slot, name) =>
                Add(g, slot, "research", $"researched {name}", 0f, null);
        }
        // Not throttled: research is polled on every call, unlike the scans below.
        Research.Poll(g);

        float now = Time.realtimeSinceStartup;
        if (now >= nextScan)
        {
            // once a second, with the stats read kept half a second after the scan
            nextScan = now + 1f;
            // Trace: a scan at 10.0 sets nextScan to 11.0 and moves nextStats to 10.5, so the
            // stats read follows the scan. That read sets nextStats to 11.5. The next scan at 11.0
            // leaves 11.5 alone, because 11.5 is not below 11.3.
            if (nextStats < now + 0.3f) nextStats = now + 0.5f;
            // Each scan has its own try, so one failure does not stop the others. Baseline is
            // cleared below even if every scan threw.
            try { ScanUnits(g); } catch (Exception ex) { Note("units", ex); }
            try { ScanStructures(g); } catch (Exception ex) { Note("structures", ex); }
            try { ScanPoints(g); } catch (Exception ex) { Note("points", ex); }
            try { ScanStrats(g); } catch (Exception ex) { Note("stratagems", ex); }
            // Only now do changes count, so events start from the second scan pass onward.
            baseline = false;
        }
        if (now >= nextStats)
        {
            nextStats = now + 1f;
            try { ReadStats(g); } catch (Exception ex) { Note("stats", ex); }
            try { ReadProduction(g); } catch (Exception ex) { Note("production", ex); }
        }
        // Trace: nextArmyTick is 1000 and the tick reads 900. Since 900 is below 920, nextArmyTick
        // resets to 0 and a sample is taken at once.
        int tick = g.BattleView.CurrentTick;
        // the tick went back (a new battle, a rewind): restart the sampling
        if (tick < nextArmyTick - 80) nextArmyTick = 0;
        if (tick >= nextArmyTick)
        {
            nextArmyTick = tick + 80;   // one sample every ~5s of battle, independent of the poll rate
            foreach (var s in sides.Values)
            {
                s.ArmyHistory.Add(s.ArmyValue);
                // 240 samples of 80 ticks each keep about 20 minutes of history.
                if (s.ArmyHistory.Count > 240) s.ArmyHistory.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Returns the cached side, or builds one from the operator holding this slot. It returns null
    /// when no operator has the slot, and every caller skips such records.
    /// </summary>
    private static Side SideOf(ServiceGame g, int slot)
    {
        if (sides.TryGetValue(slot, out var s)) return s;
        var op = ReplayControl.Players(g).FirstOrDefault(o => o.AssignedSlot != null && (int)o.AssignedSlot.Id == slot);
        if (op == null) return null;
        s = new Side
        {
            Slot = slot,
            Team = (int)op.AssignedSlot.TeamId,
            Name = string.IsNullOrEmpty(op.PlayerName) ? "Player " + op.Id : op.PlayerName,
            Faction = Hud.FactionName(op.AssignedSlot.Faction),
            Fac = op.AssignedSlot.Faction,
            Sub = SafeSub(op),
        };
        sides[slot] = s;
        return s;
    }

    /// <summary>
    /// Any exception while reading the sub-faction gives an empty string. Sub is only used as part
    /// of the unit icon lookup.
    /// </summary>
    private static string SafeSub(Operator op)
    {
        try { return op.AssignedSlot.SubFactionId.ToString(); } catch { return ""; }
    }

    // live position of an entity, from the spatial system
    private static bool Pos(ServiceGame g, int entityId, out float x, out float y)
    {
        x = y = 0f;
        var sp = g.BattleView.SpatialSystemActor;
        if (sp == null || !sp._entityIdToActorId.TryGetValue(entityId, out SpatialModelActorId sid)) return false;
        var a = sp.GetSpatialModelActor(sid);
        if (a == null) return false;
        Vector2D v = a.Position;
        if (v.IsVoid) return false;
        x = v.X; y = v.Y;
        return true;
    }

    /// <summary>
    /// Kind picks the text colour in DrawFeed: "lost", "slost" and "pointlost" share one colour,
    /// "strat" gets another. A null position leaves the entry unclickable.
    /// </summary>
    private static void Add(ServiceGame g, int slot, string kind, string text, float value, (float, float)? pos)
    {
        // while the baseline is being recorded (the battle is already running
        // when spectating starts), nothing that ALREADY EXISTS counts as
        // something that happened - otherwise the feed opens with twenty
        // "lost ..." entries for the armies that were already on the field
        if (baseline) return;
        int tick = g.BattleView.CurrentTick;
        // the same side losing several squads a few ticks apart is ONE event,
        // reported as "lost 2 squads" rather than twice
        var lastE = feed.Count > 0 ? feed[^1] : null;
        // Trace: a loss at tick 1000 and another at 1050 for the same slot become "lost 2 squads"
        // with Tick set to 1050. A third loss at 1100 then still merges. Any other event in
        // between breaks the chain, because only the last feed entry is checked.
        if (kind == "lost" && lastE != null && lastE.Kind == "lost" && lastE.Slot == slot
            && tick - lastE.Tick < 64)
        {
            lastE.Count++; lastE.Value += value;
            lastE.Text = $"lost {lastE.Count} squads";
            lastE.Tick = tick;          // keep the whole burst grouped
            return;
        }
        var e = new FeedEvent { Tick = tick, Slot = slot, Kind = kind, Text = text, Value = value, Count = 1, At = Time.realtimeSinceStartup };
        // Map coordinates go onto X and Z with Y set to 0 for the camera.
        if (pos != null) { e.Pos = new Vector3(pos.Value.Item1, 0, pos.Value.Item2); e.HasPos = true; }
        feed.Add(e);
        if (feed.Count > 60) feed.RemoveAt(0);
    }
    /// <summary>
    /// Builds a fresh dictionary of armies keyed by top entity id, reusing last scan's records.
    /// Armies missing from it count as destroyed. Per-side squad counts and model deltas are then
    /// re-summed.
    /// </summary>
    private static void ScanUnits(ServiceGame g)
    {
        var bv = g.BattleView;
        var ent = bv.EntitySystemActor;
        var us = bv.UnitSystemActor;
        if (ent == null) return;
        var now = new Dictionary<int, UnitRec>();
        // Slot 3 is skipped in spectator matches, and slot 0 or below always is.
        int spec = Spectator.IsSpectatorMatch(g) ? Spectator.Slot : -1;

        foreach (var kv in ent._entityIdToActorId)
        {
            var info = ent.GetEntityInfoActor(kv.Value);
            if (info == null) continue;
            if (info.Type != EntityType.Unit && info.Type != EntityType.Annihilator) continue;
            int sl = (int)info.BattleSlotId;
            if (sl <= 0 || sl == spec) continue;
            // Army.UnitOf maps a piece to its top id. A piece is kept in two cases: it maps to
            // another id and either it or that id is a top entity, or it maps to itself and is
            // itself a top entity. Every kept piece folds into its top id's record.
            int top = Army.UnitOf(us, kv.Key);
            if (top != kv.Key && !ent.IsTopEntity(kv.Key) && !ent.IsTopEntity(top)) continue;
            // one record per army
            if (top == kv.Key && !ent.IsTopEntity(kv.Key)) continue;
            if (!now.TryGetValue(top, out var rec))
            {
                // prefer the army's own identifier over the piece's
                string ident = info.Identifier;
                if (top != kv.Key && ent._entityIdToActorId.TryGetValue(top, out var ti))
                {
                    var ta = ent.GetEntityInfoActor(ti);
                    if (ta != null && !string.IsNullOrEmpty(ta.Identifier)) ident = ta.Identifier;
                }
                // A reused record keeps the Slot, Ident and Value from its first sighting. Value
                // comes from Inspect.Value once, when the army is first seen.
                rec = units.TryGetValue(top, out var p) ? p : new UnitRec { Slot = sl, Ident = ident, Value = Inspect.Value(ident) };
                // Cleared so that only a position read in this scan counts. The loop below falls
                // back to the old position when none is found.
                rec.HasPos = false;
                now[top] = rec;
            }
            // whichever piece reports a position first wins
            if (!rec.HasPos && Pos(g, kv.Key, out float px, out float py))
            {
                rec.X = px; rec.Y = py; rec.HasPos = true;
            }
        }

        // an army missing from this scan was destroyed, unless its entity
        // still exists
        foreach (var kv in units)
            if (!now.ContainsKey(kv.Key))
            {
                var r = kv.Value;
                // The top entity still exists, so the army keeps its record unchanged and is not
                // reported.
                if (ent._entityIdToActorId.ContainsKey(kv.Key)) { now[kv.Key] = r; continue; }
                var seller = SideOf(g, r.Slot);
                if (seller != null)
                {
                    // Any models left at the last reading count as lost with the squad. Math.Max
                    // keeps the unread -1 from subtracting.
                    seller.LostValue += r.Value;
                    seller.ModelsLost += Math.Max(0, r.Models);
                }
                // Every side on another team is credited with the full value, so in a 2v2 both
                // opponents gain it. If seller is null, the comparison against a null team is
                // true, and every side is credited.
                foreach (var buyer in sides.Values)
                    if (buyer.Team != seller?.Team) buyer.KilledValue += r.Value;
                // Uses the last known position. A record with no position flag and an X of 0 gets
                // no position.
                Add(g, r.Slot, "lost", "lost " + Names.Of(r.Ident), r.Value, r.HasPos || r.X != 0 ? (r.X, r.Y) : null);
            }
        // The old dictionary is kept just long enough to supply fallback positions below.
        var prevUnits = units;
        units = now;
        // positions with nothing this second fall back to the last known one
        foreach (var kv in units)
            if (!kv.Value.HasPos && prevUnits.TryGetValue(kv.Key, out var pv)) { kv.Value.X = pv.X; kv.Value.Y = pv.Y; }

        // aggregate per side, with model losses and reinforcements read from
        // the unit actors
        foreach (var s in sides.Values) { s.Squads = 0; s.ArmyValue = 0; }
        foreach (var kv in units)
        {
            var rec = kv.Value;
            var s = SideOf(g, rec.Slot);
            if (s == null) continue;
            try
            {
                if (us != null && us._entityIdToUnitActorId.TryGetValue(kv.Key, out var uid))
                {
                    var a = us.GetUnitActor(uid);
                    if (a != null)
                    {
                        // Max tracks the largest of MaxMemberCount and every model count seen, and
                        // is used as the divisor below.
                        int n = a.ModelCount;
                        rec.Max = Math.Max(rec.Max, Math.Max(a.MaxMemberCount, n));
                        // Trace: Models 5, n 3, Max 5, Value 100 gives ModelsLost +2, Bleed +2 and
                        // BleedValue +40. If n were 0, only ModelsLost would grow. A rise from 3
                        // to 5 adds 2 to Reinforced.
                        if (rec.Models >= 0 && !baseline)
                        {
                            if (n < rec.Models)
                            {
                                int d = rec.Models - n;
                                s.ModelsLost += d;
                                if (n > 0) { s.Bleed += d; s.BleedValue += d * rec.Value / Math.Max(1, rec.Max); }
                            }
                            else if (n > rec.Models) s.Reinforced += n - rec.Models;
                        }
                        // Stored even during the baseline, so the next scan has a reference count.
                        rec.Models = n;
                    }
                }
            }
            catch { }
            s.Squads++;
            s.ArmyValue += rec.Value;
        }
    }

    /// <summary>
    /// Compares each structure against the previous scan to report completion, change of owner and
    /// destruction. Vanished and new structures of the same side within 2 units are paired up as
    /// replacements.
    /// </summary>
    private static void ScanStructures(ServiceGame g)
    {
        var sa = g.BattleView.StructureSystemActor;
        if (sa == null) return;
        var conquer = g.BattleView.ConquerSystemActor?._entityIdToActorId;
        int spec = Spectator.IsSpectatorMatch(g) ? Spectator.Slot : -1;

        var now = new Dictionary<int, StructRec>();
        var newOnes = new List<StructRec>();

        // snapshot first: IsStructure can force-create an actor, which would
        // invalidate the enumerator mid-loop
        var keys = new List<int>();
        foreach (var kv in sa._entityIdToStructureActorId) keys.Add(kv.Key);
        // Filled by IsStructure through ref and reused for every key.
        StructureActorId probe = default;
        foreach (var key in keys)
        {
            // points are grabbable structures; the point watcher owns those
            // (record, capture, loss), so counting them here would report a
            // captured power point as a building built
            if (conquer != null && conquer.ContainsKey(key)) continue;
            if (!sa.IsStructure(key, ref probe)) continue;
            var actor = sa.GetStructureActor(probe);
            if (actor == null) continue;
            int sl = (int)actor.BattleSlotId;
            if (sl <= 0 || sl == spec) continue;
            // A structure is done when construction is inactive or at least 0.999 complete, which
            // absorbs float values just short of 1.
            bool done = !actor.ConstructionActive || actor.ConstructionProgressNormalized >= 0.999f;
            Vector2D v = actor.Position;
            var rec = new StructRec { Slot = sl, Ident = actor.Identifier, Done = done, X = v.X, Y = v.Y, Progress = actor.ConstructionProgressNormalized };
            // Completion, change of owner and going from done back to not done are checked
            // separately. One scan can therefore add more than one event for the same structure.
            if (structs.TryGetValue(key, out var prev))
            {
                if (done && !prev.Done) Add(g, sl, "built", "built " + Names.Of(rec.Ident), 0, (rec.X, rec.Y));
                if (prev.Slot != sl) Add(g, sl, "built", "took " + Names.Of(rec.Ident), 0, (rec.X, rec.Y));
                // a finished structure that is no longer finished was destroyed
                if (prev.Done && !done) Add(g, sl, "slost", "destroyed " + Names.Of(rec.Ident), 0, (rec.X, rec.Y));
            }
            else newOnes.Add(rec);
            now[key] = rec;
        }
        // a structure that vanished next to a new one of the same side was
        // replaced by it: pair them instead of reporting a loss and a start
        var lost = new List<StructRec>();
        foreach (var kv in structs)
            if (!now.ContainsKey(kv.Key)) lost.Add(kv.Value);

        foreach (var rec in newOnes)
        {
            // the same side at the same spot: one structure replaced by another
            var was = lost.FirstOrDefault(f => f.Slot == rec.Slot && Math.Abs(f.X - rec.X) < 2f && Math.Abs(f.Y - rec.Y) < 2f);
            if (was != null)
            {
                lost.Remove(was);
                // A replacement with the same display name adds no event at all.
                if (Names.Of(was.Ident) != Names.Of(rec.Ident))
                    Add(g, rec.Slot, "built", $"turned {Names.Of(was.Ident)} into {Names.Of(rec.Ident)}", 0, (rec.X, rec.Y));
                continue;
            }
            // A structure that appears already finished never gets a "started" event, even after
            // the baseline.
            if (rec.Done) continue;      // a whole base existing at the first scan is not newly built
            Add(g, rec.Slot, "build", "started " + Names.Of(rec.Ident), 0, (rec.X, rec.Y));
        }
        foreach (var f in lost)
        {
            // A structure that vanished while still under construction is dropped without an
            // event.
            if (!f.Done) continue;
            Add(g, f.Slot, "slost", "lost " + Names.Of(f.Ident), 0, (f.X, f.Y));
        }
        structs = now;
        foreach (var s in sides.Values)
            s.Structures = structs.Values.Count(r => r.Slot == s.Slot && r.Done);
    }

    // control points: count what each side holds and report ownership changes
    private static void ScanPoints(ServiceGame g)
    {
        var cs = g.BattleView.ConquerSystemActor;
        var ent = g.BattleView.EntitySystemActor;
        if (cs == null || ent == null) return;
        var keys = new List<int>();
        foreach (var kv in cs._entityIdToActorId) keys.Add(kv.Key);
        var held = new Dictionary<int, int>();
        foreach (var key in keys)
        {
            int owner;
            if (!ent._entityIdToActorId.TryGetValue(key, out var eid)) continue;
            var e = ent.GetEntityInfoActor(eid);
            if (e == null) continue;
            owner = (int)e.BattleSlotId;
            // Only owners above 0 are counted as holding a point.
            if (owner > 0) held[owner] = held.TryGetValue(owner, out var n) ? n + 1 : 1;
            // A change to an owner above 0 reports a capture for the new owner only. A direct swap
            // from one side to another therefore gives no loss entry for the old owner. A change
            // to 0 or below reports a loss for the previous owner.
            if (pointOwner.TryGetValue(key, out int was) && was != owner)
            {
                var spot = Pos(g, key, out float x, out float y) ? ((float, float)?)(x, y) : null;
                string what = PointName(e.Identifier);
                if (owner > 0) Add(g, owner, "point", "captured " + what, 0, spot);
                else if (was > 0) Add(g, was, "pointlost", "lost " + what, 0, spot);
            }
            pointOwner[key] = owner;
        }
        foreach (var s in sides.Values)
            s.Points = held.TryGetValue(s.Slot, out int n) ? n : 0;
    }

    /// <summary>
    /// Checks keywords in order, so an identifier containing both "power" and "req" is named a
    /// power point. "vp" matches anywhere in the lowercased identifier.
    /// </summary>
    private static string PointName(string ident)
    {
        string low = (ident ?? "").ToLowerInvariant();
        if (low.Contains("power")) return "a power point";
        if (low.Contains("req")) return "a requisition point";
        if (low.Contains("victory") || low.Contains("vp")) return "a victory point";
        // Prefixed identifiers that match no keyword use their display name.
        if (low.StartsWith("bdg_") || low.StartsWith("strat_")) return Names.Of(ident);
        return "a point";
    }

    // each operator's own stratagems; one turning busy was just used
    private static void ScanStrats(ServiceGame g)
    {
        foreach (var op in ReplayControl.Players(g))
        {
            int slot = (int)op.AssignedSlot.Id;
            List<StratInfo> st;
            // If the stratagems of one operator cannot be read, only that operator is skipped.
            try { st = Meters.Stratagems(g, op.AssignedSlot.Id); } catch { continue; }
            foreach (var s in st)
            {
                string key = slot + "|" + s.Identifier;
                bool busy = s.Executing || (s.Cooldown > 0 && s.Remaining > s.Cooldown - 2f);
                if (stratBusy.TryGetValue(key, out bool was) && busy && !was)
                    Add(g, slot, "strat", "used " + Names.Of(s.Identifier), 0, null);
                stratBusy[key] = busy;
            }
        }
    }

    /// <summary>
    /// Overwrites each side's economy and statistic fields. The resource and statistic reads have
    /// separate tries, so a failure in one still lets the other fill its fields.
    /// </summary>
    private static void ReadStats(ServiceGame g)
    {
        var bv = g.BattleView;
        var res = bv.ResourceSystemActor;
        var st = bv.StatisticSystemActor;
        foreach (var op in ReplayControl.Players(g))
        {
            var s = SideOf(g, (int)op.AssignedSlot.Id);
            if (s == null) continue;
            var id = op.AssignedSlot.Id;
            try
            {
                s.Req = res.GetResource(id, ResourceType.Requisition);
                s.Pow = res.GetResource(id, ResourceType.Power);
                // gross minus net = upkeep; per second * 60 = per minute
                float rg = res.GetResourceGrossIncomePerSecond(id, ResourceType.Requisition);
                float rn = res.GetResourceNetIncomePerSecond(id, ResourceType.Requisition);
                float pg = res.GetResourceGrossIncomePerSecond(id, ResourceType.Power);
                float pn = res.GetResourceNetIncomePerSecond(id, ResourceType.Power);
                // Trace: a gross of 2/s and a net of 1.5/s give an income of 120/min and an upkeep
                // of 30/min.
                s.ReqIncome = rg * 60f; s.ReqUpkeep = (rg - rn) * 60f;
                s.PowIncome = pg * 60f; s.PowUpkeep = (pg - pn) * 60f;
            }
            catch (Exception ex) { Note("resources", ex); }
            if (st != null)
            {
                try
                {
                    // Earned and Spent are requisition and power added together into one number.
                    s.Earned = st.GetStatistic(StatisticType.ResourcesReceived, id, ResourceType.Requisition) + st.GetStatistic(StatisticType.ResourcesReceived, id, ResourceType.Power);
                    s.Spent = st.GetStatistic(StatisticType.ResourcesSpent, id, ResourceType.Requisition) + st.GetStatistic(StatisticType.ResourcesSpent, id, ResourceType.Power);
                    s.Killed = st.GetStatistic(StatisticType.EntitiesKilled, id);
                    s.Lost = st.GetStatistic(StatisticType.EntitiesLost, id);
                    s.Produced = st.GetStatistic(StatisticType.EntitiesProduced, id);
                    s.Damage = st.GetStatistic(StatisticType.DamageInflicted, id);
                    s.StructuresDestroyed = st.GetStatistic(StatisticType.StructuresDestroyed, id);
                    s.Researched = st.GetStatistic(StatisticType.ResearchUnlocked, id);
                }
                catch (Exception ex) { Note("statistics", ex); }
            }
        }

    }

    // everything in production, asked of the actors that are running it
    private static void ReadProduction(ServiceGame g)
    {
        var bv = g.BattleView;
        var ent = bv.EntitySystemActor;
        var pa = bv.ProductionSystemActor;
        var ua = bv.UpgradeSystemActor;
        foreach (var s in sides.Values) s.Production.Clear();

        // --- units: the engine's own list, every producer that has work ---
        try
        {
            if (pa != null && ent != null)
            {
                // Keys are copied to a list before iterating, as in ScanStructures.
                var pids = new List<int>();
                foreach (var kv in pa._entityIdToActorId) pids.Add(kv.Key);
                foreach (int pid in pids)
                {
                    if (!ent._entityIdToActorId.TryGetValue(pid, out var eid)) continue;
                    var e = ent.GetEntityInfoActor(eid);
                    if (e == null) continue;
                    var s = SideOf(g, (int)e.BattleSlotId);
                    if (s == null) continue;
                    var p = pa.GetProducerActor(pid);
                    
                    // what is running, plus how many more are queued behind it
                    if (p != null && p.HasProductionProgress())
                    {
                        var prog = p.ActiveProductionProgress();
                        // Every progress actor the producer holds counts as queued. Trace: 5
                        // actors, 1 of them active, gives "+4 queued" appended to the last live
                        // line.
                        int queued = p._productionProgressIdToActorId?.Count ?? 0;
                        int live = 0;
                        if (prog != null) foreach (var progress in prog)
                        {
                            if (progress == null || string.IsNullOrEmpty(progress.ProductionIdentifier)) continue;
                            live++;
                            s.Production.Add(new Line { Text = Names.Of(progress.ProductionIdentifier), Id = progress.ProductionIdentifier, Unit = true, Progress = progress.ProductionProgressNormalized });
                        }
                        if (live > 0 && queued > live)
                            s.Production[^1].Text += $"  <color=#ffffff90>+{queued - live} queued</color>";
                    }
                }
            }
        }
        catch (Exception ex) { Note("production", ex); }

        // --- buildings under construction ---
        foreach (var rec in structs.Values)
        {
            // Uses the progress stored by the last structure scan, so it can lag by up to a
            // second.
            if (rec.Done) continue;            // finished buildings are on the map, not in the queue
            var s = SideOf(g, rec.Slot);
            if (s == null) continue;
            s.Production.Add(new Line { Text = $"<color=#a0c8ff>{Names.Of(rec.Ident)}</color>", Id = rec.Ident, Progress = rec.Progress });
        }

        // --- upgrades running on each entity, then research ---
        try
        {
            if (ua != null && ent != null)
            {
                var ids = new List<int>();
                foreach (var kv in ua._entityIdToUpgradeProgressActorId) ids.Add(kv.Key);
                // Filled through ref by TryGetUpgradeProgressActor and reused for every entity.
                EntityUpgradeProgressActor prog = null;
                foreach (int id in ids)
                {
                    if (!ua.TryGetUpgradeProgressActor(id, ref prog) || prog == null || prog.UpgradeProgressActors == null) continue;
                    if (!ent._entityIdToActorId.TryGetValue(id, out var eid)) continue;
                    var e = ent.GetEntityInfoActor(eid);
                    var s = e == null ? null : SideOf(g, (int)e.BattleSlotId);
                    if (s == null) continue;
                    foreach (var up in prog.UpgradeProgressActors)
                    {
                        if (up == null || string.IsNullOrEmpty(up.UpgradeIdentifier)) continue;
                        s.Production.Add(new Line { Text = $"<color=#c8b0ff>{Inspect.UpgradeName(up.UpgradeIdentifier)}</color>", Id = up.UpgradeIdentifier, Progress = up.ProgressNormalized });
                    }
                }
                // Research lines are added inside the same check as upgrades, so they only appear
                // when both the upgrade and entity systems exist.
                foreach (var s in sides.Values)
                    foreach (var (code, name, p) in Research.InProgress(s.Slot))
                        s.Production.Add(new Line { Text = $"<color=#f0c860>{name}</color>", Id = code, Progress = p });
            }
        }
        catch (Exception ex) { Note("upgrades", ex); }
    }

    // ---------------------------------------------------------------- drawing

    private static string Mmss(int tick)
    {
        // Sixteen ticks make one second here. Tick 1000 is 62 seconds and shows as "1:02".
        int s = tick / 16;
        return $"{s / 60}:{s % 60:00}";
    }

    /// <summary>
    /// Mathf.Abs and the modulo wrap any team id, negative or too large, onto the palette.
    /// </summary>
    private static Color TeamColor(int team) => Hud.Team[Mathf.Abs(team) % Hud.Team.Length];
    private static string Hex(Color c)
    {
        // Trace: pure red (1,0,0) lightens to (1,0.35,0.35) and formats as #FF5959. Callers that
        // lerp first get an even lighter colour.
        Color l = Color.Lerp(c, Color.white, 0.35f);
        return $"#{(int)(l.r * 255):X2}{(int)(l.g * 255):X2}{(int)(l.b * 255):X2}";
    }

    /// <summary>
    /// Sides in operator order. Slots without a Side are left out.
    /// </summary>
    private static List<Side> Ordered(ServiceGame g)
    {
        var l = new List<Side>();
        foreach (var op in ReplayControl.Players(g))
        {
            var s = SideOf(g, (int)op.AssignedSlot.Id);
            if (s != null) l.Add(s);
        }
        return l;
    }

    /// <summary>
    /// Sizes are multiplied by the scale k. The window height depends on the tab, the number of
    /// rows and the number of sides, and the window is centred at the top of the screen.
    /// </summary>
    internal static void DrawStats(ServiceGame g, float k)
    {
        if (!StatsOn || g == null || !g.IsBattleRunning) return;
        var list = Ordered(g);
        if (list.Count == 0) return;
        Hud.Styles(k);

        float colW = 310 * k, labelW = 170 * k, rowH = 26 * k, pad = 16 * k, headH = 40 * k, tabH = 32 * k, legend = 46 * k;
        // Computed for every tab. Tab 0 gets an empty list and uses the production layout instead.
        var rows = Rows(list);
        // production takes between 4 and 11 rows; the army mode leaves room
        // for the graph
        int shown = rows.Count;
        // Uses the raw list size, before duplicates are grouped. A longest queue of 15 gives 11
        // rows, and one of 2 gives 4.
        if (Tab == 0) shown = Math.Max(4, Math.Min(11, list.Max(s => s.Production.Count)));
        if (Tab == 2) shown = rows.Count + 4;    // the graph below the table
        float w = labelW + colW * list.Count + pad * 2;
        float h = headH + tabH + 10 * k + legend + rowH * shown + pad;
        float x = (Screen.width - w) / 2f, y = 8 * k;
        // The wheel is read for the window area before it is drawn and only moves the production
        // scroll.
        int wheel = Hud.Wheel(new Rect(x, y, w, h));
        // When Hud.Window returns false, nothing is drawn and the method returns.
        if (!Hud.Window(new Rect(x, y, w, h), "Match stats    F4 hide", k)) return;

        // the modes across the top
        float tw = (w - pad * 2) / Tabs.Length;
        for (int i = 0; i < Tabs.Length; i++)
            if (Hud.Tab(new Rect(x + pad + i * tw, y + headH, tw - 4 * k, tabH), Tabs[i], k, i == Tab)) Tab = i;

        float top = y + headH + tabH + 10 * k;

        // --- side headers ---
        for (int i = 0; i < list.Count; i++)
        {
            var s = list[i];
            float cx = x + pad + labelW + i * colW;
            Texture2D fac = Skin.Icon(Skin.Symbol(s.Fac));
            float tx = cx;
            if (fac != null)
            {
                // the faction symbol leads the column
                Skin.Pic(new Rect(cx, top + 2 * k, 28 * k, 28 * k), fac);
                tx += 34 * k;
            }
            Hud.Text(new Rect(tx, top, colW - (tx - cx) - pad, legend * 0.5f), $"<color={Hex(Color.Lerp(TeamColor(s.Team), Color.white, 0.45f))}>{s.Name}</color>", Hud.label);
            Hud.Text(new Rect(tx, top + legend * 0.45f, colW - (tx - cx) - pad, legend * 0.4f), s.Faction, Hud.small);
            Hud.Fill(new Rect(cx, top + legend - 4 * k, colW - pad, 2 * k), new Color(TeamColor(s.Team).r, TeamColor(s.Team).g, TeamColor(s.Team).b, 0.8f));
        }
        top += legend;

        if (Tab == 0)
        {
            // --- production: category labels on the left, each side's
            //     queue in its own column ---
            string[] lane = { "Units", "Buildings", "Upgrades", "Research" };
            string[] lc = { "#e8e4da", "#a0c8ff", "#c8b0ff", "#f0c860" };
            for (int c = 0; c < lane.Length; c++)
                Hud.Text(new Rect(x + pad, top + c * rowH, labelW, rowH),
                    $"<color={lc[c]}>{lane[c]}</color>", Hud.small);
            // Identical lines merge into one with "xN" and the highest progress. Three of the same
            // unit at 0.2, 0.5 and 0.9 show as one "x3" line with the bar at 0.9.
            var lanes = list.Select(sd => sd.Production
                .GroupBy(l => l.Id + "|" + l.Text)
                .Select(gr => { var first = gr.First(); int n = gr.Count();
                    return n == 1 ? first
                        : new Line { Id = first.Id, Unit = first.Unit,
                            Progress = gr.Max(l => l.Progress),
                            Text = $"{first.Text}  <color=#ffffffb0>x{n}</color>" }; })
                .ToList()).ToList();
            int all = lanes.Max(l => l.Count);
            // Trace: 15 lines and 11 rows give an over of 4. ProdScroll then stays in 0..4, and at
            // 4 the label reads "5-15 of 15".
            int over = Math.Max(0, all - shown);
            ProdScroll = Mathf.Clamp(ProdScroll + wheel, 0, over);
            if (over > 0)
            {
                // scrollable: the wheel walks a window of `shown` rows down
                // the whole queue
                float bw = labelW / 2 - 8 * k;
                float by = top + (shown - 1) * rowH;
                if (Hud.Button(new Rect(x + pad, by, bw, rowH - 2 * k), "Up", k) && ProdScroll > 0) ProdScroll--;
                if (Hud.Button(new Rect(x + pad + bw + 6 * k, by, bw, rowH - 2 * k), "Down", k) && ProdScroll < over) ProdScroll++;
                Hud.Text(new Rect(x + pad, by - rowH, labelW - pad, rowH),
                    $"<color=#ffffff80>{ProdScroll + 1}-{Math.Min(all, ProdScroll + shown)} of {all}  (wheel)</color>", Hud.small);
            }
            for (int i = 0; i < list.Count; i++)
            {
                float cx = x + pad + labelW + i * colW;
                float cy = top;
                var qq = lanes[i];
                // An empty column shows a placeholder.
                if (qq.Count == 0) Hud.Text(new Rect(cx, cy, colW - pad, rowH), "<color=#ffffff70>nothing in production</color>", Hud.small);
                var window = qq.Skip(ProdScroll).Take(shown);
                foreach (var line in window)
                {
                    float ic = 22 * k;
                    // Unit lines look up a sub-faction icon first. Anything without one falls back
                    // to Skin.Icon by id.
                    Texture2D pic = line.Unit ? Icons.Get(Icons.KeyFor(line.Id, list[i].Sub)) : null;
                    if (pic == null) pic = Skin.Icon(line.Id);
                    var rc = new Rect(cx, cy + (rowH - ic) / 2f, ic, ic);
                    // Only non-unit lines get a tooltip, and only when Names.Desc has text for the
                    // id.
                    string desc = line.Unit ? null : Names.Desc(line.Id);
                    if (desc != null) Hud.Tip(new Rect(cx, cy, colW - pad, rowH), Names.Of(line.Id), desc);
                    // dark backing behind the icon
                    Hud.Fill(rc, new Color(0, 0, 0, 0.4f));
                    if (pic != null) Skin.Pic(rc, pic);
                    float bx = cx + ic + 8 * k;
                    float barW = 54 * k;
                    Hud.Bar(new Rect(bx, cy + rowH * 0.32f, barW, rowH * 0.36f), line.Progress, Hud.Gold, k);
                    Hud.Text(new Rect(bx + barW + 8 * k, cy, colW - (bx - cx) - barW - pad - 8 * k, rowH), line.Text, Hud.small);
                    cy += rowH;
                }
            }
            return;
        }

        // --- every other mode: metric rows ---
        int zebra = 0;
        foreach (var row in rows)
        {
            var (metric, cells, better) = row;
            if (zebra++ % 2 == 0) Hud.Fill(new Rect(x + pad, top, w - pad * 2, rowH), new Color(1, 1, 1, 0.03f));
            Hud.Text(new Rect(x + pad + 6 * k, top, labelW, rowH), metric, Hud.small);
            // Bars are scaled to the largest value in the row. DefaultIfEmpty keeps Max from
            // throwing on an empty row.
            float max = cells.Select(c => c.Item1).DefaultIfEmpty(0).Max();
            for (int i = 0; i < list.Count && i < cells.Count; i++)
            {
                float cx = x + pad + labelW + i * colW;
                // Highlighting only happens with exactly two sides. With better 1, a strictly
                // higher positive value wins. With -1, the strictly lower value wins, so 300 lost
                // beats 500. With 0 nothing is highlighted.
                bool best = list.Count == 2 && (better > 0 ? max > 0 && cells[i].Item1 == max && cells[1 - i].Item1 < max : better < 0 && cells[i].Item1 < cells[1 - i].Item1);
                float bw = colW * 0.36f;
                if (max > 0) Hud.Bar(new Rect(cx, top + rowH * 0.3f, bw, rowH * 0.4f), cells[i].Item1 / max, Color.Lerp(TeamColor(list[i].Team), Color.white, 0.15f), k);
                Hud.Text(new Rect(cx + bw + 10 * k, top, colW - bw - pad - 10 * k, rowH), best ? "<color=#f0d890>" + cells[i].Item2 + "</color>" : cells[i].Item2, best ? Hud.num : Hud.label);
            }
            top += rowH;
        }

        // --- army mode: army value over time, from the sampled history ---
        if (Tab == 2) DrawArmyGraph(list, new Rect(x + pad, top + 4 * k, w - pad * 2, rowH * 4 - 8 * k), k);
    }

    /// <summary>
    /// Each row holds a label, one (value, text) cell per side in list order, and the better flag.
    /// 1 means higher is better, -1 means lower is better, 0 means no highlight. Tab 0 and unknown
    /// tabs give no rows.
    /// </summary>
    private static List<(string, List<(float, string)>, int)> Rows(List<Side> list)
    {
        var rows = new List<(string, List<(float, string)>, int)>();
        void AddRow(string label, Func<Side, float> f, Func<Side, string> t, int better = 1)
        {
            rows.Add((label, list.Select(s => (f(s), t(s))).ToList(), better));
        }
        switch (Tab)
        {
            case 1:
                // Upkeep is only shown from 0.5 per minute, so rounding never prints a "-0".
                AddRow("Requisition /min", s => s.ReqIncome, s => $"+{s.ReqIncome:0}" + (s.ReqUpkeep >= 0.5f ? $"  <color=#e04a3a>-{s.ReqUpkeep:0}</color>" : ""));
                AddRow("Power /min", s => s.PowIncome, s => $"+{s.PowIncome:0}" + (s.PowUpkeep >= 0.5f ? $"  <color=#e04a3a>-{s.PowUpkeep:0}</color>" : ""));
                // The bar uses the sum of both banked resources, and the text shows them
                // separately.
                AddRow("Banked", s => s.Req + s.Pow, s => $"{s.Req:0} / {s.Pow:0}", 0);
                AddRow("Earned in total", s => s.Earned, s => $"{s.Earned:0}");
                AddRow("Spent in total", s => s.Spent, s => $"{s.Spent:0}");
                break;
            case 2:
                AddRow("Army value", s => s.ArmyValue, s => $"{s.ArmyValue:0}");
                AddRow("Squads on the field", s => s.Squads, s => $"{s.Squads}");
                AddRow("Squads produced", s => s.Produced, s => $"{s.Produced:0}");
                break;
            case 3:
                AddRow("Army value killed", s => s.KilledValue, s => $"{s.KilledValue:0}");
                AddRow("Army value lost", s => s.LostValue, s => $"{s.LostValue:0}", -1);
                AddRow("Units killed", s => s.Killed, s => $"{s.Killed:0}");
                AddRow("Units lost", s => s.Lost, s => $"{s.Lost:0}", -1);
                AddRow("Models lost", s => s.ModelsLost, s => $"{s.ModelsLost:0}", -1);
                AddRow("Bleed (squad lived)", s => s.Bleed, s => $"{s.Bleed:0}" + (s.BleedValue >= 1 ? $"  <color=#ffffff80>~{s.BleedValue:0} res</color>" : ""), -1);
                AddRow("Models reinforced", s => s.Reinforced, s => $"{s.Reinforced:0}");
                AddRow("Damage dealt", s => s.Damage, s => $"{s.Damage:0}");
                AddRow("Buildings destroyed", s => s.StructuresDestroyed, s => $"{s.StructuresDestroyed:0}");
                break;
            case 4:
                AddRow("Points held", s => s.Points, s => $"{s.Points}");
                AddRow("Buildings", s => s.Structures, s => $"{s.Structures}");
                AddRow("Research done", s => s.Researched, s => $"{s.Researched:0}");
                break;
        }
        return rows;
    }

    /// <summary>
    /// Plots each side's history as dots, scaled against the highest value of any side. Shorter
    /// histories are shifted right so every series ends at the right edge.
    /// </summary>
    private static void DrawArmyGraph(List<Side> list, Rect r, float k)
    {
        Hud.Fill(r, new Color(1, 1, 1, 0.03f));
        int n = list.Max(s => s.ArmyHistory.Count);
        if (n < 2)
        {
            Hud.Text(r, "<color=#ffffff90>  army value over time appears after a few samples</color>", Hud.small);
            return;
        }
        // The floor of 1 keeps the height division finite when every sample is 0.
        float max = Math.Max(1, list.SelectMany(s => s.ArmyHistory).DefaultIfEmpty(1).Max());
        float step = r.width / Math.Max(1, n - 1);
        foreach (var s in list)
        {
            var c = TeamColor(s.Team);
            var h = s.ArmyHistory;
            int offset = n - h.Count;     // so short histories still end at "now"
            for (int i = 0; i < h.Count; i++)
            {
                float px = r.x + (i + offset) * step;
                float py = r.yMax - r.height * h[i] / max;
                Hud.Fill(new Rect(px - 1.5f * k, py - 1.5f * k, 3 * k, 3 * k), c);
            }
        }
        // Each sample stands for 5 seconds, so 36 samples read "last 3:00".
        Hud.Text(new Rect(r.x + 4 * k, r.y, r.width, 16 * k), $"<color=#ffffff90>army value, last {n * 5 / 60}:{n * 5 % 60:00}  (peak {max:0})</color>", Hud.small);

    }

    /// <summary>
    /// Shows the six newest events, oldest at the top. The window's bottom edge sits just above 65%
    /// of the screen height.
    /// </summary>
    internal static void DrawFeed(ServiceGame g, float k)
    {
        if (!FeedOn || g == null || !g.IsBattleRunning || feed.Count == 0) return;
        Hud.Styles(k);

        float w = 480 * k, rowH = 24 * k, pad = 14 * k, headH = 40 * k;
        var newest = feed.Skip(Math.Max(0, feed.Count - 6)).ToList();
        float h = headH + rowH * newest.Count + pad * 0.6f;
        float x = 24 * k, y = Screen.height * 0.65f - h - 8 * k;
        if (!Hud.Window(new Rect(x, y, w, h), "Events    click to look · F3 hide", k)) return;

        float ty = y + headH;
        var e = Event.current;
        foreach (var ev in newest)
        {
            // An event whose slot has no Side shows "?" and no team stripe.
            sides.TryGetValue(ev.Slot, out var s);
            string who = s == null ? "?" : $"<color={Hex(Color.Lerp(TeamColor(s.Team), Color.white, 0.45f))}>{s.Name}</color>";
            string tail = ev.Value > 0 ? $"  <color=#ffffff80>({ev.Value:0})</color>" : "";
            string col = ev.Kind == "lost" || ev.Kind == "slost" || ev.Kind == "pointlost" ? "#ff9a8a" : ev.Kind == "strat" ? "#f0c860" : "#e8e4da";
            var rc = new Rect(x + pad * 0.6f, ty, w - pad * 1.2f, rowH);
            // Only events that carry a position react to hovering and clicking.
            bool can = ev.HasPos && rc.Contains(Hud.Mouse);
            if (can) Hud.Fill(rc, new Color(1f, 0.85f, 0.5f, 0.10f));
            if (s != null) Hud.Fill(new Rect(rc.x, rc.y + 4 * k, 3 * k, rowH - 8 * k), TeamColor(s.Team));
            Hud.Text(new Rect(rc.x + 10 * k, rc.y, rc.width - 10 * k, rc.height), $"<color=#ffffff70>{Mmss(ev.Tick)}</color>  {who} <color={col}>{ev.Text}</color>{tail}", Hud.small);
            // A left mouse-down on a hovered row moves the camera. The event is then consumed so
            // nothing else handles the same click.
            if (can && e.type == EventType.MouseDown && e.button == 0)
            {
                Look(g, ev.Pos);
                e.Use();
            }
            ty += rowH;
        }
    }

    // centres the camera on the event's position
    private static void Look(ServiceGame g, Vector3 p)
    {
        try
        {
            var cam = ReplayControl.Cam(g);
            if (cam == null) return;
            cam.FocusOnPosition(p, false);
        }
        catch (Exception ex) { Note("camera", ex); }
    }
}
