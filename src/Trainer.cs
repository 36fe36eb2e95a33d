/*
 * Runs an arena mode for a character marked as a trainer, through an IMGUI window and a few hooks.
 * The window lets the trainer copy another saved character's data onto itself, spawn creatures
 * from a catalog in front of it, hand out items and start a fight after a three-second countdown.
 * Update subtracts Time.deltaTime, so it expects a per-frame call; it drives a deferred logout,
 * the countdown, a once-a-second Upkeep and a delayed heal. Setup lists the requested creature
 * groups with their live instances, and Spawned holds their AI for Fight. Spawned creatures carry
 * a ZDO tag, which lets Clear and Upkeep find them again. OnArrive turns away non-trainers and,
 * after a death, restores food, health, gear and the creature setup.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CombatTrainer
{
    // The arena-world mode. Your character becomes a trainer: it can take on a copy of one of your
    // other characters (inventory and equipment, learned skill levels and food), and that character's
    // own save is never changed. Creatures spawn frozen in front of you; nothing happens until you
    // press Fight. A custom-data marker on the character is what keeps this mode away from the rest
    // of the game.
    internal static class Trainer
    {
        /// <summary>
        /// Set by SetMenu and StartFight. Update forces it false while the plugin is inactive.
        /// </summary>
        internal static bool MenuOpen;
        /// <summary>
        /// Set whenever the menu opens or a creature spawns. Cleared by Fight, by StartFight when
        /// nothing is alive, and by SetMenu on close when nothing is alive or a fight is already
        /// on.
        /// </summary>
        internal static bool Frozen;

        /// <summary>
        /// Custom-data keys on the player. IsTrainer tests only that TrainerKey is present and
        /// ignores its value. SourceKey holds the filename of the profile last copied.
        /// </summary>
        internal const string TrainerKey = "combattrainer_trainer";
        internal const string SourceKey = "combattrainer_source";
        /// <summary>
        /// ZDO bool written on every creature that SpawnOne creates.
        /// </summary>
        const string Tag = "combattrainer_spawn";

        /// <summary>
        /// Despawn removes entries from Spawned, and Clear empties it.
        /// </summary>
        internal static readonly HashSet<BaseAI> Spawned = new HashSet<BaseAI>();
        /// <summary>
        /// One Entry per creature prefab and star level. Count is the wanted number, and Live holds
        /// the instances that currently exist.
        /// </summary>
        static readonly List<Entry> Setup = new List<Entry>();

        /// <summary>
        /// Built on the first call to Catalog and kept from then on.
        /// </summary>
        static List<KeyValuePair<string, string>> catalog;
        static string search = "";
        /// <summary>
        /// Spawn distance in metres, set from a slider between 4 and 40 and rounded to whole
        /// metres.
        /// </summary>
        static float distance = 12f;
        /// <summary>
        /// Seconds left before Fight runs. A value of -1 means no countdown is running.
        /// </summary>
        static float countdown = -1f;
        static float nextTick;
        /// <summary>
        /// OnGUI resets the height to 10 before each window call, so GUILayout.Window shrinks the
        /// window to its content. Draw places the close button from this width.
        /// </summary>
        static Rect win = new Rect(40f, 60f, 680f, 700f);
        static Vector2 scrollCatalog, scrollSetup;

        /// <summary>
        /// Prefab names of the foods last seen eaten. Upkeep only overwrites the list while at
        /// least one food is active, so it still holds the pre-death meal when OnArrive reads it.
        /// </summary>
        internal static List<string> LastFoods = new List<string>();
        internal static bool DiedHere;
        /// <summary>
        /// Time at which Update tops up health and stamina. A value of -1 means nothing is
        /// scheduled.
        /// </summary>
        static float healAt = -1f;
        internal static bool KickPending;
        /// <summary>
        /// Cached profile list. SetMenu(true) sets it to null, and DrawCharacter reloads it.
        /// </summary>
        static List<PlayerProfile> profiles;
        /// <summary>
        /// Filename of the profile whose copy button was clicked once and is waiting for a second
        /// click.
        /// </summary>
        static string confirmFile;
        static string status = "";

        /// <summary>
        /// 0 is the creature tab, 1 is Items and 2 is Kits.
        /// </summary>
        static int tab;
        static string itemSearch = "";
        internal static bool FightOn;
        /// <summary>
        /// Only the minus button stops this at 1. The plus button has no upper limit.
        /// </summary>
        static int itemQuality = 1;
        static Vector2 scrollItems;
        static List<KeyValuePair<GameObject, string>> items;

        /// <summary>
        /// Calling this again pushes the heal later. For example, a call at time 100 schedules the
        /// heal at 105, and a second call at 103 moves it to 108.
        /// </summary>
        internal static void HealSoon() { healAt = Time.time + 5f; }

        // restores full durability on everything carried
        internal static void RepairAll(Player p)
        {
            // Only items flagged m_useDurability are touched. Everything else is left as it is.
            foreach (var i in p.GetInventory().GetAllItems())
                if (i.m_shared.m_useDurability) i.m_durability = i.GetMaxDurability();
        }

        /// <summary>
        /// Gate for the upkeep, the heal, the hotkey and the window: the plugin must be active and
        /// a local player must exist and be alive.
        /// </summary>
        static bool Live() { return Plugin.Active && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(); }

        /// <summary>
        /// Returns false for a null player.
        /// </summary>
        internal static bool IsTrainer(Player p) { return p != null && p.m_customData.ContainsKey(TrainerKey); }

        // Copies the saved character's items and skills onto this (already loaded) trainer. Net effect:
        // this character keeps being a trainer, it just looks like the chosen character.
        static void CopyFrom(PlayerProfile src)
        {
            var p = Player.m_localPlayer;
            // Reads the profile's private in-memory save blob by reflection.
            var data = Traverse.Create(src).Field("m_playerData").GetValue<byte[]>();
            if (data == null)
            {
                status = src.GetName() + " has no saved character data.";
                return;
            }

            p.UnequipAllItems();   // hotbar shortcuts in inventory refer to the items we are removing
            while (p.RemoveUniqueKeyValue("invrows")) { }   // inventory height key, read back after loading
            // A 9-row grid is set before Load. After Load the size is reset from the saved invrows
            // value.
            p.GetInventory().SetHeight(9);
            var t = Traverse.Create(p);
            // Load() only adds saved entries; never let our own history bleed through.
            foreach (var name in new[] { "m_knownRecipes", "m_knownStations", "m_knownMaterial", "m_shownTutorials", "m_uniques", "m_trophies", "m_knownBiome", "m_knownTexts" })
                t.Field(name).Method("Clear").GetValue();

            // The save has already been read into memory, so nothing below can touch the other
            // character's file on disk. m_isLoading must never be left set or all later saves would no-op.
            var ok = true;
            try { p.Load(new ZPackage(data)); }
            catch (System.Exception e) { ok = false; Debug.LogError("[CombatTrainer] copy failed: " + e); }
            finally { t.Field("m_isLoading").SetValue(false); }
            // If the save holds invrows "5", the grid becomes 5 rows. A missing or non-numeric
            // value gives 4. This runs even when Load threw.
            p.SetInventorySize(p.TryGetUniqueKeyValue("invrows", out var v) && int.TryParse(v, out var n) ? n : 4);

            // On failure the markers, skill record and save below are skipped. The character keeps
            // whatever Load had already applied.
            if (!ok)
            {
                status = "Copy failed partway (see BepInEx log). Try Re-copy; " + src.GetName() + "'s save was not touched.";
                return;
            }

            // Re-equips through the player's private EquipInventoryItems, because all items were
            // unequipped before Load.
            Traverse.Create(p).Method("EquipInventoryItems").GetValue();
            // The markers are written after Load. SourceKey is what DrawCharacter uses for the
            // Re-copy button and to hide that profile from the copy list.
            p.m_customData[TrainerKey] = "1";
            p.m_customData[SourceKey] = src.GetFilename();
            Kits.RememberSkills(p);
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            HealSoon();
            // Saves into the current game profile, which is this trainer's own, not into src.
            Game.instance.GetPlayerProfile().SavePlayerData(p);
            status = "Copied " + src.GetName() + ". " + src.GetName() + "'s own save was not touched.";
            // Drops any armed confirmation so the next copy needs two clicks again.
            confirmFile = null;
        }

        static void DrawCharacter()
        {
            var p = Player.m_localPlayer;
            GUILayout.Label("Your character", sHead);
            if (profiles == null) profiles = SaveSystem.GetAllPlayerProfiles();
            var me = Game.instance.GetPlayerProfile().GetFilename();
            string bound;
            // bound stays null for a trainer that has never copied anyone.
            p.m_customData.TryGetValue(SourceKey, out bound);

            if (IsTrainer(p))
            {
                // If the bound file no longer appears among the profiles, src is null. The label
                // then shows the raw filename, and no Re-copy button appears.
                var src = profiles.FirstOrDefault(x => x.GetFilename() == bound);
                GUILayout.BeginHorizontal();
                GUILayout.Label(bound == null ? "Fresh trainer: copy one of your characters to bring its gear, skills and food."
                                              : "Trainer of " + (src != null ? src.GetName() : bound), sLbl);
                if (src != null && GUILayout.Button("Re-copy " + src.GetName(), sBtn, GUILayout.Width(200f))) CopyFrom(src);
                GUILayout.EndHorizontal();
                GUILayout.Label("Or copy a different character instead (replaces this trainer's gear, skills and food):", sDim);
            }
            else
                GUILayout.Label("Copying replaces this character's gear, skills and food with the other character's, and turns it into a trainer that can only enter arena worlds. Use a fresh character for this.", sDim);

            // Lists neither this character nor its current source. The buttons are laid out three
            // to a row.
            var others = profiles.Where(x => x.GetFilename() != me && x.GetFilename() != bound).ToList();
            for (int i = 0; i < others.Count; i += 3)
            {
                GUILayout.BeginHorizontal();
                foreach (var x in others.Skip(i).Take(3))
                {
                    var armed = confirmFile == x.GetFilename();
                    // first click arms, second click copies: a stray click must not wipe the trainer's gear
                    if (GUILayout.Button(armed ? "Click again: copy " + x.GetName() : "Copy from " + x.GetName(), armed ? sOn : sBtn, GUILayout.Width(200f)))
                    {
                        // Arming another character replaces confirmFile, so only one button is
                        // armed at a time.
                        if (armed) CopyFrom(x); else confirmFile = x.GetFilename();
                    }
                }
                GUILayout.EndHorizontal();
            }
            if (status.Length > 0) GUILayout.Label(status, sDim);
        }

        internal static void Update()
        {
            // Logout cannot run from OnDestroy (its cleanup coroutine is on the object being destroyed),
            // so a wrong-char arrival waits here until the world is fully up.
            if (KickPending && Player.m_localPlayer != null && Game.instance != null)
            {
                KickPending = false;
                Game.instance.Logout(true, true);
            }

            // While the plugin is inactive, the menu, the freeze and any countdown are dropped,
            // and nothing else runs.
            if (!Plugin.Active)
            {
                MenuOpen = false;
                Frozen = false;
                countdown = -1f;
                return;
            }
            // Counts down once per frame and calls Fight exactly once, on the frame the value
            // reaches zero or below.
            if (countdown > 0f)
            {
                countdown -= Time.deltaTime;
                if (countdown <= 0f) Fight();
            }
            // Upkeep runs at most once per second, and only for a living trainer.
            if (Time.time >= nextTick && Live() && IsTrainer(Player.m_localPlayer))
            {
                nextTick = Time.time + 1f;
                Upkeep(Player.m_localPlayer);
            }
            // delayed top-up of health and stamina scheduled by HealSoon
            if (healAt > 0f && Time.time >= healAt && Live())
            {
                healAt = -1f;
                var p = Player.m_localPlayer;
                p.SetHealth(p.GetMaxHealth());
                p.AddStamina(p.GetMaxStamina());
            }
        }

        /// <summary>
        /// Opening always freezes and cancels a running countdown, so reopening the menu during the
        /// three seconds aborts the fight start.
        /// </summary>
        internal static void SetMenu(bool open)
        {
            MenuOpen = open;
            if (open)
            {
                Frozen = true;
                countdown = -1f;
                profiles = null;   // reloaded on the next draw, so new saves show up
            }
            else if (AliveCount() == 0)
            {
                // every creature is gone: a reopen must offer Fight again, not the old "press Fight first" hint
                Frozen = false;
                FightOn = false;
            }
            else if (FightOn)
            {
                // a fight already underway goes on once the menu closes
                Frozen = false;
            }
        }

        static void StartFight()
        {
            // Closes the menu directly instead of through SetMenu, so the freeze stays on until
            // the countdown ends.
            MenuOpen = false;
            // Three seconds, counted down in Update.
            if (AliveCount() > 0) countdown = 3f;
            else Frozen = false;   // nobody alive: never leave the trainer frozen
        }

        // killed creatures are destroyed, so every count and every fight check looks at what is actually left
        static IEnumerable<Character> Alive()
        {
            // Entries whose objects were destroyed compare equal to null in Unity and drop out
            // here.
            return Setup.SelectMany(e => e.Live).Where(c => c != null && !c.IsDead());
        }

        static int AliveCount() { return Alive().Count(); }

        /// <summary>
        /// Clears the countdown, unfreezes, marks the fight as on, and sets every remaining spawned
        /// AI alerted and hunting the player.
        /// </summary>
        static void Fight()
        {
            countdown = -1f;
            Frozen = false;
            FightOn = true;
            // A destroyed AI compares equal to null and is skipped.
            foreach (var ai in Spawned)
                if (ai != null) { ai.Alert(); ai.SetHuntPlayer(true); }
        }

        // Ends the Rested status, remembers the food currently eaten, and removes tagged arena
        // creatures this client owns that are no longer part of the current setup.
        static void Upkeep(Player p)
        {
            var sem = p.GetSEMan();
            // Fetches the Rested effect, or adds it if missing, and then sets its time to live to
            // zero.
            var rested = sem.GetStatusEffect(SEMan.s_statusEffectRested) ?? sem.AddStatusEffect(SEMan.s_statusEffectRested);
            if (rested != null) rested.m_ttl = 0f;

            // m_foods is private, so it is read by reflection.
            var foods = Traverse.Create(p).Field("m_foods").GetValue<List<Player.Food>>();
            // Only foods with a drop prefab are kept, because OnArrive looks them up by prefab
            // name.
            if (foods != null && foods.Count > 0)
                LastFoods = foods.Where(f => f.m_item != null && f.m_item.m_dropPrefab != null).Select(f => f.m_item.m_dropPrefab.name).ToList();

            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c is Player) continue;
                var ai = c.GetComponent<BaseAI>();
                if (ai != null && Spawned.Contains(ai)) continue;     // our live spawns
                var zn = c.GetComponent<ZNetView>();
                // Only tagged creatures owned by this client are destroyed, so another client's
                // arena creatures are left alone.
                if (zn != null && zn.IsValid() && zn.IsOwner() && zn.GetZDO().GetBool(Tag, false))
                    ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        internal static void OnArrive(Player p)
        {
            // Filename of the profile now in the world, checked against the plugin's trainer list.
            var pf = Game.instance.GetPlayerProfile().GetFilename();
            if (IsTrainer(p))
                Plugin.AddTrainerProfile(pf);
            else if (Plugin.IsTrainerProfile(pf))
                // a profile already registered as a trainer gets its marker back
                p.m_customData[TrainerKey] = "1";
            else
            {
                p.Message(MessageHud.MessageType.Center, "Only trainer characters can play Combat Trainer Arenas");
                // Deferred to Update: calling Logout inside this character's own OnDestroy throws out of
                // the coroutine.
                KickPending = true;
                return;
            }
            // Removes every tagged creature and resets the live lists. Setup entries and their
            // counts stay.
            Clear();
            // after a death: restore the food eaten before dying, health, gear and the creature setup
            if (DiedHere)
            {
                DiedHere = false;
                // Names that no longer resolve to an item prefab are skipped.
                foreach (var name in LastFoods)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(name);
                    if (prefab == null) continue;
                    var f = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    f.m_dropPrefab = prefab;
                    p.EatFood(f);
                }
                p.SetHealth(p.GetMaxHealth());
                HealSoon();
                RepairAll(p);
                p.AddStamina(p.GetMaxStamina());
                // dying empties the creatures, so put them back around you instead of arriving in an empty world
                if (Setup.Count > 0) { RespawnAll(); SetMenu(true); }
            }

            // hand out a full stack of Pukeberries whenever none are carried
            var berries = ObjectDB.instance.GetItemPrefab("Pukeberries");
            // Berries are only given when none are carried. A partial stack is not topped up.
            if (berries != null)
            {
                var berryItem = berries.GetComponent<ItemDrop>().m_itemData.Clone();
                berryItem.m_dropPrefab = berries;
                if (p.GetInventory().CountItems(berryItem.m_shared.m_name) == 0)
                {
                    berryItem.m_stack = berryItem.m_shared.m_maxStackSize;
                    p.GetInventory().AddItem(berryItem);
                }
            }
        }

        /// <summary>
        /// Unlike Upkeep, this destroys tagged creatures whatever their owner, and ignores Spawned
        /// when choosing. Setup entries and counts are kept.
        /// </summary>
        internal static void Clear()
        {
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c is Player) continue;
                var zn = c.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO().GetBool(Tag, false))
                    ZNetScene.instance.Destroy(c.gameObject);
            }
            Spawned.Clear();
            foreach (var e in Setup) e.Live.Clear();
            FightOn = false;
        }

        /// <summary>
        /// Collider radius times the x scale, never below 0.4. Prefabs without a capsule count as
        /// 1. For example, radius 0.5 at scale 2 gives 1.0, and radius 0.3 at scale 1 gives 0.4.
        /// </summary>
        static float RadiusOf(GameObject prefab)
        {
            var c = prefab.GetComponent<CapsuleCollider>();
            return c != null ? Mathf.Max(0.4f, c.radius * prefab.transform.localScale.x) : 1f;
        }

        // Random spot in the forward cone at distance +/- 25%, widened per try until there is room, then set on the ground.
        static Vector3 PickSpot(float radius)
        {
            var p = Player.m_localPlayer;
            // The facing is flattened to the horizontal plane so height never shortens the spawn
            // distance.
            var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            // Positions and radii of living creatures, taken once before the tries.
            var occupied = Alive().Select(c => new KeyValuePair<Vector3, float>(c.transform.position, c.GetRadius())).ToList();

            Vector3 pos = p.transform.position + fwd * distance;
            // spread runs from 1 up to 3.95 over the 60 tries. With distance 12 and t = 40, spread
            // is 3: the distance range is 3 to 21 m and the angle range is ±105°. If every try
            // collides, the last position is used anyway.
            for (int t = 0; t < 60; t++)
            {
                float spread = 1f + t / 20f;
                float d = distance * Random.Range(1f - 0.25f * spread, 1f + 0.25f * spread);
                // The result is kept at least 3 m from the player.
                pos = p.transform.position + Quaternion.Euler(0f, Random.Range(-35f, 35f) * spread, 0f) * fwd * Mathf.Max(3f, d);
                bool free = true;
                foreach (var o in occupied)
                {
                    var dd = pos - o.Key; dd.y = 0f;
                    // A spot is refused when it is closer horizontally than the two radii plus
                    // 0.75 m.
                    if (dd.magnitude < radius + o.Value + 0.75f) { free = false; break; }
                }
                if (free) break;
            }
            // Snaps to the ground height when it is known, then lifts the spot 0.3 m.
            if (ZoneSystem.instance.GetGroundHeight(pos, out var g)) pos.y = g;
            return pos + Vector3.up * 0.3f;
        }

        static void SpawnOne(Entry e)
        {
            var prefab = ZNetScene.instance.GetPrefab(e.Prefab);
            // An unknown prefab name spawns nothing.
            if (prefab == null) return;

            var pos = PickSpot(RadiusOf(prefab));
            var toPlayer = Player.m_localPlayer.transform.position - pos; toPlayer.y = 0f;
            // Turns the creature to face the player. If the spot is almost on the player, it faces
            // world forward instead.
            var go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(toPlayer.sqrMagnitude > 0.01f ? toPlayer : Vector3.forward));

            var zn = go.GetComponent<ZNetView>();
            // The tag lives in the ZDO, so Clear and Upkeep can still find the creature after
            // Spawned has been emptied.
            if (zn != null && zn.IsValid()) zn.GetZDO().Set(Tag, true);

            // arena creatures drop no loot
            var loot = go.GetComponent<CharacterDrop>();
            if (loot != null) Object.Destroy(loot);

            var c = go.GetComponent<Character>();
            // Stars 1 sets level 2 and stars 2 sets level 3. Stars 0 keeps the prefab's own level.
            if (c != null && e.Stars > 0) c.SetLevel(e.Stars + 1);

            var ai = go.GetComponent<BaseAI>();
            if (ai != null) Spawned.Add(ai);
            if (c != null) e.Live.Add(c);

            // Any new spawn re-freezes the arena and cancels a running fight, so Fight must be
            // pressed again.
            Frozen = true;
            FightOn = false;
        }

        static void Despawn(Character c)
        {
            // Despawn removes the AI from Spawned and destroys the object through ZNetScene.
            if (c == null) return;
            var ai = c.GetComponent<BaseAI>();
            if (ai != null) Spawned.Remove(ai);
            ZNetScene.instance.Destroy(c.gameObject);
        }

        static void DespawnEntry(Entry e)
        {
            // Count is kept, so SpawnEntry or RespawnAll can rebuild the group.
            foreach (var c in e.Live) Despawn(c);
            e.Live.Clear();
        }

        static void SpawnEntry(Entry e)
        {
            // Used when an entry's star level changes: the whole group is replaced at the new
            // level.
            DespawnEntry(e);
            for (int i = 0; i < e.Count; i++) SpawnOne(e);
        }

        static void RespawnAll()
        {
            // Every group is removed before any respawn. That way PickSpot's occupancy check,
            // built from Alive, no longer sees the old creatures.
            foreach (var e in Setup) DespawnEntry(e);
            foreach (var e in Setup)
                for (int i = 0; i < e.Count; i++) SpawnOne(e);
        }

        static List<KeyValuePair<string, string>> Catalog()
        {
            if (catalog != null) return catalog;
            catalog = new List<KeyValuePair<string, string>>();
            // every non-player prefab with a character and an AI, skipping unnamed and test prefabs
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                var c = p.GetComponent<Character>();
                if (c == null || c is Player) continue;
                if (p.GetComponent<BaseAI>() == null) continue;   // no AI
                var name = Localization.instance.Localize(c.m_name);
                if (string.IsNullOrEmpty(name) || name.StartsWith("[") || p.name.Contains("Test")) continue;
                catalog.Add(new KeyValuePair<string, string>(p.name, name));
            }
            // Sorted by display name, with prefab name breaking ties.
            catalog = catalog.OrderBy(k => k.Value).ThenBy(k => k.Key).ToList();
            return catalog;
        }

        internal static void OnGUI()
        {
            if (!Plugin.Active) return;
            var e = Event.current;
            // The hotkey only works for a living trainer. Escape counts only while the menu is
            // open.
            if (e.type == EventType.KeyDown && Live() && IsTrainer(Player.m_localPlayer) && (e.keyCode == KeyCode.F8 || (e.keyCode == KeyCode.Escape && MenuOpen)))
            {
                // F8 anywhere in the arena opens/closes; Escape only closes
                SetMenu(e.keyCode == KeyCode.F8 && !MenuOpen);
                // Consumes the key event so later GUI code does not see it.
                e.Use();
            }

            if (countdown > 0f)
            {
                // Draws the countdown, rounded up, so 2.4 seconds shows 3. Eight black copies
                // offset by 3 px form an outline, and the gold text is drawn on top.
                var big = new GUIStyle(GUI.skin.label) { fontSize = 110, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                var r = new Rect(0f, Screen.height * 0.28f, Screen.width, 150f);
                var txt = Mathf.CeilToInt(countdown).ToString();
                big.normal.textColor = Color.black;
                for (int dx = -3; dx <= 3; dx += 3)
                    for (int dy = -3; dy <= 3; dy += 3)
                        if (dx != 0 || dy != 0) GUI.Label(new Rect(r.x + dx, r.y + dy, r.width, r.height), txt, big);
                big.normal.textColor = new Color(1f, 0.78f, 0.30f);
                GUI.Label(r, txt, big);
            }

            if (MenuOpen && Live())
            {
                Styles();
                win.width = 680f;
                win.height = 10f;
                // The window id is a fixed constant, so Unity keeps the same window from frame to
                // frame.
                win = GUILayout.Window(735112, win, Draw, "Combat Trainer   ·   X or F8 closes, Fight! starts", sWin, GUILayout.Width(680f));
            }
        }

        static Texture2D Tex(Color c)
        {
            // A 1×1 solid-colour texture, stretched by the styles as a background.
            var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t;
        }

        // Light text on near-black, with gold headings.
        internal static GUIStyle sWin, sHead, sLbl, sDim, sBtn, sOn, sField, sRow, sNum;
        static void Styles()
        {
            // Built only once. Being called from OnGUI gives it access to GUI.skin.
            if (sWin != null) return;
            var txt = new Color(0.93f, 0.90f, 0.84f);
            var dim = new Color(0.74f, 0.70f, 0.63f);
            var gold = new Color(1f, 0.72f, 0.30f);

            sWin = new GUIStyle(GUI.skin.window) { fontSize = 18, fontStyle = FontStyle.Bold, padding = new RectOffset(14, 14, 34, 12) };
            sWin.normal.background = sWin.onNormal.background = Tex(new Color(0.09f, 0.08f, 0.07f, 0.97f));
            sWin.normal.textColor = sWin.onNormal.textColor = gold;

            sHead = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, margin = new RectOffset(0, 0, 10, 4) };
            sHead.normal.textColor = gold;

            sLbl = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            sLbl.normal.textColor = txt;

            sDim = new GUIStyle(sLbl) { fontSize = 13 };
            sDim.normal.textColor = dim;

            sBtn = new GUIStyle(GUI.skin.button) { fontSize = 15 };
            sBtn.normal.background = Tex(new Color(0.22f, 0.19f, 0.16f));
            sBtn.hover.background = Tex(new Color(0.32f, 0.27f, 0.21f));
            sBtn.active.background = Tex(new Color(0.42f, 0.33f, 0.20f));
            sBtn.normal.textColor = sBtn.hover.textColor = sBtn.active.textColor = txt;
            sOn = new GUIStyle(sBtn);
            sOn.normal.background = sOn.hover.background = Tex(new Color(0.62f, 0.42f, 0.16f));
            sOn.normal.textColor = sOn.hover.textColor = Color.white;

            sField = new GUIStyle(GUI.skin.textField) { fontSize = 16, padding = new RectOffset(8, 8, 6, 6) };
            sField.normal.background = sField.focused.background = Tex(new Color(0.03f, 0.03f, 0.03f));
            sField.normal.textColor = sField.focused.textColor = txt;

            sRow = new GUIStyle { margin = new RectOffset(0, 0, 2, 2) };
            sNum = new GUIStyle(sLbl) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }

        internal static List<KeyValuePair<GameObject, string>> Items()
        {
            if (items != null) return items;
            items = new List<KeyValuePair<GameObject, string>>();
            foreach (var p in ObjectDB.instance.m_items)
            {
                var it = p != null ? p.GetComponent<ItemDrop>() : null;
                if (it == null || p.name.StartsWith("FW_") || p.name.StartsWith("SP_")) continue;   // skip FW_ and SP_ prefabs
                var name = Localization.instance.Localize(it.m_itemData.m_shared.m_name);
                // Items without an icon are left out.
                if (string.IsNullOrEmpty(name) || name.StartsWith("[") || it.m_itemData.m_shared.m_icons.Length == 0) continue;
                items.Add(new KeyValuePair<GameObject, string>(p, name));
            }
            // Cached after the first build and sorted by display name.
            items = items.OrderBy(k => k.Value).ToList();
            return items;
        }

        static void Give(GameObject prefab, bool stack)
        {
            var p = Player.m_localPlayer;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Quality is only set on items whose maximum quality is above 1, and it may exceed
            // that maximum.
            if (item.m_shared.m_maxQuality > 1) item.m_quality = itemQuality;
            // A full stack or a single item, each at full durability.
            item.m_stack = stack ? item.m_shared.m_maxStackSize : 1;
            item.m_durability = item.GetMaxDurability();
            // When AddItem refuses the item, nothing is given and a centre message appears.
            if (!p.GetInventory().AddItem(item))
                p.Message(MessageHud.MessageType.Center, "Inventory full");
        }

        static void DrawItems()
        {
            // The arena world is shared with any real character, and gear handed out here would otherwise
            // come home with them, so only trainers may spawn items.
            if (!IsTrainer(Player.m_localPlayer))
            {
                GUILayout.Label("Item spawning only works on trainer characters, so spawned gear can never leave the arena. Copy a character above first.", sLbl);
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", sDim, GUILayout.Width(56f));
            itemSearch = GUILayout.TextField(itemSearch, sField);
            GUILayout.Space(12f);
            GUILayout.Label("Quality", sDim, GUILayout.Width(52f));
            if (GUILayout.Button("-", sBtn, GUILayout.Width(26f)) && itemQuality > 1) itemQuality--;
            GUILayout.Label(itemQuality.ToString(), sNum, GUILayout.Width(30f));
            if (GUILayout.Button("+", sBtn, GUILayout.Width(26f))) itemQuality++;
            GUILayout.EndHorizontal();

            scrollItems = GUILayout.BeginScrollView(scrollItems, GUILayout.Height(470f));
            // The query must have at least 2 letters. It is matched case-insensitively against the
            // display name or the prefab name.
            var q = itemSearch.Trim().ToLowerInvariant();
            if (q.Length < 2)
                GUILayout.Label("Type at least 2 letters to search all items.", sDim);
            else
            {
                foreach (var k in Items())
                {
                    if (!k.Value.ToLowerInvariant().Contains(q) && !k.Key.name.ToLowerInvariant().Contains(q)) continue;
                    var sh = k.Key.GetComponent<ItemDrop>().m_itemData.m_shared;
                    GUILayout.BeginHorizontal(sRow);
                    GUILayout.Label(k.Value, sLbl, GUILayout.Width(260f));
                    // Shows the quality range for upgradable items, else the stack size, else
                    // nothing.
                    GUILayout.Label(sh.m_maxQuality > 1 ? "q1-" + sh.m_maxQuality : sh.m_maxStackSize > 1 ? "stack " + sh.m_maxStackSize : "", sDim, GUILayout.Width(90f));
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Give 1", sBtn, GUILayout.Width(70f))) Give(k.Key, false);
                    if (sh.m_maxStackSize > 1 && GUILayout.Button("Stack", sBtn, GUILayout.Width(70f))) Give(k.Key, true);
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Quality applies to weapons, shields and armor; above an item's max it counts as forge levels.", sDim);
        }

        static void Draw(int id)
        {
            // The close button sits at the window's top right. Returning right after the close
            // skips the rest of the layout for this call.
            if (GUI.Button(new Rect(win.width - 40f, 6f, 30f, 26f), "X", sBtn)) { SetMenu(false); return; }

            DrawCharacter();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Fight", tab == 0 ? sOn : sBtn, GUILayout.Height(30f))) tab = 0;
            if (GUILayout.Button("Items", tab == 1 ? sOn : sBtn, GUILayout.Height(30f))) tab = 1;
            // The kits are reloaded on every click of the Kits tab.
            if (GUILayout.Button("Kits", tab == 2 ? sOn : sBtn, GUILayout.Height(30f))) { tab = 2; Kits.Reload(); }
            GUILayout.EndHorizontal();

            if (tab == 1 || tab == 2)
            {
                if (tab == 1) DrawItems(); else Kits.Draw();
                GUILayout.Space(6f);
                DrawFightButton();
                // DragWindow is called last, so the controls above receive their clicks first.
                GUI.DragWindow();
                return;
            }

            GUILayout.Label("Add creatures", sHead);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", sDim, GUILayout.Width(56f));
            search = GUILayout.TextField(search, sField);
            GUILayout.EndHorizontal();
            scrollCatalog = GUILayout.BeginScrollView(scrollCatalog, GUILayout.Height(240f));
            var q = search.Trim().ToLowerInvariant();
            foreach (var k in Catalog())
            {
                if (q.Length > 0 && !k.Value.ToLowerInvariant().Contains(q) && !k.Key.ToLowerInvariant().Contains(q)) continue;
                GUILayout.BeginHorizontal(sRow);
                GUILayout.Label(k.Value, sLbl, GUILayout.Width(220f));
                GUILayout.Label(k.Key, sDim);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Add", sBtn, GUILayout.Width(60f)))
                {
                    // Adding a prefab that already has a zero-star entry adds one to that entry. A
                    // starred entry of the same prefab is left alone, and a new zero-star entry is
                    // created instead.
                    var existing = Setup.FirstOrDefault(x => x.Prefab == k.Key && x.Stars == 0);
                    if (existing != null) { existing.Count++; SpawnOne(existing); }
                    else
                    {
                        var e = new Entry { Prefab = k.Key, Label = k.Value };
                        Setup.Add(e);
                        SpawnOne(e);
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Label("In the arena (frozen until Fight!)", sHead);
            scrollSetup = GUILayout.BeginScrollView(scrollSetup, GUILayout.Height(170f));
            if (Setup.Count == 0) GUILayout.Label("Nothing yet: press Add on a creature above and it appears in front of you.", sDim);
            for (int i = 0; i < Setup.Count; i++)
            {
                var e = Setup[i];
                GUILayout.BeginHorizontal(sRow);
                GUILayout.Label(e.Label, sLbl, GUILayout.Width(190f));
                GUILayout.Label("Stars", sDim, GUILayout.Width(40f));
                for (int s = 0; s <= 2; s++)
                    if (GUILayout.Button(s.ToString(), e.Stars == s ? sOn : sBtn, GUILayout.Width(30f)) && e.Stars != s) { e.Stars = s; SpawnEntry(e); }
                GUILayout.Space(12f);
                GUILayout.Label("Count", sDim, GUILayout.Width(44f));
                // The count never goes below 1. The newest surviving instance is despawned.
                if (GUILayout.Button("-", sBtn, GUILayout.Width(26f)) && e.Count > 1)
                {
                    e.Count--;
                    // remove the one you can see (most recent); killed ones are already gone
                    var last = e.Live.LastOrDefault(c => c != null);
                    if (last != null) { e.Live.Remove(last); Despawn(last); }
                }
                GUILayout.Label(e.Count.ToString(), sNum, GUILayout.Width(30f));
                // The count stops at 20, and each increase spawns one more creature right away.
                if (GUILayout.Button("+", sBtn, GUILayout.Width(26f)) && e.Count < 20) { e.Count++; SpawnOne(e); }
                GUILayout.FlexibleSpace();
                // Steps i back so the loop does not skip the entry that moves into the removed
                // slot.
                if (GUILayout.Button("Remove", sBtn, GUILayout.Width(74f))) { DespawnEntry(e); Setup.RemoveAt(i); i--; }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Distance " + distance.ToString("0") + " m", sLbl, GUILayout.Width(120f));
            distance = Mathf.Round(GUILayout.HorizontalSlider(distance, 4f, 40f, GUILayout.ExpandWidth(true)));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Respawn all", sBtn, GUILayout.Height(30f))) RespawnAll();
            // After the entries are despawned and Setup is emptied, Clear sweeps any remaining
            // tagged creature and resets FightOn.
            if (GUILayout.Button("Remove all", sBtn, GUILayout.Height(30f))) { foreach (var e in Setup) DespawnEntry(e); Setup.Clear(); Clear(); }
            // Heals at once, without the delayed top-up that HealSoon schedules.
            if (GUILayout.Button("Heal me", sBtn, GUILayout.Height(30f))) { var p = Player.m_localPlayer; p.SetHealth(p.GetMaxHealth()); p.AddStamina(p.GetMaxStamina()); }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            DrawFightButton();
            GUI.DragWindow();
        }

        static void DrawFightButton()
        {
            // Counts only creatures still alive, so the button vanishes once every creature has
            // died or been removed.
            var n = AliveCount();
            if (n > 0)
            {
                var label = "Fight!  (" + n + " creature" + (n == 1 ? "" : "s") + ", 3 s countdown)";
                if (GUILayout.Button(label, sOn, GUILayout.Height(36f))) StartFight();
            }
            else
                GUILayout.Label("Add a creature to start a fight. X or F8 closes the menu.", sDim);
        }
    }
}
