using HarmonyLib;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace BuildMenu
{
    [HarmonyPatch(typeof(BuildUi), "Awake")]
    internal static class TreeTab
    {
        private static void Postfix(BuildUi __instance)
        {
            try
            {
                // Only list 0 is replaced, and only if the window has any lists.
                if (!Plugin.Enabled.Value || __instance.m_pieceLists.Count == 0) return;
                // Swap the vanilla "Build" list in place so the existing tab button keeps working.
                __instance.m_pieceLists[0] = new TreeList(__instance.m_pieceLists[0].DisplayName);
                // An exception is logged rather than thrown, so the vanilla window still works.
                Window.Attach(__instance);
            }
            catch (System.Exception e) { Plugin.Warn("build window: " + e); }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
    internal static class OpenTiming
    {
        private static readonly Stopwatch clock = new Stopwatch();
        internal static int Buttons;

        private static void Prefix()
        {
            if (!Plugin.Enabled.Value) return;
            // Counters are cleared before the vanilla open runs, so the report covers this opening
            // alone.
            Cells.SetupClock.Reset(); Cells.FillClock.Reset();
            Cells.SetUp = 0; Cells.Filled = 0;
            Tags.Clock.Reset();
            TreeList.Clock.Reset();
            Sorting.Read = 0;
            clock.Restart();
        }

        private static void Postfix(BuildUi __instance)
        {
            if (!Plugin.Enabled.Value) return;
            clock.Stop();
            // Read after the vanilla open has built the buttons.
            Buttons = __instance.m_pieceButtons.Count;
            Window.Opened(clock.Elapsed.TotalMilliseconds,
                Buttons + " cells (" + Cells.SetUp + " set up, " + Cells.SetupClock.Elapsed.TotalMilliseconds.ToString("0")
                + " ms), tags " + Tags.Clock.Elapsed.TotalMilliseconds.ToString("0") + " ms, "
                + "tree " + TreeList.Clock.Elapsed.TotalMilliseconds.ToString("0") + " ms (" + Sorting.Read + " pieces read)");
        }
    }

    // Decorates the tag row's "show all" button after the tag buttons are rebuilt.
    [HarmonyPatch(typeof(BuildUi), "UpdateTagButtons")]
    internal static class ShowAllCount
    {
        private static void Postfix(BuildUi __instance)
        {
            if (!Plugin.Enabled.Value) return;
            try { Tags.Decorate(__instance.m_showAllTagsButton); }
            catch (System.Exception e) { Plugin.Warn("show all: " + e.Message); }
        }
    }

    // The grid layout is reapplied every time the piece buttons are rebuilt.
    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    internal static class GridWidth
    {
        private static void Postfix()
        {
            if (Plugin.Enabled.Value) Window.ApplyGrid();
        }
    }

    // After a search, the material filter hides the pieces that don't pass it.
    [HarmonyPatch(typeof(BuildUi), "UpdateSearch")]
    internal static class MaterialFilter
    {
        private static void Postfix(BuildUi __instance)
        {
            if (!Plugin.Enabled.Value || !Materials.Active) return;
            bool hid = false;
            foreach (var cell in __instance.m_pieceButtons)
            {
                // Cells the search already hid stay hidden and are not re-tested.
                if (cell == null || !cell.gameObject.activeSelf) continue;
                if (Materials.Pass(cell.Piece)) continue;
                cell.gameObject.SetActive(false);
                hid = true;
            }
            // Navigation is rebuilt only when this pass hid something, so the selection skips
            // hidden cells.
            if (hid) __instance.ConfigureButtonNavigation();
        }
    }

    // Switching tabs resets the button selection, so the tooltip is withdrawn too.
    [HarmonyPatch(typeof(BuildUi), "SelectPieceList")]
    internal static class TabTip { private static void Postfix() { Window.HideTip(); } }

    // The piece tooltip follows the hovered cell, and leaves with the pointer.
    [HarmonyPatch(typeof(BuildUi), "OnHoverPiece")]
    internal static class HoverTip
    {
        private static void Postfix(BuildUiPieceButton button)
        {
            if (Plugin.Enabled.Value) Window.Hover(button != null ? button.Piece : null, button != null ? (UnityEngine.RectTransform)button.transform : null);
        }
    }

    // Selecting a group tag opens that group and closes the others; selecting
    // the open group again closes it. The tag buttons are then rebuilt.
    [HarmonyPatch(typeof(BuildUi), "OnSelectTag")]
    internal static class GroupToggle
    {
        /// <summary>
        /// Set while the Postfix rebuilds the tag buttons. Any OnSelectTag reached during that
        /// rebuild leaves the open groups and the tooltip alone.
        /// </summary>
        private static bool rebuilding;

        private static void Prefix(BuildUi __instance, int tagId)
        {
            if (rebuilding || !(__instance.m_pieceLists[__instance.m_currentPieceList] is TreeList)) return;
            if (!TreeList.IsGroup(tagId)) return;
            Group group = TreeList.GroupOf(tagId);
            if (group == null) return;
            // Selecting the current group while it is open closes it. Returning here skips the
            // Clear below.
            if (__instance.m_currentTagId == tagId && TreeList.Open.Contains(group.Key))
            {
                TreeList.Open.Remove(group.Key);
                return;
            }
            // At most one group is open at a time.
            TreeList.Open.Clear();
            TreeList.Open.Add(group.Key);
        }

        private static void Postfix(BuildUi __instance, int tagId)
        {
            if (!rebuilding) Window.HideTip();
            if (rebuilding || !(__instance.m_pieceLists[__instance.m_currentPieceList] is TreeList)) return;
            if (!TreeList.IsGroup(tagId)) return;
            rebuilding = true;
            try { __instance.UpdateTagButtons(true); }
            finally { rebuilding = false; }
        }
    }
}
