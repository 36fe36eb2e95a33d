// Stand-in content for the host game: a small table of item and creature prefabs (plain names
// of our own, blank placeholder icons) and the Player prefab, with their display names.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Content
{
    public static readonly List<GameObject> Items = new List<GameObject>(), Creatures = new List<GameObject>();
    public static readonly GameObject PlayerPrefab;

    // prefab, type, max stack, max quality, durability, durability per level, food, stamina, eitr
    static readonly string[] s_items =
    {
        "SwordIron OneHandedWeapon 1 4 200 50", "ShieldWood Shield 1 3 150 50", "HelmetIron Helmet 1 4 300 60",
        "ArmorIronChest Chest 1 4 300 60", "ArmorIronLegs Legs 1 4 300 60", "Wood Material 50 1", "Pukeberries Consumable 20 1",
        "CookedMeat Consumable 20 1 0 0 30 10", "Bread Consumable 10 1 0 0 23 70", "Jam Consumable 10 1 0 0 15 15 40",
        "Honey Consumable 50 1 0 0 8 35",
    };

    static readonly string[] s_meads =
    {
        "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor", "MeadHealthLingering", "MeadStaminaMinor", "MeadStaminaMedium",
        "MeadStaminaLingering", "MeadEitrMinor", "MeadEitrLingering", "MeadTasty", "BarleyWine", "MeadFrostResist",
        "MeadPoisonResist", "MeadBzerker", "MeadHasty", "MeadLightfoot", "MeadStrength", "MeadSwimmer", "MeadTrollPheromones",
        "MeadBugRepellent", "MeadTamer",
    };

    // prefab, AI, health, radius, loot
    static readonly string[] s_creatures =
    {
        "Goblin MonsterAI 60 0.5 Wood", "Skeleton MonsterAI 40 0.4 Wood", "Troll MonsterAI 600 1.2 Wood",
        "Deer AnimalAI 20 0.5 CookedMeat", "Goblin_Test MonsterAI 10 0.5 Wood",
    };

    static Content()
    {
        foreach (var row in s_items.Concat(s_meads.Select(m => m + " Consumable 10 1")))
        {
            var f = row.Split(' ');
            float N(int i) => i < f.Length ? float.Parse(f[i], CultureInfo.InvariantCulture) : 0f;
            var go = new GameObject(f[0]) { m_prefab = true };
            var data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = go;
            var s = data.m_shared;
            s.m_name = Word("item_", f[0]);
            s.m_itemType = System.Enum.Parse<ItemDrop.ItemData.ItemType>(f[1]);
            s.m_maxStackSize = (int)N(2);
            s.m_maxQuality = (int)N(3);
            s.m_maxDurability = N(4);
            s.m_durabilityPerLevel = N(5);
            s.m_useDurability = s.m_maxDurability > 0f;
            s.m_food = N(6);
            s.m_foodStamina = N(7);
            s.m_foodEitr = N(8);
            s.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = f[0] }, new Rect(0f, 0f, 64f, 64f), Vector2.zero) };
            data.m_durability = s.m_maxDurability;
            Items.Add(go);
        }
        foreach (var row in s_creatures)
        {
            var f = row.Split(' ');
            var go = new GameObject(f[0]) { m_prefab = true };
            var c = go.AddComponent<Character>();
            c.m_name = Word("enemy_", f[0]);
            c.m_health = float.Parse(f[2], CultureInfo.InvariantCulture);
            go.AddComponent(f[1] == "MonsterAI" ? typeof(MonsterAI) : typeof(AnimalAI));
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>().radius = float.Parse(f[3], CultureInfo.InvariantCulture);
            go.AddComponent<CharacterDrop>().m_drops.Add(f[4]);
            Creatures.Add(go);
        }
        PlayerPrefab = new GameObject("Player") { m_prefab = true };
        PlayerPrefab.AddComponent<Player>().m_name = Word("player_", "Human");
        PlayerPrefab.AddComponent<PlayerController>();
        PlayerPrefab.AddComponent<ZNetView>();
        PlayerPrefab.AddComponent<CapsuleCollider>();
    }

    // "MeadHealthMinor" is shown as "Mead health minor".
    static string Word(string prefix, string prefab)
    {
        var text = Regex.Replace(prefab.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");
        // The display text is made from the prefab name, where the host game reads it from
        // translation files: "Goblin_Test" becomes "Goblin Test", then "Goblin test", under the
        // key "enemy_goblin_test", and the caller gets "$enemy_goblin_test".
        Localization.instance.AddWord(prefix + prefab.ToLowerInvariant(), text.Substring(0, 1) + text.Substring(1).ToLowerInvariant());
        return "$" + prefix + prefab.ToLowerInvariant();
    }
}
