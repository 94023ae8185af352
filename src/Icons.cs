using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BuildMenu
{
    // Custom icons read from PNG files in the plugin's icon folders, keyed by
    // file name.
    internal static class Icons
    {
        /// <summary>
        /// Keys ignore case. Misses are cached as null too, so a missing file is looked for once
        /// until Reload.
        /// </summary>
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static IEnumerable<string> Folders()
        {
            // The first folder that yields a readable image wins.
            yield return Path.Combine(Plugin.Folder, "icons");
            yield return Path.Combine(Path.Combine(Plugin.Folder, "BuildMenu"), "icons");
        }

        // Sections each fall back to one piece's art when the user has no file
        // of their own under the key.
        private static readonly Dictionary<string, string> Samples = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "crafting",  "piece_workbench" },
            { "stations",  "piece_workbench" },
            { "upgrades",  "forge_ext1" },
            { "smelting",  "smelter" },
            { "kitchen",   "piece_cauldron" },
            { "building",  "woodwall" },
            { "floor",     "wood_floor" },
            { "wall",      "woodwall" },
            { "roof",      "wood_roof" },
            { "stairs",    "wood_stair" },
            { "beam",      "wood_beam" },
            { "door",      "wood_door" },
            { "window",    "wood_window" },
            { "arch",      "stone_arch" },
            { "fence",     "wood_fence" },
            { "defense",   "piece_sharpstakes" },
            { "other",     "blackmarble_tip" },
            { "interior",  "piece_chair02" },
            { "furniture", "piece_chair02" },
            { "light",     "piece_groundtorch_wood" },
            { "decor",     "piece_banner01" },
            { "travel",    "Karve" },
            { "transport", "Cart" },
            { "portal",    "portal_wood" },
            { "storage",   "piece_chest_wood" },
            { "misc",      "piece_ArcheryTarget" },
        };

        public static Sprite Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (cache.TryGetValue(key, out Sprite sprite)) return sprite;
            sprite = null;
            foreach (string folder in Folders())
            {
                string path = Path.Combine(folder, key + ".png");
                if (!File.Exists(path)) continue;
                try
                {
                    // The 2×2 size is a placeholder that LoadImage replaces with the image's own
                    // size. Mipmaps are kept for trilinear filtering.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.name = "BuildMenu icon " + key;
                    // A file that doesn't decode falls through to the next folder.
                    if (!tex.LoadImage(File.ReadAllBytes(path))) continue;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Trilinear;
                    sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    break;
                }
                catch (Exception e) { Plugin.Warn("icon " + path + ": " + e.Message); }
            }
            cache[key] = sprite;
            return sprite;
        }

        // Forget what was read, so rules may point at art the user has just
        // added; the caller re-runs the icon pass afterwards.
        public static void Reload() { cache.Clear(); }

        public static Sprite For(string key)
        {
            Sprite sprite = Get(key);
            // A tool the user has no file of gets its icon from Merge.
            if (sprite == null && key != null && key.StartsWith("tool_"))
                return Merge.ToolIcon(key);
            // The Tools section falls back to the hammer's icon.
            if (sprite == null && key == "tools") return Merge.ToolIcon("tool_Hammer");
            // The sample fallback needs a loaded ZNetScene and is not cached, so it is looked up
            // again on every call.
            if (sprite != null || key == null || !Samples.TryGetValue(key, out string sample) || ZNetScene.instance == null) return sprite;
            var prefab = ZNetScene.instance.GetPrefab(sample)?.GetComponent<Piece>();
            return prefab != null ? prefab.m_icon : null;
        }
    }
}
