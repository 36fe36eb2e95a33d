// The example host: it plays the host game's part. It starts the BepInEx stand-in's loader,
// which loads the plug-in from this program's folder, then reads one command a line and plays
// it on the game stand-in, printing what is new after each (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// The game folder is the first argument, or "game" under the current directory. The loop ends
    /// at a "quit" line or when ReadLine gives null at the end of input.
    /// </summary>
    public static void Main(string[] args)
    {
        var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        // The test compares path text: any full path that begins with the build output directory's
        // path is refused, including one only beginning with the same characters.
        if (folder.StartsWith(AppContext.BaseDirectory)) { Console.Error.WriteLine("The game folder must lie outside the build output."); return; }
        var host = new Host(folder);
        // Chainloader.Plugins is filled only by Chainloader.Start. This host is the first in the
        // process, so the list holds every plug-in class found.
        foreach (var p in Chainloader.Plugins) Console.WriteLine($"loaded plug-in {p.Info.Name} {p.Info.Version} ({p.Info.GUID}); game folder {folder}");
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // With redirected input the command is echoed, so a transcript shows each command
            // above its output.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (line.Trim() == "quit") break;
            // Blank lines run nothing. Run's text already ends in line breaks, so Write adds none.
            if (line.Trim() != "") Console.Write(host.Run(line));
        }
    }
}

public class Host
{
    /// <summary>
    /// Static, so Chainloader.Start runs once per process however many hosts are made. Later hosts
    /// only repoint Paths.ConfigPath.
    /// </summary>
    static bool s_loaded;
    readonly FejdStartup m_menu;
    /// <summary>
    /// How many Debug.m_lines and MessageHud.m_messages entries have already been printed. News
    /// prints from these counts on and then moves them to the end.
    /// </summary>
    int m_logs, m_messages;

    /// <summary>Starts the loader once per process; a later host takes over with a new game folder.</summary>
    public Host(string gameFolder)
    {
        SaveSystem.m_root = gameFolder;
        // Plug-ins already running keep their ConfigFile, whose path was fixed when it was made.
        // Only files bound after this line use the new folder.
        if (s_loaded) Directory.CreateDirectory(Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config"));
        else Chainloader.Start(gameFolder, AppContext.BaseDirectory);
        s_loaded = true;
        // A world or menu left by an earlier host is closed before this host makes its own menu,
        // so two menus do not run at once.
        if (Game.instance != null) Game.instance.Logout(false, false);
        if (FejdStartup.instance != null) Object.Destroy(FejdStartup.instance.gameObject);
        // Cleared so that "yes" and "no" answer only popups raised under this host.
        UnifiedPopup.m_popups.Clear();
        m_menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        // Counting from the current lengths means only lines logged after the host exists are ever
        // printed.
        m_logs = Debug.m_lines.Count;
        m_messages = MessageHud.m_messages.Count;
    }

    /// <summary>
    /// Input a command sets on ZInput (held keys, scroll) is in place while Engine.Frame runs the
    /// frame. ZInput.Next is called only after it.
    /// </summary>
    static void Frame(params Event[] input)
    {
        Engine.Frame(input);
        ZInput.Next();
    }

    /// <summary>
    /// Invariant culture, so "1.5" reads the same on every machine. Text that is not a number
    /// throws FormatException, which Run reports as "can't".
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static IEnumerable<Character> Creatures() => Character.GetAllCharacters().Where(c => !(c is Player));
    /// <summary>
    /// Gives 0 for every creature when there is no local player. The stable OrderBy in "kill" then
    /// keeps list order and picks the first match.
    /// </summary>
    static float Dist(Character c) => Player.m_localPlayer == null ? 0f : Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position);
    /// <summary>
    /// The true argument includes inactive toggles, so a label can be matched while its toggle is
    /// hidden.
    /// </summary>
    Toggle[] Toggles() => m_menu.m_newWorldPanel.GetComponentsInChildren<Toggle>(true);
    static string Label(Toggle t) => t.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault()?.text;

    /// <summary>
    /// An exact match wins over a prefix, and the result is 1-based as "click" expects. With
    /// buttons ["Start game", "Start"], "Start" gives 2 and "Sta" gives 1. No match throws
    /// ArgumentException, which Run prints as "can't: no button ...".
    /// </summary>
    static int Button(string text)
    {
        int i = GUI.m_buttons.FindIndex(b => b.text == text);
        if (i < 0) i = GUI.m_buttons.FindIndex(b => b.text.StartsWith(text));
        return i >= 0 ? i + 1 : throw new ArgumentException("no button " + text);
    }

    /// <summary>Plays one command and returns what it printed and what is new.</summary>
    public string Run(string line)
    {
        // Only the first space splits off the command. "pickup  Wood 5" gives cmd "pickup", arg
        // "Wood 5" once trimmed, and a ["Wood", "5"].
        var parts = line.Trim().Split(' ', 2);
        string cmd = parts[0], arg = parts.Length > 1 ? parts[1].Trim() : "";
        var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var o = new StringBuilder();
        // p is null outside a world or while waiting to respawn. Commands that use it then throw
        // NullReferenceException, which the catch turns into "no player here".
        var p = Player.m_localPlayer == null ? null : Player.m_localPlayer;
        var input = new List<Event>();
        // By default each command is followed by one frame. "status", unknown commands and
        // failures set 0 so the game does not advance, and "wait" sets more.
        int frames = 1;
        try
        {
            switch (cmd)
            {
                case "character": m_menu.OnNewCharacterDone(arg); break;
                case "select": if (!m_menu.SetProfile(arg)) o.AppendLine("no character " + arg); break;
                case "newworld": m_menu.OnWorldNew(); m_menu.m_newWorldName.text = arg; break;
                case "toggle":
                    // The label must equal arg exactly. The matching toggle is flipped, not set.
                    var t = Toggles().FirstOrDefault(x => Label(x) == arg);
                    if (t == null) o.AppendLine("no toggle " + arg); else t.isOn = !t.isOn;
                    break;
                case "done": m_menu.OnNewWorldDone(); break;
                case "world": if (!m_menu.SetWorld(arg)) o.AppendLine("no world " + arg); break;
                case "start": m_menu.OnWorldStart(); break;
                case "join": m_menu.OnJoinStart(); break;
                case "yes":
                case "no":
                    // Only the most recently raised popup is answered.
                    var top = UnifiedPopup.m_popups.LastOrDefault() ?? throw new ArgumentException("no popup");
                    (cmd == "yes" ? top.m_yesCallback : top.m_noCallback)();
                    break;
                case "logout": (Game.instance == null ? throw new ArgumentException("not in a world") : Game.instance).Logout(true, true); break;
                case "key":
                    // Case is ignored, so "key w" gives KeyCode.W. The key is both held in
                    // ZInput.m_keys and sent as a KeyDown event.
                    var key = Enum.Parse<KeyCode>(arg, true);
                    ZInput.m_keys.Add(key);
                    input.Add(new Event { type = EventType.KeyDown, keyCode = key });
                    break;
                case "click":
                    // A number is a 1-based button index. 0 or one past the count makes the list
                    // index throw ArgumentOutOfRangeException, an ArgumentException, so it is
                    // reported as "can't".
                    int n = int.TryParse(arg, out var number) ? number : Button(arg);
                    var r = GUI.m_buttons[n - 1].rect;
                    // A button without a rect is addressed by its control number. One with a rect
                    // gets a press and a release at its centre, in the same frame.
                    if (r == null) input.Add(new Event { type = EventType.MouseUp, m_control = n });
                    else input.AddRange(new[] { new Event { type = EventType.MouseDown, mousePosition = r.Value.center }, new Event { type = EventType.MouseUp, mousePosition = r.Value.center } });
                    break;
                // The first word is the control number and the rest is the text. "type 3 my world"
                // sends "my world" to control 3, and Substring works because arg starts with a[0].
                case "type": input.Add(new Event { type = EventType.KeyDown, m_control = int.Parse(a[0]), m_text = arg.Substring(a[0].Length).Trim() }); break;
                case "slide": input.Add(new Event { type = EventType.MouseDrag, m_control = int.Parse(a[0]), m_text = a[1] }); break;
                case "drag":
                    // The press runs in a frame of its own, before the drag and release that go
                    // into this command's frame, so "drag" takes two frames.
                    Frame(new Event { type = EventType.MouseDown, mousePosition = new Vector2(F(a[0]), F(a[1])) });
                    var to = new Vector2(F(a[2]), F(a[3]));
                    input.AddRange(new[] { new Event { type = EventType.MouseDrag, mousePosition = to }, new Event { type = EventType.MouseUp, mousePosition = to } });
                    break;
                case "scroll": ZInput.m_scroll = F(arg); break;
                // Seconds become frames at the current frame time. With deltaTime 0.02, "wait 1"
                // runs 50 frames. A result of 0 or less runs none.
                case "wait": frames = (int)Math.Round(F(arg) / Time.deltaTime); break;
                case "pickup":
                    // The item is made at the player's feet. If Pickup fails, the drop stays in
                    // the world and shows in "status" as on the ground.
                    var drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab(a[0]), p.transform.position, Quaternion.identity);
                    drop.GetComponent<ItemDrop>().m_itemData.m_stack = a.Length > 1 ? int.Parse(a[1]) : 1;
                    if (!p.Pickup(drop)) o.AppendLine("inventory full");
                    break;
                case "equip": p.EquipItem(p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == arg)); break;
                // A fresh copy of the prefab's item is eaten, so the inventory is not changed.
                case "eat": o.AppendLine((p.EatFood(ObjectDB.instance.GetItemPrefab(arg).GetComponent<ItemDrop>().m_itemData.Clone()) ? "ate " : "can't eat ") + arg); break;
                case "train":
                    var skill = Enum.Parse<Skills.SkillType>(a[0], true);
                    // The skill is raised by the difference to reach the target. At level 12,
                    // "train Swords 20" raises it by 8. RaiseSkill clamps the result to 0–100.
                    p.GetSkills().RaiseSkill(skill, F(a[1]) - p.GetSkills().GetSkillLevel(skill));
                    break;
                // Only equipped items lose durability, and never below 0.
                case "wear": foreach (var i in p.GetInventory().GetAllItems().Where(i => i.m_equipped)) i.m_durability = Math.Max(0f, i.m_durability - F(arg)); break;
                case "hurt": p.Damage(F(arg)); break;
                // The nearest creature with that name is killed, or the nearest of all when no
                // name is given.
                case "kill": (Creatures().Where(c => arg == "" || c.name == arg).OrderBy(Dist).FirstOrDefault() ?? throw new ArgumentException("no creature")).Damage(1e9f); break;
                case "die": p.Damage(1e9f); break;
                case "status": o.Append(Status()); frames = 0; break;
                // Returns before any frame and without News, so new log and HUD lines wait for the
                // next command's output.
                case "screen": o.AppendLine(string.Join("\n", GUI.m_lines)); return o.ToString();
                default: o.AppendLine("unknown command " + cmd); frames = 0; break;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException || e is IndexOutOfRangeException || e is NullReferenceException)
        {
            o.AppendLine("can't: " + (e is NullReferenceException ? "no player here" : e.Message));
            frames = 0;
        }
        // The collected input goes only into the first frame; the rest of a "wait" runs with none.
        if (frames > 0) Frame(input.ToArray());
        for (int i = 1; i < frames; i++) Frame();
        // News is gathered after the frames, so it shows what they produced.
        return o.Append(News()).ToString();
    }

    string News()
    {
        var o = new StringBuilder();
        foreach (var l in Debug.m_lines.Skip(m_logs)) o.AppendLine("log: " + l);
        foreach (var m in MessageHud.m_messages.Skip(m_messages)) o.AppendLine("hud: " + m);
        m_logs = Debug.m_lines.Count;
        m_messages = MessageHud.m_messages.Count;
        var top = UnifiedPopup.m_popups.LastOrDefault();
        // The top popup is printed after every command until it is answered.
        if (top != null) o.AppendLine($"popup: {top.m_header}\n{top.m_text}\n[Yes] [No]");
        if (m_menu.m_newWorldPanel.activeSelf) o.AppendLine("new world: " + string.Join("  ", Toggles().Select(t => (t.isOn ? "[x] " : "[ ] ") + Label(t))));
        // GUI.m_lines is printed whole every time, not only its new lines.
        foreach (var l in GUI.m_lines) o.AppendLine(l);
        return o.ToString();
    }

    static string Status()
    {
        // Only Game.instance is tested here. Without a world, nothing else is read.
        if (Game.instance == null) return "in the menu\n";
        var o = new StringBuilder();
        var p = Player.m_localPlayer;
        // While waiting to respawn, pos is the origin, so the world line gives the biome and
        // ground height there.
        var pos = p != null ? p.transform.position : Vector3.zero;
        if (p == null) o.AppendLine("player: waiting to respawn");
        else
        {
            var inv = p.GetInventory();
            o.AppendLine($"player {Game.instance.GetPlayerProfile().GetName()} at {pos} health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#} stamina {p.GetStamina():0.#}/{p.GetMaxStamina():0.#}");
            o.AppendLine("foods: " + string.Join(", ", p.GetFoods().Select(f => f.m_item.m_dropPrefab.name)));
            o.AppendLine("effects: " + string.Join(", ", p.GetSEMan().GetStatusEffects().Select(e => e.m_name)));
            o.AppendLine($"inventory {inv.GetWidth()}x{inv.GetHeight()}:");
            foreach (var i in inv.GetAllItems())
                o.AppendLine($"  {i.m_dropPrefab.name} x{i.m_stack} q{i.m_quality} at {i.m_gridPos.x},{i.m_gridPos.y}"
                    + (i.m_shared.m_useDurability ? $" durability {i.m_durability:0}/{i.GetMaxDurability():0}" : "") + (i.m_equipped ? " equipped" : ""));
            // GetSkillList holds only skills that have been read or raised; of those, only levels
            // above 0 are shown.
            o.AppendLine("skills: " + string.Join(", ", p.GetSkills().GetSkillList().Where(s => s.m_level > 0f).Select(s => $"{s.m_info.m_skill} {s.m_level:0.#}")));
            o.AppendLine("custom: " + string.Join(", ", p.m_customData.Select(kv => kv.Key + "=" + kv.Value)));
        }
        var z = ZoneSystem.instance;
        // An empty event name means no raid is running.
        var raid = RandEventSystem.instance.GetCurrentRandomEvent();
        z.GetGroundHeight(pos, out var h);
        o.AppendLine($"world {WorldGenerator.instance.m_world.m_name}: {WorldGenerator.instance.GetBiome(pos.x, pos.z)}, ground {h:0.0}; locations {string.Join(", ", z.m_locationInstances.Keys)}; trees {z.m_trees.Count}; "
            + $"environment {EnvMan.instance.GetCurrentEnvironment()}; time of day {EnvMan.instance.GetDayFraction():0.00}; raid {(raid == "" ? "none" : raid)}");
        o.AppendLine($"camera distance {GameCamera.instance.m_distance:0.0}; cursor {(ZCursor.LockState == CursorLockMode.Locked ? "locked" : "free")}, {(ZCursor.visible ? "shown" : "hidden")}");
        // "moving" reflects the last frame as BaseAI recorded it. A creature without BaseAI always
        // shows "still".
        foreach (var c in Creatures()) o.AppendLine($"creature {c.name} level {c.GetLevel()} at {Dist(c):0.0} m, {(c.GetComponent<BaseAI>()?.m_moved == true ? "moving" : "still")}");
        foreach (var d in ItemDrop.s_instances) o.AppendLine($"on the ground: {d.name} x{d.m_itemData.m_stack}");
        foreach (var t in TombStone.s_instances) o.AppendLine($"tombstone with {t.m_items.Count} items");
        return o.ToString();
    }
}
