// Stand-in for the game's world side (assembly_valheim, global namespace): pieces, items, tables, the player,
// localisation, input and the component classes the sorting rules name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public enum GlobalKeys { NoBuildCost, NoCraftCost }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }
    [Flags]
    public enum UsageTagFlags
    {
        None = 0, Building = 1, Floor = 2, Wall = 4, Roof = 8, Stairs = 16, Doors = 32, Architecture = 64, Defense = 128,
        Furniture = 256, Lighting = 512, Decor = 1024, Stacks = 2048, Transport = 4096, Food = 8192, Meads = 16384, Feasts = 32768, Misc = 65536,
    }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>
        /// The quality level is ignored in this stub, which always gives m_amount; the game's
        /// requirement adds a per-level amount for each quality level above the first.
        /// </summary>
        public int GetAmount(int qualityLevel) => m_amount;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public ComfortGroup m_comfortGroup;
    public int m_comfort;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece, m_groundOnly, m_waterPiece, m_isUpgrade, m_enabled = true, m_repairPiece, m_removePiece;

    // The world key under which this piece costs nothing.
    public GlobalKeys m_freeBuildKey = GlobalKeys.NoCraftCost;
    public GlobalKeys FreeBuildKey() => m_freeBuildKey;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<Piece> m_availablePieces = new List<Piece>();
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public MaterialType m_materialType;
    public GameObject m_new, m_worn, m_broken, m_wet;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> placed = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;

    private void Awake() => placed.Add(this);
    private void OnDestroy() => placed.Remove(this);

    // A placed station of that name whose build range reaches the point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        placed.FirstOrDefault(s => s != null && s.m_name == name && (s.transform.position - point).magnitude < s.m_rangeBuild);
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }
    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class Inventory
{
    private readonly Dictionary<string, int> stacks = new Dictionary<string, int>();
    public void AddItem(ItemDrop item, int amount)
    {
        stacks.TryGetValue(item.m_itemData.m_shared.m_name, out int had);
        stacks[item.m_itemData.m_shared.m_name] = had + amount;
    }
    /// <summary>
    /// The quality and world-level arguments are ignored in this stub, so every amount added under
    /// the name counts; the game's inventory can filter by quality.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => stacks.TryGetValue(name, out int n) ? n : 0;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public PieceTable m_buildPieces;
    private readonly Inventory inventory = new Inventory();
    // Prefab names, newest first, and the favourites.
    public readonly List<string> m_recentPieces = new List<string>();
    public readonly HashSet<string> m_favoritePieces = new HashSet<string>();

    private void Awake() => m_localPlayer = this;
    public Inventory GetInventory() => inventory;

    // The enabled pieces of the tool in hand; an open build window shows the new list.
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces == null) return;
        m_buildPieces.m_availablePieces = m_buildPieces.m_pieces.Where(p => p != null)
            .Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_enabled).ToList();
        if (BuildUi.instance != null && BuildUi.instance.gameObject.activeInHierarchy)
        {
            BuildUi.instance.UpdateTagButtons(false);
            BuildUi.instance.UpdatePieceButtons();
        }
    }

    // Places a copy where the player stands and remembers it among the recent pieces.
    public void PlacePiece(Piece piece)
    {
        var placed = UnityEngine.Object.Instantiate(piece.gameObject, null);
        placed.transform.position = transform.position;
        m_recentPieces.Remove(piece.name);
        m_recentPieces.Insert(0, piece.name);
    }

    public void ToggleFavorite(Piece piece)
    {
        if (!m_favoritePieces.Remove(piece.name)) m_favoritePieces.Add(piece.name);
    }
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();
    private string language = "English";

    public string GetSelectedLanguage() => language;
    public void SetLanguage(string name) => language = name;
    public void AddWord(string language, string token, string text)
    {
        if (!words.TryGetValue(language, out var table)) words[language] = table = new Dictionary<string, string>();
        table[token] = text;
    }

    // Each $token in the text in the selected language, [token] where it has none.
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m =>
        words.TryGetValue(language, out var table) && table.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class ZInput
{
    private static Vector2 pointer;
    private static bool mouse;
    // Setting the pointer is a mouse move.
    public static Vector2 pointerPosition { get => pointer; set { pointer = value; mouse = true; } }
    public static bool IsMouseActive() => mouse;
}

// The components the pieces carry and the sorting rules look for; their own behaviour is the game's.
public class TerrainOp : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class Trap : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class Sign : MonoBehaviour { }
public class Door : MonoBehaviour { }
