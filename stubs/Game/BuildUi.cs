// Stand-in for the game's build window (BuildUi), its piece lists, buttons and the HUD parts it sits among.
// Each Awake builds its part of the hierarchy in code; the art is blank placeholders.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable buildTool);
    void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, IList<Piece> result);
}

// A list whose tags are one value of each piece (its category, its material), in the order first met.
internal sealed class TaggedPieceList : IPieceList
{
    private readonly Func<Piece, int> tagOf;
    private readonly Func<int, string> nameOf;
    private readonly List<int> tags = new List<int>();
    public TaggedPieceList(string name, Func<Piece, int> tagOf, Func<int, string> nameOf) { DisplayName = name; this.tagOf = tagOf; this.nameOf = nameOf; }
    public string DisplayName { get; }
    public bool ShowTags => true;
    public bool CanCustomizeTags => false;
    public int TagCount => tags.Count;
    public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => nameOf(tags[index]);
    public int GetTagIdByIndex(int index) => tags[index];
    public void UpdateAvailableTags(PieceTable buildTool)
    {
        tags.Clear();
        if (buildTool != null) tags.AddRange(buildTool.m_availablePieces.Where(p => !p.m_repairPiece && !p.m_removePiece).Select(tagOf).Distinct());
    }
    public void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, IList<Piece> result)
    {
        if (buildTool == null) return;
        foreach (var p in buildTool.m_availablePieces)
            if (tagId == -1 || p.m_repairPiece || p.m_removePiece || tagOf(p) == tagId) result.Add(p);
    }
}

// The player's recent or favourite pieces among those of the tool in hand, without tags.
internal sealed class PlayerPieceList : IPieceList
{
    private readonly Func<Player, IEnumerable<string>> names;
    public PlayerPieceList(string name, Func<Player, IEnumerable<string>> names) { DisplayName = name; this.names = names; }
    public string DisplayName { get; }
    public bool ShowTags => false;
    public bool CanCustomizeTags => false;
    public int TagCount => 0;
    public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => "";
    public int GetTagIdByIndex(int index) => -1;
    public void UpdateAvailableTags(PieceTable buildTool) { }
    public void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, IList<Piece> result)
    {
        if (buildTool == null || Player.m_localPlayer == null) return;
        foreach (var name in names(Player.m_localPlayer))
            if (buildTool.m_availablePieces.FirstOrDefault(p => p.name == name) is Piece p) result.Add(p);
    }
}

internal static class GameUi
{
    internal static TMP_FontAsset Font = new TMP_FontAsset { name = "Norse" };

    internal static RectTransform Node(Transform parent, string name, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static RectTransform Stretched(Transform parent, string name, params Type[] components)
    {
        var rt = Node(parent, name, components);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
        return rt;
    }

    internal static Sprite Blank(string name)
    {
        var sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100);
        sprite.name = name;
        return sprite;
    }

    internal static Image Panel(Transform node, string sprite)
    {
        var image = node.gameObject.AddComponent<Image>();
        image.sprite = Blank(sprite);
        image.type = Image.Type.Sliced;
        return image;
    }

    internal static TMP_Text Label(Transform parent, string name, string text)
    {
        var label = Stretched(parent, name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.font = Font;
        label.text = text;
        return label;
    }

    internal static Button Button(Transform parent, string name, string text)
    {
        var rt = Node(parent, name);
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = Panel(rt, "button");
        if (text != null) Label(rt, "Text", text);
        return button;
    }
}

/// <summary>
/// Holds only the text and template here. The game's UITooltip also shows its tooltip when the
/// pointer enters the object.
/// </summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";
}

/// <summary>
/// Holds only the input names here. The game's TabHandler also keeps its tab buttons and switches
/// between them on those inputs.
/// </summary>
public class TabHandler : MonoBehaviour
{
    public string m_keyboardNavigateLeft = "TabLeft", m_keyboardNavigateRight = "TabRight";
    public string m_gamepadNavigateLeft = "JoyTabLeft", m_gamepadNavigateRight = "JoyTabRight";
}

public class BuildUiFavoriteCategoryCheckButton : MonoBehaviour
{
    public Image m_check;
}

public class BuildUiFavoritesDropdown : MonoBehaviour
{
    public GameObject checkButtonPrefab;
}

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public TMP_Text m_label;

    public void Setup(BuildUi ui, int tagId, string label)
    {
        m_tagId = tagId;
        m_label.text = label;
        var button = GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => ui.OnSelectTag(m_tagId));
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public Image m_favoriteStar;
    public Piece Piece { get; private set; }

    public void Setup(Piece piece, BuildUi ui)
    {
        Piece = piece;
        m_icon.sprite = piece.m_icon;
        m_favoriteStar.gameObject.SetActive(Player.m_localPlayer != null && Player.m_localPlayer.m_favoritePieces.Contains(piece.name));
    }
}

public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    public List<IPieceList> m_pieceLists = new List<IPieceList>();
    public int m_currentPieceList;
    public int m_currentTagId = -1;
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    public BuildUiTagButton m_showAllTagsButton;
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public RectTransform m_tabContainer;
    public TabHandler m_tabHandler;
    public RectTransform m_tagListContainer;
    public TMP_InputField m_searchField;
    public RectTransform m_specialButtonsContainer;
    public ScrollRect m_tagListScrollRect;
    public RectTransform m_tagListScrollContent;
    public float m_tagListOpenOffset = 240;
    public RectTransform m_pieceView;
    public RectTransform m_pieceButtonsContainer;
    public GameObject m_tagButtonPrefab;
    public GameObject m_pieceButtonPrefab;
    public BuildUiFavoritesDropdown m_favoritesDropdown;
    // The cells of each container, reused from one list to the next.
    private List<BuildUiPieceButton> Pool(RectTransform parent) => parent.Cast<Transform>().Select(t => t.GetComponent<BuildUiPieceButton>()).Where(b => b != null).ToList();
    private readonly List<Button> tabs = new List<Button>();

    private void Awake()
    {
        instance = this;
        var frame = GameUi.Node(transform, "bar");
        frame.sizeDelta = new Vector2(1400, 800);
        GameUi.Panel(frame, "panel");
        var header = GameUi.Node(frame, "Header");
        header.anchorMin = header.anchorMax = header.pivot = new Vector2(0.5f, 1);
        m_tabContainer = GameUi.Node(header, "Tabs", typeof(HorizontalLayoutGroup));
        m_tabHandler = m_tabContainer.gameObject.AddComponent<TabHandler>();
        m_favoritesDropdown = GameUi.Node(header, "Favorites", typeof(BuildUiFavoritesDropdown)).GetComponent<BuildUiFavoritesDropdown>();
        var check = GameUi.Node(null, "FavoriteCheck", typeof(BuildUiFavoriteCategoryCheckButton));
        check.GetComponent<BuildUiFavoriteCategoryCheckButton>().m_check = GameUi.Panel(GameUi.Node(check, "Check"), "checkmark");
        check.gameObject.SetActive(false);
        m_favoritesDropdown.checkButtonPrefab = check.gameObject;

        // The tags on the left: the search row above the list.
        m_tagListContainer = GameUi.Node(frame, "TagList");
        m_tagListContainer.anchorMin = new Vector2(0, 0); m_tagListContainer.anchorMax = new Vector2(0, 1);
        m_tagListContainer.sizeDelta = new Vector2(220, -80);
        var row = GameUi.Node(m_tagListContainer, "LayoutGroup", typeof(HorizontalLayoutGroup));
        var search = GameUi.Node(row, "SearchField", typeof(LayoutElement));
        m_searchField = search.gameObject.AddComponent<TMP_InputField>();
        var area = GameUi.Stretched(search, "Text Area");
        m_searchField.placeholder = GameUi.Label(area, "Placeholder", "Search");
        GameUi.Label(area, "Text", "");
        m_searchField.onValueChanged.AddListener(_ => UpdateSearch());
        m_specialButtonsContainer = GameUi.Node(row, "SpecialButtons", typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        var scroll = GameUi.Stretched(m_tagListContainer, "Scroll", typeof(ScrollRect));
        GameUi.Panel(scroll, "list");
        m_tagListScrollRect = scroll.GetComponent<ScrollRect>();
        m_tagListScrollContent = GameUi.Stretched(scroll, "Content", typeof(VerticalLayoutGroup));

        // The pieces: holder, area, the scroll view, its viewport and the grid.
        var holder = GameUi.Stretched(frame, "Pieces");
        holder.offsetMax = new Vector2(0, -80);
        var pieceArea = GameUi.Stretched(holder, "PieceArea");
        m_pieceView = GameUi.Stretched(pieceArea, "PieceView", typeof(ScrollRect));
        m_pieceView.offsetMin = new Vector2(m_tagListOpenOffset, 0);
        GameUi.Panel(m_pieceView, "scroll");
        var viewport = GameUi.Stretched(m_pieceView, "Viewport", typeof(Mask));
        GameUi.Panel(viewport, "mask");
        m_pieceButtonsContainer = GameUi.Node(viewport, "Content", typeof(GridLayoutGroup));
        m_pieceButtonsContainer.anchorMin = new Vector2(0, 1); m_pieceButtonsContainer.anchorMax = Vector2.one;
        m_pieceButtonsContainer.pivot = new Vector2(0.5f, 1); m_pieceButtonsContainer.sizeDelta = new Vector2(0, 600);
        m_pieceButtonsContainer.GetComponent<GridLayoutGroup>().cellSize = new Vector2(64, 64);

        // The templates, kept inactive.
        var tag = GameUi.Button(null, "TagButton", null);
        tag.gameObject.AddComponent<BuildUiTagButton>().m_label = GameUi.Label(tag.transform, "Text", "");
        tag.gameObject.SetActive(false);
        m_tagButtonPrefab = tag.gameObject;
        var cell = GameUi.Button(null, "PieceButton", null);
        var piece = cell.gameObject.AddComponent<BuildUiPieceButton>();
        piece.m_icon = GameUi.Panel(GameUi.Node(cell.transform, "Icon"), "icon");
        piece.m_favoriteStar = GameUi.Panel(GameUi.Node(cell.transform, "Favorite Star"), "star");
        cell.gameObject.SetActive(false);
        m_pieceButtonPrefab = cell.gameObject;

        m_showAllTagsButton = NewTagButton();
        m_showAllTagsButton.Setup(this, -1, "All");
        m_pieceLists.Add(new TaggedPieceList("Categories", p => (int)p.m_category, id => ((Piece.PieceCategory)id).ToString()));
        m_pieceLists.Add(new TaggedPieceList("Materials", p => (int)(p.GetComponent<WearNTear>()?.m_materialType ?? 0), id => ((WearNTear.MaterialType)id).ToString()));
        m_pieceLists.Add(new PlayerPieceList("Recent", p => p.m_recentPieces));
        m_pieceLists.Add(new PlayerPieceList("Favourites", p => p.m_favoritePieces));
        for (int i = 0; i < m_pieceLists.Count; i++)
        {
            int list = i;
            var tab = GameUi.Button(m_tabContainer, "Tab " + m_pieceLists[i].DisplayName, m_pieceLists[i].DisplayName);
            tab.onClick.AddListener(() => SelectPieceList(list, true));
            tabs.Add(tab);
        }
    }

    private void Start() => gameObject.SetActive(false);

    private BuildUiTagButton NewTagButton()
    {
        var made = Instantiate(m_tagButtonPrefab, m_tagListScrollContent);
        made.SetActive(true);
        return made.GetComponent<BuildUiTagButton>();
    }

    public void OpenBuildMenu()
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        gameObject.SetActive(true);
        SelectPieceList(m_currentPieceList, true);
    }

    public void SelectPieceList(int index, bool resetScroll)
    {
        m_currentPieceList = index;
        m_currentTagId = -1;
        for (int i = 0; i < tabs.Count; i++) tabs[i].image.color = i == index ? new Color(1, 0.8f, 0.4f) : Color.white;
        UpdateTagButtons(resetScroll);
        UpdatePieceButtons();
    }

    // One tag button per tag of the list; the tag column and its room close when the list has no tags.
    public void UpdateTagButtons(bool resetScroll)
    {
        var list = m_pieceLists[m_currentPieceList];
        list.UpdateAvailableTags(Player.m_localPlayer != null ? Player.m_localPlayer.m_buildPieces : null);
        m_tagListContainer.gameObject.SetActive(list.ShowTags);
        m_pieceView.offsetMin = new Vector2(list.ShowTags ? m_tagListOpenOffset : 0, m_pieceView.offsetMin.y);
        for (int i = 0; i < Math.Max(list.TagCount, m_tagButtons.Count); i++)
        {
            if (i == m_tagButtons.Count) m_tagButtons.Add(NewTagButton());
            m_tagButtons[i].gameObject.SetActive(i < list.TagCount);
            if (i < list.TagCount) m_tagButtons[i].Setup(this, list.GetTagIdByIndex(i), list.GetTagDisplayName(i));
        }
        m_showAllTagsButton.Setup(this, -1, "All");
    }

    public void OnSelectTag(int tagId)
    {
        m_currentTagId = tagId;
        UpdatePieceButtons();
    }

    // One cell per piece of the current tag; repair and remove go to the special container.
    public void UpdatePieceButtons()
    {
        var pieces = new List<Piece>();
        m_pieceLists[m_currentPieceList].GetAvailablePiecesWithTag(m_currentTagId, Player.m_localPlayer != null ? Player.m_localPlayer.m_buildPieces : null, pieces);
        m_pieceButtons.Clear();
        var used = new Dictionary<RectTransform, int> { [m_pieceButtonsContainer] = 0, [m_specialButtonsContainer] = 0 };
        foreach (var piece in pieces)
        {
            var parent = piece.m_repairPiece || piece.m_removePiece ? m_specialButtonsContainer : m_pieceButtonsContainer;
            var pool = Pool(parent);
            int i = used[parent]++;
            if (i == pool.Count) pool.Add(Instantiate(m_pieceButtonPrefab, parent).GetComponent<BuildUiPieceButton>());
            pool[i].gameObject.SetActive(true);
            pool[i].Setup(piece, this);
            m_pieceButtons.Add(pool[i]);
        }
        foreach (var parent in used.Keys)
            foreach (var idle in Pool(parent).Skip(used[parent])) idle.gameObject.SetActive(false);
        LayoutRebuilder.ForceRebuildLayoutImmediate(m_pieceButtonsContainer);
        UpdateSearch();
    }

    // Hides the cells whose name lacks the typed text.
    public void UpdateSearch()
    {
        var typed = m_searchField.text.Trim().ToLowerInvariant();
        foreach (var button in m_pieceButtons)
            if (button.transform.parent == m_pieceButtonsContainer)
                button.gameObject.SetActive(typed.Length == 0 || Localization.instance.Localize(button.Piece.m_name).ToLowerInvariant().Contains(typed));
        LayoutRebuilder.ForceRebuildLayoutImmediate(m_pieceButtonsContainer);
        ConfigureButtonNavigation();
    }

    public void OnHoverPiece(BuildUiPieceButton button) { }

    // Gamepad navigation between the cells is not modelled: there is no input system here.
    public void ConfigureButtonNavigation() { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject[] m_requirementItems;
    public GameObject m_buildHud;
    public RectTransform m_statusEffectListRoot;

    private void Awake()
    {
        instance = this;
        m_buildHud = GameUi.Stretched(transform, "BuildHud").gameObject;
        var info = GameUi.Node(m_buildHud.transform, "SelectedInfo");
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            var row = GameUi.Node(info, "res" + i);
            GameUi.Panel(GameUi.Node(row, "res_icon"), "item");
            GameUi.Label(row, "res_name", "");
            GameUi.Label(row, "res_amount", "");
            m_requirementItems[i] = row.gameObject;
        }
        m_statusEffectListRoot = GameUi.Node(transform, "StatusEffects");
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_qualityLevelDown;
    public Button m_craftButton;

    private void Awake()
    {
        instance = this;
        var tooltip = GameUi.Node(null, "Tooltip");
        GameUi.Label(tooltip, "Text", "");
        tooltip.gameObject.SetActive(false);
        m_qualityLevelDown = GameUi.Button(transform, "QualityDown", "");
        m_craftButton = GameUi.Button(transform, "CraftButton", "Craft");
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip.gameObject;
        GameUi.Node(transform, "Hint", typeof(UITooltip)).GetComponent<UITooltip>().m_tooltipPrefab = tooltip.gameObject;
    }

    // Fills a requirement row: the item's icon and name, and the amount, red when the player has too little.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (req.m_resItem == null || amount <= 0) return false;
        var shared = req.m_resItem.m_itemData.m_shared;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        var text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        text.text = amount.ToString();
        text.color = !craft && player.GetInventory().CountItems(shared.m_name) < amount ? Color.red : Color.white;
        return true;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_smallRoot;

    // The small map in the screen's top right corner.
    private void Awake()
    {
        instance = this;
        var map = GameUi.Node(transform, "small");
        map.anchorMin = map.anchorMax = map.pivot = Vector2.one;
        map.anchoredPosition = new Vector2(-20, -20);
        map.sizeDelta = new Vector2(240, 240);
        m_smallRoot = map.gameObject;
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    private void Awake()
    {
        instance = this;
        m_buildHints = GameUi.Node(transform, "BuildHints").gameObject;
        var keyboard = GameUi.Node(m_buildHints.transform, "Keyboard");
        foreach (var hint in new[] { "Place", "AltPlace", "Snap", "Copy", "Rotate", "Remove" }) GameUi.Label(keyboard, hint, hint);
    }
}
