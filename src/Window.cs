/*
 * Restyles and extends the game's build window. Attach takes the game's font and panel sprite,
 * lays out the category list again, and adds a Driver that follows the window's enable and
 * disable. On each enable, the Driver lifts the window above the map and status effects. It also
 * builds the custom bar and the piece tooltip once, then refreshes them. While the window is open,
 * it refits the bar beside the map, moves the tooltip and rereads requirements each frame. All
 * built objects live in static fields shared by every method, and Forget drops them when a
 * different window is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace BuildMenu
{
    /// <summary>
    /// All state is static, so one build window is handled at a time. Attach must run before the
    /// first enable, because Build and every refresh read Ui and the font it sets.
    /// </summary>
    internal static class Window
    {
        /// <summary>
        /// The window last given to Attach. It stays null until then, and most entry points return
        /// early while it is null.
        /// </summary>
        internal static BuildUi Ui;
        // The bar at the top of the window and the piece tooltip.
        private static RectTransform bar;
        private static RectTransform tip;
        /// <summary>
        /// Taken from the game's tag button text in Attach. Text copies both into every label it
        /// makes, so labels made before Attach would have neither.
        /// </summary>
        private static TMP_FontAsset font;
        private static Material fontMaterial;
        /// <summary>
        /// The panel sprite and its image type, taken from the window's own Image or else from its
        /// first sliced child image that has a sprite.
        /// </summary>
        private static Sprite panelSprite;
        private static Image.Type panelType;
        /// <summary>
        /// The piece view's top offset as it stood right after Layout ran.
        /// </summary>
        private static float pieceViewTop;
        /// <summary>
        /// The height of both the left bar and the right-hand wing. FitBar sets both back to it
        /// whenever it resizes them.
        /// </summary>
        private const float BarHeight = 52;
        /// <summary>
        /// Extra cell height that ApplyGrid adds when captions are on.
        /// </summary>
        private const float CaptionHeight = 30;
        /// <summary>
        /// The height of the unfolded material row, which hangs down from the piece view's top
        /// edge.
        /// </summary>
        private const float MaterialRowHeight = 48;
        private static readonly Color Gold = new Color(1, 0.72f, 0.33f);
        /// <summary>
        /// One button per entry of Plugin.Presets, in the same order, so RefreshBar can match index
        /// s to Plugin.Presets[s].
        /// </summary>
        private static readonly List<Button> presets = new List<Button>();
        private static Toggle captions, badges, preview3d;
        private static RectTransform materialRow, materialRowItems, baseMaterials, barRight;
        /// <summary>
        /// The arrow image on the fold button. RefreshMaterials swaps its sprite to match the
        /// unfolded state.
        /// </summary>
        private static Image unfold;
        /// <summary>
        /// Every material button made, with the family or exact item it selects. A null item means
        /// the button picks a whole family, and RefreshMaterials walks this list to highlight the
        /// chosen one.
        /// </summary>
        private static readonly List<(Button button, Materials.Family family, string item)> materialButtons =
            new List<(Button, Materials.Family, string)>();
        private static Button recent, favourites;
        /// <summary>
        /// Whether the material row is open. The fold button flips it, and it is kept across
        /// openings of the window.
        /// </summary>
        private static bool unfolded;
        /// <summary>
        /// The parent width at the last FitBar. Setting it to -1 forces a refit on the next
        /// FitBarIfResized, because no real width equals it.
        /// </summary>
        private static float fittedWidth = -1;
        /// <summary>
        /// The map inset at the last FitBar. A change of more than one unit triggers a refit.
        /// </summary>
        private static float fittedMap = -1;
        /// <summary>
        /// The unscaled time of the next map check. Setting it to 0 makes the next frame check at
        /// once.
        /// </summary>
        private static float nextMapCheck;
        /// <summary>
        /// The other plugin's Api type when it reports Version 1 or more, and null otherwise. While
        /// it is null, Call does nothing and Read returns an empty string.
        /// </summary>
        private static Type extendApi;
        private static Button extendMode;
        /// <summary>
        /// Set on every enable so that the unfolded row is rebuilt from the pieces the player has
        /// at that moment.
        /// </summary>
        private static bool materialsStale = true;
        // Kept so a window built again replaces its handler instead of adding one more.
        private static Action materialsChanged;
        /// <summary>
        /// Closures that rewrite labels in the current language. SayAgainIfLanguageChanged replays
        /// them and Forget clears them.
        /// </summary>
        private static readonly List<Action> sayAgain = new List<Action>();
        /// <summary>
        /// Each tick's config entry getter paired with its check mark, so RefreshBar can catch up
        /// with entries changed elsewhere.
        /// </summary>
        private static readonly List<(Func<ConfigEntry<bool>> entry, GameObject on)> ticks =
            new List<(Func<ConfigEntry<bool>>, GameObject)>();
        /// <summary>
        /// Index 1 holds the sprite made with down set and index 0 the other. Both are made on
        /// first use and then reused.
        /// </summary>
        private static readonly Sprite[] arrows = new Sprite[2];
        private static readonly Dictionary<int, Sprite> glyphs = new Dictionary<int, Sprite>();
        /// <summary>
        /// The piece the tooltip is showing, or null while it is hidden. Driver.Update only moves
        /// the tooltip and rereads requirements while this is set.
        /// </summary>
        private static Piece tipPiece;
        /// <summary>
        /// The last hovered cell. Place uses its corner when no mouse is in use, and it survives
        /// hovers that pass no cell.
        /// </summary>
        private static RectTransform tipCell;
        /// <summary>
        /// The canvas above the window, cached to pick the camera for screen-to-local conversions.
        /// </summary>
        private static Canvas rootCanvas;
        /// <summary>
        /// The game's opening time from Opened, or -1 before any opening has been recorded.
        /// </summary>
        private static double openMs = -1;
        private static string openNote;
        /// <summary>
        /// Frames still to be timed after an opening. TimeFrame counts it down from 3 and logs when
        /// it reaches zero.
        /// </summary>
        private static int framesToTime;
        private static readonly List<float> frameMs = new List<float>();
        /// <summary>
        /// Runs before the window's first enable. Attaching a different window drops every handle
        /// to the old one first. Attaching the same window keeps them, so Build sees the bar and
        /// skips building.
        /// </summary>
        public static void Attach(BuildUi ui)
        {
            if (Ui != ui) Forget();
            Ui = ui;
            // The game's font and panel, so ours reads alike.
            var gameText = ui.m_tagButtonPrefab.GetComponentInChildren<TMP_Text>(true);
            font = gameText.font;
            fontMaterial = gameText.fontSharedMaterial;
            // The window's own Image is used first as the panel look; otherwise the first sliced
            // child image that has a sprite is used.
            var gameFrame = ui.GetComponent<Image>();
            if (gameFrame == null)
                gameFrame = ui.GetComponentsInChildren<Image>(true)
                    .FirstOrDefault(i => i.sprite != null && i.type == Image.Type.Sliced);
            if (gameFrame != null) { panelSprite = gameFrame.sprite; panelType = gameFrame.type; }
            // Layout runs before the top offset is read, so pieceViewTop records the view after
            // the layout changes.
            Layout(ui);
            pieceViewTop = ui.m_pieceView.offsetMax.y;
            // Follows the game's open and close.
            ui.gameObject.AddComponent<Driver>();
            Plugin.Debug("window: font " + font?.name + ", panel " + panelSprite?.name);
        }

        // The game reuses this window object, so our children go with it:
        // don't let handles find them later.
        private static void Forget()
        {
            // Every handle into the old window's hierarchy is dropped. The readonly lists are
            // cleared in place because they cannot be replaced.
            tip = null; bar = null; presets.Clear(); ticks.Clear(); materialButtons.Clear();
            sayAgain.Clear(); reqItems.Clear();
            preview3d = badges = captions = null; barRight = baseMaterials = materialRowItems = materialRow =
                null; unfold = null; favourites = recent = null; extendMode = null;
            tipModel = null; tipIcon = null; tipPrefab = tipDesc = tipName = null; tipReqs = null; tipPiece = null; tipCell = null;
            rootCanvas = null;
            saidRussian = null;
            // -1 and 0 force a bar refit and a map check on the next frame.
            fittedWidth = fittedMap = -1;
            nextMapCheck = 0;
            // The unfolded row is marked stale so it is rebuilt under the new window.
            materialsStale = true;
            Cells.Reset();
        }
        /// <summary>
        /// Pins the category list to the left edge at Plugin.TagListWidth wide, shapes the search
        /// row and special button inside it, and pushes the piece view right so the two don't
        /// overlap. It only changes objects the game already made.
        /// </summary>
        private static void Layout(BuildUi ui)
        {
            var frame = ui.transform.Find("bar") as RectTransform;
            // The frame named "bar" takes the size picked by Plugin.WindowSize and sits 15 units
            // below its anchor. AvoidMap later starts from the same -15.
            if (frame != null) { var w = Plugin.WindowSizes[Plugin.WindowSize.Value]; frame.sizeDelta = new Vector2(w.x, w.y); frame.anchoredPosition = new Vector2(0, -15); }
            const float categories = Plugin.TagListWidth;
            // The categories: a plain list on the left edge.
            var tagList = ui.m_tagListContainer;
            // With both anchors and the pivot at x 0, an anchored x of 0 puts the list's left edge
            // on the window's edge, and sizeDelta x becomes its full width.
            tagList.anchorMin = new Vector2(0, tagList.anchorMin.y);
            tagList.anchorMax = new Vector2(0, tagList.anchorMax.y);
            tagList.pivot = new Vector2(0, 0.5f);
            tagList.anchoredPosition = new Vector2(0, tagList.anchoredPosition.y);
            tagList.sizeDelta = new Vector2(categories, tagList.sizeDelta.y);
            // The search row. It is only shaped when it exists, and BuildBar later moves this same
            // row into the bar.
            var row = tagList.Find("LayoutGroup") as RectTransform;
            if (row != null)
            {
                row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, 1);
                row.anchoredPosition = new Vector2(0, -2);
                row.sizeDelta = new Vector2(categories, 44);
                var searchSize = ui.m_searchField.GetComponent<LayoutElement>();
                if (searchSize != null)
                {
                    // The box leaves room for the 44-wide special button and a 10 gap. With a list
                    // 300 wide, for example, the box would be 246.
                    searchSize.preferredWidth = categories - 44 - 10;
                    searchSize.preferredHeight = searchSize.minHeight = 44;
                }
                foreach (var label in ui.m_searchField.GetComponentsInChildren<TMP_Text>(true))
                    label.fontSize = 22;
                var special = ui.m_specialButtonsContainer;
                var specialSize = special.GetComponent<LayoutElement>();
                if (specialSize != null) { specialSize.preferredWidth = specialSize.minWidth = 44; specialSize.preferredHeight = specialSize.minHeight = 44; }
                special.sizeDelta = new Vector2(44, 44);
                var strip = (RectTransform)ui.m_tagListScrollRect.transform;
                // The scroll strip's top comes down 52 to clear the 44-high search row.
                strip.offsetMax = new Vector2(strip.offsetMax.x, -52);
            }
            // Children fill the list's width but keep their own preferred heights, spaced 2 apart.
            var pile = ui.m_tagListScrollContent.GetComponent<VerticalLayoutGroup>();
            if (pile != null)
            {
                pile.childControlWidth = true;
                pile.childForceExpandWidth = true;
                pile.childControlHeight = true;
                pile.childForceExpandHeight = false;
                pile.spacing = 2;
            }
            // The open offset is the list width plus a 10 gap, the same amount the piece view is
            // pushed right.
            ui.m_tagListOpenOffset = categories + 10;
            // Only a piece view that already starts to the right of its left edge is moved.
            if (ui.m_pieceView.offsetMin.x > 0)
                ui.m_pieceView.offsetMin = new Vector2(categories + 10, ui.m_pieceView.offsetMin.y);
        }
        /// <summary>
        /// Builds the bar and the tooltip once per window. A non-null bar means they are already
        /// built, and Forget nulls it when the window changes.
        /// </summary>
        private static void Build()
        {
            if (bar != null || Ui == null) return;
            // Failures are recorded, and the rest is still built.
            try { BuildBar(); } catch (Exception e) { Plugin.Warn("grid bar: " + e); }
            try { BuildTip(); } catch (Exception e) { Plugin.Warn("tooltip: " + e); }
            try
            {
                // UiLook.Created is given the window frame and the tooltip only after both are
                // built.
                var frame = Ui.transform.Find("bar") as RectTransform;
                if (frame != null) UiLook.Created(frame);
                if (tip != null) UiLook.Created(tip);
            }
            catch (Exception e) { Plugin.Warn("ui look: " + e.Message); }
        }
        /// <summary>
        /// Makes a single-line TMP label that ends in an ellipsis when cut, in the game's font,
        /// with raycasts off so labels never catch clicks.
        /// </summary>
        internal static TMP_Text Text(Transform parent, string name, float size, TextAlignmentOptions align, Color color)
        {
            // Created inactive, so TMP enables only once font and material are set.
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSharedMaterial = fontMaterial;
            go.SetActive(true);
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }
        /// <summary>
        /// An empty RectTransform child. Because SetParent is called with false, it keeps its
        /// default local anchors and size under the parent.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        /// <summary>
        /// Hides the game's tabs and their siblings, then fills the bar left to right in the order
        /// children are added: search, materials, grid size and ticks. A right-hand wing holds
        /// recent, favourites and any mode buttons from the other plugin. It ends by hooking
        /// Materials.Changed and refreshing everything.
        /// </summary>
        private static void BuildBar()
        {
            var frame = Ui.transform.Find("bar") as RectTransform;
            var tabs = Ui.m_tabContainer;
            // Tab buttons are hidden but kept, and every sibling of the tab container is hidden
            // too.
            foreach (Transform tab in tabs) if (tab.GetComponent<Button>() != null) tab.gameObject.SetActive(false);
            foreach (Transform sibling in tabs.parent)
                if (sibling != tabs) sibling.gameObject.SetActive(false);
            // Empty key names turn off the tab handler's left and right navigation, since the tabs
            // it would switch are hidden.
            if (Ui.m_tabHandler != null)
                Ui.m_tabHandler.m_keyboardNavigateLeft = Ui.m_tabHandler.m_keyboardNavigateRight =
                    Ui.m_tabHandler.m_gamepadNavigateLeft = Ui.m_tabHandler.m_gamepadNavigateRight = "";
            bar = Rect(frame, "BuildMenu bar");
            // Pinned to the frame's top left, 18 in and 10 down. The 1000 width is only a start,
            // because FitBar replaces it with the measured width.
            bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0, 1);
            bar.anchoredPosition = new Vector2(18, -10);
            bar.sizeDelta = new Vector2(1000, BarHeight);
            // Children take the widths their LayoutElements ask for and are not stretched, so the
            // bar's preferred width is the sum of its plaques.
            var barRow = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            barRow.childAlignment = TextAnchor.MiddleLeft;
            barRow.spacing = 10;
            barRow.childControlWidth = barRow.childControlHeight = true;
            barRow.childForceExpandWidth = barRow.childForceExpandHeight = false;
            // The piece view opens just below the bar.
            var holderFrame = Ui.m_pieceView.transform.parent.parent as RectTransform;
            // The view's holder top moves to -72, which is the bar's 10 offset plus BarHeight 52
            // plus 10.
            if (holderFrame != null) holderFrame.offsetMax = new Vector2(holderFrame.offsetMax.x, -72);
            // The search row moves into the bar.
            var searchRow = Ui.m_tagListContainer.Find("LayoutGroup") as RectTransform;
            if (searchRow != null)
            {
                searchRow.SetParent(bar, false);
                Fit(searchRow.gameObject, Plugin.TagListWidth, 44);
                // The row has left the category list, so the list's top offset, which Layout set
                // to -52, goes back to 0.
                var list = (RectTransform)Ui.m_tagListScrollRect.transform;
                list.offsetMax = new Vector2(list.offsetMax.x, 0);
                var boxFrame = (RectTransform)Ui.m_searchField.transform;
                // A 24-square magnifier sits 8 in from the box's left edge. The text area's left
                // offset grows by 30 so typing starts past it.
                var icon = Rect(boxFrame, "magnifier").gameObject.AddComponent<Image>();
                icon.sprite = Glyphs.Magnifier();
                icon.color = new Color(0.85f, 0.8f, 0.7f);
                icon.raycastTarget = false;
                var at = icon.rectTransform;
                at.anchorMin = at.anchorMax = new Vector2(0, 0.5f);
                at.pivot = new Vector2(0, 0.5f);
                at.anchoredPosition = new Vector2(8, 0);
                at.sizeDelta = new Vector2(24, 24);
                var typed = boxFrame.Find("Text Area") as RectTransform;
                if (typed != null) typed.offsetMin = new Vector2(typed.offsetMin.x + 30, typed.offsetMin.y);
                // The placeholder goes through Say so it follows language changes.
                if (Ui.m_searchField.placeholder is TMP_Text hint) Say(hint, "Поиск…", "Search…");
            }
            // The inventory's quality-down button is the template for every small button, so the
            // inventory must exist when the bar is built.
            var inventory = InventoryGui.instance;
            // Materials: the label, the fold button and the three families.
            var material = Plaque(bar, "material");
            var materialLabel = Text(material, "label", 18, TextAlignmentOptions.Left, Color.white);
            Fit(materialLabel.gameObject, 0, 32);
            Say(materialLabel, "Материал:", "Material:", materialLabel.gameObject, extra: 6);
            // The arrow points down while the row is folded; RefreshMaterials sets it from the
            // unfolded state each time.
            var fold = SmallButton(inventory.m_qualityLevelDown, material, "");
            unfold = Glyph(fold, Arrow(true), 20);
            // The click only flips the flag. RefreshMaterials then swaps the families for the row
            // and moves the piece view.
            fold.onClick.AddListener(() => { unfolded = !unfolded; RefreshMaterials(); });
            baseMaterials = Rect(material, "families");
            var families = baseMaterials.gameObject.AddComponent<HorizontalLayoutGroup>();
            families.spacing = 6;
            families.childControlWidth = families.childControlHeight = true;
            families.childForceExpandWidth = families.childForceExpandHeight = false;
            // A null item makes each button pick a whole family. The extra tooltip closure goes
            // into sayAgain so the family name follows language changes.
            foreach (var family in new[] { Materials.Family.Wood, Materials.Family.Stone, Materials.Family.Metal })
            {
                var b = MaterialButton(baseMaterials, family, null);
                sayAgain.Add(() => { if (b != null) Tooltip(b, Materials.Name(family)); });
            }
            // Cell size presets.
            var size = Plaque(bar, "grid size");
            var sizeLabel = Text(size, "label", 18, TextAlignmentOptions.Left, Color.white);
            Fit(sizeLabel.gameObject, 0, 32);
            Say(sizeLabel, "Размер сетки:", "Grid size:", sizeLabel.gameObject, extra: 6);
            // One button per preset. The glyph for index s shows a (5 - s) by (5 - s) grid, so
            // with five presets the first shows 5 by 5 and the last 1 by 1.
            for (int s = 0; s < Plugin.Presets.Length; s++)
            {
                // Copied inside the loop so that each listener keeps its own preset value.
                int step = Plugin.Presets[s];
                var cell = SmallButton(inventory.m_qualityLevelDown, size, "");
                // Named "glyph" so RefreshBar can find it and dim it.
                Glyph(cell, GridGlyph(5 - s), 22).name = "glyph";
                cell.onClick.AddListener(() => SetCell(step));
                presets.Add(cell);
            }
            // The ticks: captions, the category icon, and 3D in the grid.
            var tickPlaque = Plaque(bar, "ticks");
            // Getters are passed instead of entries, so each use reads whatever entry Plugin holds
            // at that moment.
            captions = Tick(tickPlaque, "Подписи", "Captions", () => Plugin.Captions);
            badges = Tick(tickPlaque, "Иконка категории", "Category icon", () => Plugin.Badges);
            preview3d = Tick(tickPlaque, "3D в сетке", "3D in grid", () => Plugin.GridModels);
            // Recent and favourites, on the bar's right.
            barRight = Rect(frame, "BuildMenu bar right");
            // Pinned to the frame's top right, 18 in and 10 down, mirroring the bar. FitBar later
            // resizes it and can move it left of the map.
            barRight.anchorMin = barRight.anchorMax = new Vector2(1, 1); barRight.pivot = new Vector2(1, 1);
            barRight.anchoredPosition = new Vector2(-18, -10);
            barRight.sizeDelta = new Vector2(300, BarHeight);
            var barRightRow = barRight.gameObject.AddComponent<HorizontalLayoutGroup>();
            barRightRow.childAlignment = TextAnchor.MiddleRight; barRightRow.spacing = 8;
            barRightRow.childControlWidth = barRightRow.childControlHeight = true;
            barRightRow.childForceExpandWidth = barRightRow.childForceExpandHeight = false;
            // The favourite star sprite from the piece button prefab, or null when the prefab has
            // no such child.
            var star = Ui.m_pieceButtonPrefab.transform.Find("Favorite Star")?.GetComponent<Image>()?.sprite;
            recent = WideButton(barRight, "Недавнее", "Recent", Glyphs.Clock());
            // 2 and 3 are the window's piece list indices for these buttons. RefreshBar highlights
            // whichever one matches the current list.
            recent.onClick.AddListener(() => ShowList(2));
            favourites = WideButton(barRight, "Избранное", "Favourites", star);
            favourites.onClick.AddListener(() => ShowList(3));
            // BuildExtend's help and mode buttons, through its API.
            ExtendButtons();
            // The unfolded material row, above the piece view.
            var view = Ui.m_pieceView;
            materialRow = Rect(view.transform.parent, "BuildMenu materials");
            // Anchored across the piece view's top edge with the view's side offsets, hanging
            // MaterialRowHeight down. It shares the view's parent.
            materialRow.anchorMin = new Vector2(view.anchorMin.x, view.anchorMax.y);
            materialRow.anchorMax = view.anchorMax;
            materialRow.pivot = new Vector2(0.5f, 1);
            materialRow.offsetMin = new Vector2(view.offsetMin.x, -MaterialRowHeight); materialRow.offsetMax = new Vector2(view.offsetMax.x, 0);
            var rowBackground = materialRow.gameObject.AddComponent<Image>();
            rowBackground.sprite = FlatSprite(); rowBackground.type = Image.Type.Sliced;
            rowBackground.color = new Color(0, 0, 0, 0.35f);
            materialRowItems = Rect(materialRow, "items");
            Stretch(materialRowItems, 0);
            var rowItems = materialRowItems.gameObject.AddComponent<HorizontalLayoutGroup>();
            rowItems.spacing = 6;
            rowItems.padding = new RectOffset(10, 10, 4, 4);
            rowItems.childAlignment = TextAnchor.MiddleLeft;
            rowItems.childControlWidth = rowItems.childControlHeight = true;
            rowItems.childForceExpandWidth = rowItems.childForceExpandHeight = false;
            // Starts hidden. RefreshMaterials shows it only while unfolded.
            materialRow.gameObject.SetActive(false);
            // On a material change, the tooltip is hidden and the tag and piece buttons are
            // updated, since the listed pieces can differ.
            Materials.Changed -= materialsChanged;
            Materials.Changed += materialsChanged = () =>
            {
                RefreshMaterials();
                if (Ui != null)
                {
                    HideTip();
                    Ui.UpdateTagButtons(true);
                    Ui.UpdatePieceButtons();
                }
            };
            // Ticks and highlights come first. RefreshMaterials then also refits the bar and the
            // grid.
            RefreshBar();
            RefreshMaterials();
        }
        // Sizes the bar to its content and scales it down to fit the room
        // left beside the right-hand buttons and the map.
        private static void FitBar()
        {
            if (bar == null || !(bar.parent is RectTransform space)) return;
            float room = space.rect.width;
            if (room <= 0) return;
            // Stored first, so FitBarIfResized treats this width as fitted even when there is no
            // wing.
            fittedWidth = room;
            float wing = 0;
            float gap = 18;
            if (barRight != null)
            {
                // Rebuilt at once so the preferred width reflects the current labels and buttons.
                LayoutRebuilder.ForceRebuildLayoutImmediate(barRight);
                wing = Mathf.Max(0, LayoutUtility.GetPreferredWidth(barRight));
                barRight.sizeDelta = new Vector2(wing, BarHeight);
                // gap becomes the map's inset whenever that is larger than 18, and fittedMap keeps
                // it for the next comparison.
                gap = Mathf.Max(gap, fittedMap = MapInset(space));
                barRight.anchoredPosition = new Vector2(-gap, -10); // keep the wing where the map leaves room
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(bar);
            float natural = Mathf.Max(1, LayoutUtility.GetPreferredWidth(bar));
            // Example: a room of 1600 with gap 18 and a 300 wing gives a shelf of 1600 - 18 - 18 -
            // 316 = 1248.
            float shelf = room - 18 - gap - (wing > 0 ? wing + 16 : 0);
            bar.sizeDelta = new Vector2(natural, BarHeight);
            // Scaled as a whole: the buttons keep their shapes.
            float scale = shelf > 0 && natural > shelf ? shelf / natural : 1;
            bar.localScale = new Vector3(scale, scale, 1);
        }
        // How far the map reaches in from the right edge of the space.
        private static float MapInset(RectTransform frame)
        {
            var rect = frame.rect;
            float inset = 0;
            foreach (var corner in MapCorners(frame))
                if (corner.y < rect.yMax - 10 && corner.x < rect.xMax)
                    inset = Mathf.Max(inset, rect.xMax - corner.x + 10);
            return inset;
        }

        // The map's lower left corner in the given space, while it is shown,
        // and the corner of the area the map takes by default.
        private static List<Vector2> MapCorners(RectTransform space)
        {
            var corners = new List<Vector2>();
            var map = Minimap.instance != null && Minimap.instance.m_smallRoot != null ?
                Minimap.instance.m_smallRoot.transform as RectTransform : null;
            if (map != null && map.gameObject.activeInHierarchy)
            {
                var world = new Vector3[4];
                map.GetWorldCorners(world);
                // world[0] is the bottom-left corner in Unity's corner order.
                corners.Add(space.InverseTransformPoint(world[0]));
            }
            if (rootCanvas == null) rootCanvas = Ui.GetComponentInParent<Canvas>();
            // Screen point conversion needs a null camera on an overlay canvas and the canvas's
            // world camera on any other.
            var rootCamera = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ?
                rootCanvas.worldCamera : null;
            // The default map area is a square 21% of the screen height, taken from the top-right
            // corner. At 1080 high its corner lands near (width - 227, 853).
            float mapSide = Screen.height * 0.21f;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    space, new Vector2(Screen.width - mapSide, Screen.height - mapSide), rootCamera,
                    out var corner)) corners.Add(corner);
            return corners;
        }

        // Moves and narrows the window so it stays clear of the map.
        private static void AvoidMap(RectTransform frame)
        {
            if (!(frame.parent is RectTransform space)) return;
            // Starts again from the configured size and the -15 offset on every call, so earlier
            // squeezes don't add up.
            var size = Plugin.WindowSizes[Plugin.WindowSize.Value];
            float width = size.x, height = size.y;
            var rect = space.rect;
            var at = new Vector2(0, -15);
            // The anchor point in the parent's space, found from the frame's anchorMin inside the
            // parent's rect.
            var anchored = new Vector2(Mathf.Lerp(rect.xMin, rect.xMax, frame.anchorMin.x),
                Mathf.Lerp(rect.yMin, rect.yMax, frame.anchorMin.y));
            // The window's edges in parent space: left from the pivot share of the width, right
            // one width further, and top from the y offset plus the part above the pivot.
            float left = anchored.x + at.x - frame.pivot.x * width;
            float right = left + width;
            float top = anchored.y + at.y + (1 - frame.pivot.y) * height;
            float cut = 0;
            foreach (var corner in MapCorners(space))
                if (corner.y < top - 10 && corner.x < right)
                    cut = Mathf.Max(cut, right - corner.x + 10);
            // First moved left as far as there is room, then narrowed by at
            // most 30% of the width.
            float give = Mathf.Min(cut, Mathf.Max(0, left - rect.xMin - 20));
            // Example: a cut of 200 with 120 to spare on the left gives 120 of movement and 80 of
            // squeeze. For a width of 1200 the squeeze could be at most 360.
            float squeeze = Mathf.Min(cut - give, width * 0.3f);
            var sized = new Vector2(width - squeeze, height);
            // The pivot share of the squeeze is taken off the offset so the right edge moves in by
            // the full squeeze. With pivot x 0.5 and a squeeze of 80, the offset moves 40 left and
            // the width shrinks by 80.
            var placed = new Vector2(at.x - give - frame.pivot.x * squeeze, at.y);
            // Each value is written only when it differs, so the layout isn't marked dirty every
            // half second.
            if (frame.sizeDelta != sized) frame.sizeDelta = sized;
            if (frame.anchoredPosition != placed) frame.anchoredPosition = placed;
        }
        /// <summary>
        /// Driver.Update calls this every frame. It refits only when the parent's width changes,
        /// when the map inset moves by more than 1, or when fittedWidth was reset to -1.
        /// </summary>
        internal static void FitBarIfResized()
        {
            if (bar == null || !(bar.parent is RectTransform parentPane)) return;
            // The map is checked twice a second, not every frame.
            bool spaceMoved = false;
            if (Time.unscaledTime >= nextMapCheck)
            {
                nextMapCheck = Time.unscaledTime + 0.5f;
                AvoidMap(parentPane);
                // The inset is measured after AvoidMap has moved the frame, so it compares like
                // with like against fittedMap.
                spaceMoved = Mathf.Abs(MapInset(parentPane) - fittedMap) > 1;
            }
            if (spaceMoved || !Mathf.Approximately(parentPane.rect.width, fittedWidth)) FitBar();
        }
        /// <summary>
        /// Finds another plugin by its id through the chainloader and gets its "Api" type by
        /// reflection. Only when that type reports a Version of 1 or more does it add a "?" help
        /// button and a mode button to the right-hand wing. Any exception logs a warning and clears
        /// extendApi, so later calls do nothing.
        /// </summary>
        private static void ExtendButtons()
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("welvotra.buildextend", out var info) || info.Instance == null) return;
                var api = info.Instance.GetType().Assembly.GetType("BuildExtend.Api");
                var version = api?.GetField("Version");
                // Version is unboxed as an int, so a field of another type throws into the catch.
                if (api == null || version == null || (int)version.GetValue(null) < 1) return;
                extendApi = api;
                var inventory = InventoryGui.instance;
                var help = SmallButton(inventory.m_qualityLevelDown, barRight, "?");
                Fit(help.gameObject, 40, 40);
                help.onClick.AddListener(() => Call("ShowHelp"));
                Tooltip(help, Read("HelpTooltip"));
                extendMode = SmallButton(inventory.m_qualityLevelDown, barRight, Read("ModeLabel"));
                Fit(extendMode.gameObject, 48, 40);
                // The label is reread right after the mode switch instead of waiting for the timed
                // reread.
                extendMode.onClick.AddListener(() => { Call("NextMode"); RefreshMode(); });
                Tooltip(extendMode, Read("ModeTooltip"));
            }
            catch (Exception e) { Plugin.Warn("BuildExtend buttons: " + e.Message); extendApi = null; }
        }
        /// <summary>
        /// Invokes a static, parameterless API method by name. A missing method is skipped, and an
        /// exception is logged.
        /// </summary>
        private static void Call(string method)
        {
            try { extendApi?.GetMethod(method)?.Invoke(null, null); }
            catch (Exception e) { Plugin.Warn("BuildExtend " + method + ": " + e.Message); }
        }
        /// <summary>
        /// Reads a static string property by name, then a field, and returns an empty string for
        /// anything else or on any exception.
        /// </summary>
        private static string Read(string name)
        {
            try
            {
                if (extendApi == null) return "";
                var property = extendApi.GetProperty(name);
                if (property != null) return property.GetValue(null) as string ?? "";
                return extendApi.GetField(name)?.GetValue(null) as string ?? "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// The unscaled time of the next mode label reread, 0.25 s after the last one.
        /// </summary>
        private static float nextModeRead;
        /// <summary>
        /// Sets up the button's UITooltip with the game's tooltip prefab, reusing one already on
        /// the button. Without a prefab, no tooltip is added.
        /// </summary>
        private static void Tooltip(Button b, string text)
        {
            var prefab = TooltipPrefab();
            if (prefab == null) return;
            var tip = b.GetComponent<UITooltip>();
            if (tip == null) tip = b.gameObject.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = prefab;
            tip.m_text = text;
        }
        private static GameObject tooltipPrefab;
        /// <summary>
        /// Stops the search through all loaded objects from running again after it has found
        /// nothing.
        /// </summary>
        private static bool tooltipSearched;
        private static GameObject TooltipPrefab()
        {
            // The inventory's own tooltips carry the game's tooltip prefab.
            if (tooltipPrefab == null && InventoryGui.instance != null)
                tooltipPrefab = InventoryGui.instance.GetComponentsInChildren<UITooltip>(true)
                    .Select(t => t.m_tooltipPrefab).FirstOrDefault(p => p != null);
            // Otherwise all loaded tooltips are searched, once.
            if (tooltipPrefab == null && !tooltipSearched)
            {
                tooltipSearched = true;
                tooltipPrefab = Resources.FindObjectsOfTypeAll<UITooltip>()
                    .Select(t => t.m_tooltipPrefab).FirstOrDefault(p => p != null);
            }
            return tooltipPrefab;
        }
        /// <summary>
        /// Called on click and from Driver.Update every 0.25 s. Labels are written only when the
        /// text differs, which avoids needless TMP relayout.
        /// </summary>
        private static void RefreshMode()
        {
            if (extendMode == null) return;
            nextModeRead = Time.unscaledTime + 0.25f;
            var word = Read("ModeLabel");
            foreach (var label in extendMode.GetComponentsInChildren<TMP_Text>(true))
                if (label.text != word) label.text = word;
            Tooltip(extendMode, Read("ModeTooltip"));
        }
        // A sprite centred on a button, named "icon".
        private static Image Glyph(Button b, Sprite sprite, float size)
        {
            var image = Rect(b.transform, "icon").gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Disabled while there is no sprite, so no plain white square shows. RefreshMaterials
            // fills in family icons that arrive later.
            image.enabled = sprite != null;
            var at = image.rectTransform;
            at.anchorMin = at.anchorMax = new Vector2(0.5f, 0.5f);
            at.sizeDelta = new Vector2(size, size);
            return image;
        }
        // A material button: a family, or one exact item.
        private static Button MaterialButton(Transform parent, Materials.Family family, string item, Sprite icon = null, string name = null)
        {
            var b = SmallButton(InventoryGui.instance.m_qualityLevelDown, parent, "");
            Fit(b.gameObject, 40, 40);
            Glyph(b, item == null ? Materials.Icon(family) : icon, 30);
            Tooltip(b, item == null ? Materials.Name(family) : name);
            // Clicking picks the family or the exact item. The highlight updates when the
            // Materials.Changed handler runs RefreshMaterials.
            b.onClick.AddListener(() => { if (item == null) Materials.Choose(family); else Materials.Choose(item); });
            // Registered for highlighting. When the row is rebuilt, entries for its old buttons
            // are pruned.
            materialButtons.Add((b, family, item));
            return b;
        }
        // A wide button made from the game's craft button, with an icon and a label.
        private static Button WideButton(Transform parent, string ru, string en, Sprite icon)
        {
            var prefab = InventoryGui.instance.m_craftButton;
            var label = Plugin.T(ru, en);
            var go = UnityEngine.Object.Instantiate(prefab.gameObject, parent);
            go.name = "BuildMenu " + label;
            go.SetActive(true);
            // Tooltips copied from the craft button are removed so they don't show on this one.
            foreach (var tip in go.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.Destroy(tip);
            var btn = go.GetComponent<Button>();
            // A fresh click event drops the craft button's listeners.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.interactable = true;
            // Every text child gets the label, with 42 kept clear on the left for the 26-wide icon
            // placed 10 in.
            foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
                text.fontSize = 18;
                text.alignment = TextAlignmentOptions.Left;
                text.rectTransform.anchorMin = Vector2.zero;
                text.rectTransform.anchorMax = Vector2.one;
                text.rectTransform.offsetMin = new Vector2(42, 0);
                text.rectTransform.offsetMax = new Vector2(-8, 0);
            }
            var lead = Rect(go.transform, "icon").gameObject.AddComponent<Image>();
            lead.sprite = icon;
            lead.preserveAspect = true;
            lead.raycastTarget = false;
            var at = lead.rectTransform;
            at.anchorMin = at.anchorMax = new Vector2(0, 0.5f);
            at.pivot = new Vector2(0, 0.5f);
            at.anchoredPosition = new Vector2(10, 0);
            at.sizeDelta = new Vector2(26, 26);
            var caption = go.GetComponentInChildren<TMP_Text>(true);
            // The height is fixed at 44. The width comes from Say as the label's width plus 64, or
            // is 164 when there is no caption.
            Fit(go, 0, 44);
            if (caption != null)
                Say(caption, ru, en, go, extra: 64, also: go.GetComponentsInChildren<TMP_Text>(true));
            else Fit(go, 164, -1);
            UiLook.Dress(btn.image, "button");
            return btn;
        }
        // A second click on the same list goes back to the categories.
        private static void ShowList(int list)
        {
            if (Ui == null) return;
            // Choosing the list that is already current selects list 0 instead.
            Ui.SelectPieceList(Ui.m_currentPieceList == list ? 0 : list, false);
            RefreshBar();
        }
        // Folds or unfolds the material row and highlights the chosen material.
        private static void RefreshMaterials()
        {
            if (materialRow == null) return;
            if (unfold != null) unfold.sprite = Arrow(!unfolded);
            // The inline families hide while the row is open, because the row shows them again.
            baseMaterials.gameObject.SetActive(!unfolded);
            materialRow.gameObject.SetActive(unfolded);
            var view = Ui.m_pieceView;
            // The view's top drops by 54, the 48 row height plus 6, while the row shows.
            view.offsetMax = new Vector2(view.offsetMax.x, unfolded ? -54 : 0);
            if (unfolded)
            {
                // Rebuilt when empty or stale: the families, a gap, then the
                // items in use.
                if (materialRowItems.childCount == 0 || materialsStale)
                {
                    materialsStale = false;
                    // Destroy takes effect at the end of the frame, so the old buttons' entries
                    // are removed from materialButtons right away instead of waiting.
                    foreach (Transform old in materialRowItems) UnityEngine.Object.Destroy(old.gameObject);
                    // Entries whose button is gone or sits in this row are dropped, so the family
                    // buttons in the bar stay registered.
                    materialButtons.RemoveAll(m => m.button == null || m.button.transform.parent == materialRowItems);
                    foreach (var family in new[] { Materials.Family.Wood, Materials.Family.Stone, Materials.Family.Metal })
                        MaterialButton(materialRowItems, family, null);
                    // A 14-wide gap separates the families from the items.
                    Fit(Rect(materialRowItems, "gap").gameObject, 14, 1);
                    // Each item in use gets its own button, with a tooltip of the form "name
                    // (count)".
                    foreach (var (item, icon, name, count) in Materials.InUse(Player.m_localPlayer != null ? Player.m_localPlayer.m_buildPieces : null))
                        MaterialButton(materialRowItems, Materials.Family.None, item, icon,
                            $"{name} ({count})");
                }
            }
            foreach (var (button, family, item) in materialButtons)
            {
                if (button == null || button.image == null) continue;
                if (item == null)
                {
                    // A family icon that was not ready when the button was made.
                    var face = button.transform.Find("icon")?.GetComponent<Image>();
                    if (face != null && face.sprite == null)
                    {
                        face.sprite = Materials.Icon(family);
                        face.enabled = face.sprite != null;
                    }
                }
                // An item button is on when its item is the chosen one. A family button is on only
                // when no exact item is chosen and its family is.
                bool on = item != null ? Materials.ChosenItem == item
                    : Materials.ChosenItem == null && Materials.ChosenFamily == family;
                button.image.color = on ? new Color(1, 0.62f, 0.2f) : Color.white;
            }
            // The row can change the bar's content, so the bar is refit and the grid reapplied.
            FitBar();
            ApplyGrid();
        }

        // A dark plaque with an outline, laying its children out in a row.
        private static RectTransform Plaque(Transform parent, string name)
        {
            var go = Rect(parent, name);
            var image = go.gameObject.AddComponent<Image>();
            image.sprite = FlatSprite();
            image.type = Image.Type.Sliced;
            image.color = new Color(0, 0, 0, 0.45f);
            UiLook.Dress(image, "panel");
            var shade = go.gameObject.AddComponent<Outline>();
            shade.effectColor = new Color(0.5f, 0.38f, 0.22f, 0.7f);
            shade.effectDistance = new Vector2(1.5f, -1.5f);
            var row = go.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.childAlignment = TextAnchor.MiddleLeft;
            row.spacing = 8; row.padding = new RectOffset(12, 12, 4, 4);
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            return go;
        }
        // The sprite behind the piece view's scroll area.
        internal static Sprite FlatSprite()
        {
            // Null before Attach.
            if (Ui == null) return null;
            return Ui.m_pieceView.GetComponentInChildren<ScrollRect>(true)
                ?.GetComponent<Image>()?.sprite;
        }

        // Fits an element's width, its height, or both - -1 is left as it is.
        private static void Fit(GameObject go, float width, float height)
        {
            var fit = go.GetComponent<LayoutElement>();
            if (fit == null) fit = go.AddComponent<LayoutElement>();
            // Min and preferred are both set, so layout groups neither shrink nor grow the element
            // along that axis.
            if (width >= 0) { fit.preferredWidth = width; fit.minWidth = width; }
            if (height >= 0) { fit.preferredHeight = height; fit.minHeight = height; }
        }
        // An empty cell of fixed width, to set columns apart.
        private static void Spacer(Transform parent, float width) => Fit(Rect(parent, "space").gameObject, width, 1);
        // A label in both languages, refitting its element to its width;
        // said again when the language changes.
        private static void Say(TMP_Text text, string ru, string en, GameObject fit = null, float extra = 0,
            TMP_Text[] also = null)
        {
            // Body sets the text and measures its preferred width plus extra. For example, a label
            // 90 wide with extra 6 gets a width of 96.
            void Body()
            {
                if (text == null) return;
                var value = Plugin.T(ru, en);
                text.text = value;
                if (also != null)
                    foreach (var part in also)
                        if (part != null) part.text = value;
                if (fit != null)
                    Fit(fit, text.GetPreferredValues(value).x + extra, -1);
            }
            Body();
            // Registered on every call, so a label that is said twice is rewritten twice when the
            // language changes.
            sayAgain.Add(Body);
        }
        private static bool? saidRussian;
        /// <summary>
        /// Runs on every enable. Null means nothing has been said yet, so the first call only
        /// records the language.
        /// </summary>
        private static void SayAgainIfLanguageChanged()
        {
            if (saidRussian == Plugin.Russian) return;
            // The first showing right after the window is built already
            // says the right thing; later changes say it again.
            bool later = saidRussian != null;
            saidRussian = Plugin.Russian;
            if (!later) return;
            foreach (var body in sayAgain) body();
            // The bar's width is measured again.
            fittedWidth = -1;
        }
        // A copy of one of the game's buttons, without its tooltip.
        private static Button SmallButton(Button source, Transform parent, string text)
        {
            var go = UnityEngine.Object.Instantiate(source.gameObject, parent);
            go.name = "BuildMenu button";
            go.SetActive(true);
            var b = go.GetComponent<Button>();
            b.onClick = new Button.ButtonClickedEvent();
            b.interactable = true;
            foreach (var l in go.GetComponentsInChildren<TMP_Text>(true)) l.text = text;
            // DestroyImmediate is used so that a Tooltip call made right after finds no UITooltip
            // to reuse.
            foreach (var t in go.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.DestroyImmediate(t);
            // A 34 by 34 default size, which callers may change.
            Fit(go, 34, 34);
            UiLook.Dress(b.image, "button");
            return b;
        }
        // A toggle with a label, reading the entry and saving back.
        private static Toggle Tick(Transform parent, string ru, string en, Func<ConfigEntry<bool>> entry)
        {
            var go = Rect(parent, "BuildMenu tick").gameObject;
            var row = go.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 7;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            // A clear image gives the whole row a raycast target, since the box, mark and label
            // don't take raycasts. Clicking the label therefore toggles too.
            go.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            // The box is the game's button frame, the check the favourites
            // menu's check mark.
            var wooden = InventoryGui.instance.m_qualityLevelDown.GetComponent<Image>();
            var box = Rect(go.transform, "box").gameObject.AddComponent<Image>();
            box.sprite = wooden != null ? wooden.sprite : null;
            box.type = wooden != null ? wooden.type : Image.Type.Simple;
            box.raycastTarget = false;
            Fit(box.gameObject, 28, 28);
            // The check sprite and colour come from the favourites dropdown's check prefab,
            // falling back to Gold when it has none.
            var check = Ui.m_favoritesDropdown.checkButtonPrefab.GetComponent<BuildUiFavoriteCategoryCheckButton>()?.m_check;
            var mark = Rect(box.transform, "mark").gameObject.AddComponent<Image>();
            mark.sprite = check != null ? check.sprite : null;
            mark.color = check != null ? check.color : Gold;
            mark.preserveAspect = true;
            mark.raycastTarget = false;
            Stretch((RectTransform)mark.transform, 3);
            var label = Text(go.transform, "label", 18, TextAlignmentOptions.Left, Color.white);
            Fit(label.gameObject, 0, 28);
            Say(label, ru, en, label.gameObject, extra: 4);
            var toggle = go.AddComponent<Toggle>();
            toggle.transition = Selectable.Transition.ColorTint;
            toggle.targetGraphic = box;
            // Set without notify, so building the tick doesn't write back to the config.
            toggle.SetIsOnWithoutNotify(entry().Value);
            mark.gameObject.SetActive(entry().Value);
            ticks.Add((entry, mark.gameObject));
            // Each change is saved straight to the entry through the getter.
            toggle.onValueChanged.AddListener(on => entry().Value = on);
            return toggle;
        }
        // A white triangle, pointing down or up, cached for each.
        internal static Sprite Arrow(bool down)
        {
            int index = down ? 1 : 0;
            if (arrows[index] != null) return arrows[index];
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Texture rows count up from the bottom. With down set, depth is 31 - y and
                    // the half width is y / 2, so it is 14 wide at y 28 and 1.5 at y 3. With down
                    // unset, x drives the depth, and the shape narrows toward the right.
                    float along = down ? y : x;
                    float across = down ? x : y;
                    float depth = down ? 31 - along : along;
                    float half = (31 - depth) * 0.5f;
                    // Depths 3 to 28 are filled, leaving a 3-pixel margin. A pixel is inside when
                    // it lies within half of the 15.5 centre line.
                    bool inside = depth >= 3 && depth <= 28 && Mathf.Abs(across - 15.5f) <= half;
                    pixels[y * 32 + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return arrows[index] = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100);
        }
        // An n by n grid of squares, cached for each n.
        internal static Sprite GridGlyph(int n)
        {
            if (glyphs.TryGetValue(n, out var cached)) return cached;
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[32 * 32];
            // For n 3, each cell is about 10.67 pixels. A pixel lights only when it is 1.5 or more
            // from its cell's edges, which leaves 3-pixel gutters between the squares.
            float cell = 32f / n;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float u = x % cell;
                    float v = y % cell;
                    bool inside = u >= 1.5f && u < cell - 1.5f && v >= 1.5f && v < cell - 1.5f;
                    pixels[y * 32 + x] = inside ? new Color32(230, 220, 200, 255) : new Color32(0, 0, 0, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return glyphs[n] = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100);
        }
        private static void SetCell(int step)
        {
            // Clamped to a valid index into Plugin.CellSizes. Preset values are used as these same
            // indices.
            Plugin.CellStep.Value = Mathf.Clamp(step, 0, Plugin.CellSizes.Length - 1);
        }
        /// <summary>
        /// Re-syncs the bar, the grid, every piece button and an open tooltip. Any exception is
        /// logged so the caller carries on.
        /// </summary>
        internal static void Refresh()
        {
            if (Ui == null) return;
            try
            {
                RefreshBar();
                ApplyGrid();
                foreach (var button in Ui.m_pieceButtons) Cells.Decorate(button);
                if (tipPiece != null) Hover(tipPiece);
                // Stills are dropped when both 3D grid settings are off.
                if (!Plugin.Grid3D.Value && !Plugin.GroundGrid3D.Value) Preview.ClearStills();
            }
            catch (Exception e) { Plugin.Warn("refresh: " + e.Message); }
        }
        private static void RefreshBar()
        {
            if (bar == null) return;
            foreach (var (entry, on) in ticks)
            {
                if (on == null) continue;
                bool value = entry().Value;
                on.SetActive(value);
                // Set without notify, so syncing doesn't write the entry back.
                on.GetComponentInParent<Toggle>()?.SetIsOnWithoutNotify(value);
            }
            // The selected list is highlighted.
            if (recent != null && recent.image != null)
                recent.image.color = Ui.m_currentPieceList == 2 ? new Color(1, 0.62f, 0.2f) : Color.white;
            if (favourites != null && favourites.image != null)
                favourites.image.color = Ui.m_currentPieceList == 3 ? new Color(1, 0.62f, 0.2f) : Color.white;
            for (int s = 0; s < presets.Count; s++)
            {
                // Presets hold CellStep values, so plain equality finds the active one.
                bool on = Plugin.CellStep.Value == Plugin.Presets[s];
                if (presets[s].image != null)
                    presets[s].image.color = on ? new Color(1, 0.62f, 0.2f) : Color.white;
                foreach (var glyph in presets[s].GetComponentsInChildren<Image>(true).Where(g => g.name == "glyph"))
                    glyph.color = on ? Color.white : new Color(0.85f, 0.85f, 0.85f, 0.8f);
            }
        }
        internal static void ApplyGrid()
        {
            if (Ui == null) return;
            var grid = Ui.m_pieceButtonsContainer.GetComponent<GridLayoutGroup>();
            if (grid == null) return;
            float cell = Plugin.CellSizes[Plugin.CellStep.Value];
            float width = cell + (Plugin.Captions.Value ? 26 : 0);
            var frame = Ui.m_pieceButtonsContainer.parent as RectTransform;
            // Room is 0 when the container has no RectTransform parent, which keeps the base
            // width.
            float room = frame != null ? frame.rect.width - grid.padding.horizontal : 0;
            // The cells widen to fill the row with whole columns.
            if (room > width)
            {
                // Example: room 700, width 126 and spacing 4 give floor(704 / 130) = 5 columns,
                // and a width of floor((700 - 16) / 5) = 136.
                int columns = Mathf.Max(1, Mathf.FloorToInt((room + grid.spacing.x) / (width + grid.spacing.x)));
                width = Mathf.Floor((room - grid.spacing.x * (columns - 1)) / columns);
            }
            grid.cellSize = new Vector2(width, cell + (Plugin.Captions.Value ? CaptionHeight : 0));
            // Only marked here, so the grid lays out at the next layout pass.
            LayoutRebuilder.MarkLayoutForRebuild(Ui.m_pieceButtonsContainer);
        }
        // The piece tooltip we show instead of the window's.
        private static void BuildTip()
        {
            tip = Rect(Ui.transform, "BuildMenu tooltip");
            tip.anchorMin = tip.anchorMax = new Vector2(0.5f, 0.5f);
            tip.pivot = new Vector2(0, 1); // overridden when shown, to stay on screen
            // 500 by 236 holds a 200-square preview placed 12 from the left, with the text from
            // 224 in to 14 from the right edge.
            tip.sizeDelta = new Vector2(500, 236);
            // Its own Canvas keeps its redraws apart from the window's.
            tip.gameObject.AddComponent<Canvas>();
            var shade = tip.gameObject.AddComponent<Image>();
            var scrollImage = Ui.m_pieceView.GetComponentInChildren<ScrollRect>(true)?.GetComponent<Image>();
            shade.sprite = scrollImage != null ? scrollImage.sprite : null;
            shade.type = Image.Type.Sliced;
            shade.color = new Color(0.04f, 0.035f, 0.03f, 0.92f);
            UiLook.Dress(shade, "panel");
            shade.raycastTarget = false;
            var edge = tip.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0.55f, 0.42f, 0.25f, 0.8f);
            edge.effectDistance = new Vector2(2, -2);
            // The cursor never answers a tooltip of our own.
            var passive = tip.gameObject.AddComponent<CanvasGroup>();
            passive.blocksRaycasts = passive.interactable = false;
            // The piece's model, or its icon when models are off.
            var holder = Rect(tip, "preview");
            holder.anchorMin = holder.anchorMax = new Vector2(0, 0.5f);
            holder.pivot = new Vector2(0, 0.5f);
            holder.anchoredPosition = new Vector2(12, 0);
            holder.sizeDelta = new Vector2(200, 200);
            var shadow = holder.gameObject.AddComponent<Image>();
            shadow.color = new Color(0, 0, 0, 0.35f);
            shadow.raycastTarget = false;
            // The model and the icon share the holder, and Hover shows one of them according to
            // TooltipModels. The model is inset 4 and the icon 24.
            tipModel = Rect(holder, "model").gameObject.AddComponent<RawImage>();
            Stretch((RectTransform)tipModel.transform, 4);
            tipModel.raycastTarget = false;
            tipIcon = Rect(holder, "icon").gameObject.AddComponent<Image>();
            Stretch((RectTransform)tipIcon.transform, 24);
            tipIcon.preserveAspect = true;
            tipIcon.raycastTarget = false;
            var info = Rect(tip, "info");
            info.anchorMin = new Vector2(0, 0); info.anchorMax = new Vector2(1, 1);
            info.offsetMin = new Vector2(224, 12); info.offsetMax = new Vector2(-14, -10);
            tipName = Text(info, "name", 26, TextAlignmentOptions.TopLeft, UiLook.Tint("title", Gold));
            // Auto sizing shrinks long names from 26 down to 17 before the ellipsis cuts them.
            tipName.enableAutoSizing = true;
            tipName.fontSizeMin = 17;
            tipName.fontSizeMax = 26;
            Top((RectTransform)tipName.transform, 0, 34);
            tipReqs = Rect(info, "requirements");
            // The requirements strip sits 38 below the top and is 66 high, under the 34-high name.
            Top(tipReqs, 38, 66);
            var row = tipReqs.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 4;
            row.childAlignment = TextAnchor.UpperLeft;
            // Children keep their own sizes, since they are copies of the HUD's requirement items.
            row.childControlWidth = row.childControlHeight = false;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            tipDesc = Text(info, "description", 17, TextAlignmentOptions.TopLeft, new Color(0.92f, 0.9f, 0.86f));
            tipDesc.textWrappingMode = TextWrappingModes.Normal;
            tipDesc.overflowMode = TextOverflowModes.Ellipsis;
            var desc = (RectTransform)tipDesc.transform;
            desc.anchorMin = new Vector2(0, 0); desc.anchorMax = new Vector2(1, 1);
            // The description runs from 110 below the top to 18 above the bottom, leaving the foot
            // to the 16-high prefab line.
            desc.offsetMin = new Vector2(0, 18); desc.offsetMax = new Vector2(0, -110);
            tipPrefab = Text(info, "prefab", 13, TextAlignmentOptions.Bottom, new Color(0.6f, 0.6f, 0.6f));
            var prefabRow = (RectTransform)tipPrefab.transform;
            prefabRow.anchorMin = new Vector2(0, 0); prefabRow.anchorMax = new Vector2(1, 0);
            prefabRow.pivot = new Vector2(0.5f, 0);
            prefabRow.sizeDelta = new Vector2(0, 16); prefabRow.anchoredPosition = Vector2.zero;
            // Hidden until Hover shows it.
            tip.gameObject.SetActive(false);
        }
        private static RawImage tipModel;
        private static Image tipIcon;
        private static TMP_Text tipName, tipDesc, tipPrefab;
        private static RectTransform tipReqs;
        private static readonly List<GameObject> reqItems = new List<GameObject>();
        private static void Place(bool force = false)
        {
            var space = (RectTransform)Ui.transform;
            if (rootCanvas == null) rootCanvas = Ui.GetComponentInParent<Canvas>();
            var rootCamera = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? rootCanvas.worldCamera : null;
            // At the pointer with a mouse, otherwise at the hovered cell's corner.
            Vector2 pin;
            if (ZInput.IsMouseActive() || tipCell == null)
                RectTransformUtility.ScreenPointToLocalPointInRectangle(space, ZInput.pointerPosition, rootCamera, out pin);
            else
            {
                var corners = new Vector3[4];
                tipCell.GetWorldCorners(corners);
                // corners[2] is the cell's top-right corner.
                pin = space.InverseTransformPoint(corners[2]);
            }
            if (!force && (pin - lastAt).sqrMagnitude < 0.25f) return;
            lastAt = pin;
            var area = space.rect;
            var size = tip.sizeDelta;
            // Example: pin x 500, a tooltip 500 wide and a right edge at 960 give 500 + 26 + 500 =
            // 1026, which is past 960. The tooltip flips to its right pivot at x 474.
            bool flip = pin.x + 26 + size.x > area.xMax;
            // Shown above the pointer when it would reach the window's foot.
            bool high = pin.y - 26 - size.y < area.yMin + 95;
            // The pivot corner follows the flip and the raise, so the 26 offset always points away
            // from the pin.
            tip.pivot = new Vector2(flip ? 1 : 0, high ? 0 : 1);
            tip.anchoredPosition = new Vector2(pin.x + (flip ? -26 : 26), pin.y + (high ? 26 : -26));
        }
        // The pointer's last position - NaN until the first move.
        private static Vector2 lastAt = new Vector2(float.NaN, float.NaN);
        internal static void HideTip()
        {
            if (tip != null) tip.gameObject.SetActive(false);
            tipPiece = null;
            Preview.Hide();
        }
        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, -inset);
        }
        private static void Top(RectTransform rt, float from, float height)
        {
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.anchoredPosition = new Vector2(0, -from);
            rt.sizeDelta = new Vector2(0, height);
        }

        internal static void Hover(Piece piece, RectTransform cell = null)
        {
            if (tip == null) return;
            // A null cell keeps the previous cell, for placement without a mouse.
            if (cell != null) tipCell = cell;
            tipPiece = piece != null && !piece.m_repairPiece && !piece.m_removePiece ? piece : null;
            tip.gameObject.SetActive(tipPiece != null);
            if (tipPiece == null) { Preview.Hide(); return; }
            // Moved only when it is not already last, which avoids needless hierarchy changes.
            if (tip.GetSiblingIndex() != tip.parent.childCount - 1) tip.SetAsLastSibling();
            Place(force: true);
            var localization = Localization.instance;
            tipName.text = Cells.Name(piece);
            tipDesc.text = Comfort(piece) + (string.IsNullOrEmpty(piece.m_description) ? "" : localization.Localize(piece.m_description));
            // The source, and with the setting on the prefab name and sorting keys.
            var source = Merge.Source(piece);
            tipPrefab.gameObject.SetActive(Plugin.ShowPrefab.Value || source != null);
            // With both parts set, the line reads as source, then prefab name, then sorting keys,
            // each separated by a middle dot.
            tipPrefab.text = (source != null ? Plugin.T("Из: ", "From: ") + source : "")
                + (Plugin.ShowPrefab.Value
                    ? (source != null ? "  ·  " : "") + piece.gameObject.name + "  ·  "
                      + string.Join(", ", Sorting.Of(piece).Select(s => s.Key))
                    : "");
            bool modelBox = Plugin.TooltipModels.Value;
            tipModel.gameObject.SetActive(modelBox);
            tipIcon.gameObject.SetActive(!modelBox);
            tipIcon.sprite = piece.m_icon;
            // Preview.Texture is read after Show so the RawImage gets the current render.
            if (modelBox) { Preview.Show(piece); tipModel.texture = Preview.Texture; }
            else Preview.Hide();
            UpdateRequirements();
        }
        // The comfort line, with how its group counts.
        private static string Comfort(Piece piece)
        {
            if (piece.m_comfort <= 0) return "";
            var shown = Plugin.T("Уют", "Comfort") + " +" + piece.m_comfort;
            string how;
            string key = piece.m_comfortGroup.ToString();
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
                how = Plugin.T("без группы: каждая разная вещь в счёт", "no group: each kind counts");
            else
                how = (ComfortGroups.TryGetValue(key, out var pair)
                        ? Plugin.T(pair.ru, pair.en) : key.ToLowerInvariant())
                    + Plugin.T(": в счёт только лучшая вещь группы", ": only the best of the group counts");
            return "<color=#8BD16A>" + shown + "</color> <color=#9AA4AE>(" + how + ")</color>\n";
        }
        /// <summary>
        /// Keys are ComfortGroup names as ToString gives them.
        /// </summary>
        private static readonly Dictionary<string, (string ru, string en)> ComfortGroups =
            new Dictionary<string, (string, string)>
            {
                { "Fire", ("огонь", "fire") }, { "Bed", ("кровати", "beds") }, { "Banner", ("знамёна", "banners") },
                { "Chair", ("сиденья", "seats") }, { "Table", ("столы", "tables") },
                { "Carpet", ("ковры", "carpets") }, { "Lantern", ("фонари", "lanterns") },
                { "Decor", ("украшения", "decorations") }, { "Display", ("экспонаты", "displays") },
                { "Garland", ("гирлянды", "garlands") }, { "Leisure", ("досуг", "leisure") },
            };
        private static void UpdateRequirements()
        {
            var piece = tipPiece;
            var player = Player.m_localPlayer;
            if (piece == null || player == null || tipReqs == null ||
                Hud.instance == null || Hud.instance.m_requirementItems == null || Hud.instance.m_requirementItems.Length == 0) return;
            // Copies destroyed along with an old window are dropped from the pool first.
            reqItems.RemoveAll(g => g == null);
            // The station comes after the materials, when there is one.
            var need = piece.m_resources ?? Array.Empty<Piece.Requirement>();
            // Example: three resources and a station need four rows, and the fourth shows the
            // station.
            var wanted = need.Length + (piece.m_craftingStation != null ? 1 : 0);
            while (reqItems.Count < wanted)
            {
                var added = UnityEngine.Object.Instantiate(Hud.instance.m_requirementItems[0], tipReqs);
                added.name = "BuildMenu requirement";
                reqItems.Add(added);
            }
            // free tells SetupRequirement whether the piece's free-build key is the no-cost key.
            bool free = piece.FreeBuildKey() == GlobalKeys.NoBuildCost;
            for (int r = 0; r < reqItems.Count; r++)
            {
                var item = reqItems[r];
                if (r >= wanted) { item.SetActive(false); continue; }
                item.SetActive(true);
                if (r < need.Length)
                {
                    var res = need[r];
                    if (res == null || res.m_resItem == null ||
                        !InventoryGui.SetupRequirement(item.transform, res, player, free, 0, 1)) { item.SetActive(false); continue; }
                    var amount = item.transform.Find("res_amount").GetComponent<TMP_Text>();
                    int have = player.GetInventory().CountItems(res.m_resItem.m_itemData.m_shared.m_name, -1, true);
                    // Shows have/need, counting the inventory by the item's shared name. Holding 4
                    // of 10 gives "4/10".
                    amount.text = have + "/" + res.GetAmount(0);
                }
                else // the station row: icon and name from the station itself
                {
                    var station = piece.m_craftingStation;
                    item.transform.Find("res_icon").GetComponent<Image>().sprite = station.m_icon;
                    item.transform.Find("res_icon").GetComponent<Image>().color = Color.white;
                    item.transform.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(station.m_name);
                    var amount = item.transform.Find("res_amount").GetComponent<TMP_Text>();
                    // A white tick when a station of that name is in range of the player, and a
                    // red cross when none is.
                    bool near = CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) != null;
                    amount.text = near ? "✓" : "×";
                    amount.color = near ? Color.white : Color.red;
                }
            }
        }
        // Draws the window above the map and the status effects.
        private static void OverHud(BuildUi ui)
        {
            if (ui == null) return;
            var canvas = ui.GetComponent<Canvas>();
            if (canvas == null) canvas = ui.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // At least 450, and one above both the minimap's and the status effects' covering
            // orders.
            canvas.sortingOrder = Mathf.Max(450,
                Order(Minimap.instance != null && Minimap.instance.m_smallRoot != null ? Minimap.instance.m_smallRoot.transform : null) + 1,
                Order(Hud.instance != null ? Hud.instance.m_statusEffectListRoot : null) + 1);
            // A canvas with its own sorting needs its own raycaster to receive clicks.
            if (ui.GetComponent<GraphicRaycaster>() == null)
                ui.gameObject.AddComponent<GraphicRaycaster>();
            LightGrid(ui);
        }
        // Clips the piece grid with a RectMask2D instead of a Mask, on its own canvas.
        private static void LightGrid(BuildUi ui)
        {
            var container = ui.m_pieceButtonsContainer;
            var area = container != null ? container.parent as RectTransform : null;
            // Skipped once a RectMask2D is present, so later enables add nothing more.
            if (area == null || area.GetComponent<RectMask2D>() != null) return;
            var old = area.GetComponent<Mask>();
            // The old Mask is disabled and its image made clear instead of being removed.
            if (old != null) { old.enabled = false; var paper = area.GetComponent<Image>(); if (paper != null) paper.color = new Color(1, 1, 1, 0); }
            area.gameObject.AddComponent<RectMask2D>();
            area.gameObject.AddComponent<Canvas>();
            area.gameObject.AddComponent<GraphicRaycaster>();
        }
        // The sorting order covering everything from this transform up.
        private static int Order(Transform t)
        {
            // Walks up from the nearest canvas until one is a root or sets its own sorting, and
            // returns that order. It returns 0 when t is null or no canvas is found.
            for (var c = t != null ? t.GetComponentInParent<Canvas>() : null; c != null;
                 c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>() : null)
                if (c.isRootCanvas || c.overrideSorting) return c.sortingOrder;
            return 0;
        }
        // Open-cost trace: the time the game's opening took, then the next
        // three frames.
        internal static void Opened(double ms, string note)
        {
            openMs = ms;
            openNote = note;
            framesToTime = 3;
            frameMs.Clear();
        }

        private static void TimeFrame()
        {
            if (framesToTime <= 0) return;
            frameMs.Add(Time.unscaledDeltaTime * 1000);
            if (--framesToTime > 0) return;
            var frames = string.Join(" / ", frameMs.Select(f => f.ToString("0")));
            var line = $"open: {openMs:0} ms in the game's opening ({openNote}), then frames {frames} ms, {Cells.Pending} cells to fill in later ({Cells.Filled} filled, {Cells.FillClock.Elapsed.TotalMilliseconds:0} ms)";
            // Logged normally when the opening plus those frames reach 150 ms, for example 90 + 30
            // + 20 + 15 = 155. Otherwise it goes to debug only.
            if (openMs + frameMs.Sum() >= 150) Plugin.Log(line);
            else Plugin.Debug(line);
        }

        // Follows the window's open and close, and keeps it up to date while open.
        internal sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Counts down to the next requirements reread, every 0.25 s while a tooltip shows.
            /// </summary>
            private float reqTimer;
            private CanvasGroup gamePanel;
            private float nextHints;
            /// <summary>
            /// The hints this class hid, so the show pass brings back only those. It is static and
            /// shared by every Driver.
            /// </summary>
            private static readonly List<GameObject> hiddenHints = new List<GameObject>();
            // Key hints about placing, hidden while the window is open.
            private static readonly string[] Placing = { "altplace", "snap", "copy", "rotate" };

            private void OnEnable()
            {
                OverHud(GetComponent<BuildUi>());
                Build();
                SayAgainIfLanguageChanged();
                nextMapCheck = 0;
                materialsStale = true;
                RefreshMaterials();
                RefreshBar();
                ApplyGrid();
                GamePanel(false);
                // Set last, so the first Update refits the bar after this enable's layout changes.
                fittedWidth = -1;
            }

            private void OnDisable()
            {
                HideTip();
                GamePanel(true);
                PlacingHints(true);
            }

            private static void PlacingHints(bool show)
            {
                if (show)
                {
                    foreach (var hidden in hiddenHints)
                        if (hidden != null) hidden.SetActive(true);
                    hiddenHints.Clear();
                    return;
                }
                var hints = KeyHints.instance != null ? KeyHints.instance.m_buildHints : null;
                if (hints == null) return;
                foreach (Transform group in hints.transform)
                {
                    foreach (Transform hint in group)
                    {
                        var name = hint.name.ToLowerInvariant();
                        // Only active hints are recorded, so a hint the game had already hidden
                        // stays hidden when the others are restored.
                        if (hint.gameObject.activeSelf && Placing.Any(p => name.Contains(p)))
                        {
                            hint.gameObject.SetActive(false);
                            hiddenHints.Add(hint.gameObject);
                        }
                    }
                }
            }

            // The game's own selected-piece panel, faded out while ours is open.
            private void GamePanel(bool show)
            {
                // Found once under the build HUD's "SelectedInfo" and cached. A CanvasGroup is
                // added when missing, so alpha can hide the panel without deactivating it.
                if (gamePanel == null)
                {
                    var info = Hud.instance != null ? Hud.instance.m_buildHud.transform.Find("SelectedInfo") : null;
                    if (info == null) return;
                    gamePanel = info.GetComponent<CanvasGroup>();
                    if (gamePanel == null) gamePanel = info.gameObject.AddComponent<CanvasGroup>();
                }
                gamePanel.alpha = show ? 1 : 0;
            }

            private void Update()
            {
                TimeFrame();
                Cells.Update(Ui.m_pieceButtons, Ui.m_pieceButtonsContainer.parent as RectTransform);
                if (extendMode != null && Time.unscaledTime >= nextModeRead) RefreshMode();
                FitBarIfResized();
                // The placing hints are checked again every half second while the window is open.
                if (Time.unscaledTime >= nextHints)
                {
                    nextHints = Time.unscaledTime + 0.5f;
                    PlacingHints(false);
                }
                if (tipPiece != null)
                {
                    // Runs every frame, but Place itself skips moves of less than half a unit.
                    Place();
                    if (Plugin.TooltipModels.Value) Preview.Update(Time.unscaledDeltaTime);
                    if ((reqTimer -= Time.unscaledDeltaTime) <= 0)
                    {
                        reqTimer = 0.25f;
                        UpdateRequirements();
                    }
                }
            }
        }
    }
}
