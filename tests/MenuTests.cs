/*
 * Drives the build menu end to end through Game's Open, Restart and Run, which take text commands
 * such as "click", "set Section.Key value", "hover", "frames n" and "show" and return a text dump
 * of the menu. The asserts search that dump for lines starting "tag", "cell", "tip", "window" and
 * so on. Cells and Lines pick out the cell prefab names, or the lines with a given prefix. State
 * outlives a test, so tests that favourite a piece, unfold the material row or turn Enabled off
 * undo it at their end.
 */
using HarmonyLib;
using Xunit;
using static BuildMenu.Tests.Game;

namespace BuildMenu.Tests;

// One test for each thing the menu does, through the host's world and commands with the real patches.
public class MenuTests
{
    /// <summary>
    /// The Roofs group's cells in grid order; Assert.Equal compares the order too, not just
    /// membership.
    /// </summary>
    private static readonly string[] Roofs = { "wood_roof", "wood_roof_45", "wood_roof_icorner", "wood_roof_67" };

    [Fact]
    public void Start_LoadsBindsPatchesAndHonoursEnabledAndWindowSize()
    {
        Assert.Contains("[Info   :BuildMenu] BuildMenu 0.3.14", World.Started);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(BuildUi), "OpenBuildMenu")).Owners);
        // Even WindowSize preset 0 must give a sized window once 31 frames have run.
        Assert.Contains("window 1500x800 at -60,-15", Open("set General.WindowSize 0", "frames 31"));

        // With Enabled = false the tabs and the game's BuildingWorkbench tag still appear, but no
        // "bar scale" line is printed.
        var off = Restart("[General]\nEnabled = false\n", [], "open", "show");
        Assert.Contains("tabs: [Categories] Materials Recent Favourites", off);
        Assert.Contains("tag BuildingWorkbench", off);
        Assert.DoesNotContain("bar scale", off);
    }

    [Fact]
    public void Tree_OpensOneGroupAtATimeAndShowsItsPieces()
    {
        // A fresh open lists top groups folded (">") with no sub-tags. Selecting one stars it,
        // turns ">" into "v" and lists its sub-groups two spaces in.
        var shown = Open();
        Assert.Contains("tag Building icon woodwall >", shown);
        Assert.DoesNotContain("  tag", shown);
        shown = Run("tag Building", "show");
        Assert.Contains("tag *Building icon woodwall v", shown);
        Assert.Contains("  tag Roofs icon wood_roof", shown);
        Assert.Contains("woodwall", Cells(shown));
        // woodwall is a Building piece, but the workbench belongs under Crafting.
        Assert.DoesNotContain("piece_workbench", Cells(shown));
        Assert.Equal(Roofs, Cells(Run("tag Roofs", "show")));
        // A second click on Crafting folds it again but leaves it selected.
        shown = Run("tag Crafting", "tag Crafting", "show");
        Assert.Contains("tag *Crafting icon piece_workbench >", shown);
        Assert.DoesNotContain("  tag", shown);
        shown = Run("tag all", "show");
        // The count in the All caption must match the cells drawn, 52 in this world.
        Assert.Contains($"tag *All ({Cells(shown).Length})", shown);
        Assert.Equal(52, Cells(shown).Length);
    }

    [Fact]
    public void Sorting_ClassifiesReadsTheCategoriesFileAndIcons()
    {
        Open();
        // Sorting.Main gives each piece's main category key; these four hold with no overrides
        // file.
        Assert.Equal(new[] { "wall", "roof", "stations", "storage" },
            new[] { "woodwall", "wood_roof", "piece_workbench", "piece_chest_wood" }.Select(p => Sorting.Main(Piece(p)).Key));

        // A PNG named after a category key in the plugin's icons folder becomes that category's
        // icon.
        var icon = Path.Combine(Plugin.Folder, "icons", "roof.png");
        Directory.CreateDirectory(Path.GetDirectoryName(icon));
        File.Copy(Path.Combine(Data, "red.png"), icon, true);
        // woodwall is moved into roof, and wood_pole goes into a new Tests/Mine group; the blank
        // line and the line without "=" must be skipped, not break loading.
        File.AppendAllText(Sorting.OverridesPath, "woodwall = roof\nwood_pole = Tests/Mine\n\nno sign here\n");
        try
        {
            var shown = Open("tag Building", "tag Roofs");
            Assert.Contains("  tag *Roofs icon BuildMenu icon roof", shown);
            Assert.Contains("woodwall", Cells(shown));
            shown = Run("tag Tests", "show");
            Assert.Contains("  tag Mine", shown);
            // The new category has no icon, so its cells get a letter badge, here M for Mine.
            Assert.Contains("cell wood_pole \"Wood pole 2m\" badge letter M", shown);
        }
        finally { File.Delete(icon); File.Delete(Sorting.OverridesPath); }
        // Once the files are removed, woodwall falls back out of Roofs.
        Assert.DoesNotContain("woodwall", Cells(Open("tag Building", "tag Roofs")));
    }

    [Fact]
    public void Cells_CaptionsBadgesPresetsAndTicks()
    {
        var shown = Open();
        // By default a cell has a quoted caption, a category badge and the piece icon.
        Assert.Contains("cell woodwall \"Wood wall\" badge woodwall icon woodwall", shown);
        // "grid size#4" is the fourth size button: Presets[3] goes into CellStep and is starred in
        // the size row.
        shown = Run("click grid size#4", "show");
        Assert.Equal(Plugin.Presets[3], Plugin.CellStep.Value);
        Assert.Contains("size Grid size: " + string.Join(" ", Plugin.Presets.Select((p, n) => (n == 3 ? "*" : "") + p)), shown);
        // The "grid cells" line carries that preset's cell size plus 30 after an "x".
        Assert.Contains($"x{Plugin.CellSizes[Plugin.Presets[3]] + 30}", Lines(shown, "grid cells")[0]);
        // With captions and category icons off, only the piece icon is left in the cell line.
        shown = Run("click Captions", "click Category icon", "show");
        Assert.Contains("ticks Captions off, Category icon off, 3D in grid off", shown);
        Assert.Contains("cell woodwall icon woodwall", shown);
        Run("click 3D in grid");
        Assert.True(Plugin.Grid3D.Value);
    }

    [Fact]
    public void Stills_ShowInViewAreKeptAndFollowTheGroundSetting()
    {
        // With Models3D on, every cell line ends in a still named after its own prefab, and
        // exactly one still is taken per cell.
        var shown = Open("set Grid.Models3D true", "frames 3");
        Assert.All(Lines(shown, "cell "), l => Assert.EndsWith(" still BuildMenu still " + l.Split(' ')[1], l));
        int taken = Preview.StillCount;
        Assert.Equal(Cells(shown).Length, taken);
        // Reopening reuses the stills, so the count stays the same.
        Assert.Contains("still BuildMenu still woodwall", Run("close", "open", "frames 1", "show"));
        Assert.Equal(taken, Preview.StillCount);

        // Ground pieces from the Hoe keep flat icons until GroundModels3D is on as well. With both
        // settings off every still is dropped and the count reaches 0.
        Assert.EndsWith("icon mud_road", Lines(Run("tool Hoe", "frames 3", "show"), "cell mud_road")[0]);
        Assert.EndsWith("still BuildMenu still mud_road", Lines(Run("set Grid.GroundModels3D true", "frames 3", "show"), "cell mud_road")[0]);
        Assert.EndsWith("icon mud_road", Lines(Run("set Grid.Models3D false", "set Grid.GroundModels3D false", "show"), "cell mud_road")[0]);
        Assert.Equal(0, Preview.StillCount);
    }

    [Fact]
    public void Tooltip_ShowsNameComfortRequirementsPrefabAndModel()
    {
        // The hovered bed gets a tinted name, a comfort line with the group note, have/need
        // counts, a cross for the missing station and a 3D model turned -30.
        var shown = Open("hover bed");
        Assert.Contains("tip name Bed (RGBA(1.000, 0.720, 0.330, 1.000))", shown);
        Assert.Contains("tip desc <color=#8BD16A>Comfort +1</color> <color=#9AA4AE>(beds: only the best of the group counts)</color> / Made of Wood×8.", shown);
        Assert.Contains("tip req Wood 0/8", shown);
        Assert.Contains("tip req Workbench ×", shown);
        Assert.Contains("tip model BuildMenu preview turned -30", shown);
        // Giving 3 Wood and building a workbench updates the count to 3/8 and the cross to a tick.
        // ShowPrefab adds the prefab name and category.
        shown = Run("give Wood 3", "build piece_workbench", "set Tooltip.ShowPrefab true", "show");
        Assert.Contains("tip req Wood 3/8", shown);
        Assert.Contains("tip req Workbench ✓", shown);
        Assert.Contains("tip prefab bed  ·  furniture", shown);
        // Over 30 frames the model turns 12 further.
        Assert.Equal(Turned(shown) + 12, Turned(Run("frames 30", "show")));
        Assert.Contains("tip icon bed", Run("set Tooltip.Preview3D false", "show"));
        // Ground pieces keep a flat icon even with Preview3D on, until GroundPreview3D is on too.
        Assert.Contains("tip icon mud_road", Run("tool Hoe", "set Tooltip.Preview3D true", "hover mud_road", "show"));
        Assert.Contains("tip model", Run("set Tooltip.GroundPreview3D true", "show"));
        // Another piece shown within the same frame leaves one copy to be drawn.
        Preview.Show(Piece("woodwall"));
        // The model copies hang under the preview camera's parent, and only one of them may be
        // active.
        var rig = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Camera>().First().transform.parent;
        Assert.Single(rig.Cast<UnityEngine.Transform>(), t => t.name.StartsWith("model ") && t.gameObject.activeSelf);
        // Hovering nothing, or the repair piece, hides the tooltip.
        Assert.Contains("tip hidden", Run("hover -", "show"));
        Assert.Contains("tip hidden", Open("hover piece_repair"));
    }

    /// <summary>
    /// Parses the last word of the first "tip model" line, the model's current turn.
    /// </summary>
    private static int Turned(string shown) => int.Parse(Lines(shown, "tip model")[0].Split(' ').Last());

    [Fact]
    public void MaterialFilter_FamiliesItemsAndSearch()
    {
        // The Wood family keeps 38 of the 52 cells, and a search then narrows within that filter.
        var shown = Open("click Wood:");
        Assert.Contains("*Wood (Wood: everything of wood)", shown);
        Assert.Equal(38, Cells(shown).Length);
        Assert.Contains("woodwall", Cells(shown));
        Assert.DoesNotContain("stone_wall_1x1", Cells(shown));
        Assert.Equal(Cells(Run("search wall", "show")), new[] { "woodwall" });
        // Clearing the search and clicking Wood again lifts the filter, back to all 52.
        Assert.Equal(52, Cells(Run("search ", "click Wood:", "show")).Length);

        // "material#1" unfolds the row: the families first, then single items captioned "Name
        // (Family (". Picking the Stone item gives exactly these seven cells, in this order.
        shown = Run("click material#1", "show");
        Assert.Contains("material row Wood (Wood: everything of wood) Stone (Stone: everything of stone) Iron (Metal: everything of metal) Wood (Wood (", shown);
        shown = Run("click Stone (", "show");
        Assert.Equal(new[] { "smelter", "charcoal_kiln", "stone_slab", "stone_wall_1x1", "glass_window", "stone_arch", "portal_stone" }, Cells(shown));
        Assert.Contains("*Stone (Stone (", shown);
        Run("click material#1"); // folded again, as the next test's fresh start has it
    }

    [Fact]
    public void RecentAndFavourites_ShowListsTwoAndThree()
    {
        Open();
        // Recent hides the tabs, shows list 2 with the latest build first and stars Recent in the
        // right-hand switch.
        var shown = Run("build woodwall", "fav bed", "click Recent", "show");
        Assert.Contains("tabs hidden, list 2 Recent", shown);
        Assert.Equal("woodwall", Cells(shown)[0]);
        Assert.Contains("right *Recent Favourites", shown);
        Assert.Equal(new[] { "bed" }, Cells(Run("click Favourites", "show")));
        // Clicking the active Favourites again returns to list 0, Categories, with neither switch
        // starred.
        shown = Run("click Favourites", "show");
        Assert.Contains("list 0 Categories", shown);
        Assert.Contains("right Recent Favourites", shown);
        // Unfavouring bed puts the list back for later tests.
        Run("fav bed");
    }

    [Fact]
    public void MergeTools_JoinTheHammerUnderOtherToolsAndLeave()
    {
        // There is no Hoe key under Merge tools, so the indexer throws.
        Assert.Throws<KeyNotFoundException>(() => Plugin.Cfg["Merge tools", "Hoe"]);
        // Merging RuneHammer adds an Other tools group with the hammer icon, and its pieces name
        // their source in the tooltip. Turning it off removes both.
        var shown = Open("set Merge tools.RuneHammer true");
        Assert.Contains("tag Other tools icon Hammer >", shown);
        Assert.Contains("rune_wall", Cells(shown));
        Assert.Contains("tip prefab From: (unknown mod) (RuneHammer)", Run("hover rune_wall", "show"));
        shown = Run("set Merge tools.RuneHammer false", "show");
        Assert.DoesNotContain("Other tools", shown);
        Assert.DoesNotContain("rune_wall", Cells(shown));
    }

    [Fact]
    public void Language_FollowsTheGame()
    {
        // The group names, captions, tooltip, station, size row and right-hand switch all follow
        // the game language after a reopen, and switching back restores English.
        var shown = Open("lang Russian", "close", "open", "hover woodwall");
        Assert.Contains("tag Строительство icon woodwall >", shown);
        Assert.Contains("cell woodwall \"Деревянная стена\"", shown);
        Assert.Contains("tip name Деревянная стена", shown);
        Assert.Contains("tip req Верстак", shown);
        Assert.Contains("size Размер сетки:", shown);
        Assert.Contains("right Недавнее Избранное", shown);
        Assert.Contains("right Recent Favourites", Run("lang English", "close", "open", "show"));
    }

    [Fact]
    public void Settings_RedrawAtOnceExceptAdvancedAndEnabled()
    {
        Open();
        // A CellSize change redraws at once, here to 158-wide cells.
        Assert.EndsWith("x158", Lines(Run("set Grid.CellSize 6", "show"), "grid cells")[0]);
        // Cells.SetUp counts grid set-ups, and changing DebugLog or Enabled must not add one.
        int setUp = Cells.SetUp;
        Run("set Advanced.DebugLog true", "set General.Enabled false");
        Assert.Equal(setUp, Cells.SetUp);
        Run("set General.Enabled true");
    }

    [Fact]
    public void OpenTrace_LogsAfterThreeFrames()
    {
        // Without DebugLog no "open:" trace is logged.
        Assert.DoesNotContain("open:", Open("frames 3"));
        Open("set Advanced.DebugLog true", "close");
        // The trace is not ready one frame after opening. It comes on a later frame with the
        // opening time, cell count and three frame times.
        Assert.DoesNotContain("open:", Run("open", "frames 1"));
        Assert.Matches(@"open: \d+ ms in the game's opening \(\d+ cells .*\), then frames \d+ / \d+ / \d+ ms", Run("frames 1"));
    }

    [Fact]
    public void BuildExtend_HelpAndModeButtons()
    {
        var shown = Open();
        // The mode button is captioned with Api.ModeLabel, and clicking it changes the label,
        // which the caption follows.
        Assert.Contains("? (BuildExtend: keys and modes)", shown);
        var label = BuildExtend.Api.ModeLabel;
        Assert.Contains($"{label} (Placing mode: {label}", shown);
        Run("click " + label);
        Assert.NotEqual(label, BuildExtend.Api.ModeLabel);
        Assert.Contains($"{BuildExtend.Api.ModeLabel} (Placing mode: {BuildExtend.Api.ModeLabel}", Run("show"));
    }

    [Fact]
    public void Housekeeping_ClearOfTheMapHintsAndPanel()
    {
        // After 30 frames the window settles at 1630x960, and the bar is scaled below 1.
        var shown = Open("frames 30");
        Assert.Contains("window 1630x960 at -125,-15", shown);
        Assert.True(float.Parse(Lines(shown, "bar scale ")[0].Split(' ')[2].TrimEnd(','), System.Globalization.CultureInfo.InvariantCulture) < 1);
        // While the menu is open only Place and Remove hints stay visible, and the selected-piece
        // panel is faded out.
        Assert.Contains("hints Place Remove, hidden AltPlace Snap Copy Rotate, selected panel 0", shown);
        // Closing must bring every hint back and restore the panel's alpha to 1.
        Run("close");
        Assert.All(KeyHints.instance.m_buildHints.GetComponentsInChildren<TMPro.TMP_Text>(true), h => Assert.True(h.gameObject.activeSelf));
        Assert.Equal(1, Hud.instance.m_buildHud.transform.Find("SelectedInfo").GetComponent<UnityEngine.CanvasGroup>().alpha);
    }

    [Fact]
    public void Facts_ReadGivesBackTheRow()
    {
        // Each stored row is re-read with Russian names. NameEn is then set by hand so that the
        // TSV can be compared with the row whole.
        foreach (var (facts, row) in World.Rows)
        {
            var read = FactsReader.Read(Piece(facts.Prefab), facts.Tool, t => In("Russian", t));
            read.NameEn = In("English", facts.Token);
            Assert.Equal(row, read.ToTsv());
        }
    }
}
