/*
 * Sorts hammer pieces by what they are made of and filters the build menu by one chosen family or
 * one chosen item. Info takes the requirement with the largest amount as the main item and maps
 * its prefab name to a family by substring. When the name matches nothing, it falls back to the
 * piece's WearNTear material type, and it caches the pair per piece object name. Choose keeps at
 * most one of ChosenFamily and ChosenItem set, toggling off on a repeat, and raises Changed. Pass
 * is the per-piece predicate, while InUse, Icon and Name feed the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BuildMenu;

/// <summary>
/// Filter by materials. Every piece of the hammer falls into a family
/// (wood, stone, metal, or none) or is picked by its main item.
/// </summary>
internal static class Materials
{
    public enum Family { None, Wood, Stone, Metal }
    public static Family ChosenFamily;

    /// <summary>
    /// Specific item by its name in the game ("Wood", "Stone", "Copper", ...) -
    /// takes the row's place when set; the item is the piece's longest resource.
    /// </summary>
    public static string ChosenItem;

    /// <summary>
    /// Either selection makes the filter active; when neither is set, Pass lets every piece
    /// through.
    /// </summary>
    public static bool Active => (ChosenFamily != Family.None) || (ChosenItem != null);
    public static event Action Changed;

    /// <summary>The piece's longest resource: "what it's made of" in the piece's recipe.</summary>
    public static string MainItem(Piece piece) => Info(piece).Item1;

    public static Family FamilyOf(Piece piece) => Info(piece).Item2;

    /// <summary>
    /// Keyed by the piece object's name; entries are never removed here, so the first result
    /// computed for a name is reused from then on.
    /// </summary>
    private static readonly Dictionary<string, (string, Family)> cache = new();

    private static (string, Family) Info(Piece piece)
    {
        string key = piece.gameObject.name;
        if (cache.TryGetValue(key, out var hit)) return hit;

        // The comparison is strict, so among equal amounts the first listed requirement wins: Wood
        // 2 followed by Stone 2 gives Wood.
        Piece.Requirement main = null;
        if (piece.m_resources != null)
            foreach (Piece.Requirement r in piece.m_resources)
                if (r != null && r.m_resItem != null && (main == null || r.m_amount > main.m_amount))
                    main = r;

        string item = main != null ? main.m_resItem.gameObject.name : null;
        Family family = ByName(item);
        // Also reached when a main item exists but its name matches no family, not only when the
        // piece has no resources.
        if (family == Family.None)
        {
            // No resources (gates, standing stones): where do they belong - by the game's material type
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt != null)
                family = wnt.m_materialType switch
                {
                    WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood or WearNTear.MaterialType.Ancient => Family.Wood,
                    WearNTear.MaterialType.Stone or WearNTear.MaterialType.Marble or WearNTear.MaterialType.Ashstone => Family.Stone,
                    WearNTear.MaterialType.Iron => Family.Metal,
                    _ => Family.None,
                };
        }

        return cache[key] = (item, family);
    }

    private static Family ByName(string item)
    {
        if (item == null) return Family.None;
        string n = item.ToLowerInvariant();
        // Checks run in the order wood, stone, metal, so a name containing both "wood" and "iron"
        // counts as Wood.
        if (Any("wood", "log", "bark", "timber", "plank")) return Family.Wood;
        if (Any("stone", "marble", "grausten", "flint", "obsidian", "crystal")) return Family.Stone;
        if (Any("copper", "bronze", "iron", "silver", "metal", "tin", "flametal", "nail", "chain")) return Family.Metal;
        return Family.None;

        bool Any(params string[] parts)
        {
            foreach (string p in parts)
                if (n.Contains(p)) return true;
            return false;
        }
    }

    public static bool Pass(Piece piece)
    {
        // Repair and remove tools always pass, so they stay reachable under any filter.
        if (piece == null || piece.m_repairPiece || piece.m_removePiece || !Active) return true;
        // An item choice takes precedence over a family, though Choose keeps only one of them set.
        if (ChosenItem != null)
            return MainItem(piece) == ChosenItem;
        return FamilyOf(piece) == ChosenFamily;
    }

    public static void Choose(Family family)
    {
        // Picking the family already shown clears the filter; picking any family while an item is
        // chosen switches to that family. Example: with Wood selected and no item, Choose(Wood)
        // gives None.
        ChosenFamily = ChosenFamily == family && ChosenItem == null ? Family.None : family;
        ChosenItem = null;
        Changed?.Invoke();
    }

    public static void Choose(string item)
    {
        // Picking the same item again clears it, and any item pick drops the family.
        ChosenItem = ChosenItem == item ? null : item;
        ChosenFamily = Family.None;
        Changed?.Invoke();
    }

    /// <summary>The variants behind the rows: main item, icon, name, pieces.</summary>
    public static List<(string item, Sprite icon, string name, int count)> InUse(PieceTable table)
    {
        var result = new List<(string, Sprite, string, int)>();
        if (table == null || ObjectDB.instance == null) return result;
        // Groups the usable pieces by main item and drops pieces without one. Rows are ordered by
        // piece count, largest first.
        foreach (var group in table.m_availablePieces
            .Where(p => p != null && !p.m_repairPiece && !p.m_removePiece)
            .GroupBy(MainItem)
            .Where(g => g.Key != null)
            .OrderByDescending(g => g.Count()))
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(group.Key)?.GetComponent<ItemDrop>();
            // Items with no ItemDrop prefab in ObjectDB get no row.
            if (drop == null) continue;
            result.Add((group.Key, drop.m_itemData.GetIcon(),
                Localization.instance.Localize(drop.m_itemData.m_shared.m_name), group.Count()));
        }
        return result;
    }

    public static Sprite Icon(Family family)
    {
        // Metal and None both show the Iron item's icon.
        string item = family switch
        {
            Family.Wood => "Wood",
            Family.Stone => "Stone",
            _ => "Iron",
        };
        ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.GetIcon() : null;
    }

    /// <summary>
    /// None has an empty name.
    /// </summary>
    public static string Name(Family family) => family switch
    {
        Family.Wood => Plugin.T("Дерево: всё из дерева", "Wood: everything of wood"),
        Family.Stone => Plugin.T("Камень: всё из камня", "Stone: everything of stone"),
        Family.Metal => Plugin.T("Металл: всё из металлов", "Metal: everything of metal"),
        _ => "",
    };
}
