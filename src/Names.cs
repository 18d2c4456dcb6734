/*
 * Maps identifiers to display names and descriptions using two tab-separated files in the plugin
 * folder. Each file is loaded on first use into a dictionary that ignores case. A load failure is
 * logged and leaves the dictionary empty with no retry; lines without exactly two fields are
 * skipped. Names that are not in the table go through prefix rules, a word-based build, or the
 * Research, Inspect and Army helpers.
 */
namespace Dow4Observer
{
    internal static class Names
    {
        private static Dictionary<string, string> game;
        private static Dictionary<string, string> desc;
        // Badge and stratagem names found by prefix or built from words, kept apart from the table
        // so the prefix search never matches them.
        private static readonly Dictionary<string, string> learned = new(StringComparer.OrdinalIgnoreCase);

        // Descriptions from descriptions.tsv: file lines are identifier TAB text with newlines escaped.
        internal static string Desc(string id)
        {
            // Returns null for empty identifiers and for identifiers with no description.
            if (string.IsNullOrEmpty(id)) return null;
            if (desc == null)
            {
                desc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var line in System.IO.File.ReadAllLines(System.IO.Path.Combine(Plugin.Dir, "descriptions.tsv")))
                    {
                        var f = line.Split('\t');
                        if (f.Length == 2) desc[f[0]] = f[1].Replace("\\n", "\n");
                    }
                }
                catch (Exception ex) { Plugin.Note("descriptions not loaded: " + ex.Message); }
            }
            return desc.TryGetValue(id, out var s) ? s : null;
        }

        // Identifier to display name: the game_names.tsv table first, then research, upgrade,
        // badge and stratagem rules, and the army names for everything else.
        internal static string Of(string id)
        {
            // Empty or null identifiers show as "?".
            if (string.IsNullOrEmpty(id)) return "?";
            if (game == null)
            {
                game = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var line in System.IO.File.ReadAllLines(System.IO.Path.Combine(Plugin.Dir, "game_names.tsv")))
                    {
                        var f = line.Split('\t');
                        if (f.Length == 2) game[f[0]] = f[1];
                    }
                }
                catch (Exception ex) { Plugin.Note("game names not loaded: " + ex.Message); }
            }
            if (game.TryGetValue(id, out var n)) return n;
            // Research and upgrade identifiers are passed on without caching here.
            if (id.StartsWith("res_", StringComparison.OrdinalIgnoreCase)) return Research.Name(id);
            if (id.StartsWith("upg_", StringComparison.OrdinalIgnoreCase)) return Inspect.UpgradeName(id);
            // A table key that extends this identifier, or that it extends, gives the name; otherwise the words after the first two make it, without s-and-digit tokens.
            if (id.StartsWith("bdg_", StringComparison.OrdinalIgnoreCase) || id.StartsWith("strat_", StringComparison.OrdinalIgnoreCase))
            {
                if (learned.TryGetValue(id, out n)) return n;
                // Matches a prefix in either direction and takes the first hit in dictionary
                // order.
                var hit = game.FirstOrDefault(kv => kv.Key.StartsWith(id, StringComparison.OrdinalIgnoreCase) || id.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase));
                if (hit.Value != null) { learned[id] = hit.Value; return hit.Value; }  // learned: one lookup per id per run
                // "strat_ork_big_s2_shoota" drops "strat" and "ork", then the token "s2", and
                // gives "Big Shoota"; only a lowercase s counts.
                var words = id.Split('_').Skip(2).Where(w => w.Length > 0 && !(w.Length == 2 && w[0] == 's' && char.IsDigit(w[1])));
                n = string.Join(" ", words.Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
                learned[id] = n;                                                    // cache misses too: one decode per id per run
                return n;
            }
            return Army.Name(id);
        }
    }
}
