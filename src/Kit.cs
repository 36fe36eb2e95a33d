/*
 * Serializable kit data: a named list of items with grid slot, quality, stack and equip flag, plus
 * per-entry list bookkeeping.
 */
using System;
using System.Collections.Generic;

namespace CombatTrainer;

[Serializable]
public class KitItem
{
    public string prefab;
    public int quality = 1;
    public int stack = 1;
    public int x, y;
    public bool equip;
}

[Serializable]
public class Kit
{
    public string name = "New kit";
    public List<KitItem> items = new();
}

class KitEntry
{
    public Kit Kit;
    public bool Preset;
    public bool Modified;
    public string File;
    public string Src;
}
