/*
 * Subcategories for each piece, looked up by prefab name and cached until cleared. Of tries the
 * hand-written overrides first, in file order, and otherwise classifies the piece from the facts
 * read off it. It then resolves the keys to subcategories and appends the piece's tool
 * subcategory. Refresh reloads the overrides file when its write time changes and empties the
 * cache. So Refresh should run before Of for the overrides to take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BuildMenu;

// Subcategories by hand, when the automatic assignment is wrong or missing: a file beside the mod's
// settings, one "prefab = sub[, sub…]" line each, split on "=" and ",", with * the only wildcard. A
// commented template is written when the file is missing or holds nothing but comments.
internal static class Sorting {
    /// <summary>
    /// Keyed by prefab name, so every piece sharing a name gets the same list instance.
    /// </summary>
    private static readonly Dictionary<string, List<Sub>> cache = [];
    private static readonly List<(Regex Pattern, List<string> Subs)> overrides = [];
    /// <summary>
    /// Starts at the default DateTime, so the first Refresh always parses the file.
    /// </summary>
    private static DateTime overridesTime;

    public static string OverridesPath => Path.Combine(BepInEx.Paths.ConfigPath, "welvotra.buildmenu.categories.txt");

    public static List<Sub> Of(Piece piece) {
        string name = piece.gameObject.name;
        if (cache.TryGetValue(name, out List<Sub> got)) {
            return got;
        }
        List<string> keys = null;
        // Only the first matching pattern counts; later lines for the same prefab are ignored.
        foreach ((Regex pattern, List<string> subs) in overrides) {
            if (pattern.IsMatch(name)) {
                keys = subs;
                break;
            }
        }
        if (keys == null) {
            try {
                keys = Catalog.Classify(FactsReader.Read(piece, "", s => Localization.instance.Localize(s)));
                // Counts only successful automatic classifications, not overrides and not
                // failures.
                Read++;
            } catch (Exception e) {
                Plugin.Warn(name + ": " + e.Message);
                keys = ["misc"];
            }
        }
        // Order is kept through Distinct, so the first resolvable key stays the main subcategory;
        // keys that resolve to null are dropped.
        got = [.. keys.Select(Catalog.FindOrCreate).Where(s => s != null).Distinct()];
        if (got.Count == 0) {
            got.Add(Catalog.Find("misc"));
        }
        // Appended after the others, so it never becomes the main subcategory.
        Sub toolSub = Merge.SubOf(piece);
        if (toolSub != null && !got.Contains(toolSub)) {
            got.Add(toolSub);
        }
        cache[name] = got;
        return got;
    }

    // The first subcategory is the piece's own: its icon sits in the cell's corner.
    public static Sub Main(Piece piece) => Of(piece)[0];

    public static void Forget() => cache.Clear();

    internal static int Read;

    private const string Template = """
        # BuildMenu: подкатегории деталей вручную (для деталей других модов и для несогласных с автоматикой).
        # Строка: prefab = подкатегория[, подкатегория…]. Первая — своя (её значок в углу ячейки).
        # Prefab можно с *: piece_banner* = decor. Prefab детали — в подсказке меню при включённой настройке ShowPrefab.
        # Подкатегории (ключ или название):
        #   Ремесло:       stations (Верстаки и станции), upgrades (Улучшения станций), smelting (Плавильни и производство), kitchen (Кухня)
        #   Строительство: floor (Полы), wall (Стены), roof (Крыши), stairs (Лестницы и пандусы), beam (Балки и столбы),
        #                  door (Двери и ворота), window (Окна), arch (Арки), fence (Заборы), defense (Оборона), other (Прочее)
        #   Интерьер:      furniture (Мебель), light (Освещение), decor (Декор)
        #   Перемещение:   transport (Транспорт), portal (Порталы)
        #   Хранилище:     storage        Разное: misc
        # Новая подкатегория: «Группа/Название» (группа тоже может быть новой), например: piece_mymod_* = Разное/Мой мод
        # Значок подкатегории: icons\<ключ>.png рядом с BuildMenu.dll (у новой ключ — её название).
        #
        # Building pieces by hand: prefab = subcategory[, subcategory…]; keys as above (or names); "Group/Name" makes a new one.
        #
        # wood_wall_log = wall, beam

        """;

    // The file, reloaded whenever its write time changes.
    public static void Refresh() {
        try {
            string path = OverridesPath;
            // Skips all work only when the file exists and is unchanged since the last parse.
            if (File.Exists(path) && File.GetLastWriteTimeUtc(path) == overridesTime) {
                return;
            }
            // Reads as: missing, or (only blank and comment lines and not exactly the template). A
            // file holding just the template is left alone, which avoids rewriting it on every
            // call.
            if (!File.Exists(path) || File.ReadAllLines(path).All(l => l.Trim().Length == 0 || l.TrimStart().StartsWith("#")) && File.ReadAllText(path) != Template) {
                File.WriteAllText(path, Template, new UTF8Encoding(false));
            }
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            // Rewriting the template gives a new write time, so it is still parsed below.
            if (stamp == overridesTime) {
                return;
            }
            overridesTime = stamp;
            overrides.Clear();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                string text = line.Trim();
                int eq = text.IndexOf('=');
                // Lines with no "=" or starting with "=" are skipped; only the first "=" splits,
                // and any later ones stay in the subcategory text.
                if (text.Length == 0 || text.StartsWith("#") || eq <= 0) {
                    continue;
                }
                string glob = text[..eq].Trim();
                List<string> subs = [.. text[(eq + 1)..].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)];
                if (subs.Count > 0) {
                    // Escape turns * into \*, which becomes .*. For example, "piece_banner*"
                    // becomes ^piece_banner.*$, matching "PIECE_BANNER01" since case is ignored.
                    overrides.Add((new Regex("^" + Regex.Escape(glob).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase), subs));
                }
            }
            // Pieces sorted under the old overrides are recomputed on their next Of.
            cache.Clear();
            Plugin.Log(overrides.Count + " category overrides from " + Path.GetFileName(path));
        } catch (Exception e) {
            Plugin.Warn("category overrides: " + e.Message);
        }
    }
}
