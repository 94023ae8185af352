using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace BuildMenu
{
    /// <summary>Dresses the tag buttons of the tree: the section's icon, a group's arrow, a subsection's indent,
    /// and the count of all pieces on the show-all button. Buttons are reused across lists, so each pass also
    /// takes these off a button that no longer shows a tree tag.</summary>
    internal static class Tags
    {
        private const float Icon = 26f;
        private const float Indent = 24f;
        internal static readonly Stopwatch Clock = new Stopwatch();

        internal static void Decorate(BuildUiTagButton button)
        {
            if (button == null) return;
            Clock.Start();
            try { Body(button); } finally { Clock.Stop(); }
        }

        private static void Body(BuildUiTagButton button)
        {
            var ui = Window.Ui;
            bool tree = ui != null && ui.m_pieceLists[ui.m_currentPieceList] is TreeList;
            int id = button.m_tagId;
            if (tree && id == -1)
            {
                // The count replaces the one a former pass appended.
                string text = button.m_label.text;
                int cut = text.LastIndexOf(" (", StringComparison.Ordinal);
                if (cut > 0 && text.EndsWith(")")) text = text.Substring(0, cut);
                button.m_label.text = text + " (" + TreeList.Pieces(Player.m_localPlayer != null ? Player.m_localPlayer.m_buildPieces : null).Count + ")";
            }
            Group group = tree ? TreeList.GroupOf(id) : null;
            Sub sub = tree && group == null ? TreeList.SubOf(id) : null;
            Sprite sprite = group != null || sub != null ? Icons.For(group != null ? group.Key : sub.Key) : null;

            float left = sub != null ? Indent : 0f;
            var icon = Part(button, "BuildMenu icon", sprite != null);
            if (sprite != null)
            {
                icon.sprite = sprite;
                var rt = icon.rectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(left + 6f, 0f);
                rt.sizeDelta = new Vector2(Icon, Icon);
                left += Icon + 10f;
            }
            var arrow = Part(button, "BuildMenu arrow", group != null);
            if (group != null)
            {
                arrow.sprite = Window.Arrow(TreeList.Open.Contains(group.Key));
                var rt = arrow.rectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0.5f);
                rt.anchoredPosition = new Vector2(-8f, 0f);
                rt.sizeDelta = new Vector2(16f, 16f);
            }
            // The label starts past the indent and the icon.
            var label = button.m_label.rectTransform;
            if (label.offsetMin.x != left) label.offsetMin = new Vector2(left, label.offsetMin.y);
        }

        // Our image on the button, made on first need and shown only while wanted.
        private static Image Part(BuildUiTagButton button, string name, bool wanted)
        {
            var found = button.transform.Find(name);
            if (found == null && !wanted) return null;
            if (found == null)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(button.transform, false);
                go.AddComponent<Image>().raycastTarget = false;
                found = go.transform;
            }
            if (found.gameObject.activeSelf != wanted) found.gameObject.SetActive(wanted);
            return found.GetComponent<Image>();
        }
    }

    /// <summary>Decorates each tag button as the build menu sets it up.</summary>
    [HarmonyPatch(typeof(BuildUiTagButton), nameof(BuildUiTagButton.Setup))]
    internal static class TagHook
    {
        private static void Postfix(BuildUiTagButton __instance)
        {
            if (!Plugin.Enabled.Value) return;
            try { Tags.Decorate(__instance); }
            catch (Exception e) { Plugin.Warn("tag: " + e.Message); }
        }
    }
}
