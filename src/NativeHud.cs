/*
 * Tick hides chosen direct children of the active in-game HUD view at most once a second. It
 * records them in hidden so that Restore reactivates exactly those. Leaving the replay or clearing
 * Hide restores them on the next Tick. The HUD root is cached; once it is gone or inactive, a full
 * object search runs at most every 10 seconds. The first HUD found is written once to hud_tree.txt
 * in the plugin folder.
 */
using UnityEngine;

namespace Dow4Observer
{
    // Hides the game's own HUD panels while a replay is watched and shows them again afterwards.
    internal static class NativeHud
    {
        internal static bool Hide = true;
        /// <summary>
        /// True while anything hidden here has not yet been restored.
        /// </summary>
        internal static bool Hiding => hidden.Count > 0;
        private static readonly System.Collections.Generic.List<GameObject> hidden = new System.Collections.Generic.List<GameObject>();
        private static readonly string[] HideNames = { "UnitBar", "EntityContextMenu", "ResourceBar", "LastStandModule", "MatchStateInfoModule", "InfoModule" };
        private static float next, nextSearch;

        /// <summary>
        /// Checks only direct children of root, and only active ones, so running again each second
        /// does not add a panel that is still hidden.
        /// </summary>
        private static void HideListed(Transform root)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (System.Array.IndexOf(HideNames, child.name) >= 0 && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    hidden.Add(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Indents two spaces per level, marks inactive objects with "(off)", and stops six levels
        /// below the root.
        /// </summary>
        private static void Dump(Transform t, System.Text.StringBuilder sb, int depth)
        {
            sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").AppendLine();
            if (depth < 6) for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), sb, depth + 1);
        }

        internal static void Restore()
        {
            // Skips objects destroyed since they were hidden, which Unity compares as equal to
            // null.
            foreach (var go in hidden) if (go != null) go.SetActive(true);
            hidden.Clear();
        }

        private static Transform cached;

        internal static void Tick(bool inReplay)
        {
            if (!inReplay || !Hide) { if (hidden.Count > 0) Restore(); return; }
            if (Time.realtimeSinceStartup < next) return;
            next = Time.realtimeSinceStartup + 1f;
            try
            {
                // The cached root is dropped as soon as it leaves the active hierarchy, for
                // example when the HUD is rebuilt.
                if (cached == null || !cached.gameObject.activeInHierarchy)
                {
                    cached = null;
                    // FindObjectsOfTypeAll walks every object: search at most every 10 seconds.
                    if (Time.realtimeSinceStartup < nextSearch) return;
                    nextSearch = Time.realtimeSinceStartup + 10f;
                    foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<KingArt.UI.Views.InGameHudView>()))
                    {
                        var v = o.TryCast<KingArt.UI.Views.InGameHudView>();
                        if (v != null && v.gameObject != null && v.gameObject.activeInHierarchy) { cached = v.transform; break; }
                    }
                    if (cached == null) return;
                    if (!dumped)
                    {
                        dumped = true;
                        var sb = new System.Text.StringBuilder();
                        Dump(cached, sb, 0);
                        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Dir, "hud_tree.txt"), sb.ToString());
                    }
                }
                HideListed(cached);
            }
            catch (System.Exception ex) { Plugin.Note("native hud hide failed: " + ex.Message); next = Time.realtimeSinceStartup + 30f; }
        }
        private static bool dumped;
    }
}
