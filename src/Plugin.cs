/*
 * BepInEx entry point that binds every setting, applies the Harmony patches and offers shared
 * helpers to the rest of the mod. Awake binds the entries, hooks a window refresh to most setting
 * changes and then patches. The static members give other classes config access, a language choice
 * through T, logging, and the size tables that the CellSize and WindowSize entries index into.
 * OnDestroy clears Preview.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BuildMenu;

[BepInPlugin(Guid, "BuildMenu", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "welvotra.buildmenu";
    public const string Version = "0.3.14";

    private static ManualLogSource log;

    internal static ConfigFile Cfg;
    internal static string Folder;

    internal static ConfigEntry<bool> Enabled, Captions, Badges, Grid3D, Preview3D, GroundGrid3D, GroundPreview3D, ShowPrefab, DebugLog;
    internal static ConfigEntry<int> CellStep, WindowSize;

    // Grid cell sizes, steps 0-6.
    internal static readonly int[] CellSizes = { 56, 64, 72, 84, 96, 112, 128 };
    // Four preset buttons of the Grid size line: 0, 2, 4, 6
    internal static readonly int[] Presets = { 0, 2, 4, 6 };
    /// <summary>
    /// Indexed by WindowSize; the default 1 gives 1760 by 960.
    /// </summary>
    internal static readonly Vector2Int[] WindowSizes =
    {
        new(1500, 800),
        new(1760, 960),
        new(1960, 1080),
    };

    // With a ground tool in hand, its own copies of the model settings apply
    internal static ConfigEntry<bool> GridModels => Ground.InHand() ? GroundGrid3D : Grid3D;
    /// <summary>
    /// Chosen on each read, so swapping between a ground tool and another tool switches which
    /// entries the grid and tooltip follow.
    /// </summary>
    internal static ConfigEntry<bool> TooltipModels => Ground.InHand() ? GroundPreview3D : Preview3D;

    // Width of the left panel
    internal const float TagListWidth = 290f;

    private void Awake()
    {
        log = Logger;
        Cfg = Config;
        // The folder that holds the plugin's assembly.
        Folder = Path.GetDirectoryName(Info.Location);

        Enabled = Config.Bind("General", "Enabled", true,
            "The new build menu (category tree, grid with captions, tooltip with 3D). Off - the game's own menu (after a restart).\n" +
            "Новое меню стройки (дерево категорий, сетка с подписями, подсказка с 3D). Выключено — родное меню игры (после перезапуска).");
        // The range is tied to CellSizes, so any stored step indexes it; the default 2 gives a
        // cell size of 72.
        CellStep = Config.Bind("Grid", "CellSize", 2, new ConfigDescription(
            "Grid cell size, 0-6 (the menu's four Grid size buttons: 0, 2, 4, 6).\n" +
            "Размер ячеек сетки, шаг 0–6 (в меню — четыре кнопки «Размер сетки»: 0, 2, 4, 6).",
            new AcceptableValueRange<int>(0, CellSizes.Length - 1)));
        WindowSize = Config.Bind("General", "WindowSize", 1, new ConfigDescription(
            "Window size: 0 smaller, 1 medium, 2 large (after a restart).\nРазмер окна: 0 — поменьше, 1 — средний, 2 — крупный (после перезапуска).",
            new AcceptableValueRange<int>(0, WindowSizes.Length - 1)));
        Captions = Config.Bind("Grid", "Captions", true, "Names under the pieces' icons.\nПодписи под значками деталей.");
        Badges = Config.Bind("Grid", "CategoryIcon", true, "The subcategory's badge in the cell's corner.\nЗначок подкатегории в углу ячейки.");
        Grid3D = Config.Bind("Grid", "Models3D", false, "3D snapshots of the pieces in the grid instead of the game's icons (made a little each frame for cells in view, then kept in memory).\n3D-снимки деталей в сетке вместо значков игры (снимаются понемногу за кадр для видимых ячеек, потом из памяти).");
        Preview3D = Config.Bind("Tooltip", "Preview3D", true, "A live turning model of the piece in the tooltip (else the game's icon).\nЖивая поворотная модель детали в подсказке (иначе — значок игры).");
        GroundGrid3D = Config.Bind("Grid", "GroundModels3D", false, "The same for the ground tools (hoe, cultivator and the like): 3D snapshots in the grid instead of the game's icons.\nТо же для инструментов земли (мотыга, культиватор и подобные): 3D-снимки в сетке вместо значков игры.");
        GroundPreview3D = Config.Bind("Tooltip", "GroundPreview3D", false, "The same for the ground tools (hoe, cultivator and the like): a turning model in the tooltip instead of the game's icon.\nТо же для инструментов земли (мотыга, культиватор и подобные): поворотная модель в подсказке вместо значка игры.");
        ShowPrefab = Config.Bind("Tooltip", "ShowPrefab", false, "Show the piece's prefab name in the tooltip (for the categories file).\nПоказывать в подсказке имя prefab детали (для файла подкатегорий).");
        DebugLog = Config.Bind("Advanced", "DebugLog", false, "More details in the log.\nПодробности в журнал.");

        Config.SettingChanged += (_, args) =>
        {
            // Any change outside the Advanced section rebuilds the window, except Enabled, which
            // takes effect only after a restart.
            if (args.ChangedSetting.Definition.Section != "Advanced" && args.ChangedSetting != Enabled) Window.Refresh();
        };

        // Runs after all entries are bound, since patches such as MergeHook read
        // Plugin.Enabled.Value.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log($"BuildMenu {Version}");
    }

    private void OnDestroy() => Preview.Clear();

    /// <summary>
    /// False until Localization exists, so T falls back to English early on.
    /// </summary>
    internal static bool Russian =>
        Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";

    internal static string T(string ru, string en) => Russian ? ru : en;

    /// <summary>
    /// The null-conditional keeps calls made before Awake from throwing.
    /// </summary>
    internal static void Log(string text) => log?.LogInfo(text);
    internal static void Warn(string text) => log?.LogWarning(text);
    /// <summary>
    /// Writes only while DebugLog is on; before the entry is bound, nothing is written.
    /// </summary>
    internal static void Debug(string text) { if (DebugLog != null && DebugLog.Value) log?.LogInfo(text); }
}
