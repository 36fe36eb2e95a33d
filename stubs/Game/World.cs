// Stand-in for the host game's world: Game (loading a world, spawning and respawning the
// player, logging out), World, WorldGenerator, Heightmap, ZoneSystem, EnvMan, SpawnSystem,
// RandEventSystem, GameCamera, ZInput and ZCursor.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public string m_StartLocation = "StartTemple";
    PlayerProfile m_playerProfile;
    bool m_requestRespawn;
    float m_respawnWait;

    /// <summary>Loads the world with its systems made anew, as the game scene does, and spawns the profile's character.</summary>
    public static void LoadWorld(World world, PlayerProfile profile)
    {
        var root = new GameObject("_GameMain");
        instance = root.AddComponent<Game>();
        instance.m_playerProfile = profile;
        foreach (var system in new[] { typeof(ObjectDB), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan), typeof(SpawnSystem), typeof(RandEventSystem), typeof(GameCamera) })
            root.AddComponent(system);
        WorldGenerator.Initialize(world);
        ZoneSystem.instance.GenerateLocations();
        ZoneSystem.instance.PlaceVegetation();
        instance.SpawnPlayer();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    void Update()
    {
        if (m_requestRespawn && (m_respawnWait -= Time.deltaTime) <= 0f) { m_requestRespawn = false; SpawnPlayer(); }
    }

    void SpawnPlayer()
    {
        FindSpawnPoint(out var point, out _, Time.deltaTime);
        var p = Player.m_localPlayer = Instantiate(ZNetScene.instance.GetPrefab("Player"), point, Quaternion.identity).GetComponent<Player>();
        m_playerProfile.LoadPlayerData(p);
        p.OnSpawned();
    }

    public void RequestRespawn(float delay, bool afterDeath)
    {
        // afterDeath is ignored: the respawn only waits out the delay and then spawns at the same
        // point as a first spawn.
        m_requestRespawn = true;
        m_respawnWait = delay;
    }

    /// <summary>The start temple, on the ground.</summary>
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        // No logout point or bed is used here: the start location placed by GenerateLocations is
        // always returned, at ground height, with success, unlike the host game.
        usedLogoutPoint = false;
        ZoneSystem.instance.m_locationInstances.TryGetValue(m_StartLocation, out point);
        ZoneSystem.instance.GetGroundHeight(point, out point.y);
        return true;
    }

    public void Logout(bool save, bool changeToStartScene)
    {
        if (save && Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        foreach (var c in Character.GetAllCharacters().ToList()) Destroy(c.gameObject);
        foreach (var o in ItemDrop.s_instances.ToList<Component>().Concat(TombStone.s_instances).ToList()) Destroy(o.gameObject);
        Destroy(gameObject);
        WorldGenerator.Deitialize();
        if (changeToStartScene) FejdStartup.instance.ShowMenu();
    }
}

public class World
{
    public string m_name = "", m_seedName = "";
    public long m_uid;
    public bool m_menu;

    public static World GetMenuWorld() => new World { m_name = "menu", m_menu = true };
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    static readonly Heightmap.Biome[] s_bands = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Plains, Heightmap.Biome.Mountain };
    static readonly float[] s_baseHeights = { 32f, 38f, 30.5f, 36f, 90f };
    public readonly World m_world;

    WorldGenerator(World world) => m_world = world;
    public static void Initialize(World world) => instance = new WorldGenerator(world);
    public static void Deitialize() => instance = null;

    /// <summary>Bands of biomes that change every few hundred metres, meadows at the centre.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.05f, bool waterAlwaysOcean = false)
    {
        if (new Vector2(wx, wy).magnitude > 10000f) return Heightmap.Biome.Ocean;
        // The bands come from fixed sine terms rather than the world's seed, and oceanLevel and
        // waterAlwaysOcean are ignored; at (0, 0) the sum is 0, giving Meadows, and at (400, 0) it
        // is sin(1.6) × 2.5 ≈ 2.499, index 2, Swamp.
        return s_bands[(int)((System.Math.Abs(Mathf.Sin(wx * 0.004f)) + System.Math.Abs(Mathf.Sin(wy * 0.005f))) * 2.5f) % s_bands.Length];
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask)
    {
        mask = Color.black;
        int i = System.Array.IndexOf(s_bands, biome);
        return (i < 0 ? 20f : s_baseHeights[i]) + 3f * Mathf.Sin(wx * 0.05f) * Mathf.Cos(wy * 0.03f);
    }

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out _);
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName;
        public bool m_enable = true;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    /// <summary>Where each placed location stands.</summary>
    public readonly Dictionary<string, Vector3> m_locationInstances = new Dictionary<string, Vector3>();
    public readonly List<Vector3> m_trees = new List<Vector3>();

    void Awake()
    {
        instance = this;
        foreach (var name in new[] { "StartTemple", "BossAltar", "BurialChamber", "TraderCamp", "StoneRuins" })
            m_locations.Add(new ZoneLocation { m_prefabName = name });
    }

    /// <summary>Places the enabled locations, the start temple at the centre and the rest on a ring.</summary>
    public void GenerateLocations()
    {
        for (int i = 0; i < m_locations.Count; i++)
            if (m_locations[i].m_enable)
                m_locationInstances[m_locations[i].m_prefabName] = i == 0 ? Vector3.zero : Quaternion.Euler(0f, i * 72f, 0f) * Vector3.forward * 400f;
    }

    /// <summary>Trees on a 16 m grid around the centre, off the start temple and out of the water.</summary>
    public void PlaceVegetation()
    {
        for (float x = -160f; x <= 160f; x += 16f)
            for (float z = -160f; z <= 160f; z += 16f)
                if (new Vector2(x, z).magnitude > 24f && GetGroundHeight(new Vector3(x, 0f, z), out var h) && h > 30f)
                    m_trees.Add(new Vector3(x, h, z));
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    static readonly string[] s_environments = { "Misty", "Rain", "ThunderStorm", "Clear" };
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f, m_dayLength = 1200f;
    string m_forceEnv = "";
    float m_start;

    void Awake() { instance = this; m_start = Time.time; }
    public void SetForceEnvironment(string env) => m_forceEnv = env;

    /// <summary>The weather changes every minute unless one is forced.</summary>
    public string GetCurrentEnvironment() => m_forceEnv != "" ? m_forceEnv : s_environments[(int)((Time.time - m_start) / 60f) % s_environments.Length];

    /// <summary>Days start at 0.25 (morning); 0.5 is midday.</summary>
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (0.25f + (Time.time - m_start) / m_dayLength) % 1f;
}

/// <summary>Spawns a creature 30 m from the player every 15 seconds.</summary>
public class SpawnSystem : MonoBehaviour
{
    float m_timer;

    void Update() => UpdateSpawning();

    void UpdateSpawning()
    {
        var p = Player.m_localPlayer;
        if ((m_timer += Time.deltaTime) < 15f || p == null) return;
        m_timer = 0f;
        // Any prefab with a BaseAI may spawn, with none of the biome, time or count rules of the
        // host game's spawn lists.
        var prefabs = ZNetScene.instance.m_prefabs.Where(g => g.GetComponent<BaseAI>() != null).ToList();
        var pos = p.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 30f;
        ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
        Instantiate(prefabs[Random.Range(0, prefabs.Count)], pos, Quaternion.identity);
    }
}

/// <summary>Starts a raid after 90 seconds in the world.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    string m_activeEvent = "";
    float m_eventTimer;

    void Awake() => instance = this;
    void Update() => UpdateRandomEvent(Time.deltaTime);
    public string GetCurrentRandomEvent() => m_activeEvent;

    void UpdateRandomEvent(float dt)
    {
        // Only one event exists here: army_goblins starts after 90 seconds and is then kept, where
        // the host game picks events at random and ends them.
        if (m_activeEvent != "" || (m_eventTimer += dt) < 90f) return;
        m_activeEvent = "army_goblins";
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The goblins are coming!");
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 10f;

    void Awake() => instance = this;
    void Update() { UpdateCamera(Time.deltaTime); UpdateMouseCapture(); }

    /// <summary>The mouse wheel zooms: each step up brings the camera a metre closer.</summary>
    void UpdateCamera(float dt) => m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);

    /// <summary>In the game the cursor is locked and hidden.</summary>
    void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.visible = false;
    }
}

/// <summary>The game's input: keys held this frame, released since the last, and the mouse wheel.</summary>
public static class ZInput
{
    public static HashSet<KeyCode> m_keys = new HashSet<KeyCode>(), m_released = new HashSet<KeyCode>();
    public static float m_scroll;
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
        { ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D };

    /// <summary>Ends a frame: the keys held are released and the wheel stops.</summary>
    public static void Next() { m_released = m_keys; m_keys = new HashSet<KeyCode>(); m_scroll = 0f; }

    public static bool GetKey(KeyCode key) => m_keys.Contains(key);
    public static bool GetKeyDown(KeyCode key) => m_keys.Contains(key) && !m_released.Contains(key);
    public static bool GetKeyUp(KeyCode key) => m_released.Contains(key) && !m_keys.Contains(key);
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var k) && GetKey(k);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var k) && GetKeyDown(k);
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out var k) && GetKeyUp(k);
    public static float GetMouseScrollWheel() => m_scroll;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool visible = true;
    public static void Show() => visible = true;
}
