/*
 * Turns a piece prefab into one flat record of facts, and turns that record into a tab-separated
 * row and back. FactsReader.Read fills the record from the piece's own settings, its wear
 * component, the component types it carries, the corners of its rendered meshes and its snap-point
 * children. Sizes and snap positions are measured in the prefab root's local space.
 * PieceFacts.ToTsv writes the values in the same order as Header, and FromTsv finds each value by
 * its column name. Has, Tagged and Words build their lookups on first use and keep them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BuildMenu
{
    // Everything readable about a piece without placing it, measured from the
    // prefab's own meshes and snap points. One row per prefab.
    internal sealed class PieceFacts
    {
        public string Tool = "";
        public string Prefab = "";
        public string Token = "";
        public string NameRu = "";
        public string NameEn = "";
        public string Category = "";
        public int CategoryId;
        public string Usage = "";
        public string Station = "";
        public string Material = "";
        public string Comfort = "";
        public string Components = "";
        public string Resources = "";
        public float SizeX, SizeY, SizeZ;
        public int Snaps;
        public float SnapX, SnapY, SnapZ;
        public bool Ground, Water, Upgrade;
        public bool Enabled = true;

        /// <summary>
        /// The order here must match the value order in ToTsv. Header is built from it, and FromTsv
        /// looks each column up by name in whatever header it is given.
        /// </summary>
        private static readonly string[] Columns =
        {
            "tool", "prefab", "token", "name_ru", "name_en", "category", "category_id", "usage",
            "station", "material", "comfort", "components", "resources", "size", "snaps", "snap_spread",
            "ground", "water", "upgrade", "enabled",
        };

        private HashSet<string> components, tags;
        private string words;

        /// <summary>
        /// The set is built on the first call and kept, so a later change to Components is not
        /// seen.
        /// </summary>
        public bool Has(string component) { return (components ?? (components = Split(Components))).Contains(component); }
        public bool Tagged(string tag) { return (tags ?? (tags = Split(Usage))).Contains(tag); }
        /// <summary>
        /// Either '|' or a space separates entries, and empty entries are dropped, so an empty
        /// string gives an empty set.
        /// </summary>
        private static HashSet<string> Split(string s) { return new HashSet<string>(s.Split(new[] { '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)); }

        // What a query is matched against: every name a piece goes by.
        public string Words { get { return words ?? (words = (Prefab + " " + NameEn + " " + NameRu).ToLowerInvariant()); } }

        public static string Header { get { return string.Join("\t", Columns); } }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in any locale, and at most two decimals
        /// are kept: 2f gives "2", 1.5f gives "1.5", 3.14159f gives "3.14".
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static string V(float x, float y, float z) { return F(x) + " " + F(y) + " " + F(z); }
        /// <summary>
        /// Tabs and line breaks become spaces so that no value can split a cell or a row.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        public string ToTsv()
        {
            return string.Join("\t", new[]
            {
                Tool, Prefab, Token, NameRu, NameEn, Category, CategoryId.ToString(), Usage,
                Station, Material, Comfort, Components, Resources, V(SizeX, SizeY, SizeZ),
                Snaps.ToString(), V(SnapX, SnapY, SnapZ), Ground ? "1" : "0", Water ? "1" : "0",
                Upgrade ? "1" : "0", Enabled ? "1" : "0",
            }.Select(Clean).ToArray());
        }

        // Read by column name rather than position, so a newer header still
        // opens a facts file that predates a column.
        public static PieceFacts FromTsv(string line, string header)
        {
            var names = header.Split('\t');
            var cells = line.Split('\t');
            // A column missing from the header, or a line too short to reach it, reads as "".
            string Cell(string name) { int i = Array.IndexOf(names, name); return i < 0 || i >= cells.Length ? "" : cells[i]; }
            float[] Vec(string name)
            {
                var p = Cell(name).Split(' ');
                var v = new float[3];
                // Missing or unparsable parts stay 0, so "1.5 2" gives {1.5, 2, 0}.
                for (int i = 0; i < 3 && i < p.Length; i++) float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                return v;
            }
            var size = Vec("size");
            var spread = Vec("snap_spread");
            // A failed parse leaves 0.
            int.TryParse(Cell("category_id"), out int cat);
            int.TryParse(Cell("snaps"), out int snaps);
            // Enabled is false only for an explicit "0", so an older file without the column reads
            // as enabled. Ground, Water and Upgrade need an explicit "1".
            return new PieceFacts
            {
                Tool = Cell("tool"),
                Prefab = Cell("prefab"),
                Token = Cell("token"),
                NameRu = Cell("name_ru"),
                NameEn = Cell("name_en"),
                Category = Cell("category"),
                CategoryId = cat,
                Usage = Cell("usage"),
                Station = Cell("station"),
                Material = Cell("material"),
                Comfort = Cell("comfort"),
                Components = Cell("components"),
                Resources = Cell("resources"),
                SizeX = size[0], SizeY = size[1], SizeZ = size[2],
                Snaps = snaps,
                SnapX = spread[0], SnapY = spread[1], SnapZ = spread[2],
                Ground = Cell("ground") == "1",
                Water = Cell("water") == "1",
                Upgrade = Cell("upgrade") == "1",
                Enabled = Cell("enabled") != "0",
            };
        }
    }

    internal static class FactsReader
    {
        // Things every block carries that say nothing about what it is.
        private static readonly HashSet<string> Noise = new HashSet<string>
        {
            "Piece", "ZNetView", "WearNTear", "ZSyncTransform", "ZSyncAnimation", "LightFlicker", "LightLod",
            "StaticTarget", "TerrainModifier", "EffectFade", "SnapToGround", "LodFadeInOut",
            "TimedDestruction", "InstanceRenderer", "Odin", "PieceBuildable"
        };

        /// <summary>
        /// The localize function turns game tokens into display text, and that text is stored as
        /// NameRu. Usage lists every named flag that shares a bit with m_usage, joined with '|'.
        /// Resources skips requirements with no item and writes each one as name×amount, for
        /// example "Wood×4".
        /// </summary>
        public static PieceFacts Read(Piece piece, string tool, Func<string, string> localize)
        {
            var go = piece.gameObject;
            var facts = new PieceFacts
            {
                Tool = tool,
                Prefab = go.name,
                Token = piece.m_name,
                NameRu = localize(piece.m_name),
                CategoryId = (int)piece.m_category,
                Category = piece.m_category.ToString(),
                Usage = string.Join("|", Enum.GetValues(typeof(Piece.UsageTagFlags)).Cast<Piece.UsageTagFlags>()
                    .Where(t => (piece.m_usage & t) != 0)),
                Station = piece.m_craftingStation != null ? localize(piece.m_craftingStation.m_name) : "",
                Comfort = piece.m_comfortGroup != Piece.ComfortGroup.None || piece.m_comfort > 0
                    ? piece.m_comfortGroup + " " + piece.m_comfort : "",
                Resources = string.Join(", ", (piece.m_resources ?? new Piece.Requirement[0])
                    .Where(r => r != null && r.m_resItem != null)
                    .Select(r => localize(r.m_resItem.m_itemData.m_shared.m_name) + "×" + r.m_amount)),
                Ground = piece.m_groundPiece || piece.m_groundOnly,
                Water = piece.m_waterPiece,
                Upgrade = piece.m_isUpgrade,
                Enabled = piece.m_enabled,
            };

            // A prefab without WearNTear keeps Material as "".
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) facts.Material = wear.m_materialType.ToString();

            // The behaviours this piece carries, minus the ones every piece has.
            facts.Components = string.Join("|", go.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(c => c != null).Select(c => c.GetType().Name)
                .Where(n => !Noise.Contains(n)).Distinct().OrderBy(n => n));

            // Measured from the rendered meshes, in the prefab's own space.
            var inverse = go.transform.worldToLocalMatrix;
            // The nullable type lets the first corner seed the box, so the origin is not wrongly
            // enclosed.
            Bounds? bounds = null;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                // Only meshes drawn by a MeshRenderer on the same object count.
                if (mesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                // Chaining the root's worldToLocal with the child's localToWorld maps mesh space
                // into root space. The root's own position, rotation and scale therefore do not
                // change the result.
                var toRoot = inverse * mf.transform.localToWorldMatrix;
                var box = mesh.bounds;
                // The bits of c choose the sign of each axis. For example, c = 5 (binary 101)
                // gives the corner center + (+ex, -ey, +ez). Transforming all eight corners lets
                // rotated children still yield an axis-aligned box in root space.
                for (int c = 0; c < 8; c++)
                {
                    var v = toRoot.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
                    if (bounds == null) bounds = new Bounds(v, Vector3.zero);
                    else { var b = bounds.Value; b.Encapsulate(v); bounds = b; }
                }
            }
            // With no rendered mesh, all three sizes stay 0.
            if (bounds != null)
            {
                facts.SizeX = bounds.Value.size.x;
                facts.SizeY = bounds.Value.size.y;
                facts.SizeZ = bounds.Value.size.z;
            }

            // Snap anchors, counted and spread.
            var anchors = new List<Vector3>();
            // Inactive children are included and the root itself is skipped. Each child tagged
            // "snappoint" is stored in root-local coordinates.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && t.CompareTag("snappoint")) anchors.Add(inverse.MultiplyPoint3x4(t.position));
            facts.Snaps = anchors.Count;
            if (anchors.Count > 0)
            {
                // The spread is max minus min on each axis. Anchors at x = -1 and x = 1 give 2,
                // and a single anchor gives 0.
                facts.SnapX = anchors.Max(p => p.x) - anchors.Min(p => p.x);
                facts.SnapY = anchors.Max(p => p.y) - anchors.Min(p => p.y);
                facts.SnapZ = anchors.Max(p => p.z) - anchors.Min(p => p.z);
            }
            return facts;
        }
    }
}
