// Stand-in for the host game's main menu and saves: FejdStartup (characters, worlds, the
// new-world dialog, starting a world), PlayerProfile, SaveSystem, UnifiedPopup, YesNoPopup and
// the Localize component. Everything is saved under SaveSystem.m_root, the game folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_newWorldPanel;
    public TMP_InputField m_newWorldName, m_newWorldSeed;
    public Toggle m_publicServerToggle;
    Color m_toggleColor = new Color(1f, 0.63f, 0.24f);
    World m_world;
    List<World> m_worlds;
    List<PlayerProfile> m_profiles;
    int m_profileIndex = -1;

    void Awake()
    {
        instance = this;
        Localization.instance.AddWord("menu_publicserver", "Public server");
        m_newWorldPanel = new GameObject("NewWorldPanel", typeof(RectTransform));
        m_newWorldPanel.transform.SetParent(transform);
        m_newWorldName = Ui<TMP_InputField>("Name", m_newWorldPanel);
        m_newWorldSeed = Ui<TMP_InputField>("Seed", m_newWorldPanel);
        var seed = (RectTransform)m_newWorldSeed.transform;
        seed.sizeDelta = new Vector2(200f, 30f);
        seed.anchoredPosition = new Vector2(0f, -60f);
        m_publicServerToggle = Ui<Toggle>("PublicServer", m_newWorldPanel);
        Ui<TMP_Text>("Label", m_publicServerToggle.gameObject);
        Ui<Localize>("Label", m_publicServerToggle.gameObject).m_key = "$menu_publicserver";
        m_newWorldPanel.SetActive(false);
        ShowMenu();
    }

    static T Ui<T>(string name, GameObject parent) where T : Component
    {
        var child = parent.transform.m_children.FirstOrDefault(c => c.name == name);
        var go = child != null ? child.gameObject : new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    /// <summary>The main menu: the menu world, and the characters and worlds read from disk.</summary>
    public void ShowMenu()
    {
        WorldGenerator.Initialize(World.GetMenuWorld());
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_worlds = SaveSystem.GetWorldList();
        m_world = m_worlds.FirstOrDefault(w => w.m_uid == m_world?.m_uid);
    }

    public void OnNewCharacterDone(string name)
    {
        new PlayerProfile(name, name).Save();
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        SetProfile(name);
    }

    public bool SetProfile(string filename) => (m_profileIndex = m_profiles.FindIndex(p => p.GetFilename() == filename)) >= 0;
    public bool SetWorld(string name) => (m_world = m_worlds.FirstOrDefault(w => w.m_name == name)) != null;

    public void OnWorldNew()
    {
        m_newWorldPanel.SetActive(true);
        m_newWorldName.text = "";
        m_newWorldSeed.text = UnityEngine.Random.Range(0, int.MaxValue).ToString("x8");
        m_publicServerToggle.isOn = false;
    }

    /// <summary>Adds the named world with a new uid to the world list, and selects it.</summary>
    public void OnNewWorldDone()
    {
        if (m_newWorldName.text.Trim() == "") return;
        var w = new World { m_name = m_newWorldName.text.Trim(), m_seedName = m_newWorldSeed.text, m_uid = new System.Random().NextInt64(1, long.MaxValue) };
        SaveSystem.SaveWorld(w);
        m_worlds = SaveSystem.GetWorldList();
        m_world = w;
        m_newWorldPanel.SetActive(false);
    }

    public void OnWorldStart()
    {
        if (m_world != null && m_profileIndex >= 0) Game.LoadWorld(m_world, m_profiles[m_profileIndex]);
    }

    /// <summary>Joins the selected world as a client of someone else's game.</summary>
    public void OnJoinStart() => Game.LoadWorld(m_world, m_profiles[m_profileIndex]);
}

/// <summary>Shows its key's text on the label beside it, every frame.</summary>
public class Localize : MonoBehaviour
{
    public string m_key = "";
    void Update() { if (m_key != "") GetComponent<TMP_Text>().text = Localization.instance.Localize(m_key); }
}

public class PlayerProfile
{
    readonly string m_filename, m_playerName;
    byte[] m_playerData;

    public PlayerProfile(string filename, string playerName) { m_filename = filename; m_playerName = playerName; }
    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    static string PathOf(string filename) => Path.Combine(SaveSystem.Folder("characters"), filename + ".fch");

    /// <summary>Keeps the player's data and writes the profile file; nothing while the player loads.</summary>
    public void SavePlayerData(Player player)
    {
        if (player.m_isLoading) return;
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        Save();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    /// <summary>
    /// The profile file holds just the player name, a flag and the saved player package, where the
    /// host game's profile files hold far more.
    /// </summary>
    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        File.WriteAllBytes(PathOf(m_filename), pkg.GetArray());
    }

    internal static PlayerProfile Load(string file)
    {
        var pkg = new ZPackage(File.ReadAllBytes(file));
        return new PlayerProfile(Path.GetFileNameWithoutExtension(file), pkg.ReadString()) { m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null };
    }
}

public static class SaveSystem
{
    /// <summary>The game folder.</summary>
    public static string m_root;

    internal static string Folder(string name) => Directory.CreateDirectory(Path.Combine(m_root, name)).FullName;

    public static List<PlayerProfile> GetAllPlayerProfiles() =>
        Directory.GetFiles(Folder("characters"), "*.fch").OrderBy(f => f, StringComparer.Ordinal).Select(PlayerProfile.Load).ToList();

    /// <summary>Each world is a file of three lines: name, uid and seed.</summary>
    public static List<World> GetWorldList() => Directory.GetFiles(Folder("worlds"), "*.fwl").OrderBy(f => f, StringComparer.Ordinal)
        .Select(File.ReadAllLines).Select(l => new World { m_name = l[0], m_uid = long.Parse(l[1]), m_seedName = l[2] }).ToList();

    /// <summary>
    /// Worlds are written as plain text named after the world, so saving a second world of the same
    /// name replaces the first file; the host game writes its world files in a binary package
    /// format.
    /// </summary>
    public static void SaveWorld(World w) => File.WriteAllLines(Path.Combine(Folder("worlds"), w.m_name + ".fwl"), new[] { w.m_name, w.m_uid.ToString(), w.m_seedName });
}

public static class UnifiedPopup
{
    public static readonly List<YesNoPopup> m_popups = new List<YesNoPopup>();
    /// <summary>
    /// Push only records the popup; nothing is shown, where the host game displays it with its
    /// buttons.
    /// </summary>
    public static void Push(YesNoPopup popup) => m_popups.Add(popup);
    public static void Pop() { if (m_popups.Count > 0) m_popups.RemoveAt(m_popups.Count - 1); }
}

public class YesNoPopup
{
    public readonly string m_header, m_text;
    public readonly Action m_yesCallback, m_noCallback;

    /// <summary>
    /// Both localize flags are ignored, so header and text stay as given; the host game localizes
    /// them when the flags are set.
    /// </summary>
    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeHeader = true, bool localizeText = true)
    {
        m_header = header; m_text = text; m_yesCallback = yesCallback; m_noCallback = noCallback;
    }
}
