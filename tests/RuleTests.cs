/*
 * Checks the rules under the menu's sorting and filtering by calling Catalog, Sorting, Materials,
 * PieceFacts, Ground, Merge and Cells directly, mostly on hand-made pieces rather than through the
 * menu. Facts, Made and Need build the minimal inputs those calls read. Tests that change the
 * categories file, the material choice or a tool's table put it back in a finally.
 */
using UnityEngine;
using Xunit;
using static BuildMenu.Tests.Game;

namespace BuildMenu.Tests;

// The rules the menu rests on, one test a part, with the branches that decide between them.
public class RuleTests
{
    /// <summary>
    /// Prefab is always rule_piece, and unset sizes stay 0.
    /// </summary>
    private static PieceFacts Facts(string components, string usage, string name, float x = 0, float y = 0, float z = 0) =>
        new() { Prefab = "rule_piece", Components = components, Usage = usage, NameEn = name, SizeX = x, SizeY = y, SizeZ = z };

    /// <summary>
    /// Rows trace the order. TeleportWorld beats Container. Vagon has no rule, so usage decides. A
    /// CookingStation goes by its name, and a Furniture usage outranks Smelter. Roof usage beats
    /// the name, and a name's first match wins. For Building, the bounds decide: 0.4×2×0.4 is beam,
    /// 2×0.2×2 floor, 0.2×1.2×1 wall and a 1 m cube other. Empty input gives misc.
    /// </summary>
    [Theory]
    [InlineData("TeleportWorld|Container", "", "", 0, 0, 0, "portal")]
    [InlineData("Vagon", "Defense", "", 0, 0, 0, "defense")]
    [InlineData("Container|Incinerator", "", "", 0, 0, 0, "smelting")]
    [InlineData("CookingStation", "", "Forge", 0, 0, 0, "smelting")]
    [InlineData("CookingStation", "", "Hearth", 0, 0, 0, "kitchen")]
    [InlineData("StationExtension|CraftingStation", "", "", 0, 0, 0, "upgrades")]
    [InlineData("Smelter", "Furniture", "", 0, 0, 0, "furniture")]
    [InlineData("", "Stacks", "Log wall stack", 0, 0, 0, "decor")]
    [InlineData("", "Decor|Wall", "Ornament", 0, 0, 0, "wall")]
    [InlineData("", "Roof", "Stone floor", 0, 0, 0, "roof")]
    [InlineData("", "", "Wall roof", 0, 0, 0, "wall")]
    [InlineData("", "Building", "Thing", 0.4f, 2, 0.4f, "beam")]
    [InlineData("", "Building", "Thing", 2, 0.2f, 2, "floor")]
    [InlineData("", "Building", "Thing", 0.2f, 1.2f, 1, "wall")]
    [InlineData("", "Building", "Thing", 1, 1, 1, "other")]
    [InlineData("", "", "", 0, 0, 0, "misc")]
    public void Classify_FirstRuleWinsThenKindThenBounds(string components, string usage, string name, float x, float y, float z, string key)
    {
        Assert.Equal(key, Catalog.Classify(Facts(components, usage, name, x, y, z))[0]);
    }

    [Fact]
    public void FindOrCreate_KeyNamesGroupsAndBlank()
    {
        // Keys match after trimming and ignoring case, and by Russian name. After a slash, a known
        // key is found, a Russian group name maps to building, and a blank group goes to misc.
        var roof = Catalog.Find("roof");
        Assert.Same(roof, Catalog.FindOrCreate(" ROOF "));
        Assert.Same(roof, Catalog.FindOrCreate("крыши"));
        Assert.Same(Catalog.Find("floor"), Catalog.FindOrCreate("Interior/floor"));
        Assert.Equal("building", Catalog.FindOrCreate("Строительство/Rule bridges").Group.Key);
        Assert.Equal("misc", Catalog.FindOrCreate("/Rule odd").Group.Key);
        var made = Catalog.FindOrCreate("Rule group/Rule thing");
        // A new group uses its text as both key and English name, and the new category keeps its
        // name in Ru.
        Assert.Equal(("Rule group", "Rule group", "Rule thing"), (made.Group.Key, made.Group.En, made.Ru));
        Assert.Contains(made.Group, Catalog.Groups);
        // Blank input creates nothing.
        Assert.Null(Catalog.FindOrCreate("  "));
    }

    /// <summary>
    /// A bare Piece whose GameObject name is what Sorting matches against, with whatever
    /// requirements are given.
    /// </summary>
    private static Piece Made(string name, params Piece.Requirement[] resources)
    {
        var piece = new GameObject(name).AddComponent<Piece>();
        piece.m_resources = resources;
        return piece;
    }

    /// <summary>
    /// A requirement whose item is an ItemDrop on a GameObject named after the item.
    /// </summary>
    private static Piece.Requirement Need(string item, int amount) =>
        new() { m_resItem = new GameObject(item).AddComponent<ItemDrop>(), m_amount = amount };

    [Fact]
    public void CategoriesFile_TemplateGlobsFirstLineAndWriteTime()
    {
        // World is read only so that the game is set up before the file is touched.
        _ = World;
        var path = Sorting.OverridesPath;
        // With no file present, Refresh writes the template.
        File.Delete(path);
        Sorting.Refresh();
        var template = File.ReadAllText(path);
        Assert.Contains("wood_wall_log = wall, beam", template);
        // A file holding only a comment and blank lines, with a newer time, is replaced by the
        // template again.
        File.WriteAllText(path, "# mine\n\n");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Sorting.Refresh();
        Assert.Equal(template, File.ReadAllText(path));

        // Globs match from the start of the name, ignoring case: Rule_Glob01 fits rule_glob*,
        // my_rule_glob does not. The earlier glob line wins over the exact rule_glob01 line.
        var glob = Made("Rule_Glob01");
        var other = Made("my_rule_glob");
        File.WriteAllText(path, "no sign\n\nrule_glob* = roof\nrule_glob01 = wall\n");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(2));
        try
        {
            Sorting.Refresh();
            Assert.Equal("roof", Sorting.Main(glob).Key);
            Assert.Equal("misc", Sorting.Main(other).Key);

            // Refresh rereads only on a new write time: a new stamp loads wall, but "door" under
            // the same stamp is ignored.
            File.WriteAllText(path, "rule_glob01 = wall\n");
            var stamp = DateTime.UtcNow.AddMinutes(3);
            File.SetLastWriteTimeUtc(path, stamp);
            Sorting.Refresh();
            Assert.Equal("wall", Sorting.Main(glob).Key);
            File.WriteAllText(path, "rule_glob01 = door\n");
            File.SetLastWriteTimeUtc(path, stamp);
            Sorting.Refresh();
            Assert.Equal("wall", Sorting.Main(glob).Key);
        }
        finally { File.Delete(path); Sorting.Refresh(); }
    }

    [Fact]
    public void FromTsv_MissingColumnsShortRowsAndBadNumbers()
    {
        // Values go by header name. In size, "x1" and "2,5" fail to parse and give 0, 3 is kept
        // and the fourth number is dropped. "abc" gives CategoryId 0, and ground "1" is true.
        // comfort, past the row's end, and usage, not in the header, are empty.
        var facts = PieceFacts.FromTsv("Hammer\tpost\tx1 2,5 3 9\tabc\t1", "tool\tprefab\tsize\tcategory_id\tground\tcomfort");
        Assert.Equal(("Hammer", "post", "", ""), (facts.Tool, facts.Prefab, facts.Comfort, facts.Usage));
        Assert.Equal((0f, 0f, 3f, 0), (facts.SizeX, facts.SizeY, facts.SizeZ, facts.CategoryId));
        Assert.True(facts.Ground && facts.Enabled);
        // Enabled is true unless its column holds 0.
        Assert.False(PieceFacts.FromTsv("0", "enabled").Enabled);
    }

    [Fact]
    public void Materials_MainItemFamilyChooseAndPass()
    {
        // Wood wins the 4-4 tie with Stone in the mixed piece, and Stone's 5 beats Wood's 1.
        var mixed = Made("rule_mixed", Need("Wood", 4), Need("Stone", 4), Need("Iron", 2));
        var stone = Made("rule_stone", Need("Wood", 1), Need("Stone", 5));
        var bare = Made("rule_bare");
        bare.gameObject.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Iron;
        var resin = Made("rule_resin", Need("RuleResin", 2));
        resin.gameObject.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Marble;
        var named = Made("rule_named", Need("RuleOakLog", 1));
        named.gameObject.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
        Assert.Equal(("Wood", "Stone"), (Materials.MainItem(mixed), Materials.MainItem(stone)));
        // An item name decides before the material type: RuleOakLog gives Wood though WearNTear
        // says Stone. With no known item, Iron maps to Metal and Marble to Stone.
        Assert.Equal(new[] { Materials.Family.Stone, Materials.Family.Metal, Materials.Family.Stone, Materials.Family.Wood },
            new[] { stone, bare, resin, named }.Select(Materials.FamilyOf));

        var repair = Made("rule_repair");
        repair.m_repairPiece = true;
        try
        {
            Materials.Choose(Materials.Family.Wood);
            // The Wood family passes mixed, whose main item is Wood, but not stone, and the repair
            // piece passes too.
            Assert.Equal((true, false, true), (Materials.Pass(mixed), Materials.Pass(stone), Materials.Pass(repair)));
            // Choosing an item clears the family, and choosing a family clears the item. Choosing
            // the same one twice turns it off, so no filter is left.
            Materials.Choose("Stone");
            Assert.Equal((Materials.Family.None, false, true), (Materials.ChosenFamily, Materials.Pass(mixed), Materials.Pass(stone)));
            Materials.Choose(Materials.Family.Stone);
            Assert.Equal((Materials.Family.Stone, (string)null), (Materials.ChosenFamily, Materials.ChosenItem));
            Materials.Choose(Materials.Family.Stone);
            Materials.Choose("Wood");
            Materials.Choose("Wood");
            Assert.False(Materials.Active);
        }
        finally { Materials.ChosenFamily = Materials.Family.None; Materials.ChosenItem = null; }
    }

    [Fact]
    public void Ground_HalfTheTableOrMore()
    {
        _ = World;
        var player = Player.m_localPlayer;
        var was = player.m_buildPieces;
        // A table with the given numbers of TerrainModifier pieces and plain pieces, plus a null
        // entry that InHand must cope with.
        PieceTable Table(int ground, int other)
        {
            var table = new GameObject("rule table").AddComponent<PieceTable>();
            for (int i = 0; i < ground; i++) table.m_pieces.Add(new GameObject("dig", typeof(TerrainModifier)));
            for (int i = 0; i < other; i++) table.m_pieces.Add(new GameObject("wall"));
            table.m_pieces.Add(null);
            return table;
        }
        try
        {
            // Half or more ground pieces makes a ground tool: 2 of 4 is one, 1 of 3 is not, and an
            // empty table is not.
            Assert.Equal(new[] { true, false, false }, new[] { Table(2, 2), Table(1, 2), Table(0, 0) }.Select(t =>
            {
                player.m_buildPieces = t;
                return Ground.InHand();
            }));
        }
        finally { player.m_buildPieces = was; }
    }

    [Fact]
    public void CellsName_LocalizedSiblingDigitsThenPrefab()
    {
        Open();
        // wood_roof_67 takes a localized name from a sibling and adds 67°, while wood_roof_icorner
        // falls back to its prefab name, spaced and capitalised.
        Assert.Equal(new[] { "Thatch roof 67°", "Wood roof icorner" },
            new[] { "wood_roof_67", "wood_roof_icorner" }.Select(p => BuildMenu.Cells.Name(Piece(p))));
    }

    [Fact]
    public void Merge_KeepsThePiecesTheHammerAlreadyHeld()
    {
        // woodwall already sits in Hammer's table. Merging must not add it twice or attribute it
        // to RuneHammer, and unmerging must leave it in Hammer.
        var rune = World.Table("RuneHammer");
        var wall = Piece("woodwall").gameObject;
        rune.m_pieces.Add(wall);
        try
        {
            Open("set Merge tools.RuneHammer true");
            Assert.Single(World.Table("Hammer").m_pieces, wall);
            Assert.Null(Merge.Source(wall.GetComponent<Piece>()));
            Run("set Merge tools.RuneHammer false");
            Assert.Contains(wall, World.Table("Hammer").m_pieces);
        }
        finally { rune.m_pieces.Remove(wall); }
    }

    [Fact]
    public void UiLook_TheUsersArtOrAsBuilt()
    {
        // With ui_panel and ui_title art present, the tooltip uses the panel art and the name
        // takes a pure red tint. A plain Open lacks the panel.
        var shown = Restart("", ["ui_panel", "ui_title"], "open", "hover woodwall", "show");
        Assert.Contains("tip name Wood wall (RGBA(1.000, 0.000, 0.000, 1.000))", shown);
        Assert.Contains("tip panel BuildMenu icon ui_panel", shown);
        Assert.DoesNotContain("icon ui_panel", Open("hover woodwall"));
    }
}
