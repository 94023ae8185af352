// The host's part: the loader, the game and the user. Builds the game's world from a facts file, loads the
// plug-ins as BepInEx does, makes the game's UI and runs one command a line, printing what it changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BuildMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Sets up a whole sample once in the constructor, then drives it one command at a time through
    /// Run. Show reads the window's state back from its objects, not from BuildUi's fields alone.
    /// Ui and Player point at objects made in Start. The plug-in records, Localization.instance and
    /// the ObjectDB and ZNetScene objects are shared with the rest of the program.
    /// </summary>
    internal sealed class World
    {
        internal BuildUi Ui;
        internal Player Player;
        /// <summary>
        /// Each piece's parsed facts beside its raw line, in file order. The whole list is filled
        /// before the first MakePiece runs, and MakePiece scans it to find crafting stations by
        /// name.
        /// </summary>
        internal readonly List<(PieceFacts Facts, string Row)> Rows = new List<(PieceFacts, string)>();
        private readonly GameObject prefabs = new GameObject("Prefabs");
        private ObjectDB objectDb;
        private ZNetScene scene;

        // The sample world in `tsv`, the settings and the plug-ins' folder under `folder`.
        internal readonly string Started;

        /// <summary>
        /// All console output written during setup is captured into Started instead of being
        /// printed, including anything the plug-ins write while they are added. The finally puts
        /// the old writer back even when Start throws; in that case the constructor throws too and
        /// no World exists.
        /// </summary>
        internal World(string tsv, string folder)
        {
            var output = new StringWriter();
            var was = Console.Out;
            Console.SetOut(output);
            try { Start(tsv, folder); } finally { Console.SetOut(was); }
            Started = output.ToString();
        }

        /// <summary>
        /// The order matters. The config folder exists before the plug-ins are added.
        /// Localization.instance, ObjectDB and ZNetScene exist before the pieces are made, because
        /// Item and MakePiece register into them. The UI exists before the Player is made.
        /// </summary>
        private void Start(string tsv, string folder)
        {
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Localization.instance = new Localization();
            // Prefabs are not in the scene: they live under an inactive holder.
            prefabs.SetActive(false);
            objectDb = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // Empty lines are dropped and the first remaining line is taken as the header, passed
            // with every row to PieceFacts.FromTsv. A file with only a header, or an empty one,
            // makes no pieces, and the Hammer table made below is then empty.
            var lines = File.ReadAllLines(tsv).Where(l => l.Length > 0).ToArray();
            foreach (var line in lines.Skip(1)) Rows.Add((PieceFacts.FromTsv(line, lines[0]), line));
            foreach (var (facts, _) in Rows) MakePiece(facts);

            // The loader: the plug-ins' records first, then their components.
            var manager = new GameObject("BepInEx_Manager");
            foreach (var type in new[] { typeof(Plugin), typeof(BuildExtend.BuildExtendPlugin) })
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                // Location is only the path a plug-in's dll would have: for example
                // folder/BepInEx/plugins/<Name>.dll. Nothing is read from it.
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.Combine(folder, "BepInEx", "plugins", meta.Name + ".dll") };
            }
            // The components are added in the same order as the records were registered, Plugin
            // first, and only after both records are in Chainloader.PluginInfos.
            foreach (var type in new[] { typeof(Plugin), typeof(BuildExtend.BuildExtendPlugin) }) manager.AddComponent(type);

            // The game's UI on a 1920×1080 overlay canvas whose space is the screen's.
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).GetComponent<RectTransform>();
            // The canvas has the screen's size and its centre at half the screen, so local canvas
            // points match screen pixels. On 1920×1080 the centre sits at 960,540 and the lower
            // left corner at 0,0.
            canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
            canvas.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f);
            // Each part gets its own child that stretches over the whole canvas. BuildUi comes
            // last, and Ui is then read from BuildUi.instance, which that component sets in its
            // Awake.
            foreach (var part in new[] { typeof(Hud), typeof(InventoryGui), typeof(Minimap), typeof(KeyHints), typeof(BuildUi) })
            {
                var go = new GameObject(part.Name, typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(canvas, false);
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
                go.AddComponent(part);
            }
            Ui = BuildUi.instance;
            Player = new GameObject("Player").AddComponent<Player>();
            // Gives the player the Hammer's table. If no row names that tool, Table makes an empty
            // one here.
            Player.m_buildPieces = Table("Hammer");
            Player.UpdateAvailablePiecesList();
            // Advances one frame before any command runs, so the first command sees objects that
            // have had a frame.
            EngineLoop.Frame();
        }

        /// <summary>
        /// A blank 4×4 sprite carrying the given name. Show prints art by these names, so the name
        /// is what tells one sprite from another.
        /// </summary>
        private static Sprite Art(string name)
        {
            var sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new UnityEngine.Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100);
            sprite.name = name;
            return sprite;
        }

        private GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(prefabs.transform, false);
            return go;
        }

        // An item of that name, made on first mention; its name is its own text in every language.
        private ItemDrop Item(string name)
        {
            // Items are found by prefab name, so the second mention of a name returns the first
            // ItemDrop. Resources, tools and the give command all share these objects.
            var go = objectDb.GetItemPrefab(name);
            if (go != null) return go.GetComponent<ItemDrop>();
            var item = Prefab(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_icons = new[] { Art(name) };
            objectDb.m_items.Add(item.gameObject);
            return item;
        }

        internal PieceTable Table(string tool)
        {
            var shared = Item(tool).m_itemData.m_shared;
            // The piece table is made lazily on the tool item's shared data. Calling
            // Table("Hammer") twice gives the same table, and a tool first named by the tool
            // command gets an empty one.
            if (shared.m_buildPieces == null) shared.m_buildPieces = Prefab(tool + " pieces").AddComponent<PieceTable>();
            return shared.m_buildPieces;
        }

        /// <summary>
        /// A name with no registered prefab throws ArgumentException, which Run prints as "error:
        /// no piece …".
        /// </summary>
        internal Piece Piece(string prefab) => scene.GetPrefab(prefab)?.GetComponent<Piece>() ?? throw new ArgumentException("no piece " + prefab);

        private void MakePiece(PieceFacts f)
        {
            var go = Prefab(f.Prefab);
            var piece = go.AddComponent<Piece>();
            piece.m_name = f.Token;
            piece.m_icon = Art(f.Prefab);
            piece.m_category = (Piece.PieceCategory)f.CategoryId;
            // Usage lists flags separated by '|'. These become commas, the form Enum.Parse accepts
            // for combined flags, so "A|B" parses as A and B together. An empty cell gives no
            // flags.
            piece.m_usage = f.Usage.Length == 0 ? 0 : (Piece.UsageTagFlags)Enum.Parse(typeof(Piece.UsageTagFlags), f.Usage.Replace('|', ','));
            // Comfort is a group name and a number separated by one space. Any other word count
            // leaves the comfort fields as they were.
            var comfort = f.Comfort.Split(' ');
            if (comfort.Length == 2) { piece.m_comfortGroup = (Piece.ComfortGroup)Enum.Parse(typeof(Piece.ComfortGroup), comfort[0]); piece.m_comfort = int.Parse(comfort[1]); }
            // Resources look like "A×2, B×3": this gives two requirements with amounts 2 and 3,
            // and each item is made on first mention. An empty cell gives an empty array.
            piece.m_resources = f.Resources.Split(", ", StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split('×'))
                .Select(r => new Piece.Requirement { m_resItem = Item(r[0]), m_amount = int.Parse(r[1]) }).ToArray();
            piece.m_groundPiece = f.Ground; piece.m_waterPiece = f.Water; piece.m_isUpgrade = f.Upgrade; piece.m_enabled = f.Enabled;
            // The facts have no column for the service pieces: the game's own tokens say which they are.
            piece.m_repairPiece = f.Token == "$piece_repair";
            piece.m_removePiece = f.Token == "$piece_remove";
            // Component names are separated by '|' and looked up as full type names in Piece's
            // assembly. An unknown name throws and stops the whole setup.
            foreach (var name in f.Components.Split('|', StringSplitOptions.RemoveEmptyEntries))
                go.AddComponent(typeof(Piece).Assembly.GetType(name) ?? throw new ArgumentException("no component " + name));
            // The material goes on a WearNTear component. The Materials list in BuildUi reads it,
            // and a piece without one counts as value 0.
            if (f.Material.Length > 0) go.AddComponent<WearNTear>().m_materialType = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), f.Material);
            // A crafting station shares the piece's token and icon, so it shows under the same
            // name and art.
            if (go.GetComponent<CraftingStation>() is CraftingStation station) { station.m_name = f.Token; station.m_icon = piece.m_icon; }
            // The model is made only when some size is given. The mesh bounds are centred at half
            // the height so the model stands on the origin: size 2,4,2 gives a centre at y 2 and a
            // span from 0 to 4.
            if (f.SizeX + f.SizeY + f.SizeZ > 0)
            {
                var model = new GameObject("model");
                model.transform.SetParent(go.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0, f.SizeY / 2, 0), new Vector3(f.SizeX, f.SizeY, f.SizeZ)) };
                model.AddComponent<MeshRenderer>();
            }
            // Snap points: the first two at the ends of the spread, the rest in the middle.
            for (int i = 0; i < f.Snaps; i++)
            {
                var snap = new GameObject("snappoint") { tag = "snappoint" };
                snap.transform.SetParent(go.transform, false);
                // With 3 snaps and SnapX 2, the x positions come out as -1, 1 and 0. Every snap
                // after the second also lands at 0.
                float side = i == 0 ? -0.5f : i == 1 ? 0.5f : 0f;
                snap.transform.localPosition = new Vector3(f.SnapX * side, f.SnapY * side, f.SnapZ * side);
            }
            // The station, by its name in the file's language, is a piece met before.
            if (f.Station.Length > 0)
                piece.m_craftingStation = Rows.Where(r => r.Facts.NameRu == f.Station || r.Facts.NameEn == f.Station)
                    .Select(r => scene.GetPrefab(r.Facts.Prefab)?.GetComponent<CraftingStation>()).FirstOrDefault(s => s != null);
            var loc = Localization.instance;
            // A name in brackets is the game's mark of a token it has no text for.
            if (!f.NameEn.StartsWith("[")) loc.AddWord("English", f.Token.TrimStart('$'), f.NameEn);
            if (!f.NameRu.StartsWith("[")) loc.AddWord("Russian", f.Token.TrimStart('$'), f.NameRu);
            // The description token is the piece token plus "_description": "$piece_x" gives
            // "$piece_x_description". Its text, the resource list, is added in both languages.
            // Pieces with no resources keep their description unset.
            if (f.Resources.Length > 0)
            {
                piece.m_description = f.Token + "_description";
                loc.AddWord("English", piece.m_description.TrimStart('$'), "Made of " + f.Resources + ".");
                loc.AddWord("Russian", piece.m_description.TrimStart('$'), "Из: " + f.Resources + ".");
            }
            // The piece joins its tool's table. Its category is added to the table's category list
            // only the first time it is seen.
            var table = Table(f.Tool);
            table.m_pieces.Add(go);
            if (!table.m_categories.Contains(piece.m_category)) table.m_categories.Add(piece.m_category);
            // Registered last, so GetPrefab finds a piece only after its own MakePiece has
            // finished. The station lookup above depends on this: a station listed after a piece
            // that uses it leaves that piece's m_craftingStation null.
            scene.m_prefabs.Add(go);
        }

        // Runs one command and gives back all it printed, the plug-ins' log included.
        internal string Run(string line)
        {
            var output = new StringWriter();
            var was = Console.Out;
            Console.SetOut(output);
            try
            {
                // A blank line or a "#" comment prints nothing and runs no frame. The verb is the
                // first word and the rest is everything after it: "set A.B 3" gives verb "set" and
                // rest "A.B 3".
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) return "";
                int space = line.IndexOf(' ');
                string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                Console.WriteLine(Do(verb, rest));
                // Every command except show and frames is followed by one frame. This lets show
                // read state without changing it, and lets frames run exactly the count it was
                // given.
                if (verb != "show" && verb != "frames") EngineLoop.Frame();
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is KeyNotFoundException) { Console.WriteLine("error: " + e.Message); }
            finally { Console.SetOut(was); }
            return output.ToString();
        }

        private string Do(string verb, string rest)
        {
            switch (verb)
            {
                case "open": Ui.OpenBuildMenu(); return "opened";
                // Closing deactivates the window's object directly instead of going through any
                // BuildUi method.
                case "close": Ui.gameObject.SetActive(false); return "closed";
                case "tool":
                    Player.m_buildPieces = Table(rest);
                    Player.UpdateAvailablePiecesList();
                    return "in hand: " + rest;
                // The index is parsed as an int. Text that is not a number raises a
                // FormatException, which Run prints as an error.
                case "tab": Ui.SelectPieceList(int.Parse(rest), true); return "list " + rest;
                case "tag":
                    // "all" picks the show-all button. Any other text picks the first active tag
                    // button whose label starts with it, ignoring case, so "f" can match a longer
                    // label.
                    var tag = rest == "all" ? Ui.m_showAllTagsButton
                        : Ui.m_tagButtons.FirstOrDefault(b => b.gameObject.activeInHierarchy && b.m_label.text.StartsWith(rest, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("no tag " + rest);
                    tag.GetComponent<Button>().onClick.Invoke();
                    return "tag " + tag.m_label.text;
                // Setting the text fires the field's value-changed listener, which runs
                // UpdateSearch on the window.
                case "search": Ui.m_searchField.text = rest; return "search \"" + rest + "\"";
                case "hover":
                    if (rest == "-") { Ui.OnHoverPiece(null); return "hover none"; }
                    // "-" clears the hover. Otherwise the pointer is moved to the cell's centre in
                    // world space before OnHoverPiece is called, for code that reads
                    // ZInput.pointerPosition.
                    var cell = Ui.m_pieceButtons.FirstOrDefault(b => b.gameObject.activeInHierarchy && b.Piece.name == rest) ?? throw new ArgumentException("no cell " + rest);
                    var rt = (RectTransform)cell.transform;
                    ZInput.pointerPosition = rt.TransformPoint(rt.rect.center);
                    Ui.OnHoverPiece(cell);
                    return "hover " + rest;
                case "click": return Click(rest);
                case "set":
                    // The section and key come before the last space, split at the last dot before
                    // it. "Grid.Size 5" gives section "Grid", key "Size" and value "5", and a
                    // section may itself contain dots. With no space or dot, the string calls
                    // throw ArgumentOutOfRangeException, an ArgumentException, which Run reports.
                    // An unknown key throws KeyNotFoundException.
                    int value = rest.LastIndexOf(' '), dot = rest.LastIndexOf('.', value);
                    var entry = Plugin.Cfg[rest.Substring(0, dot), rest.Substring(dot + 1, value - dot - 1)];
                    entry.SetSerializedValue(rest.Substring(value + 1));
                    // The reply shows the entry's value after the attempt. Text that does not
                    // parse leaves the old value, and that old value is what gets printed.
                    return rest.Substring(0, value) + " = " + entry.GetSerializedValue();
                case "lang": Localization.instance.SetLanguage(rest); return "language " + rest;
                case "give":
                    var parts = rest.Split(' ');
                    // The command reads "<item> <count>". An item not seen before is made on first
                    // mention.
                    Player.GetInventory().AddItem(Item(parts[0]), int.Parse(parts[1]));
                    return parts[0] + ": " + Player.GetInventory().CountItems(parts[0]);
                case "build": Player.PlacePiece(Piece(rest)); return "built " + rest;
                // The reply checks m_favoritePieces after the toggle, so it states the new state.
                case "fav": Player.ToggleFavorite(Piece(rest)); return (Player.m_favoritePieces.Contains(rest) ? "favourite " : "not favourite ") + rest;
                case "frames":
                    // Zero or a negative count runs no frames.
                    for (int i = int.Parse(rest); i > 0; i--) EngineLoop.Frame();
                    return rest + " frames";
                case "show": return Show();
                default: throw new ArgumentException("unknown command " + verb);
            }
        }

        // A button or tick of the window by object name, label or tooltip, or PARENT#N, the Nth under PARENT.
        private string Click(string what)
        {
            // Only Buttons and Toggles under the window count as targets.
            var all = Ui.GetComponentsInChildren<Selectable>().Where(s => s is Button || s is Toggle).ToList();
            int hash = what.LastIndexOf('#');
            // "PARENT#N" counts from 1 among the targets whose parent has that name. An N past the
            // end finds nothing. A leading '#' (hash 0) is not taken as this form. Otherwise an
            // exact object name or child text is tried first, then a tooltip that starts with the
            // text.
            var hit = hash > 0
                ? all.Where(s => s.transform.parent.name == what.Substring(0, hash)).ElementAtOrDefault(int.Parse(what.Substring(hash + 1)) - 1)
                : all.FirstOrDefault(s => s.name == what || s.GetComponentsInChildren<TMP_Text>().Any(t => t.text == what))
                  ?? all.FirstOrDefault(s => s.GetComponent<UITooltip>()?.m_text.StartsWith(what) == true);
            if (hit == null) throw new ArgumentException("no button " + what);
            // A Toggle is flipped through isOn instead of being clicked.
            if (hit is Toggle toggle) toggle.isOn = !toggle.isOn;
            else ((Button)hit).onClick.Invoke();
            return "clicked " + what;
        }

        /// <summary>
        /// A selectable counts as lit when its image is tinted away from white. SelectPieceList
        /// tints the current tab this way.
        /// </summary>
        private static string Lit(Selectable s) => s.image != null && s.image.color != Color.white ? "*" : "";
        /// <summary>
        /// Gives "-" for no sprite, and falls back to the texture's name when the sprite has none.
        /// </summary>
        private static string Name(Sprite s) => s == null ? "-" : s.name.Length > 0 ? s.name : s.texture.name;

        // What the window shows, read off its objects.
        internal string Show()
        {
            var o = new StringBuilder();
            if (!Ui.gameObject.activeInHierarchy) return "window closed";
            var frame = (RectTransform)Ui.transform.Find("bar");
            o.AppendLine(F($"window {frame.sizeDelta.x:0}x{frame.sizeDelta.y:0} at {frame.anchoredPosition.x:0},{frame.anchoredPosition.y:0}"));
            var tabs = Ui.m_tabContainer.Cast<Transform>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.GetComponent<Button>()).ToList();
            // The lit tab is shown in brackets, for example "tabs: [Categories] Materials Recent
            // Favourites". When no tab is active, the current list's index and name are printed
            // instead.
            o.AppendLine(tabs.Count > 0 ? "tabs: " + string.Join(" ", tabs.Select(t => (Lit(t) == "*" ? "[" : "") + t.GetComponentInChildren<TMP_Text>().text + (Lit(t) == "*" ? "]" : "")))
                : "tabs hidden, list " + Ui.m_currentPieceList + " " + Ui.m_pieceLists[Ui.m_currentPieceList].DisplayName);
            if (!Ui.m_tagListContainer.gameObject.activeInHierarchy) o.AppendLine("tags hidden");
            else
                foreach (var tag in Ui.m_tagListScrollContent.GetComponentsInChildren<BuildUiTagButton>())
                {
                    var icon = tag.transform.Find("BuildMenu icon");
                    var arrow = tag.transform.Find("BuildMenu arrow");
                    bool iconOn = icon != null && icon.gameObject.activeSelf;
                    // The label's left offset, less 36 when the icon is shown, tells the indent. A
                    // positive result prints the tag indented by two spaces. A '*' marks the tag
                    // whose id is m_currentTagId.
                    float indent = tag.m_label.rectTransform.offsetMin.x - (iconOn ? 36 : 0);
                    o.Append(indent > 0 ? "  " : "").Append("tag ").Append(tag.m_tagId == Ui.m_currentTagId ? "*" : "").Append(tag.m_label.text);
                    if (iconOn) o.Append(" icon ").Append(Name(icon.GetComponent<Image>().sprite));
                    // Prints " v" when the arrow's sprite is the one Window.Arrow(true) returns,
                    // and " >" otherwise.
                    if (arrow != null && arrow.gameObject.activeSelf) o.Append(arrow.GetComponent<Image>().sprite == Window.Arrow(true) ? " v" : " >");
                    o.AppendLine();
                }
            var grid = Ui.m_pieceButtonsContainer.GetComponent<GridLayoutGroup>();
            o.AppendLine(F($"grid cells {grid.cellSize.x:0}x{grid.cellSize.y:0}"));
            foreach (var cell in Ui.m_pieceButtons.Where(b => b.gameObject.activeInHierarchy))
            {
                // Cells in the special container, such as repair and remove, print as "special".
                o.Append(cell.transform.parent == Ui.m_specialButtonsContainer ? "special " : "cell ").Append(cell.Piece.name);
                var caption = cell.transform.Find("BuildMenu caption");
                if (caption != null && caption.gameObject.activeSelf) o.Append(" \"").Append(caption.GetComponent<TMP_Text>().text).Append('"');
                var badge = cell.transform.Find("BuildMenu badge");
                if (badge != null && badge.gameObject.activeSelf)
                {
                    var letter = badge.Find("letter");
                    o.Append(" badge ").Append(letter.gameObject.activeSelf ? "letter " + letter.GetComponent<TMP_Text>().text : Name(badge.GetComponent<Image>().sprite));
                }
                var still = cell.transform.Find("BuildMenu still")?.GetComponent<RawImage>();
                // A visible still image is printed in place of the icon. With neither, the line
                // ends after the name and any caption or badge.
                o.AppendLine(still != null && still.gameObject.activeSelf && still.enabled ? " still " + still.texture.name : cell.m_icon.enabled ? " icon " + Name(cell.m_icon.sprite) : "");
            }
            ShowTip(o);
            ShowBar(o);
            return o.ToString().TrimEnd();
        }

        private void ShowTip(StringBuilder o)
        {
            var tip = Ui.transform.Find("BuildMenu tooltip");
            // A window without a tooltip object, or with it inactive, prints just "tip hidden".
            if (tip == null || !tip.gameObject.activeSelf) { o.AppendLine("tip hidden"); return; }
            string Text(string path) => tip.Find(path).GetComponent<TMP_Text>().text;
            o.AppendLine("tip name " + Text("info/name") + F($" ({tip.Find("info/name").GetComponent<TMP_Text>().color})"));
            o.AppendLine("tip desc " + Text("info/description").Replace("\n", " / "));
            foreach (Transform row in tip.Find("info/requirements"))
                if (row.gameObject.activeSelf)
                    o.AppendLine("tip req " + row.Find("res_name").GetComponent<TMP_Text>().text + " " + row.Find("res_amount").GetComponent<TMP_Text>().text);
            if (tip.Find("info/prefab").gameObject.activeSelf) o.AppendLine("tip prefab " + Text("info/prefab"));
            var model = tip.Find("preview/model");
            if (model.gameObject.activeSelf)
            {
                // The rig is the parent of the first camera found, and the model is the rig's
                // first active child named "model …". The heading is atan2 of the model's forward
                // x and z in degrees: forward (1,0,0) prints 90. With no rig or model, it prints
                // 0.
                var rig = Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault()?.transform.parent;
                var shown = rig?.Cast<Transform>().FirstOrDefault(t => t.name.StartsWith("model ") && t.gameObject.activeSelf);
                var ahead = shown != null ? shown.transform.localRotation * Vector3.forward : Vector3.forward;
                o.AppendLine(F($"tip model {Name(model.GetComponent<RawImage>().texture)} turned {Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg:0}"));
            }
            else o.AppendLine("tip icon " + Name(tip.Find("preview/icon").GetComponent<Image>().sprite));
            o.AppendLine("tip panel " + Name(tip.GetComponent<Image>().sprite));
        }

        private static string Name(UnityEngine.Texture t) => t == null ? "-" : t.name;

        private void ShowBar(StringBuilder o)
        {
            var bar = Ui.transform.Find("bar/BuildMenu bar");
            // Without the plug-in's bar under the window, nothing is appended at all.
            if (bar == null) return;
            // Each active button is named by its label text, else its icon's sprite name, else its
            // object name. A '*' in front marks it lit, and its tooltip text follows in brackets.
            string Buttons(Transform under) => string.Join(" ", under.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.GetComponent<Button>() != null)
                .Select(t => Lit(t.GetComponent<Button>()) + new[] { t.GetComponentInChildren<TMP_Text>()?.text, Name(t.Find("icon")?.GetComponent<Image>().sprite), t.name }.First(x => !string.IsNullOrEmpty(x))
                    + (t.GetComponent<UITooltip>() is UITooltip tip ? " (" + tip.m_text + ")" : "")));
            o.AppendLine(F($"bar scale {bar.localScale.x:0.00}, plaques {Name(bar.Find("material").GetComponent<Image>().sprite)}"));
            o.AppendLine("material " + bar.Find("material/label").GetComponent<TMP_Text>().text + " " + Buttons(bar.Find("material"))
                + (bar.Find("material/families").gameObject.activeSelf ? " | " + Buttons(bar.Find("material/families")) : ""));
            var row = Ui.transform.Find("bar/Pieces/PieceArea/BuildMenu materials");
            if (row != null && row.gameObject.activeSelf) o.AppendLine("material row " + Buttons(row.Find("items")));
            o.AppendLine("size " + bar.Find("grid size/label").GetComponent<TMP_Text>().text + " "
                + string.Join(" ", bar.Find("grid size").Cast<Transform>().Where(t => t.GetComponent<Button>() != null).Select((t, i) => Lit(t.GetComponent<Button>()) + Plugin.Presets[i])));
            o.AppendLine("ticks " + string.Join(", ", bar.Find("ticks").Cast<Transform>().Select(t =>
                t.Find("label").GetComponent<TMP_Text>().text + (t.Find("box/mark").gameObject.activeSelf ? " on" : " off"))));
            o.AppendLine("right " + Buttons(Ui.transform.Find("bar/BuildMenu bar right")));
            var hints = KeyHints.instance.m_buildHints.GetComponentsInChildren<TMP_Text>(true);
            // The selected panel's alpha counts as 1 when SelectedInfo has no CanvasGroup.
            o.AppendLine("hints " + string.Join(" ", hints.Where(h => h.gameObject.activeSelf).Select(h => h.name)) + ", hidden " + string.Join(" ", hints.Where(h => !h.gameObject.activeSelf).Select(h => h.name))
                + F($", selected panel {Hud.instance.m_buildHud.transform.Find("SelectedInfo").GetComponent<CanvasGroup>()?.alpha ?? 1:0}"));
        }

        /// <summary>
        /// Formats with the invariant culture, so numbers always use '.' whatever the machine's
        /// culture: 0.75 prints as "0.75".
        /// </summary>
        private static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
    }
}
