using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildMenu
{
    /// <summary>One subsection of a group.</summary>
    internal sealed class Sub
    {
        public string Key;
        public string Ru;
        public string En;
        public Group Group;

        public string Name(bool russian) { return russian ? Ru : En; }
    }

    /// <summary>A group of subsections.</summary>
    internal sealed class Group
    {
        public string Key;
        public string Ru;
        public string En;
        public readonly List<Sub> Subs = new List<Sub>();

        public string Name(bool russian) { return russian ? Ru : En; }
    }

    /// <summary>The fixed list of groups and subsections, and the rules that sort a prefab into one of them.</summary>
    internal static class Catalog
    {
        public static readonly List<Group> Groups = new List<Group>();
        /// <summary>
        /// Keys are case-insensitive and shared by every group, so a subsection key must be unique
        /// across the whole catalog.
        /// </summary>
        private static readonly Dictionary<string, Sub> byKey = new Dictionary<string, Sub>(StringComparer.OrdinalIgnoreCase);

        static Catalog()
        {
            Add("crafting", "Ремесло", "Crafting",
                ("stations", "Верстаки и станции", "Workbenches and stations"),
                ("upgrades", "Улучшения станций", "Station upgrades"),
                ("smelting", "Плавильни и производство", "Smelters and production"),
                ("kitchen", "Кухня", "Kitchen"));
            Add("building", "Строительство", "Building",
                ("floor", "Полы", "Floors"),
                ("wall", "Стены", "Walls"),
                ("roof", "Крыши", "Roofs"),
                ("stairs", "Лестницы и пандусы", "Stairs and ramps"),
                ("beam", "Балки и столбы", "Beams and poles"),
                ("door", "Двери и ворота", "Doors and gates"),
                ("window", "Окна", "Windows"),
                ("arch", "Арки", "Arches"),
                ("fence", "Заборы", "Fences"),
                ("defense", "Оборона", "Defense"),
                ("other", "Прочее", "Other"));
            Add("interior", "Интерьер", "Interior",
                ("furniture", "Мебель", "Furniture"),
                ("light", "Освещение", "Lighting"),
                ("decor", "Декор", "Decoration"));
            Add("travel", "Перемещение", "Travel",
                ("transport", "Транспорт", "Transport"),
                ("portal", "Порталы", "Portals"));
            Add("storage", "Хранилище", "Storage", ("storage", "Хранилище", "Storage"));
            Add("misc", "Разное", "Miscellaneous", ("misc", "Разное", "Miscellaneous"));
        }

        private static void Add(string key, string ru, string en, params (string k, string ru, string en)[] subs)
        {
            var g = new Group { Key = key, Ru = ru, En = en };
            foreach (var (k, r, e) in subs) AddSub(g, k, r, e);
            Groups.Add(g);
        }

        private static Sub AddSub(Group g, string key, string ru, string en)
        {
            var s = new Sub { Key = key, Ru = ru, En = en, Group = g };
            g.Subs.Add(s);
            // A later subsection with the same key replaces the earlier one in lookups, though
            // both stay in their groups' lists.
            byKey[key] = s;
            return s;
        }

        /// <summary>A tool category the catalog does not know becomes a subsection of its own in the tools group.</summary>
        public static Sub ToolSub(string key, string name)
        {
            var found = Find(key);
            if (found != null) return found;

            var g = Groups.FirstOrDefault(x => x.Key == "tools");
            // The tools group is created on the first unknown tool category and reused after that.
            // Both of the new subsection's names are the category name as given.
            if (g == null) { g = new Group { Key = "tools", Ru = "Другие инструменты", En = "Other tools" }; Groups.Add(g); }
            return AddSub(g, key, name, name);
        }

        public static Sub Find(string key) { return key != null && byKey.TryGetValue(key, out var s) ? s : null; }

        /// <summary>Finds a subsection by key or name; an unknown one is created, in the group named before a slash ("Group/Subsection") or in misc.</summary>
        public static Sub FindOrCreate(string text)
        {
            text = text.Trim();
            var s = Find(text) ?? Groups.SelectMany(g => g.Subs).FirstOrDefault(
                x => string.Equals(x.Ru, text, StringComparison.OrdinalIgnoreCase)
                  || string.Equals(x.En, text, StringComparison.OrdinalIgnoreCase));
            // Empty or blank text creates nothing and returns null.
            if (s != null || text.Length == 0) return s;

            string group = "";
            string name = text;
            int slash = text.IndexOf('/');
            // Only a slash after the first character splits the text. For "Building/Bridges" the
            // group is "Building" and the name is "Bridges"; "/Bridges" stays a plain name in
            // misc.
            if (slash > 0) { group = text.Substring(0, slash).Trim(); name = text.Substring(slash + 1).Trim(); }

            var g = group.Length == 0
                ? Groups.First(x => x.Key == "misc")
                : Groups.FirstOrDefault(x => string.Equals(x.Key, group, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(x.Ru, group, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(x.En, group, StringComparison.OrdinalIgnoreCase));
            // An unknown group name becomes a new group that uses the text as its key and both
            // names.
            if (g == null) { g = new Group { Key = group, Ru = group, En = group }; Groups.Add(g); }

            // The name is tried as a key first, then as a name, so "Interior/floor" and
            // "Interior/Floors" return the existing Floors subsection under building, not a new one.
            return Find(name) ?? Groups.SelectMany(x => x.Subs).FirstOrDefault(
                x => string.Equals(x.Ru, name, StringComparison.OrdinalIgnoreCase)
                  || string.Equals(x.En, name, StringComparison.OrdinalIgnoreCase)) ?? AddSub(g, name, name, name);
        }

        /// <summary>True if any of the given parts occurs anywhere in the text.</summary>
        private static bool Any(string words, params string[] parts) { return parts.Any(words.Contains); }

        /// <summary>The subsection keys a prefab belongs to.</summary>
        public static List<string> Classify(PieceFacts f)
        {
            var result = new List<string>();
            result.Add(One(f));
            return result;
        }

        /// <summary>The rules in order; the first that matches wins, and misc is the fallback.</summary>
        private static string One(PieceFacts f)
        {
            // Rule order decides ties: a piece matching several rules gets the first, so moving a
            // line changes where pieces land.
            string words = f.Words; // matched as stems, not whole words

            if (f.Has("TeleportWorld")) return "portal";
            // A Vagon tagged Defense is not transport and falls through to the defense rules.
            if (!(f.Has("Vagon") && f.Tagged("Defense")) && (f.Has("Ship") || f.Has("Vagon") || f.Tagged("Transport"))) return "transport";
            // An Incinerator has a container but is meant for smelting.
            if (f.Has("Container") && !f.Has("Incinerator")) return "storage";
            // A forge or foundry that cooks goes to smelting before the kitchen rule catches its
            // CookingStation.
            if (Any(words, "forge", "foundry") && f.Has("CookingStation")) return "smelting";
            if (f.Has("CookingStation") || f.Has("Fermenter") || f.Tagged("Food") || f.Tagged("Meads") || f.Tagged("Feasts") || Any(words, "cauldron", "oven")) return "kitchen";
            if (f.Has("StationExtension")) return "upgrades";
            if (f.Has("CraftingStation")) return "stations";
            if (!f.Tagged("Furniture") && (f.Has("Smelter") || f.Has("Beehive") || f.Has("SapCollector") || f.Has("Windmill") || f.Has("Incinerator") || f.Has("WispSpawner"))) return "smelting";
            if (f.Tagged("Lighting") || f.Has("Fireplace") || f.Has("Demister")) return "light";
            if (f.Tagged("Furniture") || f.Has("Bed") || f.Has("Chair") || f.Comfort.StartsWith("Bed") || f.Comfort.StartsWith("Chair") || f.Comfort.StartsWith("Table")) return "furniture";

            bool placeable = f.Tagged("Floor") || f.Tagged("Wall") || f.Tagged("Roof") || f.Tagged("Stairs") || f.Tagged("Doors") || f.Tagged("Architecture");
            // Any Usage token other than Misc marks a piece that also furnishes. Its name words
            // alone then do not make it a building piece.
            bool alsoFurnishes = f.Usage.Split('|').Any(t => t.Length > 0 && t != "Misc");
            bool building = placeable || f.Category == "BuildingWorkbench" || f.Category == "BuildingStonecutter" || (!alsoFurnishes && Any(words, "floor", "wall", "roof", "beam", "pole", "stair", "door", "gate", "window", "fence"));

            // Defensive building pieces are not caught here; Kind sorts them into defense later.
            if (!building && (f.Tagged("Defense") || f.Has("Trap") || f.Has("Turret") || f.Has("ShieldGenerator") || f.Has("PrivateArea") || Any(words, "stake", "spike"))) return "defense";

            // A "Decor" tag or a decorative name only outweighs a building when no shape tag says otherwise.
            bool decorative = f.Tagged("Decor") || Starts(Names(f), "adornment", "ornament", "decoration", "украшен", "орнамент");
            // A shape tag keeps a piece in building even when it is decorative. Without one, a
            // decorative piece goes to decor.
            if ((building && (!decorative || placeable)) || (f.Tagged("Building") && !decorative)) return Kind(f, placeable);
            if (f.Tagged("Decor") || f.Tagged("Stacks") || f.Has("ItemStand") || f.Has("ArmorStand") || f.Has("Sign") || Any(f.Comfort, "Banner", "Carpet", "Display", "Decor", "Garland") || decorative) return "decor";
            if (f.Tagged("Defense")) return "defense";
            return "misc";
        }

        /// <summary>The English and Russian names split into lower-case words, with the prefab name added when neither name is localized.</summary>
        private static string[] Names(PieceFacts f)
        {
            string names = f.NameEn + " " + f.NameRu;
            string first = f.NameEn.Length > 0 ? f.NameEn : f.NameRu;
            // A name starting with "[" is unlocalized, so the prefab name is added. For example,
            // "wood_wall_half" becomes the words "wood wall half".
            if (first.Length == 0 || first.StartsWith("[")) names += " " + f.Prefab.Replace('_', ' ');
            return names.ToLowerInvariant().Split(new[] { ' ', '-', '(', ')', '[', ']', '«', '»', '"', '\'', '°', ',', '.', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool Starts(string[] words, params string[] stems) { return words.Any(x => stems.Any(s => x.StartsWith(s, StringComparison.Ordinal))); }

        /// <summary>
        /// Exact word match, for stems that would be too broad as prefixes. For example, "пол" as a
        /// prefix would also match "полустен".
        /// </summary>
        private static bool Is(string[] words, params string[] whole) { return words.Any(x => whole.Contains(x)); }

        /// <summary>What a building piece is, by its tags and the words of its name, and last by its bounds.</summary>
        private static string Kind(PieceFacts f, bool shaped)
        {
            string[] words = Names(f);

            if (f.Tagged("Defense") || Starts(words, "stake", "spike", "drawbridge", "palisade", "частокол", "шип", "подъёмн", "подъемн")) return "defense";
            if (Starts(words, "window", "shutter", "glass", "crystal", "окн", "окош", "ставн", "створк", "стекл", "хрустал", "кристал")) return "window";
            if (f.Tagged("Doors") || f.Has("Door") || Starts(words, "door", "gate", "hatch", "trapdoor", "дверь", "двери", "дверн", "дверц", "дверей", "ворот", "люк", "калитк")) return "door";
            if (f.Tagged("Stairs") || Starts(words, "stair", "staircase", "ladder", "ramp", "steps", "лестн", "ступен", "пандус", "трап", "стремянк")) return "stairs";
            // Computed before the roof rule so that walls and crosses whose names also hold a roof
            // word are not taken as roofs.
            bool wall = Starts(words, "cross", "wall", "крест", "стен", "полустен");
            // A Roof tag always wins; roof words count only for pieces with no shape tag that are
            // not walls.
            if (f.Tagged("Roof") || (!shaped && !wall && Starts(words, "roof", "ridge", "shingle", "thatch", "крыш", "кровл", "конёк", "конек", "черепиц", "солом"))) return "roof";
            if (Starts(words, "arch", "арк", "арочн")) return "arch";
            if (Starts(words, "fence", "railing", "rail", "забор", "огражд", "ограда", "перил", "изгород")) return "fence";
            // A Floor tag counts only without a Wall tag. Name words count only for pieces with no
            // shape tag.
            if ((f.Tagged("Floor") && !f.Tagged("Wall")) || (!shaped && (Is(words, "пол", "пола", "полы") || Starts(words, "floor", "настил", "помост", "platform", "платформ")))) return "floor";
            if (f.Tagged("Wall") || Starts(words, "wall", "divider", "panel", "block", "cube", "стен", "полустен", "перегород", "панел", "блок", "куб")) return "wall";
            if (f.Tagged("Architecture") || Starts(words, "beam", "pole", "pillar", "column", "post", "cross", "spire", "log", "балк", "столб", "колонн", "брус", "опор", "крест", "стойк", "шпил", "бревн")) return "beam";

            // Nothing in the name and nothing in the tags: the bounds still answer. Much taller than it is across is a beam,
            // thin and broad is a floor, narrow but wide and tall is a wall.
            float wide = Math.Max(f.SizeX, f.SizeZ);
            float narrow = Math.Min(f.SizeX, f.SizeZ);
            // For example, 0.4 wide and 2.0 tall: 2.0 > 0.6, so beam.
            if (wide > 0f && f.SizeY > 1.5f * wide) return "beam";
            // For example, 0.2 tall with a narrow side of 2.0 gives floor.
            if (f.SizeY > 0f && f.SizeY < 0.5f && narrow >= 0.9f) return "floor";
            // For example, 0.2 by 2.0 across and 2.0 tall gives wall. Beam is tested first, so a
            // thin, tall post stays a beam.
            if (narrow > 0f && narrow < 0.6f && wide >= 0.9f && f.SizeY >= 0.9f) return "wall";

            return "other";
        }
    }
}
