/*
 * Loads kit files from three folders into a shared entry list, draws the kit list or the slot
 * editor, and applies a kit to the local player's inventory. Reload rebuilds the entries from
 * disk; Draw shows the editor instead of the list whenever a draft exists, and the editor changes
 * only that cloned draft until Save writes it back and reloads. The editor's drag, selection and
 * search state lives in static fields that persist between IMGUI events and frames. Separate
 * buttons hand out fixed mead sets and set, store or restore skill levels held in the character's
 * custom data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CombatTrainer;

/// <summary>
/// Kits: a kit is just an inventory layout. Using a kit replaces everything,
/// and re-copying the character afterwards gives back whatever you came in with,
/// so kits are harmless to experiment with. Two populations: preset kits shipped
/// with the mod and your own, which live in the normal user folder beside your
/// other settings. Shipped kits are read-only: editing one saves a copy for this
/// profile and you can reset back to the mod's version at any time. Author mode
/// writes edits straight into the shipped kit files and lets you ship your own
/// kits with the mod.
/// </summary>
static class Kits
{
    // The editor grid: eight columns, six rows.
    const int W = 8, H = 6;
    /// <summary>
    /// Mead prefab names handed out ten at a time by the mead buttons; "All" concatenates the three
    /// arrays.
    /// </summary>
    static readonly string[] Healing =
    {
        "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor", "MeadHealthLingering",
        "MeadStaminaMinor", "MeadStaminaMedium", "MeadStaminaLingering",
        "MeadEitrMinor", "MeadEitrLingering", "MeadTasty"
    };
    static readonly string[] Resist = { "BarleyWine", "MeadFrostResist", "MeadPoisonResist" };
    static readonly string[] Utility =
    {
        "MeadBzerker", "MeadHasty", "MeadLightfoot", "MeadStrength",
        "MeadSwimmer", "MeadTrollPheromones", "MeadBugRepellent", "MeadTamer"
    };

    /// <summary>
    /// Rebuilt from disk by Reload; presets come first, sorted by file name, then user kits sorted
    /// by path.
    /// </summary>
    static List<KitEntry> entries = new();
    /// <summary>
    /// Last status text, shown under the list on the next Draw.
    /// </summary>
    static string msg = "";
    internal static ConfigEntry<bool> AuthorMode;
    /// <summary>
    /// The entry a Save writes to; a new kit gets an entry whose File stays null until the first
    /// save names it.
    /// </summary>
    static KitEntry editing;
    /// <summary>
    /// Working copy shown by the editor; non-null means Draw shows the editor instead of the list.
    /// </summary>
    static Kit draft;
    /// <summary>
    /// Selected slot as row * 8 + column, or -1 for none.
    /// </summary>
    static int sel = -1;
    static string slotSearch = "";
    static bool focusSearch;
    /// <summary>
    /// Slot index where a mouse press landed on a filled slot; -1 when no press is being tracked.
    /// </summary>
    static int dragFrom = -1;
    static Vector2 dragStart;
    static Sprite dragIcon;
    static Vector2 scrollList, scrollPick;
    /// <summary>
    /// File name of the user kit whose Delete button was clicked once and now asks for
    /// confirmation.
    /// </summary>
    static string armDelete;

    // Preset kits ship beside the DLL so a new mod version brings new presets;
    // they are used from there directly unless you edit one.
    static string ModDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    /// <summary>
    /// Only used as the target of "Ship with mod"; Reload scans the whole mod folder, this
    /// subfolder included.
    /// </summary>
    static string PresetDir => Path.Combine(ModDir, "kits");

    static string Root => Path.Combine(BepInEx.Paths.ConfigPath, "CombatTrainer");
    /// <summary>
    /// Presets edited outside author mode are saved here under the shipped file's name, which is
    /// how Reload pairs them.
    /// </summary>
    static string EditDir => Path.Combine(Root, "kits-preset-edits");   // your versions of presets
    static string UserDir => Path.Combine(Root, "kits");                // only yours

    /// <summary>
    /// Line format: "name=..." and "item=prefab|quality|stack|x|y|equip", e.g.
    /// "item=AxeIron|2|1|3|0|1" is quality 2 at column 3, row 0, equipped. Item lines with fewer
    /// than six fields are skipped; other lines are ignored.
    /// </summary>
    static Kit Read(string path)
    {
        try
        {
            var k = new Kit();
            foreach (var l in File.ReadAllLines(path))
            {
                if (l.StartsWith("name=")) k.name = l.Substring(5);
                else if (l.StartsWith("item="))
                {
                    var f = l.Substring(5).Split('|');
                    if (f.Length >= 6)
                        k.items.Add(new KitItem
                        {
                            prefab = f[0], quality = int.Parse(f[1]), stack = int.Parse(f[2]),
                            x = int.Parse(f[3]), y = int.Parse(f[4]), equip = f[5] == "1"
                        });
                }
            }
            return k;
        }
        catch (Exception e)
        {
            // A number that fails to parse throws, so the whole file is rejected and the caller
            // gets null rather than a partial kit.
            Debug.LogError($"[CombatTrainer] bad kit file {path}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Creates the folder first, so a first save into a folder that does not exist yet succeeds.
    /// </summary>
    static void Write(string path, Kit k)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Newlines in the name become spaces so the name stays on one "name=" line when Read loads
        // it back.
        var lines = new List<string> { $"name={k.name.Replace("\n", " ")}" };
        foreach (var i in k.items) lines.Add($"item={i.prefab}|{i.quality}|{i.stack}|{i.x}|{i.y}|{(i.equip ? 1 : 0)}");
        File.WriteAllLines(path, lines.ToArray());
    }

    /// <summary>
    /// Clears and refills entries; callers run it after any file change so the list matches disk.
    /// </summary>
    internal static void Reload()
    {
        entries.Clear();
        // Presets that someone has edited this profile use that copy; the
        // shipped file stays untouched so Reset has something to go back to.
        foreach (var f in Directory.GetFiles(ModDir, "*.kit", SearchOption.AllDirectories).OrderBy(x => Path.GetFileName(x)))
        {
            var file = Path.GetFileName(f);
            var edited = Path.Combine(EditDir, file);
            // Author mode ignores edited copies and reads the shipped file, since its saves go
            // straight into that file.
            var used = !AuthorMode.Value && File.Exists(edited);
            var k = Read(used ? edited : f);
            // Src keeps the shipped path so author-mode saves overwrite it; unreadable files are
            // left out of the list.
            if (k != null) entries.Add(new KitEntry { Kit = k, Preset = true, Modified = used, File = file, Src = f });
        }
        // The user folder exists only after a first save, so a missing folder just means no user
        // kits.
        if (Directory.Exists(UserDir))
            foreach (var f in Directory.GetFiles(UserDir, "*.kit").OrderBy(x => x))
            {
                var k = Read(f);
                if (k != null) entries.Add(new KitEntry { Kit = k, Preset = false, File = Path.GetFileName(f) });
            }
    }

    /// <summary>
    /// Keeps letters, digits, '-', '_' and spaces, trims, then turns spaces into '-': "Bow &amp;
    /// arrows" becomes "Bow--arrows", followed by "-", a timestamp to the second and ".kit". A name
    /// with nothing left becomes "kit".
    /// </summary>
    static string NewFileName(string name)
    {
        var safe = new string((name ?? "kit").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ').ToArray()).Trim().Replace(' ', '-');
        if (safe.Length == 0) safe = "kit";
        return safe + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".kit";
    }

    /// <summary>
    /// Three targets: author mode overwrites the shipped preset, otherwise a preset goes to the
    /// edit copy, and user kits go to the user folder.
    /// </summary>
    static void Save(KitEntry e, Kit k)
    {
        if (e.Preset) Write(AuthorMode.Value ? e.Src : Path.Combine(EditDir, e.File), k);
        else Write(Path.Combine(UserDir, e.File), k);
    }

    /// <summary>
    /// Returns null for a prefab name the object database does not know; Use counts that as a
    /// failed item.
    /// </summary>
    static ItemDrop.ItemData Make(string prefabName, int quality, int stack)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Quality is only set for items that have levels, and never below 1.
        if (item.m_shared.m_maxQuality > 1) item.m_quality = Mathf.Max(1, quality);
        // Stack is clamped to 1..max stack, so a saved 500 on an item that stacks to 50 gives 50.
        item.m_stack = Mathf.Clamp(stack, 1, item.m_shared.m_maxStackSize);
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    /// <summary>
    /// Works on the local player only; everything already carried is removed first, so the kit
    /// fully replaces the inventory.
    /// </summary>
    static void Use(Kit k)
    {
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        // Start from an empty bag with nothing worn.
        p.UnequipAllItems();
        inv.RemoveAll();
        p.SetInventorySize(H);

        var worn = new List<ItemDrop.ItemData>();
        int failed = 0;
        foreach (var it in k.items)
        {
            var d = Make(it.prefab, it.quality, it.stack);
            // An unknown prefab or a slot AddItem refuses is counted as failed and skipped; the
            // rest of the kit still loads.
            if (d == null || !inv.AddItem(d, new Vector2i(it.x, it.y))) { failed++; continue; }
            if (it.equip) worn.Add(d);
        }
        // Equipping waits until every item is in the bag.
        foreach (var d in worn) p.EquipItem(d, false);
        // Eat the kit's food in slot order once the bag is filled.
        var foods = k.items.OrderBy(i => i.y).ThenBy(i => i.x)
            .Select(i => Make(i.prefab, 1, 1)).Where(f => f != null
                && (f.m_shared.m_food > 0 || f.m_shared.m_foodStamina > 0 || f.m_shared.m_foodEitr > 0))
            // One of each food, at most three.
            .GroupBy(f => f.m_dropPrefab.name).Select(g => g.First()).Take(3).ToList();
        // A kit with no food leaves the current food buffs alone; otherwise all food is cleared
        // first.
        if (foods.Count > 0)
        {
            p.ClearFood();
            foreach (var f in foods) p.EatFood(f);
            Trainer.LastFoods = foods.Select(f => f.m_dropPrefab.name).ToList();
        }
        Trainer.HealSoon();
        msg = $"Using kit \"{k.name}\"." + (failed > 0 ? $" {failed} item(s) couldn't be placed (unknown or blocked slot)." : "") + " Re-copy brings your own gear back.";
    }

    /// <summary>
    /// Captures the current bag as a new kit named with the month, day and time; it is not saved
    /// until the editor's Save.
    /// </summary>
    static Kit FromInventory(Player p)
    {
        var k = new Kit { name = "My kit " + DateTime.Now.ToString("MMM d HH:mm") };
        foreach (var it in p.GetInventory().GetAllItems())
        {
            // Items without a drop prefab cannot be rebuilt by name, and rows from the seventh on
            // fall outside the six-row editor grid, so both are left out.
            if (it.m_dropPrefab == null || it.m_gridPos.y >= H) continue;
            k.items.Add(new KitItem
            {
                prefab = it.m_dropPrefab.name, quality = it.m_quality, stack = it.m_stack,
                x = it.m_gridPos.x, y = it.m_gridPos.y, equip = it.m_equipped
            });
        }
        return k;
    }

    /// <summary>
    /// Places the item in the first free spot; when it does not fit, only the message changes.
    /// </summary>
    static void Give(string prefabName, int stack)
    {
        var item = Make(prefabName, 1, stack);
        if (item != null && !Player.m_localPlayer.GetInventory().AddItem(item)) msg = "Inventory full.";
    }

    /// <summary>
    /// Walks the skill definitions and fetches each skill through the private GetSkill by
    /// reflection; a skill whose call throws or returns null is skipped.
    /// </summary>
    static IEnumerable<Skills.Skill> AllSkills(Player p)
    {
        var s = p.GetSkills();
        var via = Traverse.Create(s);
        foreach (var def in s.m_skills)
        {
            Skills.Skill sk = null;
            try { sk = via.Method("GetSkill", new[] { typeof(Skills.SkillType) }, new object[] { def.m_skill }).GetValue<Skills.Skill>(); } catch { }
            if (sk != null) yield return sk;
        }
    }

    /// <summary>
    /// Clearing the accumulator also drops any progress toward the next level.
    /// </summary>
    static void SetSkills(Player p, float level)
    {
        foreach (var s in AllSkills(p)) { s.m_level = level; s.m_accumulator = 0f; }
        msg = "All skills set to " + level + ".";
    }

    const string SkillsKey = "combattrainer_skills";

    /// <summary>Stores the character's current skill levels so they can be restored later.</summary>
    internal static void RememberSkills(Player p) =>
        p.m_customData[SkillsKey] = string.Join(";",
            p.GetSkills().GetSkillList()
                .Select(s => $"{(int)s.m_info.m_skill}={s.m_level.ToString(System.Globalization.CultureInfo.InvariantCulture)}").ToArray());

    /// <summary>
    /// Needs the value written by RememberSkills; without it only the message changes.
    /// </summary>
    static void RestoreSkills(Player p)
    {
        if (!p.m_customData.TryGetValue(SkillsKey, out var raw))
        {
            msg = "No imported skills stored yet: Re-copy your character once.";
            return;
        }
        var stored = new Dictionary<int, float>();
        // Parts that are not exactly "number=number" are skipped; invariant culture reads "42.5"
        // the same on any system locale.
        foreach (var part in raw.Split(';'))
        {
            var kv = part.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[0], out var t)
                && float.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                stored[t] = v;
        }
        // Skills missing from the stored values go to 0 rather than being left
        // at whatever the kit had set.
        foreach (var s in AllSkills(p))
        {
            s.m_level = stored.TryGetValue((int)s.m_info.m_skill, out var v) ? v : 0f;
            s.m_accumulator = 0f;
        }
        msg = "Skills set back to your imported character's.";
    }

    /// <summary>
    /// Called on every IMGUI event; the trainer check comes first so nothing below can change a
    /// normal character.
    /// </summary>
    internal static void Draw()
    {
        var p = Player.m_localPlayer;
        if (!Trainer.IsTrainer(p))
        {
            GUILayout.Label("Kits only work on trainer characters, so their gear can never leave the arena. Copy a character above first.", Trainer.sLbl);
            return;
        }

        if (draft != null)
        {
            DrawEditor();
            return;
        }

        GUILayout.Label("Kits (replace your whole inventory)", Trainer.sHead);
        scrollList = GUILayout.BeginScrollView(scrollList, GUILayout.Height(250));
        if (entries.Count == 0) GUILayout.Label("No kits yet. Make one below.", Trainer.sDim);
        // Iterates a copy because Reset, Delete and Ship call Reload, which clears and refills
        // entries mid-loop.
        foreach (var e in entries.ToList())
        {
            GUILayout.BeginHorizontal(Trainer.sRow);
            var badge = e.Preset ? (e.Modified ? "preset, edited" : "preset") : "yours";
            GUILayout.Label($"{e.Kit.name}  <size=12><color=#b4a990>{badge} · {e.Kit.items.Count} items</color></size>", Trainer.sLbl, GUILayout.Width(300));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Use", Trainer.sOn, GUILayout.Width(56))) Use(e.Kit);
            if (GUILayout.Button("Edit", Trainer.sBtn, GUILayout.Width(56)))
            {
                // The editor works on a clone, so Cancel discards changes and the listed kit only
                // changes after Save and Reload.
                editing = e; draft = Clone(e.Kit); sel = -1;
            }
            // Only shown when there is something to reset, which doubles as the
            // "you have edited this preset" hint.
            if (e.Preset)
            {
                // Removing the edit copy makes the next Reload read the shipped file again.
                if (e.Modified && GUILayout.Button("Reset to Default", Trainer.sBtn, GUILayout.Width(140)))
                {
                    File.Delete(Path.Combine(EditDir, e.File));
                    Reload();
                    msg = $"Reset \"{e.Kit.name}\" to the shipped version.";
                }
                else if (!e.Modified) GUILayout.Space(144);
            }
            else
            {
                // Two-click delete: the first click arms this file, the second deletes it;
                // clicking Delete on another kit moves the arm there.
                bool armed = armDelete == e.File;
                if (GUILayout.Button(armed ? "Sure?" : "Delete", armed ? Trainer.sOn : Trainer.sBtn, GUILayout.Width(70)))
                {
                    if (armed)
                    {
                        File.Delete(Path.Combine(UserDir, e.File));
                        armDelete = null;
                        Reload();
                    }
                    else armDelete = e.File;
                }
                // After the move the file sits under the mod folder, so the next Reload lists it
                // as a preset instead of a user kit.
                if (AuthorMode.Value && GUILayout.Button("Ship with mod", Trainer.sBtn, GUILayout.Width(120)))
                {
                    // Moving one of your own kits into the shipped folder is how
                    // preset kits get made: build it here, check it works, then
                    // ship the file by hand.
                    Directory.CreateDirectory(PresetDir);
                    File.Move(Path.Combine(UserDir, e.File), Path.Combine(PresetDir, e.File));
                    Reload();
                }
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("New empty kit", Trainer.sBtn, GUILayout.Height(30)))
        { editing = new KitEntry { Preset = false, File = null }; draft = new Kit(); sel = -1; }
        if (GUILayout.Button("Save my current inventory as a kit", Trainer.sBtn, GUILayout.Height(30)))
        { editing = new KitEntry { Preset = false, File = null }; draft = FromInventory(p); sel = -1; }
        GUILayout.EndHorizontal();

        GUILayout.Label("Meads (10 of each)", Trainer.sHead);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Health, stamina, eitr", Trainer.sBtn)) foreach (var m in Healing) Give(m, 10);
        if (GUILayout.Button("Resistances", Trainer.sBtn)) foreach (var m in Resist) Give(m, 10);
        if (GUILayout.Button("Utility", Trainer.sBtn)) foreach (var m in Utility) Give(m, 10);
        if (GUILayout.Button("All", Trainer.sBtn)) foreach (var m in Healing.Concat(Resist).Concat(Utility)) Give(m, 10);
        GUILayout.EndHorizontal();

        GUILayout.Label("Skills", Trainer.sHead);
        GUILayout.BeginHorizontal();
        // Sets every skill to the chosen level in one click.
        foreach (var lvl in new[] { 25, 50, 75, 100 })
            if (GUILayout.Button("All " + lvl, Trainer.sBtn)) SetSkills(p, lvl);
        if (GUILayout.Button("Use imported character skills", Trainer.sBtn, GUILayout.Width(250)))
            RestoreSkills(p);
        GUILayout.EndHorizontal();
        if (msg.Length > 0) GUILayout.Label(msg, Trainer.sDim);
    }

    /// <summary>Worn item types; a newly placed item of one of these starts
    /// out equipped.</summary>
    static bool IsArmor(ItemDrop.ItemData.ItemType t) => t == ItemDrop.ItemData.ItemType.Helmet
        || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
        || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Utility
        || t == ItemDrop.ItemData.ItemType.Trinket;

    static Kit Clone(Kit k) => new()
    {
        name = k.name,
        items = k.items.Select(i => new KitItem { prefab = i.prefab, quality = i.quality, stack = i.stack, x = i.x, y = i.y, equip = i.equip }).ToList()
    };

    static KitItem At(int x, int y) => draft.items.FirstOrDefault(i => i.x == x && i.y == y);

    /// <summary>Item icons from an atlas need their UV rect or you get the
    /// whole sheet squashed into the box.</summary>
    static void DrawIcon(Rect r, Sprite s)
    {
        if (s == null) return;
        var t = s.texture;
        var uv = s.textureRect;
        // The sprite's pixel rect is divided by the texture size to get UVs: a 64x64 sprite at
        // (128, 256) in a 1024x1024 sheet gives (0.125, 0.25, 0.0625, 0.0625).
        GUI.DrawTextureWithTexCoords(r, t, new Rect(uv.x / t.width, uv.y / t.height, uv.width / t.width, uv.height / t.height));
    }

    static void DrawEditor()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Kit name", Trainer.sDim, GUILayout.Width(70));
        draft.name = GUILayout.TextField(draft.name, Trainer.sField);
        GUILayout.EndHorizontal();
        GUILayout.Label("Click a slot and type to fill it. Drag items to move or swap them. Gold border = equipped when the kit is used.", Trainer.sDim);

        // 70 pixels per cell across 8 columns and 6 rows; each button is 66 wide, leaving a
        // 4-pixel gap.
        var area = GUILayoutUtility.GetRect(W * 70, H * 70);
        var ev = Event.current;
        // A slot being held is a drag; a plain click without one is unchanged.
        bool dragging = dragFrom >= 0 && (ev.mousePosition - dragStart).magnitude > 6f;
        // Clears a press whose release never arrived, such as one let go outside the window.
        if (ev.type == EventType.Repaint && !Input.GetMouseButton(0)) dragFrom = -1;
        // The drop lands on the slot under the cursor when ANY mouse-up ends the
        // drag, not only on the grid button the press started on.
        if (ev.type == EventType.MouseUp && dragFrom >= 0)
        {
            // Slot from cursor position: 150 and 80 pixels into the grid give column 2, row 1,
            // index 10.
            int tx = Mathf.FloorToInt((ev.mousePosition.x - area.x) / 70f);
            int ty = Mathf.FloorToInt((ev.mousePosition.y - area.y) / 70f);
            int to = ty * W + tx;
            // Drops outside the grid, onto the start slot, or without enough movement change
            // nothing beyond ending the drag.
            if (dragging && tx >= 0 && tx < W && ty >= 0 && ty < H && to != dragFrom)
            {
                // Both lookups happen before either move; otherwise the second lookup could find
                // the item that just moved there.
                int fx = dragFrom % W, fy = dragFrom / W;
                var from = At(fx, fy);
                var onto = At(tx, ty);
                // An item at the target goes to the dragged item's old slot, so a drop onto a
                // filled slot swaps the two.
                if (onto != null) { onto.x = fx; onto.y = fy; }
                if (from != null) { from.x = tx; from.y = ty; }
                // The target is selected and the search field focused, as after a click.
                sel = to; focusSearch = true;
            }
            dragFrom = -1;
        }

        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                var r = new Rect(area.x + x * 70f, area.y + y * 70f, 66, 66);
                int idx = y * W + x;
                var it = At(x, y);
                // Checked before the slot button so the press is seen before the button takes it;
                // only filled slots can start a drag.
                if (ev.type == EventType.MouseDown && ev.button == 0 && it != null && r.Contains(ev.mousePosition))
                { dragFrom = idx; dragStart = ev.mousePosition; }
                if (GUI.Button(r, "", idx == sel ? Trainer.sOn : Trainer.sBtn))
                { sel = idx; slotSearch = ""; focusSearch = true; }
                if (it != null)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(it.prefab);
                    var id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    bool hidden = dragging && idx == dragFrom;
                    // Unknown prefabs show their raw name instead of an icon.
                    if (id != null)
                    {
                        // While it is being carried the original shows ghosted
                        // until the drop lands.
                        var col = GUI.color;
                        if (hidden) GUI.color = new Color(1, 1, 1, 0.3f);
                        DrawIcon(new Rect(r.x + 8, r.y + 6, 50, 50), id.m_itemData.GetIcon());
                        GUI.color = col;
                        // The drag ghost is drawn loose from the grid so it tracks the
                        // cursor from anywhere, including outside this panel.
                        if (hidden && ev.type == EventType.Repaint) dragIcon = id.m_itemData.GetIcon();
                    }
                    else GUI.Label(r, it.prefab, Trainer.sDim);
                    // Stackable items show their count, items with levels show "q" and the level,
                    // anything else shows nothing.
                    string extra = id != null && id.m_itemData.m_shared.m_maxStackSize > 1 ? it.stack.ToString()
                        : id != null && id.m_itemData.m_shared.m_maxQuality > 1 ? "q" + it.quality : "";
                    GUI.Label(new Rect(r.x + 4, r.y + 66 - 22, 58, 20), extra, Trainer.sNum);
                    // Gold bars along the top and bottom edges mark items equipped on use.
                    if (it.equip)
                    {
                        var c = GUI.color; GUI.color = new Color(1f, 0.72f, 0.30f);
                        GUI.Box(new Rect(r.x, r.y, 66, 3), "");
                        GUI.Box(new Rect(r.x, r.y + 66 - 3, 66, 3), "");
                        GUI.color = c;
                    }
                }
                // Column numbers 1 to 8 along the top row.
                if (y == 0) GUI.Label(new Rect(r.x + 3, r.y + 1, 16, 16), (x + 1).ToString(), Trainer.sDim);
            }
        }
        if (dragging && dragIcon != null)
            DrawIcon(new Rect(ev.mousePosition.x - 25, ev.mousePosition.y - 25, 50, 50), dragIcon);

        // The slot panel sits under the grid, with slot coordinates derived from the index: 10 is
        // column 2, row 1.
        if (sel >= 0) DrawSlot(sel % W, sel / W);

        GUILayout.Space(6);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Save kit", Trainer.sOn, GUILayout.Height(32)))
        {
            // Only a kit's first save names the file; later saves reuse it, so a rename keeps the
            // old file name.
            if (editing.File == null) editing.File = NewFileName(draft.name);
            Save(editing, draft);
            // Clearing the draft returns Draw to the list, and Reload shows the saved result.
            draft = null; editing = null; Reload();
            msg = "Saved.";
        }
        if (GUILayout.Button("Cancel", Trainer.sBtn, GUILayout.Height(32))) { draft = null; editing = null; }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Shows the selected slot's controls and the item search; buttons change the draft
    /// immediately.
    /// </summary>
    static void DrawSlot(int x, int y)
    {
        var it = At(x, y);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Slot {x + 1},{y + 1}: ", Trainer.sHead, GUILayout.Width(110));
        if (it != null)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(it.prefab);
            var shared = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
            GUILayout.Label(shared != null ? Localization.instance.Localize(shared.m_name) : it.prefab, Trainer.sLbl, GUILayout.Width(170));
            if (shared != null && shared.m_maxQuality > 1)
            {
                GUILayout.Label("Quality", Trainer.sDim, GUILayout.Width(52));
                // Quality stays between 1 and the item's maximum; amount does the same with 1 and
                // the maximum stack.
                if (GUILayout.Button("-", Trainer.sBtn, GUILayout.Width(26)) && it.quality > 1) it.quality--;
                GUILayout.Label(it.quality.ToString(), Trainer.sNum, GUILayout.Width(30));
                if (GUILayout.Button("+", Trainer.sBtn, GUILayout.Width(26)) && it.quality < shared.m_maxQuality) it.quality++;
            }
            if (shared != null && shared.m_maxStackSize > 1)
            {
                GUILayout.Label("Amount", Trainer.sDim, GUILayout.Width(56));
                if (GUILayout.Button("-", Trainer.sBtn, GUILayout.Width(26)) && it.stack > 1) it.stack--;
                GUILayout.Label(it.stack.ToString(), Trainer.sNum, GUILayout.Width(40));
                if (GUILayout.Button("+", Trainer.sBtn, GUILayout.Width(26)) && it.stack < shared.m_maxStackSize) it.stack++;
                if (GUILayout.Button("Max", Trainer.sBtn, GUILayout.Width(44))) it.stack = shared.m_maxStackSize;
            }
            GUILayout.FlexibleSpace();
            // The equip toggle appears only for equipable items, but a stored flag on anything
            // else is kept.
            if (shared != null && prefab.GetComponent<ItemDrop>().m_itemData.IsEquipable())
                if (GUILayout.Button(it.equip ? "Equipped" : "Equip", it.equip ? Trainer.sOn : Trainer.sBtn, GUILayout.Width(84))) it.equip = !it.equip;
            if (GUILayout.Button("Empty", Trainer.sBtn, GUILayout.Width(64))) draft.items.Remove(it);
        }
        else GUILayout.Label("empty", Trainer.sDim);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label(it == null ? "Put in:" : "Replace:", Trainer.sDim, GUILayout.Width(62));
        // Naming the field lets the focus request below target it.
        GUI.SetNextControlName("ct_slotsearch");
        slotSearch = GUILayout.TextField(slotSearch, Trainer.sField);
        GUILayout.EndHorizontal();
        // Focus is applied on repaint, once the named field exists in this pass, then cleared so
        // it does not keep pulling focus.
        if (focusSearch && Event.current.type == EventType.Repaint)
        {
            GUI.FocusControl("ct_slotsearch");
            focusSearch = false;
        }

        string q = slotSearch.Trim().ToLowerInvariant();
        if (q.Length < 2)
        {
            GUILayout.Label("Type at least 2 letters to search all items.", Trainer.sDim);
            return;
        }
        scrollPick = GUILayout.BeginScrollView(scrollPick, GUILayout.Height(150));
        // Matches the lower-cased text against the display name or the prefab name and lists at
        // most 40 hits.
        foreach (var kv in Trainer.Items().Where(k => k.Value.ToLowerInvariant().Contains(q) || k.Key.name.ToLowerInvariant().Contains(q)).Take(40))
        {
            GUILayout.BeginHorizontal(Trainer.sRow);
            GUILayout.Label(kv.Value, Trainer.sLbl, GUILayout.Width(300));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Put here", Trainer.sBtn, GUILayout.Width(90)))
            {
                // Whatever sat in the slot is replaced.
                if (it != null) draft.items.Remove(it);
                var shared = kv.Key.GetComponent<ItemDrop>().m_itemData.m_shared;
                draft.items.Add(new KitItem
                {
                    prefab = kv.Key.name, x = x, y = y,
                    quality = 1, stack = shared.m_maxStackSize > 1 ? shared.m_maxStackSize : 1,
                    equip = IsArmor(shared.m_itemType)
                });
                // Clearing the search collapses the results, so one click places one item.
                slotSearch = "";
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
    }
}
