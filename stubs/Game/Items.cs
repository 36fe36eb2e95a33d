// Stand-in for the host game's items and networked objects: ItemDrop and its ItemData,
// Inventory, ObjectDB, ZNetScene, ZNetView, ZDO, ZPackage, Vector2i and Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>An item prefab, or an item lying on the ground once instantiated.</summary>
public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, Shield, Helmet, Chest, Legs, Shoulder, Utility, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability, m_durabilityPerLevel, m_food, m_foodStamina, m_foodEitr;
            public Sprite[] m_icons;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + (m_quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon;
        public Sprite GetIcon() => m_shared.m_icons[0];
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width = 8;
    int m_height = 4;

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() => m_inventory.Clear();
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Tops up stacks of the same item first, then takes the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var s in m_inventory.Where(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality))
        {
            int n = Math.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += n;
            if ((item.m_stack -= n) == 0) return true;
        }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
        return false;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() { instance = this; m_items.AddRange(Content.Items); }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; m_prefabs.AddRange(Content.Creatures.Append(Content.PlayerPrefab).Concat(Content.Items)); }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    /// <summary>
    /// Only the GameObject is destroyed here, where the host game also removes the object's ZDO.
    /// </summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Always true in this stub; in the host game only the peer that owns the object's ZDO is its
    /// owner.
    /// </summary>
    public bool IsOwner() => true;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    /// <summary>
    /// This ZDO keeps bools alone, by name, and GetBool gives the default for an unset name; the
    /// host game's ZDO holds many kinds of values.
    /// </summary>
    readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public void Set(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_bools.TryGetValue(name, out var v) ? v : defaultValue;
}

/// <summary>A byte package; strings are written as UTF-8.</summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8); m_reader = new BinaryReader(m_stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data); m_stream.Position = 0; }

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] GetArray() => m_stream.ToArray();
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each $token by its text; an unknown token shows as [token].</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : "[" + m.Groups[1].Value + "]");
}
