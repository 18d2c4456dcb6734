/*
 * Keeps a cache of parsed replay details keyed by file name. Get answers from memory when the
 * size, write time and parser number still match. Otherwise it queues the path for one background
 * thread and returns whatever older entry it has, possibly null. That thread parses each queued
 * file, stores the result, may learn the running game version from a recent replay, and writes the
 * cache to disk when the queue goes idle. Load reads the disk cache once, on the first Get, before
 * any worker starts. Parsing reads the JSON wrapper, takes players from the base64 setup blob and
 * scans the base64 event stream for length and the losing side.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using BepInEx.Logging;

namespace Dow4Observer
{
    // A replay is a postmortem: who was in it, what teams won, how long it
    // ran. None of that is in the file name, so the parse reads the header
    // (BattleSetup) for who and the event stream for how it turned out, in
    // a thread of its own: a week of replays is not something to make the
    // player wait for.
    internal static class ReplayIndex
    {
        /// <summary>
        /// Counts paths waiting for the worker; a path being parsed has already left the queue.
        /// </summary>
        internal static int Pending => queue.Count;

        // The version of the game we are installed in, kept on disk.
        // Replays written by other versions count as a mismatch.
        private const int ParserVersion = 1;
        /// <summary>
        /// Divides the largest type 1 value to give Duration, e.g. 1000 / 16 = 62.5, rounded to
        /// even as 62; SetupPlayers also accepts only slots 1 to 15, below this value.
        /// </summary>
        private const int Tps = 16;
        private static Thread worker;
        /// <summary>
        /// loaded makes Load run once; dirty marks unsaved changes, set by the worker and cleared
        /// by Save.
        /// </summary>
        private static bool loaded, dirty;
        private static string gameVersion;
        private static string CachePath => Path.Combine(Plugin.Dir, "replay_index.json");
        private static string VersionPath => Path.Combine(Plugin.Dir, "game_version.txt");
        internal static string GameVersion
        {
            get
            {
                // An empty string is cached too, so a missing or unreadable file is read only once
                // per process until SeenGameVersion sets a value.
                if (gameVersion == null)
                    try { gameVersion = File.Exists(VersionPath) ? File.ReadAllText(VersionPath).Trim() : ""; }
                    catch { gameVersion = ""; }
                return gameVersion;
            }
        }

        internal static void SeenGameVersion(string v)
        {
            // Empty or unchanged versions are ignored; a failed write still keeps the new value in
            // memory for this session.
            if (string.IsNullOrEmpty(v) || v == GameVersion) return;
            gameVersion = v;
            try { File.WriteAllText(VersionPath, v); } catch { }
            Plugin.Note("game version " + v);
        }
        /// <summary>
        /// Cuts at the first plus sign, e.g. "1.4.2+abc" gives "1.4.2"; without one it keeps only
        /// the part before the first dot, so "1.4.2" gives "1". A plus at index 0 falls to the dot
        /// rule.
        /// </summary>
        internal static string ShortVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return "?";
            int plus = v.IndexOf('+');
            return plus > 0 ? v.Substring(0, plus) : (v.Split('.').FirstOrDefault() ?? v);
        }
        // A mismatch: both versions are known and they differ.
        internal static bool Mismatch(string v)
        {
            return !string.IsNullOrEmpty(GameVersion) && !string.IsNullOrEmpty(v) && v != GameVersion;
        }

        /// <summary>
        /// Keyed by bare file name, case-insensitive, so the same replay reached through another
        /// directory shares one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ReplayMeta> metas =
            new ConcurrentDictionary<string, ReplayMeta>(StringComparer.OrdinalIgnoreCase);
        private static readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        /// <summary>
        /// Keeps a path from being queued twice while it waits; the worker removes it on take, so a
        /// Get during the parse may queue it again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> queued =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for bad paths or missing files. A cached entry counts only if length, UTC
        /// write ticks and parser number all match. Otherwise the stale entry, or null if there is
        /// none, is returned at once while the path is queued for reparsing.
        /// </summary>
        internal static ReplayMeta Get(string file)
        {
            Load();
            FileInfo fi; try { fi = new FileInfo(file); } catch { return null; }
            if (!fi.Exists) return null;
            long mt = fi.LastWriteTimeUtc.Ticks;
            ReplayMeta m;
            if (metas.TryGetValue(fi.Name, out m) && m.Size == fi.Length && m.Mtime == mt && m.Parser == ParserVersion)
                return m;
            // Start runs before the add so a queued path always has a worker to take it.
            Start();
            if (queued.TryAdd(file, true)) queue.Add(file);
            return m;
        }

        private static void Load()
        {
            // The flag is set before reading, so a failed load is not retried; the worker then
            // rebuilds entries as files are asked for.
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(CachePath)) return;
                var list = JsonSerializer.Deserialize<List<ReplayMeta>>(File.ReadAllText(CachePath));
                // Entries with no file name are dropped; a later duplicate name overwrites an
                // earlier one.
                if (list != null) foreach (var m in list) if (!string.IsNullOrEmpty(m.File)) metas[m.File] = m;
            }
            catch (Exception e) { Plugin.Note("replay index not loaded: " + e.Message); }
        }

        private static void Start()
        {
            // worker goes back to null only when Work's outer catch ends the thread, letting the
            // next Get start another.
            if (worker != null) return;
            // A background thread, so it does not keep the process alive on exit.
            worker = new Thread(Work) { IsBackground = true, Name = "dow4-replay-index", Priority = ThreadPriority.BelowNormal };
            worker.Start();
        }

        private static void Work()
        {
            // Keep running: a bad replay must not take the interface with it.
            try
            {
                while (true)
                {
                    string path;
                    // The 1.5 second timeout gives idle moments in which pending changes are
                    // saved, so a burst of parses is written once rather than once per file.
                    if (!queue.TryTake(out path, 1500)) { if (dirty) Save(); continue; }
                    // Removed before parsing so a file rewritten mid-parse can be queued again by
                    // Get.
                    queued.TryRemove(path, out _);
                    try
                    {
                        var fi = new FileInfo(path);
                        // A file deleted between queueing and taking is skipped and gets no entry.
                        if (!fi.Exists) continue;
                        // The whole file is read into memory; Parse reports bad JSON through Error
                        // rather than by throwing.
                        var m = Parse(File.ReadAllBytes(path));
                        m.File = fi.Name; m.Size = fi.Length; m.Mtime = fi.LastWriteTimeUtc.Ticks;
                        metas[fi.Name] = m;
                        dirty = true;
                        // With no version known yet, a replay written in
                        // the last three days tells us the one we run in.
                        // Names with "_site-" are skipped: they say
                        // nothing about the live install.
                        if (string.IsNullOrEmpty(GameVersion) && m.Error.Length == 0 && !fi.Name.Contains("_site-") &&
                            (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays < 3)
                            SeenGameVersion(m.Version);
                    }
                    catch (Exception e) { Plugin.Note("replay index " + Path.GetFileName(path) + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Note("replay index worker stopped: " + e.Message); worker = null; }
        }

        private static void Save()
        {
            try
            {
                // Cleared before writing, so a parse that finishes during the save sets it again
                // and is saved at the next idle moment.
                dirty = false;
                // Only entries whose file is still in the replay folder are written, so deleted
                // replays drop out of the cache file while staying in memory.
                var live = new HashSet<string>(Directory.GetFiles(Plugin.ReplayDir, "*.replay").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
                var list = metas.Values.Where(x => live.Contains(x.File)).ToList();
                // Writing a temp file and moving it over the old one leaves the previous cache
                // intact if the write fails.
                var tmp = CachePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(list));
                File.Move(tmp, CachePath, true);
            }
            catch (Exception e) { Plugin.Note("replay index not saved: " + e.Message); }
        }

        // --- parsing --------------------------------------------------------

        private static readonly Encoding Latin1 = Encoding.Latin1;
        /// <summary>
        /// Group 1 is 16 raw bytes that SetupPlayers reads as two ints; group 2 is the three-letter
        /// faction code.
        /// </summary>
        private static readonly Regex Commander = new Regex(@"\x60\x04\x00.{4}(.{16})[\x01-\x7f]unit_([a-z]{3})_(\w+?)uniq_default",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// The captured single byte, 1 to 127, is the length of the name that follows the match.
        /// </summary>
        private static readonly Regex NameRx = new Regex(@"\x95\x05\x00.{8}([\x01-\x7f])",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is the three-letter faction code inside identifiers with any of the six
        /// prefixes.
        /// </summary>
        private static readonly Regex Ident = new Regex(@"(?:unit|res|bdg|upg|strat|abi)_([a-z]{3})_[a-z0-9_]{1,90}",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Takes the second underscore-separated part, or the whole string if there is none, and
        /// puts a space at each lower-to-upper case change, e.g. "2p_AncientRuins_x" gives "Ancient
        /// Ruins"; null gives "".
        /// </summary>
        internal static string PrettyMap(string scenario)
        {
            string[] parts = (scenario ?? "").Split('_');
            string core = parts.Length > 1 ? parts[1] : scenario ?? "";
            return Regex.Replace(core, @"(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// Bad JSON does not throw here: Error is set and the rest is left unfilled. Missing or
        /// non-string fields read as empty and bad base64 as no bytes, so a partial replay still
        /// yields version, map and any players found.
        /// </summary>
        internal static ReplayMeta Parse(byte[] body)
        {
            var m = new ReplayMeta { Parser = ParserVersion };
            JsonDocument doc;
            try { doc = JsonDocument.Parse(body); }
            catch { m.Error = "not a replay"; return m; }
            using (doc)
            {
                var root = doc.RootElement;
                m.Version = Str(root, "Version");
                m.Scenario = Str(root, "Scenario");
                m.Map = PrettyMap(m.Scenario);
                var players = SetupPlayers(B64(Str(root, "BattleSetup")));

                string stream = "";
                JsonElement rp;
                // Only the first string-valued property of Replays is read as the event stream.
                if (root.TryGetProperty("Replays", out rp) && rp.ValueKind == JsonValueKind.Object)
                    foreach (var kid in rp.EnumerateObject())
                        if (kid.Value.ValueKind == JsonValueKind.String) { stream = kid.Value.GetString(); break; }
                byte[] s = B64(stream);

                // Type 1 events carry the sim tick; the largest one is the
                // length. Other events name their operator, the factions
                // it produced, and the first type 43 event names the loser.
                int maxTick = 0, wonOp = -1;
                var fac = new Dictionary<int, Dictionary<string, int>>();
                var active = new SortedSet<int>();
                int pos = 0, n = s.Length;
                // Each event has a type byte, an int at offset 1 used as the operator key, a
                // payload length byte at offset 13 and the payload from offset 14; bytes 5 to 12
                // are not read. A record that runs past the end stops the scan.
                while (pos + 14 <= n)
                {
                    byte typ = s[pos]; int op = BitConverter.ToInt32(s, pos + 1); int len = s[pos + 13];
                    if (pos + 14 + len > n) break;
                    int at = pos + 14;
                    // A type 1 payload shorter than four bytes is skipped.
                    if (typ == 1) { if (len >= 4) maxTick = Math.Max(maxTick, BitConverter.ToInt32(s, at)); }
                    else
                    {
                        // Every other event except types 6, 27 and 51 marks its key as an active
                        // operator, and MapOperators walks these keys in ascending order.
                        if (typ != 6 && typ != 27 && typ != 51) active.Add(op);
                        if (typ == 0x35 && len > 4)
                        {
                            // Count the factions named in this operator's identifiers.
                            var c = Ident.Match(Latin1.GetString(s, at, len));
                            if (c.Success)
                            {
                                Dictionary<string, int> d;
                                if (!fac.TryGetValue(op, out d)) fac[op] = d = new Dictionary<string, int>();
                                // Only the first identifier in a payload is counted, adding one to
                                // that faction for this key.
                                string f = c.Groups[1].Value; int k; d[f] = d.TryGetValue(f, out k) ? k + 1 : 1;
                            }
                        }
                        else if (typ == 43 && wonOp < 0) wonOp = op;
                    }
                    pos = at + len;
                }

                m.Duration = (int)Math.Round(maxTick / (double)Tps, MidpointRounding.ToEven);

                // A duel is not two of the four: in a _2p_ scenario with
                // more than two players, those above slot 2 are watchers,
                // listed as spectators unless they are AI.
                var extras = new List<ReplayPlayer>();
                // Example: four players in a scenario containing "_2p_" keeps slots 1 and 2 as
                // players, and slots 3 and 4 move to extras. Only extras not named "AI Player"
                // become Spectators.
                if (Regex.IsMatch(m.Scenario, @"_2p_", RegexOptions.IgnoreCase) && players.Count > 2)
                {
                    extras = players.Where(p => p.Slot > 2).ToList();
                    players = players.Where(p => p.Slot <= 2).ToList();
                }
                m.Players = players;
                m.Spectators = extras.Where(p => p.Name != "AI Player").Select(p => p.Name).ToList();
                // A winner is set only when the loser's key maps to a player and exactly two teams
                // remain. It is the team of the lowest-slot player not on the loser's team. With
                // no type 43 event, WinnerTeam stays unset.
                if (wonOp >= 0)
                {
                    ReplayPlayer loser;
                    if (MapOperators(players, active, fac).TryGetValue(wonOp, out loser))
                    {
                        var teams = players.Select(p => p.Team).Distinct().ToList();
                        var winner = players.FirstOrDefault(p => p.Team != loser.Team);
                        if (winner != null && teams.Count == 2) m.WinnerTeam = winner.Team;
                    }
                }
            }
            return m;
        }

        // Operators are matched to human players: first by the faction an
        // operator produced most, preferring the player whose slot is one
        // past the operator; the rest take the first free player, again
        // preferring that slot, then by slot.
        private static Dictionary<int, ReplayPlayer> MapOperators(List<ReplayPlayer> players,
            SortedSet<int> active,
            Dictionary<int, Dictionary<string, int>> opFac)
        {
            // Players named "AI Player" are never matched.
            var human = players.Where(p => p.Name != "AI Player").ToList();
            var result = new Dictionary<int, ReplayPlayer>();
            var taken = new HashSet<int>();
            // First pass: an operator with counted factions takes a free player of its most
            // counted faction, preferring slot op + 1. For example, operator 0 with mostly "abc"
            // takes slot 1 if slot 1 plays "abc", else the first such player in slot order.
            foreach (int op in active)
            {
                if (!opFac.TryGetValue(op, out var facs) || facs.Count == 0) continue;
                string fac = facs.OrderByDescending(x => x.Value).First().Key;
                var free = human.Where(p => p.Faction == fac && !taken.Contains(p.Slot))
                    .OrderBy(p => p.Slot == op + 1 ? 0 : 1).ToList();
                if (free.Count > 0) { result[op] = free[0]; taken.Add(free[0].Slot); }
            }
            // Second pass: operators still unmatched, including those with no faction counts, take
            // any free human, slot op + 1 first, then the lowest slot. Once humans run out, the
            // rest stay unmapped.
            foreach (int op in active)
            {
                if (result.ContainsKey(op)) continue;
                var free = human.Where(p => !taken.Contains(p.Slot))
                    .OrderBy(p => p.Slot == op + 1 ? 0 : 1).ThenBy(p => p.Slot).ToList();
                if (free.Count > 0) { result[op] = free[0]; taken.Add(free[0].Slot); }
            }
            return result;
        }

        private static string Str(JsonElement root, string name)
        {
            JsonElement v;
            // Missing, non-string or null values all give "", so callers never see null.
            return root.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }

        private static byte[] B64(string s)
        {
            if (string.IsNullOrEmpty(s)) return Array.Empty<byte>();
            // Invalid base64 yields an empty array, which gives the event loop and the setup scan
            // nothing to read.
            try { return Convert.FromBase64String(s); } catch { return Array.Empty<byte>(); }
        }

        // BattleSetup: commander records give each slot its faction code
        // and team; name records give a length-prefixed name followed by
        // the slot.
        private static List<ReplayPlayer> SetupPlayers(byte[] raw)
        {
            // Latin1 maps each byte to one char of the same value, so regex indexes are byte
            // offsets and GetBytes recovers the captured bytes.
            string s = Latin1.GetString(raw);
            var commanderOf = new Dictionary<int, (string faction, int team)>();
            foreach (Match m in Commander.Matches(s))
            {
                byte[] c = Latin1.GetBytes(m.Groups[1].Value);
                int slot = BitConverter.ToInt32(c, 0);
                int team = BitConverter.ToInt32(c, 4);
                // The first int keys the entry and the second is the team; later records with the
                // same key are ignored. Names look up this key by their slot.
                if (!commanderOf.ContainsKey(slot)) commanderOf[slot] = (m.Groups[2].Value, team);
            }
            var result = new List<ReplayPlayer>();
            var seen = new HashSet<int>();
            foreach (Match nm in NameRx.Matches(s))
            {
                // A record is the length byte, then the name bytes right after the match, then a
                // four-byte slot; records whose slot would run past the end are skipped.
                int len = nm.Groups[1].Value[0];
                int at = nm.Index + nm.Length;
                int tail = at + len;
                if (tail + 4 > raw.Length) continue;
                string name;
                // The throwing UTF-8 decoder rejects invalid bytes, so such a record is skipped
                // rather than shown garbled.
                try { name = new UTF8Encoding(false, true).GetString(raw, at, len); } catch { continue; }
                int slot = BitConverter.ToInt32(raw, tail);
                // Slots must be 1 to 15 and unique; the first name found for a slot wins.
                if (slot <= 0 || slot >= Tps || !seen.Add(slot)) continue;
                (string faction, int team) f;
                // A slot with no commander record gets the default tuple: faction null, made ""
                // below, and team 0.
                commanderOf.TryGetValue(slot, out f);
                // Control characters are stripped and the name is capped at 40 chars; an empty
                // result becomes "Player <slot>".
                name = Regex.Replace(name, @"[\x00-\x1f\x7f]", "").Trim();
                if (name.Length > 40) name = name.Substring(0, 40);
                result.Add(new ReplayPlayer { Slot = slot, Team = f.team, Faction = f.faction ?? "",
                    Name = name.Length > 0 ? name : "Player " + slot });
            }
            // Sorted by slot, which Parse's choice of winner and MapOperators' fallback order rely
            // on.
            return result.OrderBy(p => p.Slot).ToList();
        }
    }
}
