/*
 * Builds and draws a stats panel for one battle entity. Draw is the per-frame entry. Every quarter
 * second of real time it asks Target for the pinned entity (still alive in the same battle view)
 * or else the hovered one, and Read gathers owner, health, squad, damage-model, veterancy and
 * upgrade data into an Info snapshot cached in cur. Between refreshes that snapshot is redrawn.
 * Clicks must run each frame to keep the pin current. Static figures come lazily from
 * unit_stats.json (StatsFor) and upgrade_names.tsv (UpgradeName), and each file is loaded once;
 * DrawSkinned or DrawPlain renders depending on Skin.Off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;
using KingArt.Application;
using KingArt.BattleLib;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Entities.Control;
using KingArt.BattleLib.Players;

namespace Dow4Observer;

/// <summary>Panel for what is moused over or pinned, read off the battle's live actors.</summary>
internal static class Inspect
{
    /// <summary>
    /// When false, Draw returns at once; Clicks does not check it, so pinning still follows clicks
    /// while the panel is hidden.
    /// </summary>
    internal static bool Enabled = true;
    /// <summary>
    /// Identifiers already reported as lacking a damage model, so the diagnostic note is written
    /// once per identifier; the set is never cleared.
    /// </summary>
    private static readonly HashSet<string> noDamageLogged = new();

    /// <summary>The summed cost of a unit, 0 until its stats are known.</summary>
    internal static float Value(string id) => StatsFor(id)?.Value ?? 0f;

    // Role, speed, weapons and the damage-vs-armour matrix per unit, loaded once from
    // unit_stats.json; vs is light/heavy/vehicle/building.
    static Dictionary<string, Stats> stats;
    /// <summary>
    /// Last snapshot produced by Draw, redrawn every frame until the next refresh; null means
    /// nothing is drawn.
    /// </summary>
    static Info cur;
    /// <summary>
    /// realtimeSinceStartup value at or after which Draw reads a fresh snapshot.
    /// </summary>
    static float nextRead;
    /// <summary>
    /// Shared by every catch in Read and Draw and incremented on each failure, so only the first
    /// five failures across all sites are noted, for the life of the process.
    /// </summary>
    static int errors;

    /// <summary>
    /// Lookups are case-insensitive and try, in order: id, "unit_"+id, id+"_default",
    /// "unit_"+id+"_default", then the first key in dictionary order that starts with id or
    /// "unit_"+id. For example, "scout" finds "unit_scout_default" on the fourth try. A prefix hit
    /// is stored under id so later calls hit directly. Misses are not stored, so an unknown id
    /// rescans every key on each call.
    /// </summary>
    static Stats StatsFor(string id)
    {
        if (stats == null)
        {
            // The dictionary is assigned before parsing, so a failed load is never retried, and
            // units parsed before the failure stay usable.
            stats = new Dictionary<string, Stats>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // GetProperty throws when role, speed, weapons or vs is missing, or when a weapon
                // lacks any of its five fields, which ends the whole load at that unit.
                using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(Plugin.Dir, "unit_stats.json")));
                foreach (var u in j.RootElement.GetProperty("units").EnumerateObject())
                {
                    var s = new Stats
                    {
                        Role = u.Value.GetProperty("role").GetString() ?? "",
                        Speed = (float)u.Value.GetProperty("speed").GetDouble(),
                    };
                    // Only the exact kind "melee" becomes Melee; any other string, or null,
                    // becomes Ranged. Blast is true only when blast is above zero.
                    foreach (var w in u.Value.GetProperty("weapons").EnumerateArray())
                        s.Weapons.Add(new Weapon
                        {
                            Kind = (w.GetProperty("kind").GetString() ?? "") == "melee" ? "Melee" : "Ranged",
                            Dps = (float)w.GetProperty("dps").GetDouble(),
                            Range = (float)w.GetProperty("range").GetDouble(),
                            Ap = w.GetProperty("ap").GetInt32(),
                            Blast = w.GetProperty("blast").GetDouble() > 0,
                        });
                    // Vs is kept in this fixed order whatever the JSON order is. An armour class
                    // with fewer than two numbers is skipped; the first number is the low bound
                    // and the second the high.
                    foreach (var vs in new[] { "light", "heavy", "vehicle", "building" })
                        if (u.Value.GetProperty("vs").TryGetProperty(vs, out var v) && v.GetArrayLength() >= 2)
                            s.Vs.Add((vs, v[0].GetInt32(), v[1].GetInt32()));
                    // Every numeric field of the cost object is summed, so {"a": 100, "b": 40}
                    // gives Value 140. Non-numeric fields are ignored, and a missing cost leaves
                    // 0, which Value treats as unknown.
                    if (u.Value.TryGetProperty("cost", out var c) && c.ValueKind == JsonValueKind.Object)
                        foreach (var r in c.EnumerateObject())
                            if (r.Value.ValueKind == JsonValueKind.Number) s.Value += (float)r.Value.GetDouble();
                    // Because keys compare case-insensitively, names differing only by case
                    // overwrite each other, and the later one wins.
                    stats[u.Name] = s;
                }
            }
            catch (Exception e) { Plugin.Note("unit stats not loaded: " + e.Message); }
        }
        // The file load above runs even for an empty id, which then gets null.
        if (string.IsNullOrEmpty(id)) return null;
        if (stats.TryGetValue(id, out var st)) return st;
        if (stats.TryGetValue("unit_" + id, out st)) return st;
        if (stats.TryGetValue(id + "_default", out st)) return st;
        if (stats.TryGetValue("unit_" + id + "_default", out st)) return st;
        // Which key a prefix match picks depends on dictionary enumeration order when several keys
        // share the prefix.
        var extra = stats.FirstOrDefault(kv => kv.Key.StartsWith(id, StringComparison.OrdinalIgnoreCase)
            || kv.Key.StartsWith("unit_" + id, StringComparison.OrdinalIgnoreCase));
        if (extra.Value != null) stats[id] = extra.Value;
        return extra.Value;
    }

    /// <summary>id → label, loaded once from upgrade_names.tsv.</summary>
    static Dictionary<string, string> upgNames;

    /// <summary>
    /// A tab-separated line counts only when it has exactly two columns; other lines are ignored.
    /// Without a listed label, the first two underscore-separated words are dropped, keeping at
    /// least the last one, and each remaining word is capitalised. So "a_b_plasma_gun" gives
    /// "Plasma Gun", "a_b" gives "B" and "x" gives "X". An empty id gives "".
    /// </summary>
    internal static string UpgradeName(string id)
    {
        if (upgNames == null)
        {
            // Assigned before reading, so a missing or unreadable file leaves an empty table and
            // is not read again.
            upgNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(Plugin.Dir, "upgrade_names.tsv")))
                {
                    var cols = line.Split('\t');
                    if (cols.Length == 2) upgNames[cols[0]] = cols[1];
                }
            }
            catch (Exception e) { Plugin.Note("upgrade names not loaded: " + e.Message); }
        }
        if (string.IsNullOrEmpty(id)) return "";
        if (upgNames.TryGetValue(id, out var n)) return n;
        var words = id.Split('_');
        // Empty words from doubled underscores stay empty, which leaves double spaces in the
        // label.
        return string.Join(" ", words.Skip(Math.Min(2, words.Length - 1))
            .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Entity id the panel is pinned to, or 0 when nothing is pinned.
    /// </summary>
    static int pinned;
    /// <summary>
    /// BattleView pointer taken at pin time; Target honours the pin only while the same battle view
    /// is live, so a pin never carries into another battle.
    /// </summary>
    static long pinnedBattle;

    /// <summary>
    /// Returns 0 when there is no selection manager, nothing is hovered, the id is not positive or
    /// the call throws; callers read 0 as nothing.
    /// </summary>
    static int Hovered(ServiceGame g)
    {
        var hover = g?.SelectionManager;
        if (hover == null) return 0;
        try
        {
            if (hover.GetAnyHoveredEntity(out int h) && h > 0) return h;
        }
        catch { }
        return 0;
    }

    /// <summary>A left-click on an entity pins the panel to it; a left-click on the ground releases it.</summary>
    internal static void Clicks(ServiceGame g)
    {
        // Needs the Input System mouse and a running battle whose system actors are ready;
        // otherwise clicks are ignored.
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse == null || g == null || !g.IsBattleRunning || g.BattleView == null
            || !g.BattleView.SystemActorsReady) return;
        // Acts only on the frame the button goes down, not while it is held.
        if (!mouse.leftButton.wasPressedThisFrame) return;
        var sp = mouse.position.ReadValue();
        // Input System positions start at the bottom left and IMGUI at the top left, so y is
        // flipped before the hit test; clicks on overlay windows leave the pin alone.
        if (Hud.OverWindow(new Vector2(sp.x, Screen.height - sp.y))) return;
        // A click on empty ground makes Hovered return 0, which clears the pin.
        pinned = Hovered(g);
        pinnedBattle = g.BattleView.Pointer.ToInt64();
    }

    /// <summary>
    /// The pin holds while its id is a live entity, or a unit whose entity is live. Otherwise the
    /// pin is cleared and the hovered entity is used within the same call.
    /// </summary>
    static int Target(ServiceGame g, out bool hovered)
    {
        hovered = false;
        if (pinned > 0 && pinnedBattle == g.BattleView.Pointer.ToInt64())
        {
            var sys = g.BattleView.EntitySystemActor;
            if (sys != null && sys._entityIdToActorId.ContainsKey(pinned)) return pinned;
            var unitsInPin = g.BattleView.UnitSystemActor;
            try
            {
                if (unitsInPin != null && unitsInPin.TryGetUnitEntityId(pinned, out int pe) && pe > 0 && sys != null && sys._entityIdToActorId.ContainsKey(pe)) return pinned;
            }
            catch {}
            pinned = 0; // the pinned thing is gone
        }
        int ent = Hovered(g);
        // Stays false when the pinned id is returned, which selects the "pinned" caption.
        hovered = ent > 0;
        return ent;
    }

    /// <summary>
    /// Used only in the diagnostic note: "y" or "n" for whether the entity has a damage model, and
    /// "err" if the check throws.
    /// </summary>
    static string DamageFlag(CombatSystemActor cs, int e)
    {
        DamageModelActorId did = default;
        try { return cs != null && cs.HasDamageModel(e, ref did) ? "y" : "n"; }
        catch { return "err"; }
    }

    /// <summary>
    /// id may be a unit id or an entity id. It resolves to the unit's entity where one exists, and
    /// null is returned if that entity has no actor. Each later section catches its own failures,
    /// so one broken system leaves the rest of the snapshot filled.
    /// </summary>
    static Info Read(ServiceGame g, int id, bool hovered)
    {
        var bv = g.BattleView;
        var ents = bv.EntitySystemActor;
        var units = bv.UnitSystemActor;
        int main = id;
        try { if (units != null && units.TryGetUnitEntityId(id, out int e) && e > 0) main = e; } catch { }
        if (ents == null || !ents._entityIdToActorId.TryGetValue(main, out var actorId)) return null;
        var e0 = ents.GetEntityInfoActor(actorId); if (e0 == null) return null;
        var info = new Info { Id = main, Hovered = hovered, Name = Names.Of(e0.Identifier), Identifier = e0.Identifier };
        // The owner is matched by battle slot. With no match, Owner and Faction stay empty, Fac
        // stays null and Team stays 0.
        var owner = ReplayControl.Players(g).FirstOrDefault(o => o.AssignedSlot != null && o.AssignedSlot.Id == e0.BattleSlotId);
        // A player without a name shows as, for example, "Player 3".
        info.Owner = owner == null ? "" : !string.IsNullOrEmpty(owner.PlayerName) ? owner.PlayerName : $"Player {owner.Id}";
        info.Faction = owner == null ? "" : Hud.FactionName(owner.AssignedSlot.Faction);
        if (owner != null)
        {
            info.Fac = owner.AssignedSlot.Faction;
            // Made non-negative so that Team modulo the colour table length in DrawSkinned is a
            // valid index.
            info.Team = Math.Abs((int)owner.AssignedSlot.TeamId);
            try { info.Sub = owner.AssignedSlot.SubFactionId.ToString(); } catch { }
        }
        // Any type other than Unit or SlaveEntity counts as a building, which skips the unit icon
        // lookup.
        info.IsBuilding = e0.Type != EntityType.Unit && e0.Type != EntityType.SlaveEntity;

        var grp = new Army.Group();
        Army.Stats(bv, main, grp);
        info.Models = grp.Models;
        info.MaxModels = grp.MaxModels;
        info.Hp = grp.Hp;
        info.MaxHp = grp.MaxHp;

        var members = new List<int>();
        try
        {
            if (units != null && units._entityIdToUnitActorId.TryGetValue(main, out var ua))
            {
                var us = units.GetUnitActor(ua);
                if (us != null)
                {
                    info.Pen = us.ArmorPenetration;
                    info.State = us.ActiveState.ToString();
                    if (us.MemberIds != null) foreach (var m in us.MemberIds) members.Add(m);
                }
            }
        }
        catch (Exception e) { if (errors++ < 5) Plugin.Note("inspect unit: " + e.Message); }
        // With no unit members, the main entity alone is checked for damage models and veterancy.
        if (members.Count == 0) members.Add(main);

        try
        {
            var comb = bv.CombatSystemActor;
            DamageModelActorId did = default;
            // Armor and Invuln are overwritten, so the last member with a damage model wins, while
            // Aoc and AocMax add up across members. Three members with a maximum of 2 each give
            // AocMax 6.
            foreach (var m in members)
            {
                if (comb != null && comb.HasDamageModel(m, ref did))
                {
                    var dm = comb.GetDamageModelActor(did);
                    if (dm != null)
                    {
                        info.HasDamage = true;
                        info.Armor = dm.Armor;
                        info.Invuln = dm.InvulnerabilitySave;
                        info.Aoc += dm.CurrentArmourOfContempt;
                        info.AocMax += dm.MaxArmourOfContempt;
                    }
                }
            }
        }
        catch (Exception e) { if (errors++ < 5) Plugin.Note("inspect damage: " + e.Message); }

        // Runs when no member gave a damage model or health is still unknown. It probes main
        // first, then the original id. Health is taken from the damage model only if MaxHp is
        // still not positive, and current health is clamped at 0.
        if (!info.HasDamage || info.MaxHp <= 0f)
        {
            try
            {
                var comb = bv.CombatSystemActor;
                DamageModelActorId probe = default, did = default;
                int seed = comb == null ? 0 : comb.HasDamageModel(main, ref probe) ? main : comb.HasDamageModel(id, ref probe) ? id : 0;
                if (seed > 0 && comb.HasDamageModel(seed, ref did))
                {
                    var dm = comb.GetDamageModelActor(did);
                    if (dm != null)
                    {
                        info.HasDamage = true;
                        info.Armor = dm.Armor;
                        info.Invuln = dm.InvulnerabilitySave;
                        if (info.MaxHp <= 0f) { info.Hp = Math.Max(0f, dm.CurrentHealth); info.MaxHp = dm.MaxHealth; }
                    }
                }
            }
            catch { }
            // HashSet.Add is false for an identifier already seen, so each identifier is logged
            // once. The note is written even when the fallback above found a model, and a null
            // identifier is logged under the empty key.
            if (noDamageLogged.Add(info.Identifier ?? ""))
            {
                var cs = bv.CombatSystemActor;
                Plugin.Note($"inspect: no damage model for {info.Identifier} entity {id}/{main}={DamageFlag(cs, id)}/{DamageFlag(cs, main)} members [{string.Join(",", members.Take(6).Select(m => m + "=" + DamageFlag(cs, m)))}] hp {info.Hp}/{info.MaxHp}");
            }
        }

        // The main entity is tried first, then members until one has a veterancy actor. Without
        // one, Vet stays -1 and both panels omit the rank.
        VeterancySystemActor vsys = null;
        try
        {
            vsys = bv.VeterancySystemActor;
            VeterancyActor va = null;
            if (vsys != null && !vsys.TryGetActor(main, ref va))
                foreach (var m in members) { if (vsys.TryGetActor(m, ref va)) break; }
            if (va != null)
            {
                info.Vet = va.CurrentLevel;
                info.Xp = va.AccumulatedExperience;
                info.XpNext = va.MaxNextLevelExperience;
                info.VetNext = va.HasNextLevel;
            }
        }
        catch (Exception e) { if (errors++ < 5) Plugin.Note("inspect veterancy: " + e.Message); }

        // A slot holding an upgrade goes to Upgrades. An empty slot whose state name contains
        // "Progress" adds its option identifier to Building. Order follows the slot dictionary.
        try
        {
            var upg = bv.UpgradeSystemActor;
            KingArt.BattleLib.Public.Actors.EntityUpgradesActor opts = null;
            if (upg != null && upg.TryGetUpgradeOptionsActor(main, ref opts) && opts != null && opts._upgradeSlotDictionary != null)
            {
                foreach (var kv in opts._upgradeSlotDictionary)
                {
                    var s = kv.Value; if (s == null) continue;
                    var name = s.SlottedUpgrade;
                    if (!string.IsNullOrEmpty(name)) info.Upgrades.Add(name);
                    else if (s.SlotState.ToString().IndexOf("Progress", StringComparison.OrdinalIgnoreCase) >= 0 && s.UpgradeOptionActor != null)
                        info.Building.Add(s.UpgradeOptionActor.Identifier);
                }
            }
        }
        catch (Exception e) { if (errors++ < 5) Plugin.Note("inspect upgrades: " + e.Message); }

        return info;
    }

    /// <summary>
    /// Reading happens at most every 0.25 s of real time, so pausing or speeding up the game does
    /// not change the rate. Drawing runs every frame from cur.
    /// </summary>
    internal static void Draw(ServiceGame g, float k)
    {
        if (!Enabled || g == null || !g.IsBattleRunning || g.BattleView == null || !g.BattleView.SystemActorsReady) return;
        if (UnityEngine.Time.realtimeSinceStartup >= nextRead)
        {
            // The next read time is set before reading, so a read that throws is not retried every
            // frame; the failure blanks the panel until the next try.
            nextRead = UnityEngine.Time.realtimeSinceStartup + 0.25f;
            try { int e = Target(g, out bool hov); cur = e > 0 ? Read(g, e, hov) : null; }
            catch (Exception e) { cur = null; if (errors++ < 5) Plugin.Note("inspect: " + e); }
        }
        var i = cur; if (i == null) return;
        if (Skin.Off) { DrawPlain(i, k); return; }
        DrawSkinned(i, k);
    }

    /// <summary>
    /// Values of 100 or more are rounded to whole numbers; smaller ones keep one optional decimal,
    /// so 12.34 shows "12.3", 5 shows "5" and 150.6 shows "151".
    /// </summary>
    static string Num(float v) => v >= 100 ? v.ToString("0") : v.ToString("0.#");

    /// <summary>
    /// Above 0.6 is green, above 0.3 amber, otherwise red; exactly 0.6 is amber.
    /// </summary>
    static Color HpColor(float f) => f > 0.6f ? new Color(0.36f, 0.78f, 0.32f) : f > 0.3f ? new Color(0.92f, 0.74f, 0.22f) : new Color(0.88f, 0.26f, 0.20f);

    /// <summary>
    /// Window height h is worked out before drawing from the same counts the sections use, so a
    /// change to any section's spacing needs a matching change to h. Upgrade rows are (count+1)/2
    /// with at least one: 3 upgrades take 2 rows, and none still reserves one for "none".
    /// </summary>
    static void DrawSkinned(Info i, float k)
    {
        Hud.Styles(k);
        var st = StatsFor(i.Identifier);
        // Finished upgrades come first, so indexes from i.Upgrades.Count onward are in progress;
        // the upgrade grid relies on this order.
        var upg = i.Upgrades.Concat(i.Building).ToList();
        float W = 480 * k, pad = 16 * k, head = 40 * k, pic = 96 * k, mid = 56 * k, gap = 14 * k, row = 24 * k, box = 32 * k;
        int nw = st != null ? st.Weapons.Count : 0;
        float h = head + pic + 10 * k + mid + gap;
        if (nw > 0) h += row + nw * row;
        if (st != null && st.Vs.Count > 0) h += 46 * k;
        h += gap + row + Mathf.Max(1, (upg.Count + 1) / 2) * box + pad * 0.6f;
        float x = Screen.width - W - 24 * k, y = 120 * k;
        // When Hud.Window returns false, the rest of the panel is not drawn.
        if (!Hud.Window(new Rect(x, y, W, h), i.Name + (i.Hovered ? "    hover · click to pin · F6 hide" : "    pinned · click ground to clear · F6 hide"), k, i.Fac, "inspect")) return;
        y += head;
        var icx = new Rect(x + pad, y, pic, pic);
        Hud.Slot(icx, k);
        var icn = i.IsBuilding ? null : Icons.Get(Icons.KeyFor(i.Identifier, i.Sub));
        if (icn == null) icn = Skin.Icon(i.Identifier);
        if (icn != null) Skin.Pic(new Rect(icx.x + 6 * k, icx.y + 6 * k, icx.width - 12 * k, icx.height - 12 * k), icn);
        // The veterancy star over the icon's top right.
        if (i.Vet > 0)
        {
            // Star icons exist up to level 10, so higher ranks reuse the level 10 star.
            var vs = Skin.Icon("generic_icon_simpleveterancy_" + Math.Min(10, i.Vet));
            if (vs != null) Skin.Pic(new Rect(icx.xMax - 30 * k, icx.y + 4 * k, 26 * k, 26 * k), vs);
        }
        float tx = icx.xMax + 14 * k, tr = x + W - pad, iy = y;
        var c = Hud.Team[i.Team % Hud.Team.Length];
        var fic = i.Fac != null ? Skin.Icon(Skin.Symbol(i.Fac.Value)) : null;
        if (fic != null) Skin.Pic(new Rect(x + W - pad - 26 * k, iy - 2 * k, 26 * k, 26 * k), fic);
        // The team colour is lightened 45% toward white and turned into a rich-text colour tag.
        Hud.Text(new Rect(tx, iy, tr - tx - 30 * k, 22 * k), $"<color={Hex(Color.Lerp(c, Color.white, 0.45f))}>{i.Owner}</color>" + (st != null && st.Role.Length > 0 ? $"   <color=#ffffff80>{st.Role}</color>" : ""), Hud.label);
        iy += 26 * k;
        if (i.MaxHp > 0)
        {
            // Drawn only when MaxHp is positive, which keeps the fraction free of division by
            // zero.
            float f = i.Hp / i.MaxHp; var hr = new Rect(tx, iy, tr - tx, 20 * k);
            Hud.Bar(hr, f, HpColor(f), k);
            Hud.Text(hr, $"{i.Hp:0} / {i.MaxHp:0}", Hud.small, TextAnchor.MiddleCenter);
            iy += 26 * k;
        }
        if (i.MaxModels > 1)
        {
            // At most 12 pips are drawn, each up to 18*k wide, shrinking to leave 60*k for the
            // count text. Pips below Models are filled.
            int n = Math.Min(i.MaxModels, 12); float sw = Mathf.Min(18 * k, (tr - tx - 60 * k) / n);
            for (int m = 0; m < n; m++) Hud.Fill(new Rect(tx + m * sw, iy + 3 * k, sw - 3 * k, 10 * k), m < i.Models ? new Color(0.86f, 0.80f, 0.66f, 0.95f) : new Color(1, 1, 1, 0.12f));
            Hud.Text(new Rect(tx + n * sw + 6 * k, iy - 3 * k, 80 * k, 20 * k), $"{i.Models}/{i.MaxModels}", Hud.small); iy += 20 * k;
        }
        if (i.Vet >= 0)
        {
            bool more = i.VetNext && i.XpNext > 0;
            // Vet 0 shows "No rank"; "max" is added when there is no next level or XpNext is not
            // positive, and then no experience bar is drawn.
            Hud.Text(new Rect(tx, iy, 90 * k, 18 * k), i.Vet == 0 ? "No rank" : $"Rank {i.Vet}" + (more ? "" : "  max"), Hud.small);
            if (more) Hud.Bar(new Rect(tx + 90 * k, iy + 4 * k, tr - tx - 90 * k, 10 * k), i.Xp / i.XpNext, Hud.Gold, k);
            iy += 20 * k;
        }
        // The state line is drawn only if it still fits within the icon's height, so it is the
        // first thing dropped when rows above fill that space.
        if (!string.IsNullOrEmpty(i.State) && iy + 18 * k <= y + pic) Hud.Text(new Rect(tx, iy, tr - tx, 18 * k), $"<color=#ffffff80>{Pretty(i.State)}</color>", Hud.small);
        y += pic + 10 * k;

        var cols = new List<(string, string, string)>(); // icon, number, annotation
        if (i.HasDamage) cols.Add(("generic_icon_armor", Num(i.Armor), "Armour"));
        if (i.Invuln > 0.001f) cols.Add(("generic_icon_armor", $"{i.Invuln * 100:0}%", "Invuln save"));
        if (i.Pen > 0) cols.Add(("generic_icon_armorpen", Num(i.Pen), "Armour pen"));
        if (i.AocMax > 0) cols.Add(("generic_icon_armor", $"{i.Aoc:0}/{i.AocMax:0}", "Contempt"));
        if (st != null && st.Speed > 0) cols.Add((null, Num(st.Speed), "Speed"));
        if (st != null && st.Value > 0) cols.Add(("generic_icon_requisition", Num(st.Value), "Cost"));
        if (cols.Count > 0)
        {
            // Cells share the inner width equally, so with 4 entries each gets a quarter.
            float cw = (W - pad * 2) / cols.Count;
            for (int id = 0; id < cols.Count; id++)
            {
                var cell = new Rect(x + pad + id * cw, y, cw - 6 * k, mid - 6 * k);
                Hud.Fill(cell, new Color(0, 0, 0, 0.35f));
                if (!Skin.Stretch(cell, "SM_HUD_BOX_BACKGROUND_THIN", new Color(1, 1, 1, 0.8f))) Hud.Fill(new Rect(cell.x, cell.y, cell.width, 1f), new Color(1, 1, 1, 0.08f));
                var ic = cols[id].Item1 == null ? null : Skin.Icon(cols[id].Item1);
                float cx = cell.x + 6 * k;
                // The invulnerability save's icon is tinted gold.
                if (ic != null) { Skin.Pic(new Rect(cx, cell.y + 6 * k, 22 * k, 22 * k), ic, cols[id].Item3 == "Invuln save" ? Hud.Gold : null); cx += 26 * k; }
                Hud.Text(new Rect(cx, cell.y + 3 * k, cell.xMax - cx, 26 * k), cols[id].Item2, Hud.num);
                Hud.Text(new Rect(cell.x + 6 * k, cell.y + 28 * k, cell.width - 8 * k, 18 * k), cols[id].Item3, Hud.small);
            }
        }
        y += mid;

        Hud.Divider(new Rect(x + pad, y, W - pad * 2, 10 * k), i.Fac);
        y += gap;

        // Weapons and the damage-vs-armour table.
        if (nw > 0)
        {
            float cs = x + pad, cd = x + pad + 150 * k, ca = cd + 90 * k, cr = ca + 70 * k, cw = cr + 80 * k;
            Hud.Text(new Rect(cs, y, 140 * k, row), "WEAPONS", Hud.small);
            Hud.Text(new Rect(cd, y, 80 * k, row), "DPS", Hud.small);
            Hud.Text(new Rect(ca, y, 60 * k, row), "AP", Hud.small);
            Hud.Text(new Rect(cr, y, 70 * k, row), "RANGE", Hud.small);
            y += row;
            int ns = 0, nm = 0;
            foreach (var w in st.Weapons)
            {
                // Ranged and melee are counted apart, so a second ranged weapon reads "Ranged 2"
                // while the first melee reads "Melee". The stripe shade alternates by the total
                // count.
                int repeat = w.Kind == "Melee" ? ++nm : ++ns;
                Hud.Fill(new Rect(x + pad, y + 1f, W - pad * 2, row - 2f), new Color(1, 1, 1, (ns + nm) % 2 == 1 ? 0.04f : 0.015f));
                Hud.Text(new Rect(cs + 6 * k, y, 140 * k, row), w.Kind + (repeat > 1 ? " " + repeat : ""), Hud.label);
                Hud.Text(new Rect(cd, y, 80 * k, row), w.Dps > 0 ? Num(w.Dps) : "-", Hud.label);
                Hud.Text(new Rect(ca, y, 60 * k, row), w.Ap.ToString(), Hud.label);
                // A melee weapon without a positive range shows "melee"; any other weapon without
                // one shows "-".
                Hud.Text(new Rect(cr, y, 70 * k, row), w.Range > 0 ? $"{w.Range:0} m" : w.Kind == "Melee" ? "melee" : "-", Hud.label);
                if (w.Blast) Hud.Text(new Rect(cw, y, x + W - pad - cw, row), "<color=#f0c860>blast</color>", Hud.small);
                y += row;
            }
        }
        if (st != null && st.Vs.Count > 0)
        {
            y += 4 * k; Hud.Text(new Rect(x + pad, y, 140 * k, 36 * k), "DAMAGE VS", Hud.small);
            // After the 100*k label, the remaining width is split equally among the armour classes
            // present.
            float cellx = x + pad + 100 * k, vw = (x + W - pad - cellx) / st.Vs.Count;
            for (int vi = 0; vi < st.Vs.Count; vi++)
            {
                var (key, lo, hi) = st.Vs[vi];
                var cell = new Rect(cellx + vi * vw, y, vw - 5 * k, 36 * k);
                Hud.Fill(cell, new Color(0, 0, 0, 0.3f));
                // Shows a single figure when low equals high, and otherwise "low-high", such as
                // "12-18".
                Hud.Text(new Rect(cell.x, cell.y + 1 * k, cell.width, 20 * k), lo == hi ? lo.ToString() : $"{lo}-{hi}", Hud.num, TextAnchor.MiddleCenter);
                Hud.Text(new Rect(cell.x, cell.y + 19 * k, cell.width, 16 * k), char.ToUpperInvariant(key[0]) + key[1..], Hud.small, TextAnchor.MiddleCenter);
            }
            y += 42 * k;
        }

        Hud.Divider(new Rect(x + pad, y, W - pad * 2, 10 * k), i.Fac);
        y += gap;

        Hud.Text(new Rect(x + pad, y, W, row), "UPGRADES", Hud.small);
        y += row;
        if (upg.Count == 0) Hud.Text(new Rect(x + pad + 6 * k, y, W, box), "<color=#ffffff70>none</color>", Hud.label);
        // Two columns.
        float cw2 = (W - pad * 2) / 2;
        // Item id goes to column id % 2 and row id / 2, so the fourth item (id 3) sits in the
        // right column of the second row; ids at or past i.Upgrades.Count are in progress and
        // drawn dimmed with a trailing "...".
        for (int id = 0; id < upg.Count; id++)
        {
            bool building = id >= i.Upgrades.Count;
            float ux = x + pad + (id % 2) * cw2, uy = y + (id / 2) * box;
            Hud.Tip(new Rect(ux, uy, cw2, box), UpgradeName(upg[id]), Names.Desc(upg[id]) ?? "");
            var uic = new Rect(ux, uy + 2 * k, 28 * k, 28 * k);
            Hud.Slot(uic, k);
            var uicn = Skin.Icon(upg[id]);
            if (uicn != null) Skin.Pic(new Rect(uic.x + 2 * k, uic.y + 2 * k, uic.width - 4 * k, uic.height - 4 * k), uicn, building ? new Color(1, 1, 1, 0.45f) : null);
            Hud.Text(new Rect(uic.xMax + 8 * k, uy, cw2 - 40 * k, box), building ? $"<color=#ffffff80>{UpgradeName(upg[id])}  ...</color>" : UpgradeName(upg[id]), Hud.small);
        }
    }

    /// <summary>
    /// Puts a space before every capital but the first character and lowercases all but that first
    /// character, so "AttackMove" becomes "Attack move".
    /// </summary>
    static string Pretty(string state)
    {
        var sb = new StringBuilder();
        foreach (var ch in state) { if (char.IsUpper(ch) && sb.Length > 0) sb.Append(' '); sb.Append(sb.Length == 0 ? ch : char.ToLowerInvariant(ch)); }
        return sb.ToString();
    }

    /// <summary>
    /// Channels are clamped and truncated to 0–255, and alpha is dropped; 0.5 gives 127, written
    /// "7f".
    /// </summary>
    static string Hex(Color c) => $"#{(int)(Mathf.Clamp01(c.r) * 255):x2}{(int)(Mathf.Clamp01(c.g) * 255):x2}{(int)(Mathf.Clamp01(c.b) * 255):x2}";

    sealed class Stats
    {
        public string Role = "";
        public float Speed;
        public readonly List<Weapon> Weapons = new();
        /// <summary>
        /// Each entry is armour class, low and high damage, in the order light, heavy, vehicle,
        /// building.
        /// </summary>
        public readonly List<(string, int, int)> Vs = new();
        /// <summary>
        /// Sum of all numeric cost fields, or 0 when unknown.
        /// </summary>
        public float Value;
    }
    sealed class Weapon { public string Kind; public float Dps, Range; public int Ap; public bool Blast; }

    sealed class Info
    {
        /// <summary>
        /// Vet starts at -1 so that "no veterancy actor" differs from rank 0.
        /// </summary>
        public int Id, Models, MaxModels, Vet = -1;
        public float Hp, MaxHp, Armor, Invuln;
        public float Aoc, AocMax, Pen, Xp, XpNext;
        public bool VetNext;
        public string Name, Owner, Faction, State, Identifier, Sub;
        public Faction? Fac;
        public int Team;
        public bool Hovered, IsBuilding, HasDamage;
        /// <summary>
        /// Upgrades holds slotted upgrade names; Building holds identifiers of upgrades still in
        /// progress.
        /// </summary>
        public readonly List<string> Upgrades = new(), Building = new();
    }

    // A plain skin-free readout of the same numbers.
    static void DrawPlain(Info i, float k)
    {
        // All rows are gathered before the window opens, so the height can be worked out from
        // their number. Unlike the skinned panel, no icons or faction tint are used.
        var rows = new List<(string, string)>();
        rows.Add(("Owner", string.IsNullOrEmpty(i.Faction) ? i.Owner : $"{i.Owner}  ({i.Faction})"));
        if (i.MaxModels > 0) rows.Add(("Models", $"{i.Models}/{i.MaxModels}"));
        // The percentage is worked out only under MaxHp > 0, so it never divides by zero.
        if (i.MaxHp > 0) rows.Add(("Health", $"{i.Hp:0}/{i.MaxHp:0}  ({i.Hp / i.MaxHp * 100f:0}%)"));
        if (i.HasDamage) rows.Add(("Armour", $"{i.Armor:0.#}" + (i.Invuln > 0.001f ? $"   invuln {i.Invuln * 100:0}%" : "")));
        if (i.AocMax > 0) rows.Add(("Contempt", $"{i.Aoc:0}/{i.AocMax:0}"));
        if (i.Pen > 0) rows.Add(("Armour pen.", $"{i.Pen:0.#}"));
        if (i.Vet >= 0) rows.Add(("Veterancy", i.VetNext && i.XpNext > 0 ? $"rank {i.Vet}   {i.Xp:0}/{i.XpNext:0} xp" : $"rank {i.Vet} (max)"));
        if (!string.IsNullOrEmpty(i.State)) rows.Add(("Doing", i.State));
        var st = StatsFor(i.Identifier);
        if (st != null)
        {
            if (st.Role.Length > 0) rows.Add(("Role", st.Role));
            if (st.Speed > 0) rows.Add(("Speed", $"{st.Speed:0.#}"));
            foreach (var w in st.Weapons)
                rows.Add((w.Kind, Num(w.Dps) + " dps · AP " + w.Ap + (w.Range > 0 ? $" · {w.Range:0} m" : "") + (w.Blast ? " · blast" : "")));
            if (st.Vs.Count > 0) rows.Add(("Damage vs", string.Join(" · ", st.Vs.Select(v => v.Item1 + " " + (v.Item2 == v.Item3 ? v.Item2.ToString() : $"{v.Item2}-{v.Item3}")))));
        }
        // "none" is listed whenever nothing is slotted, even if upgrades are in progress below it.
        var upg = i.Upgrades.Count > 0 ? i.Upgrades.Select(UpgradeName).ToList() : new List<string> { "none" };
        float W = 440 * k, pad = 10 * k, head = 34 * k, row = 24 * k;
        // The extra one is the "Upgrades" heading row.
        int tags = upg.Count + i.Building.Count + 1;
        float h = head + pad + row * (rows.Count + tags) + pad;
        float x = Screen.width - W - 24 * k, y = 120 * k;
        if (!Hud.Window(new Rect(x, y, W, h), i.Name + (i.Hovered ? "    hover · click to pin · F6 hide" : "    pinned · click ground to clear · F6 hide"), k, null, "inspect")) return;
        y += head;
        float label = 112 * k;
        foreach (var (l, v) in rows)
        {
            Hud.Text(new Rect(x + pad, y, label, row), l, Hud.small);
            Hud.Text(new Rect(x + pad + label, y, W - label - pad * 2, row), v, Hud.label);
            y += row;
        }
        Hud.Text(new Rect(x + pad, y, W - pad * 2, row), "Upgrades", Hud.small);
        y += row;
        foreach (var c in upg)
        {
            Hud.Text(new Rect(x + pad + 12 * k, y, W - pad * 2 - 12 * k, row), c, Hud.label);
            y += row;
        }
        foreach (var b in i.Building)
        {
            Hud.Text(new Rect(x + pad + 12 * k, y, W - pad * 2 - 12 * k, row), UpgradeName(b) + "  (in progress)", Hud.small);
            y += row;
        }
    }
}
