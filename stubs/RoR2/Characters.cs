// Stand-in for the game's characters (RoR2): masters and the bodies spawned for them, minion
// ownership, inventories, health and damage, teams, input, skills, motors, hurt boxes, the item
// displays of a body's model, deployable limits and teleporting.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The stub lacks the game's Lunar and Void teams.
    /// </summary>
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum DeployableSlot { EngiTurret, ProliferationFlowerTurret }

    public class CharacterMaster : MonoBehaviour
    {
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterMaster> onStartGlobal;

        public GameObject bodyPrefab;
        CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => body ? body : null;

        /// <summary>
        /// Spawns an active copy of bodyPrefab for this master.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var instance = Instantiate(bodyPrefab);
            instance.transform.position = position;
            instance.transform.rotation = rotation;
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            instance.SetActive(true);
            return body;
        }

        /// <summary>
        /// The game's own limit is 2 Engineer turrets and 1 offshoot.
        /// </summary>
        public int GetDeployableSameSlotLimit(DeployableSlot slot) =>
            On.RoR2.CharacterMaster.Call((self, s) => s == DeployableSlot.EngiTurret ? 2 : 1, this, slot);

        void Awake() => instances.Add(this);
        void Start() => onStartGlobal?.Invoke(this);
        void OnDestroy() => instances.Remove(this);
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None, Drone }

        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;
        public string baseNameToken;

        public Inventory inventory => master ? master.inventory : null;
        public string GetDisplayName() => Language.GetString(baseNameToken ?? "");
        public Vector3 corePosition => transform.position;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
    }

    /// <summary>
    /// Permanent item counts (the effective count is the permanent one here) and the equipment.
    /// changeCount goes up with every write.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        int[] counts = new int[0];
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public int changeCount { get; private set; }

        public int GetItemCountPermanent(ItemIndex index) => index >= 0 && (int)index < counts.Length ? counts[(int)index] : 0;
        public int GetItemCountEffective(ItemIndex index) => GetItemCountPermanent(index);
        public int GetItemCountEffective(ItemDef def) => def ? GetItemCountPermanent(def.itemIndex) : 0;
        public void GiveItemPermanent(ItemDef def, int count) => GiveItemPermanent(def.itemIndex, count);
        public void RemoveItemPermanent(ItemIndex index, int count) => GiveItemPermanent(index, -count);

        /// <summary>
        /// Counts never fall below 0.
        /// </summary>
        public void GiveItemPermanent(ItemIndex index, int count)
        {
            if (index < 0 || count == 0) return;
            if ((int)index >= counts.Length) Array.Resize(ref counts, (int)index + 1);
            counts[(int)index] = Math.Max(0, counts[(int)index] + count);
            changeCount++;
        }

        public void SetEquipmentIndex(EquipmentIndex index)
        {
            currentEquipmentIndex = index;
            changeCount++;
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        /// <summary>
        /// The stub subtracts the raw damage from health, while the game's TakeDamage also applies
        /// armor, shield and barrier and handles death.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call((self, info) => self.health -= info.damage, this, damageInfo);
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }

        public Vector3 aimDirection = Vector3.forward;
        public ButtonState skill1;
        public Vector3 aimOrigin => transform.position;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill utility;
    }

    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public EntityStates.SerializableEntityStateType activationState;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public int stock;
        public int bonusStockFromBody;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded;
    }

    public class HurtBox : MonoBehaviour { }

    /// <summary>
    /// Sits on a child of the body. Refreshes its item displays whenever the body's inventory
    /// changes: one display per held item.
    /// </summary>
    public class CharacterModel : MonoBehaviour
    {
        readonly HashSet<ItemIndex> shown = new HashSet<ItemIndex>();
        int seenChange = -1;

        public IReadOnlyCollection<ItemIndex> shownItemDisplays => shown;

        public void UpdateItemDisplay(Inventory inventory) => On.RoR2.CharacterModel.Call((self, inv) =>
        {
            self.shown.Clear();
            foreach (var item in ItemCatalog.allItemDefs) if (inv && inv.GetItemCountEffective(item.itemIndex) > 0) self.shown.Add(item.itemIndex);
        }, this, inventory);

        public void DisableAllItemDisplays() => shown.Clear();

        void Update()
        {
            var body = GetComponentInParent<CharacterBody>();
            var inventory = body ? body.inventory : null;
            if (!inventory || inventory.changeCount == seenChange) return;
            seenChange = inventory.changeCount;
            UpdateItemDisplay(inventory);
        }
    }

    public static class TeleportHelper
    {
        /// <summary>
        /// The stub ignores forceOutOfVehicle and only sets the transform position, while the game
        /// uses that flag to eject the body from a vehicle first.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle) => body.transform.position = targetFootPosition;
    }

    public static class Util
    {
        /// <summary>
        /// The body's display name, else the master's name.
        /// </summary>
        public static string GetBestMasterName(CharacterMaster master) => !master ? "Unknown" : master.GetBody() ? master.GetBody().GetDisplayName() : master.name;
    }
}
