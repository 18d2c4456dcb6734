/*
 * Reads per-slot data for the observer overlay: the stratagem list with cooldown state, cost and
 * sprite name, and one faction meter whose label, fill and text depend on the faction. The
 * stratagem and noosphere systems come from static properties of Battle. A failure in either one
 * sets a flag that turns that reader off for the rest of the run, after which it returns an empty
 * list or -1. Stratagem icons are looked up in the game's data registry and cached by identifier.
 * The first call for each slot writes a diagnostic line to the plugin log.
 */
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Stratagem;
using KingArt.Data;

namespace Dow4Observer
{
    /// <summary>
    /// Remaining is zero unless the stratagem is on cooldown; Hidden is true for any status other
    /// than Available.
    /// </summary>
    internal sealed class StratInfo
    {
        public string Identifier;
        public string Icon;          // sprite name
        public float Cooldown, Remaining;
        public int Cost;
        public bool Executing, Hidden;
    }

    internal sealed class MeterInfo
    {
        public string Label;          // "WAAAGH!", "DOMINION", "NOOSPHERE", "COMMAND"
        public float Value;
        public float Max;
        public float Fill;            // 0..1
        public string Text;
        public int Pips;              // noosphere level
        public int PipsMax;           // at least 4 and never below the best level reached, so filled pips never vanish
    }

    internal static class Meters
    {
        /// <summary>
        /// Returns null instead of throwing when the field cannot be read.
        /// </summary>
        private static KingArt.BattleLib.Battle Battle(KingArt.Application.ServiceGame g)
        {
            try { return g._battle; }
            catch { return null; }
        }

        // A failing surface switches itself off instead of failing per entry.
        private static bool stratBroken;
        private static bool noosBroken;

        /// <summary>
        /// Caches failed lookups too, as null, so a missing stratagem is only looked up once.
        /// </summary>
        private static readonly Dictionary<string, string> iconCache = new Dictionary<string, string>();

        // Sprite key of the stratagem, resolved through the game's own scriptable-data registry.
        internal static string IconFor(string identifier)
        {
            if (identifier == null) return null;
            if (iconCache.TryGetValue(identifier, out string icon)) return icon;
            try
            {
                if (AbstractScriptableData<StratagemData>.TryGetData(identifier, out var data) && data != null)
                    icon = data.Icon;
            }
            catch (System.Exception ex) { Plugin.Note("stratagem data " + identifier + ": " + ex.Message); }
            // Reduce the authored path to the bare sprite name.
            if (!string.IsNullOrEmpty(icon))
            {
                // A path such as "ui/icons$$strat_x.png" becomes "strat_x.png", then "strat_x";
                // dot > 0 keeps a name that starts with a dot whole.
                int dollars = icon.LastIndexOf("$$", System.StringComparison.Ordinal);
                if (dollars >= 0) icon = icon.Substring(dollars + 2);
                int slash = icon.LastIndexOfAny(new[] { '/', '\\' });
                if (slash >= 0) icon = icon.Substring(slash + 1);
                int dot = icon.LastIndexOf('.');
                if (dot > 0) icon = icon.Substring(0, dot);
            }
            iconCache[identifier] = icon;
            return icon;
        }

        /// <summary>
        /// Slots already written to the log; it is never cleared, so each slot is logged once per
        /// run.
        /// </summary>
        private static readonly HashSet<int> logged = new HashSet<int>();

        internal static List<StratInfo> Stratagems(KingArt.Application.ServiceGame g, BattleSlotId slot)
        {
            var result = new List<StratInfo>();
            if (stratBroken) return result;
            try
            {
                Battle(g);
                var sys = KingArt.BattleLib.Battle.StratagemSystem;
                if (sys == null) return result;
                var ids = new Il2CppSystem.Collections.Generic.List<StratagemId>();
                // Fills ids with the stratagem ids of the slot; ids the system cannot resolve are
                // skipped.
                sys.FillBattleSlotStratagemsInto(slot, ids);
                for (int i = 0; i < ids.Count; i++)
                {
                    var strat = sys.GetStratagem(ids[i]);
                    if (strat == null) continue;
                    var info = new StratInfo
                    {
                        Identifier = strat.Identifier,
                        Cooldown = strat.Cooldown,
                        Remaining = strat.State == StratagemState.OnCooldown ? strat.CurrentCooldown : 0,
                        Executing = strat.State == StratagemState.Executing,
                        Hidden = strat.Status != StratagemStatus.Available,
                    };
                    // A failing cost read only zeroes that one cost and does not switch the reader
                    // off.
                    try { info.Cost = strat.GetCommandPointsCost(); } catch { info.Cost = 0; }
                    info.Icon = IconFor(info.Identifier);
                    result.Add(info);
                }
                if (logged.Add((int)slot))
                    Plugin.Note($"stratagems slot {(int)slot}: " + string.Join(", ", result.Select(r => $"{r.Identifier} icon={r.Icon} cd={r.Cooldown:0} cost={r.Cost} hidden={r.Hidden}")));
            }
            catch (System.Exception ex) { stratBroken = true; Plugin.Note("stratagems unavailable: " + ex); }
            return result;
        }

        /// <summary>
        /// Returns the current highest level and, through best, the highest ever reached. When the
        /// system is missing or has failed, it returns -1 and best stays 0.
        /// </summary>
        internal static int NoosphereLevel(KingArt.Application.ServiceGame g, BattleSlotId slot, out int best)
        {
            best = 0;
            if (noosBroken) return -1;
            try
            {
                var sys = KingArt.BattleLib.Battle.NoosphereNetworkSystem;
                if (sys == null) return -1;
                best = sys.GetHighestNoosphereNetworkLevelAchieved(slot);
                return sys.GetHighestCurrentNoosphereNetworkLevel(slot);
            }
            catch (System.Exception ex) { noosBroken = true; Plugin.Note("noosphere unavailable: " + ex.Message); return -1; }
        }

        private static readonly HashSet<int> resLogged = new HashSet<int>();

        /// <summary>
        /// Reads g.BattleView without a check, and only the imperial reads are guarded, so other
        /// failures go to the caller.
        /// </summary>
        internal static MeterInfo Faction(KingArt.Application.ServiceGame g, BattleSlotId slot, KingArt.BattleLib.Config.Faction faction)
        {
            var res = g.BattleView.ResourceSystemActor;
            if (resLogged.Add((int)slot))
            {
                var all = new List<string>();
                foreach (ResourceType t in System.Enum.GetValues(typeof(ResourceType)))
                {
                    // Each resource type is guarded on its own, so one failing type is left out of
                    // the log line and the others still appear.
                    try { all.Add($"{t}={res.GetResource(slot, t):0.##}/{res.GetResourceLimit(slot, t):0.##} +{res.GetResourceGrossIncomePerSecond(slot, t):0.###}/s"); }
                    catch {}
                }
                Plugin.Note($"resources slot {(int)slot} {faction}: " + string.Join("  ", all));
            }
            var m = new MeterInfo();
            if (faction == KingArt.BattleLib.Config.Faction.Ork)
            {
                m.Label = "WAAAGH!";
                m.Value = res.GetResource(slot, ResourceType.WaaaghEnergy);
                m.Max = res.GetResourceLimit(slot, ResourceType.WaaaghEnergy);
                // A missing limit is taken as 100, so 45 with limit 0 shows "45/100" and fills
                // 0.45.
                if (m.Max <= 0) m.Max = 100;
                m.Fill = System.Math.Clamp(m.Value / m.Max, 0f, 1f);
                m.Text = $"{m.Value:0}/{m.Max:0}";
            }
            else if (faction == KingArt.BattleLib.Config.Faction.Imperial)
            {
                // Without a limit the amount is shown plainly.
                float v = 0f, max = 0f;
                try { v = res.GetResource(slot, ResourceType.DominionPoints); max = res.GetResourceLimit(slot, ResourceType.DominionPoints); } catch {}
                m.Label = "DOMINION"; m.Value = v; m.Max = max;
                m.Fill = max > 0 ? System.Math.Clamp(v / max, 0f, 1f) : 0f;
                m.Text = max > 0 ? $"{v:0}/{max:0}" : $"{v:0}";
            }
            else
            {
                float cp = res.GetResource(slot, ResourceType.CommandPoints);
                float max = res.GetResourceLimit(slot, ResourceType.CommandPoints);
                if (faction == KingArt.BattleLib.Config.Faction.AdeptusMechanicus)
                {
                    int lvl = NoosphereLevel(g, slot, out int best);
                    m.Label = "NOOSPHERE";
                    m.Pips = System.Math.Max(0, lvl);
                    // Pips show the current level out of at least four: level 2 with best 5 gives
                    // 2 of 5, and level -1 gives 0 of 4.
                    m.PipsMax = System.Math.Max(4, System.Math.Max(lvl, best));
                    m.Value = cp;
                    m.Max = max;
                    // Fill is the fractional part of the points, so 3.6 points fill 0.6 and show
                    // "CP 3".
                    m.Fill = cp - (float)System.Math.Floor(cp);
                    m.Text = $"CP {System.Math.Floor(cp):0}";
                }
                else
                {
                    m.Label = "COMMAND";
                    m.Value = cp;
                    m.Max = max;
                    m.Fill = cp - (float)System.Math.Floor(cp);
                    // 3.6 points with limit 10 show "3/10"; with no limit, just "3".
                    m.Text = max > 0 ? $"{System.Math.Floor(cp):0}/{max:0}" : $"{System.Math.Floor(cp):0}";
                }
            }
            return m;
        }
    }
}
