/*
 * Drives one scripted session of the plugin and prints the lines left on screen. Main has to keep
 * its order. The config folder and the plugin come first. Then the content goes to
 * RoR2Application.Load, which numbers each definition by its list position. Only after that come
 * the server-side masters, built by Master, whose bodies are copies of the inactive prefabs that
 * Body makes. Item and Body store each display name in Language under the token they derive, so
 * GetDisplayName returns it.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonSnapshotMod.Example
{
    /// <summary>
    /// Does the host's part and no more: the loader loads the options menu and creates the plugin,
    /// the game loads its content, starts a run and a stage as the server and spawns a player with
    /// an Engineer turret and a purchased Gunner Turret; then a few seconds of frames, the F8
    /// window with the gunner's row opened, and unload.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "summon-snapshot-example", "config");
            // Deleting any earlier config means ConfigFile finds no saved file, so every entry the
            // plugin binds starts at its default value.
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RiskOfOptions.dll"));
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();

            var content = new ContentPack();
            content.itemDefs.Add(Item("Syringe", "Soldier's Syringe"));
            content.itemDefs.Add(Item("Hoof", "Paul's Goat Hoof"));
            content.itemDefs.Add(Item("WardOnLevel", "Warbanner"));
            var fruit = ScriptableObject.CreateInstance<EquipmentDef>();
            fruit.name = "Fruit";
            // No Language string is set for this token, so Language.GetString returns the token
            // itself as the equipment's name.
            fruit.nameToken = "EQUIPMENT_FRUIT_NAME";
            content.equipmentDefs.Add(fruit);
            content.bodyPrefabs.Add(Body("CommandoBody", "Commando"));
            content.bodyPrefabs.Add(Body("EngiTurretBody", "Engineer Turret"));
            content.bodyPrefabs.Add(Body("Turret1Body", "Gunner Turret"));
            // Indices follow list order: Syringe 0, Hoof 1, WardOnLevel 2, then the two built-in
            // items 3 and 4; Fruit is equipment 0; Commando, EngiTurret and Turret1 are bodies 0,
            // 1 and 2, and the built-in drone bodies take 3 to 8.
            RoR2Application.Load(content);

            NetworkServer.active = true;
            new GameObject("Run").AddComponent<Run>();
            new GameObject("Stage").AddComponent<Stage>();
            var player = Master("PlayerMaster", content.bodyPrefabs[0], null);
            player.gameObject.AddComponent<PlayerCharacterMasterController>();
            // Items must be given after Load so their itemIndex is set, because GiveItemPermanent
            // ignores an index of None. These three gives and the equipment set leave changeCount
            // at 4, which CharacterModel.Update picks up on the spawned body.
            player.inventory.GiveItemPermanent(content.itemDefs[0], 3);
            player.inventory.GiveItemPermanent(content.itemDefs[1], 2);
            player.inventory.GiveItemPermanent(content.itemDefs[2], 1);
            player.inventory.SetEquipmentIndex(fruit.equipmentIndex);
            player.SpawnBody(Vector3.zero, Quaternion.identity);
            // Both turrets get the player master as their MinionOwnership owner and spawn 3 units
            // to either side of the player.
            Master("EngiTurretMaster", content.bodyPrefabs[1], player).SpawnBody(new Vector3(3f, 0f, 0f), Quaternion.identity);
            Master("Turret1Master", content.bodyPrefabs[2], player).SpawnBody(new Vector3(-3f, 0f, 0f), Quaternion.identity);
            Engine.Run(5f);

            Engine.PressKey(KeyCode.F8);
            Engine.Frame();
            // Substring drops the first and last characters, so a line "[▶ Gunner Turret]" is
            // clicked as "▶ Gunner Turret".
            foreach (string line in Engine.Screen)
                if (line.StartsWith("[▶ Gunner Turret")) Engine.Click(line.Substring(1, line.Length - 2));
            Engine.Frame();
            Engine.Frame();
            Console.WriteLine("---- screen ----");
            foreach (string line in Engine.Screen) Console.WriteLine(line);
            Console.WriteLine("----------------");

            UnityEngine.Object.Destroy(loader);
            // Unity carries out Destroy at the end of a frame, so one more frame is needed before
            // the loader and its plugin are actually removed.
            Engine.Frame();
        }

        private static ItemDef Item(string name, string displayName)
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            // For example, "Syringe" becomes the token "ITEM_SYRINGE_NAME".
            item.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            Language.SetString(item.nameToken, displayName);
            return item;
        }

        /// <summary>
        /// An inactive body prefab with health, a team, an input bank and a model child.
        /// </summary>
        private static GameObject Body(string name, string displayName)
        {
            var prefab = new GameObject(name);
            // The prefab is deactivated before any component is added, so none of them wakes or
            // updates on the prefab itself; SpawnBody activates only the instantiated copy.
            prefab.SetActive(false);
            var body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            Language.SetString(body.baseNameToken, displayName);
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            prefab.AddComponent<InputBankTest>();
            var model = new GameObject("Model");
            model.transform.parent = prefab.transform;
            // On a child, the model reaches the body through GetComponentInParent and shows the
            // items held by the spawned copy's master.
            model.AddComponent<CharacterModel>();
            return prefab;
        }

        private static CharacterMaster Master(string name, GameObject bodyPrefab, CharacterMaster owner)
        {
            var master = new GameObject(name);
            master.AddComponent<Inventory>();
            master.AddComponent<MinionOwnership>().ownerMaster = owner;
            var characterMaster = master.AddComponent<CharacterMaster>();
            // AddComponent on an active object runs CharacterMaster.Awake at once, so Awake runs
            // before bodyPrefab is set; SpawnBody reads bodyPrefab later.
            characterMaster.bodyPrefab = bodyPrefab;
            return characterMaster;
        }
    }
}
