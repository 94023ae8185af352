using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BuildMenu
{
    /// <summary>Adds a caption, a section badge and a rendered model to each build menu cell.
    /// Setup only fits the icon and registers the cell; the filling is deferred and spread over frames,
    /// visible cells first, and each value is assigned only when it changed.</summary>
    internal static class Cells
    {
        private const float Pad = 4f;          // between the icon and the cell edge
        private const float Badge = 20f;       // badge size in the top-left corner
        /// <summary>
        /// Diagnostic counters; never reset, not even by Reset.
        /// </summary>
        internal static int SetUp, Filled;     // counted since startup
        private const double BudgetMs = 2;     // per scan, for rendering models
        private const double FillBudgetMs = 1.5;

        /// <summary>
        /// Buttons are reused for other pieces, so a Look records which piece it was last filled
        /// for.
        /// </summary>
        private static readonly Dictionary<BuildUiPieceButton, Look> looks = new Dictionary<BuildUiPieceButton, Look>();
        private static readonly List<BuildUiPieceButton> pending = new List<BuildUiPieceButton>();
        private static float nextScan;
        internal static readonly Stopwatch SetupClock = new Stopwatch();
        internal static readonly Stopwatch FillClock = new Stopwatch();

        private static readonly Color Selected = new Color(1f, 0.62f, 0.22f);

        /// <summary>The piece's localized name; failing that, the name of a sibling piece with its digits, or the prefab name.</summary>
        internal static string Name(Piece piece)
        {
            var loc = Localization.instance;
            string raw = piece.m_name ?? "";
            string name = raw.Length > 0 ? loc.Localize(raw) ?? "" : "";
            // Text starting with "[" means the localization has no entry.
            if (name.Length > 0 && !name.StartsWith("[")) return name;

            // A name ending in digits may share its text with a sibling ending in other digits:
            // borrow that text and put our own digits back in.
            int edge = raw.Length;
            while (edge > 0 && char.IsDigit(raw[edge - 1])) edge--;
            if (edge < raw.Length)
            {
                string stem = raw.Substring(0, edge).TrimEnd('_');
                string level = raw.Substring(edge);
                foreach (string other in new[] { "26", "45", "67" })
                {
                    if (other == level) continue;
                    foreach (string alt in new[] { stem + other, stem + "_" + other })
                    {
                        string s = loc.Localize(alt);
                        if (!s.StartsWith("[") && s.Contains(other)) return s.Replace(other, level);
                    }
                }
            }

            string fallback = Utils.GetPrefabName(piece.gameObject).Replace('_', ' ').Trim();
            // An empty prefab name falls back to whatever the localization gave, possibly "" or
            // "[..."; the first letter is upper-cased.
            return fallback.Length > 0 ? char.ToUpperInvariant(fallback[0]) + fallback.Substring(1) : name;
        }

        /// <summary>Fits the icon and the button colours, and registers the cell to be filled on a later frame.</summary>
        internal static void Decorate(BuildUiPieceButton button)
        {
            Piece piece = button.Piece;
            if (piece == null) return;
            SetupClock.Start();
            // The clock stops even when setup throws; the exception still reaches CellHook.
            try { SetupBody(button, piece); } finally { SetupClock.Stop(); }
        }

        private static void SetupBody(BuildUiPieceButton button, Piece piece)
        {
            float cell = Plugin.CellSizes[Plugin.CellStep.Value];
            var rt = (RectTransform)button.m_icon.transform;
            // Special buttons return before registration, so they never get a caption, badge or
            // model.
            if (button.transform.parent == Window.Ui?.m_specialButtonsContainer)
            {
                // Special buttons: the icon fills the button with a margin, and nothing else is added.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.offsetMin = new Vector2(6f, 6f); rt.offsetMax = new Vector2(-6f, -6f);
                return;
            }
            else if (rt.parent == button.transform)
            {
                // The icon sits at the top of the cell, leaving room for the caption below.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // For example, a cell of 84 gives a 76 × 76 icon, 4 from the top edge.
                rt.sizeDelta = new Vector2(cell - 2 * Pad, cell - 2 * Pad);
                rt.anchoredPosition = new Vector2(0f, -Pad);
            }

            var uiButton = button.GetComponent<Button>();
            // The selected colour marks buttons already recoloured, so the colour block is not
            // reassigned on every setup.
            if (uiButton != null && uiButton.colors.selectedColor != Selected)
            {
                var colors = uiButton.colors;
                colors.highlightedColor = new Color(1f, 0.78f, 0.5f);
                colors.selectedColor = Selected;
                colors.pressedColor = new Color(1f, 0.55f, 0.15f);
                uiButton.colors = colors;
            }

            if (!looks.TryGetValue(button, out var look)) looks[button] = look = new Look();
            if (look.Piece != piece)
            {
                // The button now shows another piece: the old caption, badge and model are hidden.
                // This way the plain icon shows until the new fill.
                if (look.Caption != null) look.Caption.gameObject.SetActive(false);
                if (look.Badge != null) look.Badge.gameObject.SetActive(false);
                if (look.Still != null)
                {
                    look.Still.texture = null;
                    Show(button, look.Still);
                }
            }
            look.Piece = piece;
            look.Done = false;
            look.Frame = Time.frameCount;    // filled no earlier than the next frame
            // A button is listed once, even when Setup runs on it several times before it is
            // filled.
            if (!pending.Contains(button)) pending.Add(button);
            SetUp++;
        }

        /// <summary>Caption, badge and model for a registered cell, each assigned only when its value changed.</summary>
        private static void Fill(BuildUiPieceButton button, Look look)
        {
            Piece piece = look.Piece;
            float cell = Plugin.CellSizes[Plugin.CellStep.Value];
            bool show = Plugin.Captions.Value;
            var rt = (RectTransform)button.m_icon.transform;

            // Repair and remove build nothing and get no caption, badge or model.
            bool service = piece.m_repairPiece || piece.m_removePiece;
            bool captionOn = show && !service;
            TMP_Text caption = look.Caption;
            if (captionOn && caption == null)
            {
                caption = Window.Text(button.transform, "BuildMenu caption", 13f, TextAlignmentOptions.Top, new Color(0.93f, 0.9f, 0.84f));
                caption.textWrappingMode = TextWrappingModes.Normal;
                caption.overflowMode = TextOverflowModes.Ellipsis;
                caption.lineSpacing = -18f;
                var captionRt = (RectTransform)caption.transform;
                captionRt.anchorMin = new Vector2(0f, 0f);
                captionRt.anchorMax = new Vector2(1f, 0f);
                captionRt.pivot = new Vector2(0.5f, 0f);
                // Anchors stretch across the cell, so -Pad leaves the caption 4 narrower than the
                // cell and 32 high.
                captionRt.sizeDelta = new Vector2(-Pad, 32f);
                captionRt.anchoredPosition = new Vector2(0f, Pad / 2);
                look.Caption = caption;
            }
            if (caption != null)
            {
                if (captionOn)
                {
                    float size = cell >= 84 ? 14f : 12.5f;
                    if (caption.fontSize != size) caption.fontSize = size;
                    string text = Name(piece);
                    if (caption.text != text) caption.text = text; // assigning rebuilds the layout even when unchanged
                }
                if (caption.gameObject.activeSelf != captionOn) caption.gameObject.SetActive(captionOn);
            }

            // The subsection the piece sorts into; service pieces have none.
            Sub main = service ? null : Sorting.Main(piece);
            bool badgeOn = Plugin.Badges.Value && main != null;
            if (badgeOn && look.Badge == null)
            {
                var go = new GameObject("BuildMenu badge", typeof(RectTransform));
                go.transform.SetParent(button.transform, false);
                var badgeRt = (RectTransform)go.transform;
                badgeRt.pivot = new Vector2(0f, 1f);
                badgeRt.anchorMin = badgeRt.anchorMax = new Vector2(0f, 1f);
                badgeRt.anchoredPosition = new Vector2(3f, -3f);
                badgeRt.sizeDelta = new Vector2(Badge, Badge);
                look.BadgeImage = go.AddComponent<Image>();
                look.BadgeImage.raycastTarget = false;
                look.Letter = Window.Text(go.transform, "letter", 13f, TextAlignmentOptions.Center, new Color(1f, 0.85f, 0.55f));
                look.Letter.fontStyle = FontStyles.Bold;
                var letterRt = (RectTransform)look.Letter.transform;
                letterRt.anchorMin = Vector2.zero; letterRt.anchorMax = Vector2.one;
                letterRt.offsetMin = letterRt.offsetMax = Vector2.zero;
                look.Badge = go.transform;
            }
            if (look.Badge != null)
            {
                if (badgeOn)
                {
                    var sprite = Icons.For(main.Key);
                    look.BadgeImage.sprite = sprite;
                    // Without a sprite the badge is a dark translucent square carrying the
                    // section's first letter.
                    look.BadgeImage.color = sprite != null ? Color.white : new Color(0f, 0f, 0f, 0.55f);
                    bool letter = sprite == null;
                    if (look.Letter.gameObject.activeSelf != letter) look.Letter.gameObject.SetActive(letter);
                    if (letter)
                    {
                        string first = main.Name(Plugin.Russian).Substring(0, 1).ToUpperInvariant();
                        if (look.Letter.text != first) look.Letter.text = first;
                    }
                    // Kept as the last child so it draws above the icon and the model.
                    if (look.Badge.GetSiblingIndex() != button.transform.childCount - 1) look.Badge.SetAsLastSibling();
                }
                if (look.Badge.gameObject.activeSelf != badgeOn) look.Badge.gameObject.SetActive(badgeOn);
            }

            // The rendered model, from the cache when there is one; the rest are drawn as they come into view.
            RawImage still = look.Still;
            bool previewOn = Plugin.GridModels.Value && main != null;
            if (previewOn && still == null)
            {
                var go = new GameObject("BuildMenu still", typeof(RectTransform));
                go.transform.SetParent(button.transform, false);
                still = go.AddComponent<RawImage>();
                still.raycastTarget = false;
                // Placed right after the icon so the model draws over it but under the caption and
                // badge.
                go.transform.SetSiblingIndex(rt.GetSiblingIndex() + 1);
                look.Still = still;
            }
            if (still != null)
            {
                var stillRt = (RectTransform)still.transform;
                // The rect is copied from the icon on every fill, so a changed cell size carries
                // over.
                stillRt.anchorMin = rt.anchorMin; stillRt.anchorMax = rt.anchorMax;
                stillRt.pivot = rt.pivot; stillRt.sizeDelta = rt.sizeDelta; stillRt.anchoredPosition = rt.anchoredPosition;
                if (still.gameObject.activeSelf != previewOn) still.gameObject.SetActive(previewOn);
                // A cache miss leaves no texture, and the icon shows until Update renders the
                // model.
                still.texture = previewOn ? Preview.Cached(piece) : null;
                nextScan = 0; // freshly visible models are judged on the next frame
            }
            Show(button, still);

            look.Done = true;
            Filled++;
        }

        private static void Show(BuildUiPieceButton button, RawImage still)
        {
            // The model replaces the icon only when active and textured; otherwise the icon stays
            // visible.
            bool model = still != null && still.gameObject.activeSelf && still.texture != null;
            if (still != null) still.enabled = model;
            button.m_icon.enabled = !model;
        }

        internal static void Update(List<BuildUiPieceButton> buttons, RectTransform viewport)
        {
            if (pending.Count > 0) FillPending(viewport);

            // Scans run every 0.15 s; after a scan that ran out of budget, the next one runs on
            // the next frame.
            if (!Plugin.GridModels.Value || Time.unscaledTime < nextScan) return;
            Rect view = WorldRect(viewport);
            bool busy = false;
            int drawn = 0;
            clock.Restart();
            foreach (var button in buttons)
            {
                if (button == null || button.Piece == null || !button.gameObject.activeInHierarchy) continue;
                if (!looks.TryGetValue(button, out var look)) continue;
                if (!look.Done) continue;            // unfilled buttons keep their icon until the fill gets there
                RawImage img = look.Still;
                if (img == null || !img.gameObject.activeSelf) continue;
                if (img.texture == null && view.Overlaps(WorldRect((RectTransform)button.transform)))
                {
                    // A still costs a render, so one per scan and more only within the budget.
                    // Everything else already visible retries on the next scan.
                    if (drawn == 0 || clock.Elapsed.TotalMilliseconds < BudgetMs)
                    {
                        img.texture = Preview.Still(button.Piece, 128);
                        drawn++;
                    }
                    else busy = true;
                }
                Show(button, img);
                // Follows the icon's tint: any non-white icon colour greys and dims the model.
                img.color = button.m_icon.color == Color.white ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.8f);
            }
            nextScan = Time.unscaledTime + (busy ? 0f : 0.15f);
        }

        /// <summary>Fills the registered cells in view first, then the others within a time budget per frame.</summary>
        private static void FillPending(RectTransform viewport)
        {
            FillClock.Start();
            try
            {
                int frame = Time.frameCount;
                Rect view = WorldRect(viewport);
                // Runs backwards so RemoveAt does not shift entries still to be visited.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var button = pending[i];
                    // Drops destroyed buttons, forgotten or finished looks and buttons without a
                    // piece.
                    if (button == null || !looks.TryGetValue(button, out var l) || l.Done || button.Piece == null) { pending.RemoveAt(i); continue; }
                    // Visible cells are all filled this frame, with no time limit.
                    if (l.Frame < frame && button.gameObject.activeInHierarchy && view.Overlaps(WorldRect((RectTransform)button.transform)))
                    {
                        Fill(button, l);
                        pending.RemoveAt(i);
                    }
                }
                clock.Restart();
                // The budget is checked before each fill, so at least one fill runs even when it
                // alone exceeds 1.5 ms.
                for (int i = pending.Count - 1; i >= 0 && clock.Elapsed.TotalMilliseconds < FillBudgetMs; i--)
                {
                    var button = pending[i];
                    if (button == null || !looks.TryGetValue(button, out var l) || l.Done || button.Piece == null) { pending.RemoveAt(i); continue; }
                    if (l.Frame >= frame) continue; // registered this frame: filled on a later one
                    Fill(button, l);
                    pending.RemoveAt(i);
                }
            }
            finally { FillClock.Stop(); }
        }

        internal static int Pending { get { return pending.Count; } }

        /// <summary>
        /// Forgets every cell; a button comes back only on its next Setup.
        /// </summary>
        internal static void Reset() { looks.Clear(); pending.Clear(); }

        /// <summary>
        /// Shared by Update and FillPending. They run one after the other, and each restarts the
        /// clock before use.
        /// </summary>
        private static readonly Stopwatch clock = new Stopwatch();
        private static readonly Vector3[] corners = new Vector3[4];
        private static Rect WorldRect(RectTransform rt)
        {
            rt.GetWorldCorners(corners);
            // Corner 0 is bottom-left and corner 2 is top-right.
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        private sealed class Look
        {
            public Piece Piece;
            public TMP_Text Caption;
            public Transform Badge;
            public Image BadgeImage;
            public TMP_Text Letter;
            public RawImage Still;
            public bool Done;
            public int Frame;
        }
    }

    /// <summary>Registers each cell as the build menu sets it up.</summary>
    [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.Setup))]
    internal static class CellHook
    {
        private static void Postfix(BuildUiPieceButton __instance)
        {
            // Errors are logged, not thrown into the game's Setup, so one failing cell leaves the
            // rest of the menu alone.
            if (!Plugin.Enabled.Value) return;
            try { Cells.Decorate(__instance); }
            catch (Exception e) { Plugin.Warn("cell: " + e.Message); }
        }
    }
}
