// Stand-in for the host game's characters: Character, Humanoid, Player (inventory, food, skills,
// custom data, saving and loading), Skills, SEMan and StatusEffect, the creature AIs
// (BaseAI, MonsterAI, AnimalAI), CharacterDrop, TombStone, PlayerController and MessageHud.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    /// <summary>Health at level 1; each level adds as much again.</summary>
    public float m_health = 100f;
    protected float m_hp;
    protected int m_level = 1;
    protected bool m_dead;
    protected SEMan m_seman = new SEMan();

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake() { s_characters.Add(this); m_hp = GetMaxHealth(); }
    void OnDestroy() => s_characters.Remove(this);
    void Update() => m_seman.Update(Time.deltaTime);

    public virtual float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_hp;
    public void SetHealth(float health) => m_hp = Mathf.Min(health, GetMaxHealth());
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = level; m_hp = GetMaxHealth(); }
    public bool IsDead() => m_dead;
    public float GetRadius() => GetComponent<CapsuleCollider>()?.radius ?? 0.5f;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;

    public void Damage(float damage)
    {
        if (m_dead || (m_hp -= damage) > 0f) return;
        m_dead = true;
        OnDeath();
    }

    protected virtual void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public void UnequipAllItems() { foreach (var i in m_inventory.GetAllItems()) i.m_equipped = false; }

    /// <summary>One item of a type is worn at a time.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!item.IsEquipable()) return false;
        foreach (var i in m_inventory.GetAllItems()) if (i.m_shared.m_itemType == item.m_shared.m_itemType) i.m_equipped = false;
        return item.m_equipped = true;
    }

    protected void EquipInventoryItems()
    {
        foreach (var i in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) EquipItem(i);
    }
}

public class Player : Humanoid
{
    public class Food { public ItemDrop.ItemData m_item; }

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    readonly HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownStations = new HashSet<string>(), m_knownMaterial = new HashSet<string>(),
        m_shownTutorials = new HashSet<string>(), m_uniques = new HashSet<string>(), m_trophies = new HashSet<string>(),
        m_knownBiome = new HashSet<string>(), m_knownTexts = new HashSet<string>();
    readonly List<KeyValuePair<string, string>> m_uniqueKeyValues = new List<KeyValuePair<string, string>>();
    readonly List<Food> m_foods = new List<Food>();
    readonly Skills m_skills = new Skills();
    internal bool m_isLoading;
    float m_stamina;

    HashSet<string>[] KnownLists => new[] { m_knownRecipes, m_knownStations, m_knownMaterial, m_shownTutorials, m_uniques, m_trophies, m_knownBiome, m_knownTexts };

    protected override void Awake() { base.Awake(); m_stamina = GetMaxStamina(); }

    public override Skills GetSkills() => m_skills;
    public override float GetMaxHealth() => 25f + m_foods.Sum(f => f.m_item.m_shared.m_food);
    public float GetMaxStamina() => 50f + m_foods.Sum(f => f.m_item.m_shared.m_foodStamina);
    public float GetStamina() => m_stamina;
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_stamina + v, GetMaxStamina());
    public List<Food> GetFoods() => m_foods;
    public bool TakeInput() => !m_dead && !m_isLoading;
    /// <summary>
    /// The message type is ignored here and the text is only added to MessageHud.m_messages. The
    /// game shows it on the HUD at the place the type names.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.m_messages.Add(msg);

    public void OnSpawned()
    {
        m_knownBiome.Add(WorldGenerator.instance.GetBiome(transform.position.x, transform.position.z).ToString());
        EquipInventoryItems();
        m_seman.AddStatusEffect(SEMan.s_statusEffectRested);
    }

    /// <summary>Eats a food not yet eaten, up to three; raises max health and stamina.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        var s = item.m_shared;
        if (s.m_food + s.m_foodStamina + s.m_foodEitr <= 0f || m_foods.Count >= 3 || m_foods.Any(f => f.m_item.m_shared.m_name == s.m_name)) return false;
        m_foods.Add(new Food { m_item = item });
        return true;
    }

    public void ClearFood() => m_foods.Clear();

    public bool Pickup(GameObject go)
    {
        var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        if (!m_inventory.AddItem(item)) return false;
        m_knownMaterial.Add(item.m_shared.m_name);
        Destroy(go);
        return true;
    }

    public void SetInventorySize(int rows)
    {
        while (RemoveUniqueKeyValue("invrows")) { }
        m_uniqueKeyValues.Add(new KeyValuePair<string, string>("invrows", rows.ToString()));
        m_inventory.SetHeight(rows);
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        value = m_uniqueKeyValues.FirstOrDefault(kv => kv.Key == key).Value;
        return value != null;
    }

    public bool RemoveUniqueKeyValue(string key)
    {
        int i = m_uniqueKeyValues.FindIndex(kv => kv.Key == key);
        if (i >= 0) m_uniqueKeyValues.RemoveAt(i);
        return i >= 0;
    }

    protected override void OnDeath()
    {
        ClearFood();
        CreateTombStone();
        m_skills.OnDeath();
        Game.instance.GetPlayerProfile().SavePlayerData(this);
        ZNetScene.instance.Destroy(gameObject);
        Game.instance.RequestRespawn(10f, true);
    }

    void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        var go = new GameObject("Tombstone");
        go.transform.position = transform.position;
        go.AddComponent<TombStone>().m_items.AddRange(m_inventory.GetAllItems());
        m_inventory.RemoveAll();
    }

    public void Save(ZPackage pkg)
    {
        var items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (var i in items)
        {
            pkg.Write(i.m_dropPrefab.name); pkg.Write(i.m_stack); pkg.Write(i.m_quality); pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_equipped);
        }
        m_skills.Save(pkg);
        WriteAll(pkg, m_foods.Select(f => f.m_item.m_dropPrefab.name).ToList());
        WriteAll(pkg, m_customData.SelectMany(kv => new[] { kv.Key, kv.Value }).ToList());
        WriteAll(pkg, m_uniqueKeyValues.SelectMany(kv => new[] { kv.Key, kv.Value }).ToList());
        foreach (var list in KnownLists) WriteAll(pkg, list.ToList());
    }

    static void WriteAll(ZPackage pkg, List<string> texts) { pkg.Write(texts.Count); texts.ForEach(pkg.Write); }
    static List<string> ReadAll(ZPackage pkg) => Enumerable.Range(0, pkg.ReadInt()).Select(_ => pkg.ReadString()).ToList();

    /// <summary>
    /// Reads the saved inventory (into the inventory's current rows), skills, foods and custom data
    /// in place of this character's; unique key values and the known-lists are added to.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        m_inventory.RemoveAll();
        m_foods.Clear();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var item = Item(pkg.ReadString());
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            if (item == null) continue;
            item.m_stack = stack; item.m_quality = quality; item.m_durability = durability; item.m_equipped = equipped;
            m_inventory.AddItem(item, pos);
        }
        m_skills.Load(pkg);
        foreach (var name in ReadAll(pkg)) if (Item(name) is ItemDrop.ItemData food) m_foods.Add(new Food { m_item = food });
        var custom = ReadAll(pkg);
        for (int i = 0; i < custom.Count; i += 2) m_customData[custom[i]] = custom[i + 1];
        var uniques = ReadAll(pkg);
        for (int i = 0; i < uniques.Count; i += 2) m_uniqueKeyValues.Add(new KeyValuePair<string, string>(uniques[i], uniques[i + 1]));
        foreach (var list in KnownLists) list.UnionWith(ReadAll(pkg));
        m_isLoading = false;
    }

    static ItemDrop.ItemData Item(string prefab)
    {
        var go = ObjectDB.instance.GetItemPrefab(prefab);
        return go?.GetComponent<ItemDrop>().m_itemData.Clone();
    }
}

public class Skills
{
    /// <summary>
    /// This stub lists fewer skill types than the game's enum.
    /// </summary>
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Run, Jump, Sneak, Swim }

    public class SkillDef { public SkillType m_skill; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
    }

    public List<SkillDef> m_skills = Enum.GetValues<SkillType>().Skip(1).Select(t => new SkillDef { m_skill = t }).ToList();
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var s)) m_skillData[skillType] = s = new Skill { m_info = m_skills.First(d => d.m_skill == skillType) };
        return s;
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;
    public void RaiseSkill(SkillType skillType, float value) { var s = GetSkill(skillType); s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f); }

    /// <summary>Dying loses 5% of every skill level.</summary>
    public void OnDeath() { foreach (var s in m_skillData.Values) s.m_level *= 0.95f; }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var s in m_skillData.Values) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var s = GetSkill((SkillType)pkg.ReadInt());
            s.m_level = pkg.ReadSingle();
            s.m_accumulator = pkg.ReadSingle();
        }
    }
}

public class StatusEffect
{
    public string m_name;
    public int m_nameHash;
    public float m_ttl, m_time;
}

public class SEMan
{
    /// <summary>
    /// string.GetHashCode differs between runs of a .NET process, so this hash is not the same from
    /// run to run, unlike the game's stable hash of the name.
    /// </summary>
    public static readonly int s_statusEffectRested = "Rested".GetHashCode();
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.m_nameHash == nameHash);

    /// <summary>Adds the effect, or starts it over; Rested lasts eight minutes.</summary>
    public StatusEffect AddStatusEffect(int nameHash)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) m_statusEffects.Add(se = new StatusEffect { m_nameHash = nameHash, m_name = nameHash == s_statusEffectRested ? "Rested" : "Effect " + nameHash });
        se.m_ttl = 480f;
        se.m_time = 0f;
        return se;
    }

    /// <summary>An effect ends once its time reaches its time to live.</summary>
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_time >= se.m_ttl);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_speed = 4f, m_viewRange = 15f;
    protected bool m_alerted, m_huntPlayer;
    protected Vector3 m_moveDir;
    /// <summary>Whether the creature moved in the last frame.</summary>
    public bool m_moved;

    void Update()
    {
        UpdateAI(Time.deltaTime);
        var pos = transform.position + m_moveDir * m_speed * Time.deltaTime;
        if (ZoneSystem.instance.GetGroundHeight(pos, out var h)) pos.y = h;
        m_moved = m_moveDir.sqrMagnitude > 0f;
        transform.position = pos;
    }

    public virtual bool UpdateAI(float dt) => true;
    public void Alert() => m_alerted = true;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public void StopMoving() => m_moveDir = Vector3.zero;

    /// <summary>Goes for the player when alerted, hunting or near, and stops in reach.</summary>
    protected bool MoveToPlayer()
    {
        var p = Player.m_localPlayer;
        var to = p != null ? p.transform.position - transform.position : Vector3.zero;
        to.y = 0f;
        if (p == null || to.magnitude < 1.5f || !(m_alerted || m_huntPlayer || to.magnitude < m_viewRange)) { StopMoving(); return false; }
        m_moveDir = to.normalized;
        transform.rotation = Quaternion.LookRotation(to);
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public override bool UpdateAI(float dt) => MoveToPlayer();
}

public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt) => MoveToPlayer();
}

public class CharacterDrop : MonoBehaviour
{
    public List<string> m_drops = new List<string>();

    public void OnDeath()
    {
        foreach (var name in m_drops) Instantiate(ObjectDB.instance.GetItemPrefab(name), transform.position, Quaternion.identity);
    }
}

public class TombStone : MonoBehaviour
{
    public static readonly List<TombStone> s_instances = new List<TombStone>();
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);
}

/// <summary>Moves the local player by the movement buttons, 5 m/s.</summary>
public class PlayerController : MonoBehaviour
{
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();
    public bool TakeInput() => m_character == Player.m_localPlayer;

    void Update()
    {
        if (!TakeInput() || !m_character.TakeInput()) return;
        var dir = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f, (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        var pos = transform.position + transform.rotation * dir * 5f * Time.deltaTime;
        if (ZoneSystem.instance.GetGroundHeight(pos, out var h)) pos.y = h;
        transform.position = pos;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    /// <summary>Every message shown, in order; the host prints the new ones.</summary>
    public static readonly List<string> m_messages = new List<string>();
}
