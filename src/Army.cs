/*
 * Scan walks every entity once and keeps squads and vehicles that have a positive slot. It folds
 * each model or vehicle into its unit through UnitOf, skips units already counted or in reserve,
 * and looks up a display name with Name. It then fills three per-slot tables: groups with
 * strength, cache with name counts, and Totals with unit counts. GroupsOf and Of share nextScan,
 * so whichever is called first after the half second rescans for both. Name loads the table on
 * first use and remembers what its prefix matches find.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KingArt.BattleLib;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Factions;
using UnityEngine;

namespace Dow4Observer
{
    // The units on the battlefield per battle slot, counted by name, with the strength of each group.
    // Rescanned at most every half second.
    internal static class Army
    {
        /// <summary>
        /// Count is the number of units under this name. Models, MaxModels, Hp and MaxHp are summed
        /// by Stats over all those units.
        /// </summary>
        internal class Group { public string Name, Identifier; public int Count, Models, MaxModels; public float Hp, MaxHp; }
        private static readonly Dictionary<int, List<Group>> groups = new Dictionary<int, List<Group>>();
        private static Dictionary<string, string> names;
        private static readonly Dictionary<int, List<KeyValuePair<string, int>>> cache =
            new Dictionary<int, List<KeyValuePair<string, int>>>();
        /// <summary>
        /// This set is never cleared, so each nameless id is noted only once per run.
        /// </summary>
        private static readonly HashSet<string> unknown = new HashSet<string>();
        internal static readonly Dictionary<int, int> Totals = new Dictionary<int, int>();
        /// <summary>
        /// This counter keeps rising after the third failure, but only the first three failures are
        /// noted.
        /// </summary>
        private static int statErrors;

        // Strength of one unit, read from the unit actor: its models and the sum of its members' hit points.
        internal static void Stats(BattleView view, int entityId, Group grp)
        {
            try
            {
                var us = view.UnitSystemActor; var combat = view.CombatSystemActor;
                var ids = new List<int>();
                if (us != null && us._entityIdToUnitActorId.TryGetValue(entityId, out var actorId))
                {
                    var unit = us.GetUnitActor(actorId);
                    if (unit != null)
                    {
                        grp.Models += unit.ModelCount;
                        // The larger of the two is taken, so a unit reporting a maximum of 0 with
                        // 4 models adds 4, and Models never exceeds MaxModels.
                        grp.MaxModels += Math.Max(unit.MaxMemberCount, unit.ModelCount);
                        if (unit.MemberIds != null) foreach (var id in unit.MemberIds) ids.Add(id);
                    }
                }
                // When no unit actor or member list is found, the entity itself is probed for
                // health.
                if (ids.Count == 0) ids.Add(entityId);
                // Models have already been added at this point, so without a combat system a group
                // shows models but no hit points.
                if (combat == null) return;
                bool any = false;
                DamageModelActorId dmid = default;
                foreach (var id in ids) if (combat.HasDamageModel(id, ref dmid)) { any = true; break; }
                // If no member has a damage model, the unit entity is tried as well. For example,
                // members {12, 13} without health and entity 10 give ids {12, 13, 10}.
                if (!any && !ids.Contains(entityId)) ids.Add(entityId);
                foreach (var id in ids)
                {
                    if (!combat.HasDamageModel(id, ref dmid)) continue;
                    var model = combat.GetDamageModelActor(dmid);
                    if (model == null) continue;
                    // Current health below zero counts as 0, while maximum health is added
                    // unchanged.
                    grp.Hp += Math.Max(0f, model.CurrentHealth);
                    grp.MaxHp += model.MaxHealth;
                }
            }
            catch (Exception e)
            {
                // Post-increment notes failures 0, 1 and 2, which gives three messages.
                if (statErrors++ < 3) Plugin.Note("unit stats: " + e.Message);
            }
        }

        // The entity of the unit a model or vehicle entity belongs to; otherwise the entity itself.
        internal static int UnitOf(UnitSystemActor us, int entityId)
        {
            if (us == null) return entityId;
            try
            {
                // The model map is checked before the vehicle map, and any failure falls back to
                // the entity itself.
                if (us._modelEntityIdToUnitEntityId.TryGetValue(entityId, out var u)) return u;
                if (us._vehicleEntityIdToUnitEntityId.TryGetValue(entityId, out u)) return u;
            }
            catch { }
            return entityId;
        }

        /// <summary>
        /// Reports the reserve flag of the entity's unit actor. It gives false when no actor is
        /// found or the lookup throws, so such entities are counted.
        /// </summary>
        internal static bool InReserve(BattleView view, int entityId)
        {
            try
            {
                var us = view.UnitSystemActor;
                if (us != null && us._entityIdToUnitActorId.TryGetValue(entityId, out var actorId))
                {
                    var unit = us.GetUnitActor(actorId);
                    if (unit != null) return unit._isInReserve;
                }
            }
            catch { }
            return false;
        }

        // The unit groups of a slot, most numerous first, then by name. Rescans at most every half second.
        internal static List<Group> GroupsOf(BattleView view, BattleSlotId slot)
        {
            // nextScan starts at 0, so the first call always scans. Scan builds new lists, so a
            // list returned earlier is left unchanged.
            if (Time.realtimeSinceStartup >= nextScan) { Scan(view); nextScan = Time.realtimeSinceStartup + 0.5f; }
            return groups.TryGetValue((int)slot, out var g) ? g : new List<Group>();
        }

        internal static string Name(string id)
        {
            // If loading fails, names stays an empty dictionary and is not reloaded.
            if (names == null) LoadNames();
            if (string.IsNullOrEmpty(id)) return "?";
            if (names.TryGetValue(id, out var name) || names.TryGetValue("unit_" + id, out name)) return name;
            // The game writes the identifier without the unit_ prefix in some places and with it in others.
            var found = names.FirstOrDefault(kv =>
                kv.Key.StartsWith(id, StringComparison.OrdinalIgnoreCase) ||
                kv.Key.StartsWith("unit_" + id, StringComparison.OrdinalIgnoreCase));
            // A default KeyValuePair has a null Value, so null means no prefix matched. A match is
            // stored under id, so the linear search runs once per id.
            if (found.Value != null) { names[id] = found.Value; return found.Value; }
            // An id without a name: note it once and show the part after the first underscore, capitalised.
            if (unknown.Add(id)) Plugin.Note("unit id without name: " + id);
            var p = id.Split('_');
            // For example, "sm_tactical_squad" gives "Tactical", because only the second part is
            // used. An empty second part, as in "sm__x", gives the id itself.
            return p.Length > 1 && p[1].Length > 0 ? char.ToUpper(p[1][0]) + p[1].Substring(1) : id;
        }

        private static float nextScan;

        /// <summary>
        /// Name counts of a slot, most numerous first and then by name. This shares the half-second
        /// rescan with GroupsOf.
        /// </summary>
        internal static List<KeyValuePair<string, int>> Of(BattleView view, BattleSlotId slot)
        {
            if (Time.realtimeSinceStartup >= nextScan) { Scan(view); nextScan = Time.realtimeSinceStartup + 0.5f; }
            return cache.TryGetValue((int)slot, out var list) ? list : new List<KeyValuePair<string, int>>();
        }

        // Unit names by identifier, from the tab-separated table beside the plugin.
        private static void LoadNames()
        {
            names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(Plugin.Dir, "unit_names.tsv")))
                {
                    var p = line.Split('\t');
                    // Lines without exactly one tab are ignored. A later duplicate key, compared
                    // without case, overwrites an earlier one.
                    if (p.Length == 2) names[p[0]] = p[1];
                }
            }
            catch (Exception e) { Plugin.Note("unit names not loaded: " + e.Message); }
        }

        private static void Scan(BattleView view)
        {
            // The tables are cleared before the null check, so a missing entity system leaves
            // every slot empty.
            cache.Clear();
            groups.Clear();
            Totals.Clear();
            var squad = new Dictionary<int, Dictionary<string, Group>>();

            var ent = view?.EntitySystemActor;
            if (ent == null) return;
            var perSlot = new Dictionary<int, Dictionary<string, int>>();
            var us = view.UnitSystemActor;
            // Each unit counts once, whichever of its entities comes first; see UnitOf.
            var counted = new HashSet<int>();
            foreach (var kv in ent._entityIdToActorId)
            {
                var info = ent.GetEntityInfoActor(kv.Value);
                if (info == null) continue;
                var type = info.Type;
                if (type != EntityType.Squad && type != EntityType.Vehicle) continue;
                int slot = (int)info.BattleSlotId;
                if (slot <= 0) continue;
                int top = UnitOf(us, kv.Key);
                // A model or vehicle is skipped when neither it nor its unit entity is a top
                // entity.
                if (top != kv.Key && !ent.IsTopEntity(kv.Key) && !ent.IsTopEntity(top)) continue;
                // An entity that is its own unit counts only when it is a top entity.
                if (top == kv.Key && !ent.IsTopEntity(kv.Key)) continue;
                // counted is keyed by the unit entity, so later models of the same unit are
                // skipped.
                if (!counted.Add(top)) continue;
                // The reserve check runs after the unit is marked as counted, so the unit's other
                // entities are skipped too.
                if (InReserve(view, top)) continue;
                var identifier = info.Identifier;
                // A model takes the identifier of its unit's entity.
                if (top != kv.Key && ent._entityIdToActorId.TryGetValue(top, out var topActor))
                {
                    var topInfo = ent.GetEntityInfoActor(topActor);
                    if (topInfo != null && !string.IsNullOrEmpty(topInfo.Identifier)) identifier = topInfo.Identifier;
                }
                Totals[slot] = Totals.TryGetValue(slot, out var t) ? t + 1 : 1;
                if (!perSlot.TryGetValue(slot, out var d)) perSlot[slot] = d = new Dictionary<string, int>();
                var name = Name(identifier);
                // Units with different identifiers but the same display name merge into one entry.
                // The Group keeps the identifier of the first unit.
                d[name] = d.TryGetValue(name, out var c) ? c + 1 : 1;
                if (!squad.TryGetValue(slot, out var bundleSquads)) squad[slot] = bundleSquads = new Dictionary<string, Group>();
                if (!bundleSquads.TryGetValue(name, out var squadGroup)) bundleSquads[name] = squadGroup = new Group { Name = name, Identifier = identifier };
                squadGroup.Count++;
                // Stats is given the unit entity, not the model, so member health is read once per
                // unit.
                Stats(view, top, squadGroup);
            }
            foreach (var kv in squad)
                groups[kv.Key] = kv.Value.Values.OrderByDescending(x => x.Count).ThenBy(x => x.Name).ToList();
            foreach (var kv in perSlot)
                cache[kv.Key] = kv.Value.OrderByDescending(x => x.Value).ThenBy(x => x.Key).ToList();
        }
    }
}
