/*
 * Base for every test: the constructor resets the engine, the game, the prefab API and the log
 * listeners, points the config path at a fresh folder and marks the network server active, and
 * Dispose resets again and deletes that folder. Item, Equipment and BodyPrefab fill content, which
 * LoadGame hands to the game; masters are made through Master and spawned through Summon or
 * Player. Settings are read and changed through the plugin's own config entries, and reflection
 * finds handlers to check that unloading detaches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SummonSnapshotMod.Tests
{
    /// <summary>
    /// A fresh world for each test, with the host's part: the config folder, the loader creating
    /// the plugin, the game's content and spawns, and frames. The plugin's log is collected.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, named by a GUID
        /// in its 32-digit form without hyphens.
        /// </summary>
        protected readonly string configFolder = Path.Combine(Path.GetTempPath(), "summon-snapshot-tests", Guid.NewGuid().ToString("N"));
        protected readonly List<string> log = new List<string>();
        protected readonly ContentPack content = new ContentPack();
        protected GameObject loader;
        protected Plugin plugin;

        protected GameTest()
        {
            Engine.Reset();
            RoR2Application.Reset();
            R2API.PrefabAPI.Reset();
            BepInEx.Logging.Logger.Listeners.Clear();
            // Each entry is stored as the level, a colon and the message; the source is dropped.
            BepInEx.Logging.Logger.Listeners.Add((level, source, message) => log.Add(level + ": " + message));
            Paths.ConfigPath = configFolder;
            // So code that checks NetworkServer.active runs as on the host.
            NetworkServer.active = true;
        }

        public void Dispose()
        {
            Engine.Reset();
            RoR2Application.Reset();
            if (Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
        }

        protected string ConfigPath => Path.Combine(configFolder, "com.dradalio.summonsnapshot.cfg");

        /// <summary>
        /// Sets a key in the config file as a user would edit it, adding it when missing.
        /// </summary>
        protected void EditConfigFile(string section, string key, string value)
        {
            Directory.CreateDirectory(configFolder);
            var lines = File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath).ToList() : new List<string>();
            // Matches the first line starting with the key and " = ", in any section; for example,
            // editing StationaryGunnerMode to Everyone replaces an existing "StationaryGunnerMode
            // = OperatorPurchasedOnly" line, while a missing key is appended under a new section
            // header.
            int index = lines.FindIndex(line => line.StartsWith(key + " = "));
            if (index >= 0) lines[index] = key + " = " + value;
            else lines.AddRange(new[] { "[" + section + "]", key + " = " + value });
            File.WriteAllLines(ConfigPath, lines);
        }

        protected Plugin LoadPlugin()
        {
            // Adding the plugin to this active object awakes it at once; UnloadPlugin destroys
            // this loader.
            loader = new GameObject("BepInEx_Manager");
            plugin = loader.AddComponent<Plugin>();
            return plugin;
        }

        protected void UnloadPlugin()
        {
            UnityEngine.Object.Destroy(loader);
            // Destroy is queued, so one frame runs to let it take effect.
            Engine.Frame();
        }

        /// <summary>
        /// First throws when no entry has that section and key.
        /// </summary>
        protected ConfigEntryBase Entry(string section, string key) => plugin.Config.First(pair => pair.Key.Section == section && pair.Key.Key == key).Value;

        /// <summary>
        /// The cast throws when T is not the entry's value type.
        /// </summary>
        protected ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)Entry(section, key);

        protected bool Logged(string fragment) => log.Any(line => line.Contains(fragment));

        /// <summary>
        /// Every game event, hook and setting-change handler that points at the plugin.
        /// </summary>
        protected List<string> AttachedHandlers()
        {
            var attached = new List<string>();
            foreach (var type in typeof(RoR2Application).Assembly.GetTypes())
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!type.IsGenericTypeDefinition && field.GetValue(null) is Delegate handlers)
                        attached.AddRange(handlers.GetInvocationList().Where(h => ReferenceEquals(h.Target, plugin)).Select(h => type.FullName + "." + field.Name));
            foreach (var pair in plugin.Config)
                if (pair.Value.GetType().GetField("SettingChanged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pair.Value) is Delegate handlers)
                    attached.AddRange(handlers.GetInvocationList().Where(h => ReferenceEquals(h.Target, plugin)).Select(h => pair.Key.ToString()));
            return attached;
        }

        protected ItemDef Item(string name, string displayName = null, bool hidden = false)
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            // For Syringe the token is ITEM_SYRINGE_NAME; a display name is registered only when
            // given.
            item.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            item.hidden = hidden;
            if (displayName != null) Language.SetString(item.nameToken, displayName);
            content.itemDefs.Add(item);
            return item;
        }

        protected EquipmentDef Equipment(string name, float cooldown = 0f)
        {
            var equipment = ScriptableObject.CreateInstance<EquipmentDef>();
            equipment.name = name;
            equipment.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME";
            equipment.cooldown = cooldown;
            content.equipmentDefs.Add(equipment);
            return equipment;
        }

        /// <summary>
        /// An inactive body prefab in the body catalog, with health, a team, an input bank and a
        /// model child.
        /// </summary>
        protected GameObject BodyPrefab(string name, string displayName = null, TeamIndex team = TeamIndex.Player)
        {
            var prefab = new GameObject(name);
            // Made inactive before any component is added, so under the engine stub's AddComponent
            // none of the prefab's components is awoken.
            prefab.SetActive(false);
            var body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            if (displayName != null) Language.SetString(body.baseNameToken, displayName);
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>().teamIndex = team;
            prefab.AddComponent<InputBankTest>();
            var model = new GameObject("Model");
            model.transform.parent = prefab.transform;
            model.AddComponent<CharacterModel>();
            content.bodyPrefabs.Add(prefab);
            return prefab;
        }

        protected void LoadGame() => RoR2Application.Load(content);

        /// <summary>
        /// Each call adds a new Run object; earlier ones are left in place.
        /// </summary>
        protected void StartRun() => new GameObject("Run").AddComponent<Run>();

        protected void StartStage() => new GameObject("Stage").AddComponent<Stage>();

        /// <summary>
        /// A master with an inventory, an owner and an AI, and its body spawned at once.
        /// </summary>
        protected CharacterMaster Summon(string masterName, GameObject bodyPrefab, CharacterMaster owner, Vector3 position = default)
        {
            var master = Master(masterName, bodyPrefab, owner);
            // The AI is added before the body spawns.
            master.gameObject.AddComponent<BaseAI>();
            master.SpawnBody(position, Quaternion.identity);
            return master;
        }

        protected CharacterMaster Player(GameObject bodyPrefab, Vector3 position = default)
        {
            var master = Master("PlayerMaster", bodyPrefab, null);
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.SpawnBody(position, Quaternion.identity);
            return master;
        }

        protected static CharacterMaster Master(string name, GameObject bodyPrefab, CharacterMaster owner)
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<Inventory>();
            // owner is null for enemies and for the player.
            gameObject.AddComponent<MinionOwnership>().ownerMaster = owner;
            var master = gameObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            return master;
        }

        protected static void Frames(int count)
        {
            // A count of zero or less runs no frame.
            for (int i = 0; i < count; i++) Engine.Frame();
        }
    }
}
