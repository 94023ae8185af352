/*
 * Folds the build pieces of other mods' tools into the hammer's PieceTable, with one config switch
 * per tool that is off by default. MergeHook calls Apply before the game rebuilds the player's
 * piece list. Each call scans ObjectDB for non-vanilla items that carry their own PieceTable and
 * binds a switch for each new one. Only when something marked the state dirty does it add enabled
 * tools' pieces to the hammer and remove disabled ones' additions. sourceOf remembers which tool
 * each added piece came from, for SubOf and Source; Sorting.Forget runs after every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BuildMenu;

/// <summary>
/// Some mods' own tools merge into the hammer instead of getting a tab of their own.
/// Opt-in per tool; adds the existing pieces each tool already carries - the tool
/// and its mod's controls as before.
/// </summary>
internal static class Merge
{
    /// <summary>
    /// Items whose piece tables are never treated as mergeable tools.
    /// </summary>
    private static readonly HashSet<string> Vanilla = new() { "Hammer", "Hoe", "Cultivator", "Feaster" };

    private sealed class Tool
    {
        public string Prefab, Name, Mod;
        public PieceTable Table;
        public ConfigEntry<bool> On;
        public Sub Sub;
        /// <summary>
        /// Holds only the pieces this tool put into the hammer, so turning it off removes nothing
        /// the hammer had on its own.
        /// </summary>
        public readonly List<GameObject> Added = new();
    }

    /// <summary>
    /// Keyed by prefab name, so each tool is discovered and its config bound only once.
    /// </summary>
    private static readonly Dictionary<string, Tool> tools = new();

    /// <summary>piece name → the tool it came from</summary>
    private static readonly Dictionary<string, Tool> sourceOf = new();

    private static PieceTable hammer;
    /// <summary>
    /// Starts true so the first Apply that finds a hammer table does a full pass. It is set again
    /// by a new table, a new tool or a switch change.
    /// </summary>
    private static bool dirty = true;

    public static void Apply()
    {
        ObjectDB odb = ObjectDB.instance;
        if (odb == null) return;

        PieceTable hammerTable = odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (hammerTable == null) return;
        // A different table instance means the hammer was recreated; marking dirty makes the
        // enabled tools be added again to the new table.
        if (hammerTable != hammer)
        {
            hammer = hammerTable;
            dirty = true;
            foreach (Tool t in tools.Values) t.Added.Clear();   // their pieces were removed with the old table
            sourceOf.Clear();
        }

        foreach (GameObject item in odb.m_items)
        {
            if (item == null || Vanilla.Contains(item.name) || tools.ContainsKey(item.name)) continue;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            // Skips items without a piece table, and the hammer itself.
            if (table == null || table == hammer) continue;
            // A failing tool is logged and skipped, so the remaining items are still scanned.
            try { Discover(item.name, drop, table); }
            catch (Exception e) { Plugin.Warn("merge " + item.name + ": " + e.Message); }
        }

        // Discovery runs on every call, but the hammer is only changed when dirty.
        if (!dirty) return;
        dirty = false;

        foreach (Tool t in tools.Values)
        {
            if (t.On.Value)
            {
                foreach (GameObject p in t.Table.m_pieces)
                {
                    Piece piece = p != null ? p.GetComponent<Piece>() : null;
                    if (piece == null || piece.m_repairPiece || piece.m_removePiece) continue;
                    // A piece the hammer already has is neither re-added nor recorded, so
                    // disabling the tool later leaves it in place.
                    if (hammer.m_pieces.Contains(p)) continue;
                    hammer.m_pieces.Add(p);
                    t.Added.Add(p);
                    sourceOf[p.name] = t;
                }
            }
            else if (t.Added.Count > 0)
            {
                // Removes exactly what was added and forgets where those pieces came from.
                foreach (GameObject p in t.Added)
                {
                    hammer.m_pieces.Remove(p);
                    if (p != null) sourceOf.Remove(p.name);
                }
                t.Added.Clear();
            }
        }
        Sorting.Forget();

        Plugin.Log("merged tools: " + (tools.Count == 0 ? "none found"
            : string.Join(", ", tools.Values.Select(t => $"{t.Prefab} {(t.On.Value ? "on" : "off")} ({t.Added.Count} in the hammer)"))));
    }

    private static void Discover(string prefab, ItemDrop drop, PieceTable table)
    {
        // Counts only real building pieces, leaving out null, repair and remove entries; the count
        // appears in the config description.
        int count = table.m_pieces.Count(go => go != null && go.GetComponent<Piece>() is { } p && !p.m_repairPiece && !p.m_removePiece);
        Tool t = new()
        {
            Prefab = prefab,
            Table = table,
            Name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name),
            Mod = ModOf(prefab),
        };
        // Defaults to false, so each tool is opt-in. The key is the prefab name under the "Merge
        // tools" section, and a prefab name containing "hoe" in any case adds a warning to the
        // description.
        t.On = Plugin.Cfg.Bind("Merge tools", prefab, false,
            $"Merge into our hammer: \"{t.Name}\" from {t.Mod}, {count} pieces. On - these pieces are built from the BuildMenu hammer " +
            "(the mod's very pieces: its station, resources and effects), in the tree also under Other tools. The tool itself keeps working." +
            (prefab.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) >= 0
                ? " A terrain tool: its mod may expect it in hand, merging is not advised." : "") +
            "\n" +
            $"Объединить с нашим молотком: «{t.Name}» из мода {t.Mod}, построек: {count}. Включено — эти постройки доступны из молотка BuildMenu " +
            "(те же постройки мода: станция, ресурсы и эффекты как у него), в дереве — «Другие инструменты». Сам инструмент работает как прежде." +
            (prefab.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) >= 0
                ? " Это инструмент рельефа: мод может ждать его в руке, объединять не советуем." : ""));
        // Marks the state dirty and asks the local player to rebuild its piece list, which runs
        // MergeHook and so applies the change at once.
        t.On.SettingChanged += (_, _) =>
        {
            dirty = true;
            try { if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList(); }
            catch (Exception e) { Plugin.Warn("merge refresh: " + e.Message); }
        };
        // The key "tool_" plus the prefab name is what ToolIcon later takes apart.
        t.Sub = Catalog.ToolSub("tool_" + prefab, t.Name);
        tools[prefab] = t;
        dirty = true;
    }

    /// <summary>Which mod the prefab comes from - asked through Jotunn without dependency.</summary>
    private static string ModOf(string prefab)
    {
        try
        {
            // Looked up by name through reflection. Any missing type, property or method along the
            // chain yields null, and any exception is swallowed, ending in the fallback text.
            Type mgr = AccessTools.TypeByName("Jotunn.Managers.ItemManager");
            object inst = mgr?.GetProperty("Instance")?.GetValue(null);
            var mi = AccessTools.Method(mgr, "GetItem", new[] { typeof(string) });
            object custom = inst != null ? mi?.Invoke(inst, new object[] { prefab }) : null;
            object info = custom?.GetType().GetProperty("SourceMod")?.GetValue(custom);
            // An empty name counts as unknown.
            if (info?.GetType().GetProperty("Name")?.GetValue(info) is string name && name.Length > 0) return name;
        }
        catch { }
        return Plugin.T("(мод не определён)", "(unknown mod)");
    }

    /// <summary>What subcategory a piece belongs to (for the tooltip). Null - the hammer's own.</summary>
    public static Sub SubOf(Piece piece) =>
        piece != null && sourceOf.TryGetValue(piece.gameObject.name, out Tool t) ? t.Sub : null;

    public static string Source(Piece piece) =>
        piece != null && sourceOf.TryGetValue(piece.gameObject.name, out Tool t) ? t.Mod + " (" + t.Name + ")" : null;

    /// <summary>The tool's own icon: a synthetic subcategory key of the form tool_&lt;prefab&gt;.</summary>
    public static Sprite ToolIcon(string subKey)
    {
        if (subKey == null || !subKey.StartsWith("tool_")) return null;
        // Strips the five-character "tool_" prefix to get the prefab name: "tool_Foo" looks up
        // "Foo".
        var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(subKey.Substring(5))?.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.GetIcon() : null;
    }
}

/// <summary>
/// The set is collected in the same place where the menu is rebuilt: at that moment
/// the other tools are already registered (they are added in Awake/Start by their mods).
/// </summary>
[HarmonyPatch(typeof(Player), "UpdateAvailablePiecesList")]
internal static class MergeHook
{
    /// <summary>
    /// Runs before the game builds the available list, so merged pieces are already in the hammer
    /// table. Errors are logged and not rethrown, so the game's own method still runs.
    /// </summary>
    private static void Prefix()
    {
        if (!Plugin.Enabled.Value) return;
        try { Merge.Apply(); }
        catch (Exception e) { Plugin.Warn("merge: " + e.Message); }
    }
}
