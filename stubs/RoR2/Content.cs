// Stand-in for the game's content and catalogs (RoR2): item, equipment, body and drone
// definitions, the catalogs filled at game load from the host's content plus the entries that the
// game's content classes name, the language table, and the load event.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum DroneIndex { None = -1 }

    /// <summary>
    /// ItemDef here carries only a name token, a hidden flag and its index, while the game's
    /// ItemDef also has more fields, such as its tier and tags.
    /// </summary>
    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public bool hidden;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public float cooldown;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class DroneDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public bool canCombine = true;
    }

    /// <summary>
    /// What the host defines for a game load.
    /// </summary>
    public sealed class ContentPack
    {
        public readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
        public readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public readonly List<DroneDef> droneDefs = new List<DroneDef>();
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> items = new List<ItemDef>();
        public static int itemCount => items.Count;
        public static IEnumerable<ItemDef> allItemDefs => items;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> equipment = new List<EquipmentDef>();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipment.Count ? equipment[(int)index] : null;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        public static int bodyCount => bodies.Count;
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < bodies.Count ? bodies[(int)index] : null;
    }

    public static class DroneCatalog
    {
        internal static readonly List<DroneDef> drones = new List<DroneDef>();
        public static DroneDef GetDroneDef(DroneIndex index) => index >= 0 && (int)index < drones.Count ? drones[(int)index] : null;

        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex index)
        {
            for (int i = 0; i < drones.Count; i++)
                if (drones[i].bodyPrefab && drones[i].bodyPrefab.GetComponent<CharacterBody>().bodyIndex == index) return (DroneIndex)i;
            return DroneIndex.None;
        }
    }

    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>
        /// The host's text for the token, else the token itself.
        /// </summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
        public static void SetString(string token, string text) => strings[token] = text;
        internal static void Clear() => strings.Clear();
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef EquipmentMagazineVoid;
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef DroneUpgradeHidden;
        }

        public static class BodyPrefabs
        {
            public static GameObject DTGunnerDroneBody, DTHealingDroneBody, DTHaulerDroneBody, HaulerDroneBody;
        }
    }

    public static class RoR2Content
    {
        public static class BodyPrefabs
        {
            public static GameObject Drone1Body, Drone2Body;
        }
    }

    public static class RoR2Application
    {
        public static event Action onLoad;

        /// <summary>
        /// Fills the catalogs from the host's content and the content classes' own entries, then
        /// fires onLoad.
        /// </summary>
        public static void Load(ContentPack content)
        {
            DLC1Content.Items.EquipmentMagazineVoid = MakeItem("EquipmentMagazineVoid", false);
            DLC3Content.Items.DroneUpgradeHidden = MakeItem("DroneUpgradeHidden", true);
            RoR2Content.BodyPrefabs.Drone1Body = MakeDroneBody("Drone1Body");
            RoR2Content.BodyPrefabs.Drone2Body = MakeDroneBody("Drone2Body");
            DLC3Content.BodyPrefabs.HaulerDroneBody = MakeDroneBody("HaulerDroneBody");
            DLC3Content.BodyPrefabs.DTGunnerDroneBody = MakeDroneBody("DTGunnerDroneBody");
            DLC3Content.BodyPrefabs.DTHealingDroneBody = MakeDroneBody("DTHealingDroneBody");
            DLC3Content.BodyPrefabs.DTHaulerDroneBody = MakeDroneBody("DTHaulerDroneBody");
            ItemCatalog.items.AddRange(content.itemDefs);
            ItemCatalog.items.Add(DLC1Content.Items.EquipmentMagazineVoid);
            ItemCatalog.items.Add(DLC3Content.Items.DroneUpgradeHidden);
            for (int i = 0; i < ItemCatalog.items.Count; i++) ItemCatalog.items[i].itemIndex = (ItemIndex)i;
            EquipmentCatalog.equipment.AddRange(content.equipmentDefs);
            for (int i = 0; i < EquipmentCatalog.equipment.Count; i++) EquipmentCatalog.equipment[i].equipmentIndex = (EquipmentIndex)i;
            var made = new[] { RoR2Content.BodyPrefabs.Drone1Body, RoR2Content.BodyPrefabs.Drone2Body, DLC3Content.BodyPrefabs.HaulerDroneBody, DLC3Content.BodyPrefabs.DTGunnerDroneBody, DLC3Content.BodyPrefabs.DTHealingDroneBody, DLC3Content.BodyPrefabs.DTHaulerDroneBody };
            BodyCatalog.bodies.AddRange(content.bodyPrefabs);
            BodyCatalog.bodies.AddRange(made);
            for (int i = 0; i < BodyCatalog.bodies.Count; i++) BodyCatalog.bodies[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            DroneCatalog.drones.AddRange(content.droneDefs);
            foreach (var body in made)
            {
                var drone = ScriptableObject.CreateInstance<DroneDef>();
                drone.name = body.name.Replace("Body", "");
                drone.bodyPrefab = body;
                DroneCatalog.drones.Add(drone);
            }
            onLoad?.Invoke();
        }

        static ItemDef MakeItem(string name, bool hidden)
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name; item.nameToken = name.ToUpperInvariant() + "_NAME"; item.hidden = hidden;
            return item;
        }

        /// <summary>
        /// An inactive prefab: a drone body with health and a team.
        /// </summary>
        static GameObject MakeDroneBody(string name)
        {
            // The drone body built here has only a CharacterBody, a HealthComponent and a
            // TeamComponent, unlike the game's drone bodies, which also have a model, hurt boxes
            // and skill components, so code that looks for those on these bodies finds nothing.
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.bodyFlags = CharacterBody.BodyFlags.Drone;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            return prefab;
        }

        /// <summary>
        /// Empties the catalogs, the language table and the server flag, and detaches every game
        /// event and hook handler.
        /// </summary>
        public static void Reset()
        {
            ItemCatalog.items.Clear(); EquipmentCatalog.equipment.Clear(); BodyCatalog.bodies.Clear(); DroneCatalog.drones.Clear();
            Language.Clear();
            NetworkServer.active = false;
            foreach (var type in typeof(RoR2Application).Assembly.GetTypes())
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && !field.IsInitOnly && !field.IsLiteral && !type.IsGenericTypeDefinition) field.SetValue(null, null);
        }
    }
}
