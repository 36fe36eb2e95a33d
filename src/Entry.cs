/*
 * Plain data record pairing a prefab name, label, star level and count (default 1) with an
 * initially empty list of live Characters.
 */
using System.Timers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Debug = UnityEngine.Debug;

namespace CombatTrainer
{
  internal class Entry
  {
    public string Prefab;
    public string Label;
    public int Stars;
    public int Count = 1;
    public List<Character> Live = new List<Character>();
  }
}
