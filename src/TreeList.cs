using System.Collections.Generic;
using System.Linq;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace BuildMenu
{
    /// <summary>The category tree in place of the window's list 0: the groups of the catalog, and under the open one its subsections.</summary>
    internal sealed class TreeList : IPieceList
    {
        internal static readonly Stopwatch Clock = new Stopwatch();
        /// <summary>Keys of the open groups; GroupToggle keeps at most one.</summary>
        internal static readonly HashSet<string> Open = new HashSet<string>();

        // Group ids start here, so a tag id tells a group from a subsection.
        private const int GroupBase = 100000;
        // A subsection's id is its place in this list, which only grows, so ids stay put when subsections are added.
        private static readonly List<Sub> subs = new List<Sub>();
        private readonly List<int> tags = new List<int>();

        public TreeList(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; }
        public bool ShowTags => true;
        public bool CanCustomizeTags => false;
        public int TagCount => tags.Count;
        public int TagSeparatorIndex => -1;

        internal static bool IsGroup(int tagId) { return tagId >= GroupBase; }
        internal static Group GroupOf(int tagId) { return IsGroup(tagId) ? Catalog.Groups.ElementAtOrDefault(tagId - GroupBase) : null; }
        internal static Sub SubOf(int tagId) { return tagId >= 0 && tagId < subs.Count ? subs[tagId] : null; }

        private static int Id(Sub sub)
        {
            int id = subs.IndexOf(sub);
            if (id < 0) { subs.Add(sub); id = subs.Count - 1; }
            return id;
        }

        public string GetTagDisplayName(int index)
        {
            int id = tags[index];
            return IsGroup(id) ? GroupOf(id).Name(Plugin.Russian) : SubOf(id).Name(Plugin.Russian);
        }

        public int GetTagIdByIndex(int index) { return tags[index]; }

        // Repair and remove have no section; they go with every tag to the special buttons.
        private static bool Service(Piece p) { return p.m_repairPiece || p.m_removePiece; }

        /// <summary>The pieces of the tool, by their main subsection's place in the catalog, the tool's order within it.</summary>
        internal static List<Piece> Pieces(PieceTable buildTool)
        {
            if (buildTool == null) return new List<Piece>();
            var order = Catalog.Groups.SelectMany(g => g.Subs).ToList();
            return buildTool.m_availablePieces.Where(p => p != null && !Service(p)).OrderBy(p => order.IndexOf(Sorting.Main(p))).ToList();
        }

        public void UpdateAvailableTags(PieceTable buildTool)
        {
            Clock.Start();
            try
            {
                // The user may have changed the categories file or the icons since the last opening.
                Sorting.Refresh();
                Icons.Reload();
                tags.Clear();
                var used = new HashSet<Sub>(Pieces(buildTool).SelectMany(Sorting.Of));
                for (int g = 0; g < Catalog.Groups.Count; g++)
                {
                    var group = Catalog.Groups[g];
                    if (!group.Subs.Any(used.Contains)) continue;
                    tags.Add(GroupBase + g);
                    if (Open.Contains(group.Key)) tags.AddRange(group.Subs.Where(used.Contains).Select(Id));
                }
            }
            finally { Clock.Stop(); }
        }

        public void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, IList<Piece> result)
        {
            Clock.Start();
            try
            {
                Group group = GroupOf(tagId);
                Sub sub = IsGroup(tagId) ? null : SubOf(tagId);
                foreach (var piece in Pieces(buildTool))
                    if (tagId == -1 || Sorting.Of(piece).Any(s => s == sub || s.Group == group)) result.Add(piece);
                if (buildTool != null)
                    foreach (var piece in buildTool.m_availablePieces)
                        if (piece != null && Service(piece)) result.Add(piece);
            }
            finally { Clock.Stop(); }
        }
    }
}
