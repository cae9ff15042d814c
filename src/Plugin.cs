/*
 * Extends player-owned summons in Risk of Rain 2 through BepInEx hooks. On the server it copies
 * eligible permanent owner items and equipment onto summons, scales their outgoing damage, relays
 * the owner's equipment uses to REX flowers and Engineer turrets, merges same-level drones and
 * Gunner Turrets at stage start, adds upgraded drone cards to the interactable director, and turns
 * owned AI allies toward enemies the owner hits with the primary skill. Awake binds all settings
 * and subscribes every hook, and OnDestroy removes them. Summons are classified once in
 * InitializeSummon when their master starts; the resulting per-master dictionaries are refreshed
 * by FixedUpdate timers and stage events, then pruned each second by CleanupMissingSummons. Every
 * item grant goes through RefreshInheritedItems, which records per summon and item how many stacks
 * it gave, so later refreshes move only the difference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonSnapshotMod
{
    /// <summary>
    /// Declares a hard dependency on the prefab module because TryRegisterDroneVariantPrefab calls
    /// R2API.PrefabAPI.RegisterNetworkPrefab for every upgraded drone variant the director hook
    /// creates; without it those variant cards could not be registered for networking.
    /// </summary>
    [BepInPlugin("com.dradalio.summonsnapshot", "Summon Snapshot", "0.5.1")]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Settings are bound in Awake and read through .Value at each use, so edits from the
        /// config file or an options menu apply without rebinding. The summon damage multiplier is
        /// the exception while AllowMidRunDamageChanges is off, because ScaleSummonDamage then uses
        /// the value frozen in OnRunStarted.
        /// </summary>
        ConfigEntry<bool> rexFlowers;
        ConfigEntry<bool> engineerEquipment;
        ConfigEntry<bool> squidItems;
        ConfigEntry<float> equipmentCheckSeconds;
        ConfigEntry<bool> operatorDroneItems;
        ConfigEntry<bool> optimizeEffects;
        /// <summary>
        /// Selects who fires summon equipment. In LinkedMasterTriggered, OnPlayerEquipmentActivated
        /// invokes each eligible summon's slot after the owner's own use. LegacyIndependentAutoUse
        /// is the only value for which the predicate handed to AutoEquipment.Initialize in
        /// InitializeSummon returns true.
        /// </summary>
        enum EquipmentActivationMode { LinkedMasterTriggered, LegacyIndependentAutoUse }
        ConfigEntry<EquipmentActivationMode> equipmentActivationMode;
        ConfigEntry<bool> linkedUseFocusFireTarget;
        ConfigEntry<bool> linkedAimAtTarget;
        ConfigEntry<bool> linkedRequireFocusTargetForTargetedEquipment;
        /// <summary>
        /// Caps how many summon activations one player use may trigger. OnPlayerEquipmentActivated
        /// clamps it at 0 or above and treats 0 as no cap, and only invocations that report success
        /// count toward it.
        /// </summary>
        ConfigEntry<int> linkedMaxSummonActivations;
        bool IsLegacyAutoUse() => equipmentActivationMode.Value == EquipmentActivationMode.LegacyIndependentAutoUse;
        /// <summary>
        /// EquipmentSlot.PerformEquipmentAction(EquipmentDef) is non-public, so it is looked up
        /// once by reflection with the exact parameter list. If the lookup finds nothing the field
        /// stays null, and OnPlayerEquipmentActivated returns before touching any summon.
        /// </summary>
        static readonly System.Reflection.MethodInfo linkedPerformAction = typeof(RoR2.EquipmentSlot).GetMethod("PerformEquipmentAction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(RoR2.EquipmentDef) }, null);
        /// <summary>
        /// Read by GunnerEligible. Everyone lets any player owner's purchased Gunner Turrets
        /// inherit items. Both restricted modes accept Operator owners, and OperatorAndEnforcerOnly
        /// also accepts owners whose body name starts with enforcerbody.
        /// </summary>
        enum GunnerMode { Everyone, OperatorPurchasedOnly, OperatorAndEnforcerOnly }
        ConfigEntry<GunnerMode> stationaryGunnerMode;
        ConfigEntry<int> maxRexOffshoots;
        ConfigEntry<int> maxEngineerTurrets;
        ConfigEntry<bool> enableSummonLimits;
        ConfigEntry<float> gunnerTetherDistance;
        ConfigEntry<float> gunnerTetherSeconds;
        /// <summary>
        /// Chooses the landing offset in CheckStationaryGunnerTethers. SpreadAroundOwner gives each
        /// of an owner's turrets its own slot on a circle; SameSpot uses one point three meters to
        /// the owner's right for every turret.
        /// </summary>
        enum TetherMode { SpreadAroundOwner, SameSpot }
        ConfigEntry<TetherMode> gunnerTetherPlacement;
        /// <summary>
        /// Next Time.fixedTime at which FixedUpdate runs the tether check and the one-second
        /// cleanup. Both start at 0, so the first server FixedUpdate runs each of them immediately.
        /// </summary>
        float nextTetherCheck;
        float nextCleanup;
        ConfigEntry<bool> enableItemBlacklist;
        ConfigEntry<bool> useDefaultItemBlacklist;
        ConfigEntry<string> customItemBlacklist;
        ConfigEntry<float> operatorInventoryCheckSeconds;
        float nextOperatorInventoryCheck;
        /// <summary>
        /// Inspector window state for OnGUI. inspectorSelected holds the GetInstanceID of the one
        /// expanded summon row, and 0 means every row is collapsed.
        /// </summary>
        bool inspectorOpen;
        Vector2 inspectorScroll;
        int inspectorSelected;
        ConfigEntry<KeyboardShortcut> inspectorHotkey;
        ConfigEntry<float> inspectorScale;
        ConfigEntry<bool> armyTabOverlay;
        ConfigEntry<bool> nativeArmyScoreboard;
        bool armyTabHeld;
        bool armyDebugPinned;
        ConfigEntry<KeyboardShortcut> armyDebugHotkey;
        readonly KeyboardShortcut armyTabHotkey = new KeyboardShortcut(KeyCode.Tab);
        ConfigEntry<bool> armyDiagnostics;
        ConfigEntry<int> maxStageDrones;
        ConfigEntry<int> maxStageGunners;
        ConfigEntry<int> maxActiveSquids;
        ConfigEntry<bool> squidBlockHealing;
        ConfigEntry<string> squidVisualMode;
        ConfigEntry<bool> showDroneItems;
        ConfigEntry<bool> showGunnerItems;
        ConfigEntry<bool> showRexItems;
        ConfigEntry<bool> showSquidItems;
        ConfigEntry<bool> showEngineerItems;
        ConfigEntry<bool> showGhostItems;
        ConfigEntry<bool> showZoeaItems;
        ConfigEntry<bool> showOtherSummonItems;
        float nextVisualAttachScan;
        ConfigEntry<bool> lockWindowWhenResuming;
        ConfigEntry<bool> allowMidRunDamageChanges;
        bool previousPaused;
        /// <summary>
        /// Multiplier applied by ScaleSummonDamage when mid-run changes are off. It stays 1 (no
        /// scaling) until OnRunStarted clamps the configured value into 0.2 to 1 and stores it.
        /// </summary>
        float lockedDamageMultiplier = 1f;
        ConfigEntry<bool> enableDamageReadjustment;
        ConfigEntry<bool> enableStageCombiner;
        ConfigEntry<bool> repeatCombinePasses;
        ConfigEntry<bool> enableGunnerTurretCombiner;
        ConfigEntry<bool> growHighLevelDroneModels;
        ConfigEntry<bool> enableSacrificeTotemFailsafe;
        /// <summary>
        /// Both collections are keyed by the SacrificeSuccess state instance. The first counts
        /// consecutive NullReferenceExceptions for a state; the second holds states whose
        /// FixedUpdate is skipped from then on. Only OnDestroy clears them.
        /// </summary>
        readonly Dictionary<EntityStates.Totem.SacrificeSuccess, int> sacrificeTotemErrorCounts = new Dictionary<EntityStates.Totem.SacrificeSuccess, int>();
        readonly HashSet<EntityStates.Totem.SacrificeSuccess> sacrificeTotemQuarantined = new HashSet<EntityStates.Totem.SacrificeSuccess>();
        ConfigEntry<bool> logSacrificeTotemFailsafe;
        ConfigEntry<int> sacrificeTotemMaxConsecutiveErrors;
        ConfigEntry<float> summonDamageMultiplier;
        ConfigEntry<string> damageExclusions;
        ConfigEntry<string> combinerUpgradeMappings;
        ConfigEntry<int> maximumCombineLevel;
        ConfigEntry<bool> upgradedDroneSpawns;
        ConfigEntry<bool> naturalDroneLevelsByCredits;
        /// <summary>
        /// Natural drone and Gunner Turret spawns counted this stage by OnStageInteractableSpawned.
        /// They are zeroed before each population and at run start, and decremented when an
        /// over-limit spawn is destroyed, so they equal the number kept.
        /// </summary>
        int stageDroneCount;
        int stageGunnerCount;
        readonly Dictionary<UnityEngine.GameObject, int> stageSpawnCounts = new Dictionary<UnityEngine.GameObject, int>();
        Vector2 armyScroll;
        readonly HashSet<CharacterMaster> combinedThisStage = new HashSet<CharacterMaster>();
        /// <summary>
        /// Lower-case name fragments from ExcludedSummons. IsDamageExcluded matches them as
        /// substrings, so the case used in the setting does not matter.
        /// </summary>
        readonly HashSet<string> damageExcludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> upgradeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Masters classified as eligible summons in InitializeSummon. The combiners drop donors
        /// from it, and CleanupMissingSummons removes destroyed entries each second.
        /// </summary>
        readonly HashSet<CharacterMaster> ownedEligibleSummons = new HashSet<CharacterMaster>();
        /// <summary>
        /// Per owner, that owner's Squid Polyps in start order, oldest first. EnforceSquidCap
        /// removes from the front of the list when the cap is exceeded.
        /// </summary>
        readonly Dictionary<CharacterMaster, List<CharacterMaster>> activeSquids = new Dictionary<CharacterMaster, List<CharacterMaster>>();
        readonly Dictionary<CharacterMaster, CharacterMaster> ownedOperatorPurchases = new Dictionary<CharacterMaster, CharacterMaster>();
        ConfigEntry<float> tier2Weight, tier3Weight, tier4Weight;
        ConfigEntry<float> tier2DirectorCost, tier3DirectorCost, tier4DirectorCost;
        ConfigEntry<float> tier2RepairCost, tier3RepairCost, tier4RepairCost;
        ConfigEntry<string> defaultBlacklistContents;
        ConfigEntry<bool> focusEnabled;
        ConfigEntry<bool> focusMobile;
        ConfigEntry<bool> focusStationary;
        ConfigEntry<float> focusMobileRange;
        ConfigEntry<float> focusStationaryRange;
        ConfigEntry<float> focusDuration;
        ConfigEntry<float> focusCooldown;
        float focusNextScan;
        /// <summary>
        /// Guard held true only while OnPlayerEquipmentActivated is invoking a summon's equipment
        /// action. If the server equipment event fires again inside that call, the handler returns
        /// at once, so one player use cannot fan out into further relays.
        /// </summary>
        bool sharedEquipmentRelayActive;
        float nextEquipmentSync;
        /// <summary>
        /// One focus command for one ally: target and owner, expiry in Time.fixedTime, a throttle
        /// for debug logs, and the time an original Engineer turret's target first left range (0
        /// while in range or not timing). assignedByMod becomes true only when ApplyFocusTarget
        /// actually replaced the AI's enemy, and it is what lets ReleaseFocusOrder clear that enemy
        /// later.
        /// </summary>
        sealed class FocusOrder {
            public CharacterMaster owner;
            public GameObject target;
            public float expires;
            public float nextDiagnostic;
            public float stationaryOutOfRangeSince;
            public bool assignedByMod;
        }
        /// <summary>
        /// Per-player evidence that the primary skill is in use: the last seen primary stock, a
        /// short window that opens when the stock drops, and the primary's activation state type.
        /// All three are consumed by IsLikelyFocusPrimaryHit.
        /// </summary>
        sealed class FocusPrimaryWindow {
            public int lastStock;
            public float expires;
            public System.Type activationType;
        }
        /// <summary>
        /// One aggregated scoreboard row: a player owner, the row category text, and the summons
        /// whose shared item stacks the row shows.
        /// </summary>
        sealed class ScoreboardGroup {
            public CharacterMaster owner;
            public string category;
            public readonly List<CharacterMaster> members = new List<CharacterMaster>();
        }
        /// <summary>
        /// Dictionary key for inheritedCounts pairing a summon master with an item. Equality uses
        /// ReferenceEquals rather than Unity's overloaded comparison, so a key built from a
        /// destroyed master still matches the stored key, and CleanupMissingSummons and the
        /// combiners can still remove it.
        /// </summary>
        struct SnapshotKey : IEquatable<SnapshotKey> {
            readonly CharacterMaster master;
            readonly ItemIndex item;
            public SnapshotKey(CharacterMaster master, ItemIndex item) { this.master = master; this.item = item; }
            public bool Equals(SnapshotKey other) => ReferenceEquals(master, other.master) && item == other.item;
            public override bool Equals(object obj) => obj is SnapshotKey other && Equals(other);
            /// <summary>
            /// The hash comes from the object's identity hash, not Unity's GetHashCode override,
            /// which keeps it stable for destroyed masters. A null master contributes 0 before the
            /// item index is mixed in.
            /// </summary>
            public override int GetHashCode() => (ReferenceEquals(master, null) ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(master)) * 397 ^ (int)item;
        }
        /// <summary>
        /// Focus state keyed by master: active orders per ally, last command time and last hit-log
        /// time per player, and the primary-use window per player. Player-keyed entries are pruned
        /// by PruneFocusPlayerState; orders end in TickFocusFire or ClearFocusOrders.
        /// </summary>
        readonly Dictionary<CharacterMaster, FocusOrder> focusOrders = new Dictionary<CharacterMaster, FocusOrder>();
        readonly Dictionary<CharacterMaster, float> focusLastCommand = new Dictionary<CharacterMaster, float>();
        readonly Dictionary<CharacterMaster, FocusPrimaryWindow> focusPrimaryWindows = new Dictionary<CharacterMaster, FocusPrimaryWindow>();
        readonly Dictionary<CharacterMaster, float> focusNextHitDiagnostic = new Dictionary<CharacterMaster, float>();
        /// <summary>
        /// Per original Engineer turret, a target it dropped after staying out of stationary range.
        /// ProcessFocusDamage will not re-command that same target while it is still out of range,
        /// and PruneSuppressedTargets drops entries once the ally or the target is gone.
        /// </summary>
        readonly Dictionary<CharacterMaster, GameObject> stationarySuppressedTargets = new Dictionary<CharacterMaster, GameObject>();
        /// <summary>
        /// Equipment index last written to each turret or offshoot. RefreshSummonEquipmentSnapshots
        /// uses it to tell its own earlier write apart from a change made by anything else.
        /// </summary>
        readonly Dictionary<CharacterMaster, RoR2.EquipmentIndex> snapshotEquipment = new Dictionary<CharacterMaster, RoR2.EquipmentIndex>();
        /// <summary>
        /// Director diagnostics: counters logged by ProbeStageSummary and zeroed in
        /// ResetStageInteractableCounters at the start of each stage population.
        /// </summary>
        int probeAttempts;
        int probeSuccess;
        int probeFailure;
        int probeDroneAttempts;
        int probeDroneSuccess;
        int probeStageDroneSpawned;
        int probeStageGunnerSpawned;
        int probeStageDroneCapped;
        int probeStageGunnerCapped;
        /// <summary>
        /// Each upgraded drone variant spawn card and its prefab copy are added here as they are
        /// created. variantTiers and variantRepairMultipliers record each variant card's level and
        /// price factor.
        /// </summary>
        readonly List<UnityEngine.Object> directorVariantAssets = new List<UnityEngine.Object>();
        readonly Dictionary<RoR2.SpawnCard, int> variantTiers = new Dictionary<RoR2.SpawnCard, int>();
        readonly Dictionary<RoR2.SpawnCard, float> variantRepairMultipliers = new Dictionary<RoR2.SpawnCard, float>();
        readonly Dictionary<string, int> probeFailureByCard = new Dictionary<string, int>();
        readonly List<UnityEngine.GameObject> scoreboardDisplayObjects = new List<UnityEngine.GameObject>();
        /// <summary>
        /// Masters already handled by InitializeSummon; HashSet.Add returning false stops a second
        /// run for the same master. Combined donors and destroyed masters are removed from it.
        /// </summary>
        readonly HashSet<CharacterMaster> processed = new HashSet<CharacterMaster>();
        /// <summary>
        /// Per summon, the item indices for which a grant was ever recorded. Used to find that
        /// summon's keys in inheritedCounts when it is removed.
        /// </summary>
        readonly Dictionary<CharacterMaster, List<ItemIndex>> inheritedItems = new Dictionary<CharacterMaster, List<ItemIndex>>();
        /// <summary>
        /// Purchased Gunner Turret master mapped to its owner, added only when GunnerEligible
        /// passed. Drives the stage-start refresh and the tether check.
        /// </summary>
        readonly Dictionary<CharacterMaster, CharacterMaster> ownedStationaryTurrets = new Dictionary<CharacterMaster, CharacterMaster>();
        /// <summary>
        /// Operator-owned drone or turret master mapped to its owner.
        /// RefreshOperatorDronesOnInventoryChange re-syncs these when the owner's eligible
        /// inventory changes.
        /// </summary>
        readonly Dictionary<CharacterMaster, CharacterMaster> ownedOperatorDrones = new Dictionary<CharacterMaster, CharacterMaster>();
        /// <summary>
        /// Reused buffer so CleanupMissingSummons can collect destroyed masters first and remove
        /// them from processed after the enumeration ends.
        /// </summary>
        readonly List<CharacterMaster> staleMasters = new List<CharacterMaster>();
        readonly HashSet<string> customBlockedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last EligibleInventoryFingerprint seen per Operator owner; an equal value means there is
        /// nothing to re-sync. Blacklist changes clear it to force a full re-sync.
        /// </summary>
        readonly Dictionary<CharacterMaster, int> operatorInventoryFingerprints = new Dictionary<CharacterMaster, int>();
        /// <summary>
        /// Master/body name pairs already logged as unmatched Operator minions, so each pair is
        /// logged only once.
        /// </summary>
        readonly HashSet<string> loggedOperatorCandidates = new HashSet<string>();
        /// <summary>
        /// Every master that started on this peer, server or client, in start order. OnGUI removes
        /// destroyed ones while drawing, and both diagnostic panels read from it.
        /// </summary>
        readonly List<CharacterMaster> inspectorMasters = new List<CharacterMaster>();
        /// <summary>
        /// Stacks of each item this plugin granted to each summon at its last refresh.
        /// RefreshInheritedItems adds or removes only the difference from this value.
        /// </summary>
        readonly Dictionary<SnapshotKey, int> inheritedCounts = new Dictionary<SnapshotKey, int>();
        /// <summary>
        /// Scratch list for RefreshSummonEquipmentSnapshots, which cannot write to
        /// snapshotEquipment while enumerating it.
        /// </summary>
        readonly List<KeyValuePair<CharacterMaster, RoR2.EquipmentIndex>> pendingEquipmentSync = new List<KeyValuePair<CharacterMaster, RoR2.EquipmentIndex>>();

        /// <summary>
        /// Binds every setting, migrates two legacy string settings, builds the parsed name sets
        /// and subscribes all hooks and events. Options registration comes last so it sees every
        /// bound entry.
        /// </summary>
        void Awake()
        {
            rexFlowers = Config.Bind("Summons", "RexFlowers", true,
                "Snapshot items and equipment to REX Proliferation flowers.");
            engineerEquipment = Config.Bind("Summons", "EngineerEquipment", true,
                "Enable Engineer turret equipment inheritance; activation follows Equipment > ActivationMode.");
            squidItems = Config.Bind("Summons", "SquidPolyp", true,
                "Copy eligible permanent items to Squid Polyps. Hide only cosmetic attached item models; item effects and shield/Aspect effects remain active.");
            equipmentCheckSeconds = Config.Bind("Equipment", "CheckIntervalSeconds", 0.25f,
                "How often turrets check equipment readiness in Legacy mode.");
            equipmentActivationMode = Config.Bind("Equipment", "ActivationMode", EquipmentActivationMode.LinkedMasterTriggered,
                "LinkedMasterTriggered (default): turrets/offshoots activate only when the owner successfully uses equipment. LegacyIndependentAutoUse: each summon automatically uses its own ready equipment.");
            linkedUseFocusFireTarget = Config.Bind("Equipment", "LinkedUseFocusFireTarget", true,
                "Prefer the owner's active Focus Fire target for directional equipment.");
            linkedAimAtTarget = Config.Bind("Equipment", "LinkedAimAtTarget", true,
                "Rotate eligible summons toward their Focus Fire target before linked activation. Does not override equipment's own target validation.");
            linkedRequireFocusTargetForTargetedEquipment = Config.Bind("Equipment", "LinkedRequireFocusTargetForTargetedEquipment", false,
                "When enabled, require a valid Focus Fire target for ALL linked equipment activations, including non-targeted gear.");
            linkedMaxSummonActivations = Config.Bind("Equipment", "LinkedMaxSummonActivations", 2,
                new ConfigDescription("Maximum successful summon equipment activations per successful player use in Linked mode. 0 = unlimited. Uses native equipment effects without consuming summon charges; some equipment may require its normal activation callbacks.", new AcceptableValueRange<int>(0, 24)));
            // Two-step migration. The old string entry is bound so its saved text can be read, and
            // the raw config file is scanned for a line whose key (the text before '=') is
            // StationaryGunnerMode. Only when that key was never saved is the enum overwritten
            // from the legacy text, so a choice already made in the new entry is kept.
            var legacyGunnerMode = Config.Bind("Summons", "Stationary Gunner Turrets", "Everyone", "Legacy selection; migrated to StationaryGunnerMode.");
            bool gunnerModeMigrated = System.IO.File.Exists(Config.ConfigFilePath) && Array.Exists(System.IO.File.ReadAllLines(Config.ConfigFilePath), line => line.Split('=')[0].Trim() == "StationaryGunnerMode");
            stationaryGunnerMode = Config.Bind("Summons", "StationaryGunnerMode", GunnerMode.Everyone,
                "Who inherits items on purchased stationary Gunner Turrets: Everyone, OperatorPurchasedOnly, or OperatorAndEnforcerOnly.");
            // Maps the legacy text case-sensitively: 'Operator Purchased Only' becomes
            // OperatorPurchasedOnly, 'Operator and Enforcer Only' becomes OperatorAndEnforcerOnly,
            // and any other text, including 'Everyone', becomes Everyone.
            if (!gunnerModeMigrated) stationaryGunnerMode.Value = legacyGunnerMode.Value == "Operator Purchased Only" ? GunnerMode.OperatorPurchasedOnly : legacyGunnerMode.Value == "Operator and Enforcer Only" ? GunnerMode.OperatorAndEnforcerOnly : GunnerMode.Everyone;
            operatorDroneItems = Config.Bind("Summons", "OperatorDroneItems", true,
                "Operator-owned skill and purchased drones inherit eligible items.");
            enableDamageReadjustment = Config.Bind("DamageReadjustment", "Enabled", true,
                "Server-side direct damage scaling for recognized owned summons. Squid Polyps bypass by default.");
            // The acceptable range only bounds what the config accepts. ScaleSummonDamage and
            // OnRunStarted clamp again to 0.2 to 1 when they read the value.
            summonDamageMultiplier = Config.Bind("DamageReadjustment", "DamageMultiplier", 0.5f,
                new ConfigDescription("1.00 = normal damage; 0.20 = 20% of normal damage.", new AcceptableValueRange<float>(0.2f, 1f)));
            damageExclusions = Config.Bind("DamageReadjustment", "ExcludedSummons", "squidturret,squidpolyp",
                "Comma-separated internal master/body name fragments exempt from damage scaling. Squid Polyps excluded by default.");
            enableStageCombiner = Config.Bind("StageCombiner", "Enabled", true,
                "Server: combine owned same-tier, compatible drones on stage entry using native DroneUpgradeHidden stacks.");
            enableGunnerTurretCombiner = Config.Bind("StageCombiner", "CombinePurchasedGunnerTurrets", false,
                "Server: combine pairs of same-owner, same-level purchased stationary Gunner Turrets on stage entry. Independent of drone combiner; upgrades use DroneUpgradeHidden. Experimental: turret stat scaling requires in-game verification.");
            repeatCombinePasses = Config.Bind("StageCombiner", "RepeatCombinationPasses", true,
                "Legacy setting retained for compatibility. Stage-entry combiner now resolves all eligible pairs until stable (up to 12 passes).");
            growHighLevelDroneModels = Config.Bind("StageCombiner", "GrowModelsBeyondLevel4", true,
                "Visual-only: at level 5 and higher, purchased Gunner Turrets and drones gain +25% of their level-4 model size per additional level (additive). Disable to keep the level-4 appearance. Does not change stats or hitboxes.");
            // Level is 1 plus the DroneUpgradeHidden count, so the default 4 stops grouping any
            // summon that already has 3 stacks. A pair of level-3 drones can still merge into one
            // level-4 drone.
            maximumCombineLevel = Config.Bind("StageCombiner", "MaximumLevel", 4,
                "Maximum resulting drone level; 0 removes this mod's maximum. Level 1 has zero DroneUpgradeHidden stacks.");
            combinerUpgradeMappings = Config.Bind("StageCombiner", "UpgradeMappings", "",
                "DEPRECATED: Native Drone Combiner compatibility replaces prefab-name mappings.");
            upgradedDroneSpawns = Config.Bind("StageSpawns", "EnableUpgradedDroneSpawns", true,
                "Enable native upgraded drone interactable variants in the Director pool.");
            naturalDroneLevelsByCredits = Config.Bind("StageSpawns", "LevelByDirectorCredits", true,
                "When enabled, spawn upgraded drones at levels 2-12 when the Director can afford their credit costs. No level slider.");
            tier2Weight = Config.Bind("StageSpawns", "Level2RelativeWeight", 0.35f,
                "Relative selection weight compared with a normal drone.");
            tier3Weight = Config.Bind("StageSpawns", "Level3RelativeWeight", 0.12f,
                "Relative selection weight compared with a normal drone.");
            tier4Weight = Config.Bind("StageSpawns", "Level4RelativeWeight", 0.04f,
                "Relative selection weight compared with a normal drone.");
            tier2DirectorCost = Config.Bind("StageSpawns", "Level2DirectorCostMultiplier", 1.5f,
                "Director credit cost multiplier.");
            tier3DirectorCost = Config.Bind("StageSpawns", "Level3DirectorCostMultiplier", 2.25f,
                "Director credit cost multiplier.");
            tier4DirectorCost = Config.Bind("StageSpawns", "Level4DirectorCostMultiplier", 3.5f,
                "Director credit cost multiplier.");
            tier2RepairCost = Config.Bind("StageSpawns", "Level2RepairCostMultiplier", 1.75f,
                "Repair price multiplier before difficulty scaling.");
            tier3RepairCost = Config.Bind("StageSpawns", "Level3RepairCostMultiplier", 3.0f,
                "Repair price multiplier before difficulty scaling.");
            tier4RepairCost = Config.Bind("StageSpawns", "Level4RepairCostMultiplier", 5.0f,
                "Repair price multiplier before difficulty scaling.");
            maxActiveSquids = Config.Bind("SquidSafety", "MaxActivePerOwner", 10,
                "Maximum active Squid Polyps per owner. 0 disables this cap. Oldest polyps are removed server-side when exceeded.");
            squidBlockHealing = Config.Bind("SquidSafety", "BlockInheritedHealing", true,
                "W.I.P. — Exclude recognized healing items inherited by Squid Polyps. External healing is not blocked.");
            squidVisualMode = Config.Bind("SquidSafety", "VisualSuppression", "Models Only",
                "Legacy Squid Polyp setting: Off shows item models; Models Only / Models + Effects hide item models. Use ItemDisplays > ShowSquidPolypItemModels to override. Effects are always preserved.");
            showDroneItems = Config.Bind("ItemDisplays", "ShowDroneItemModels", false,
                "Show cosmetic item attachments on player-owned drones. Item effects always remain active.");
            showGunnerItems = Config.Bind("ItemDisplays", "ShowGunnerTurretItemModels", false,
                "Show cosmetic item attachments on purchased Gunner Turrets.");
            showRexItems = Config.Bind("ItemDisplays", "ShowRexOffshootItemModels", false,
                "Show cosmetic item attachments on REX offshoots. Equipment displays are not suppressed.");
            showSquidItems = Config.Bind("ItemDisplays", "ShowSquidPolypItemModels", false,
                "Show cosmetic item attachments on Squid Polyps.");
            showEngineerItems = Config.Bind("ItemDisplays", "ShowEngineerTurretItemModels", false,
                "Show cosmetic item attachments on Engineer turrets. Equipment displays are not suppressed.");
            showGhostItems = Config.Bind("ItemDisplays", "ShowHappiestMaskGhostItemModels", false,
                "Show cosmetic item attachments on directly or indirectly player-owned ghost summons.");
            showZoeaItems = Config.Bind("ItemDisplays", "ShowZoeaSummonItemModels", false,
                "Show cosmetic item attachments on player-owned Zoea/void allies.");
            showOtherSummonItems = Config.Bind("ItemDisplays", "ShowOtherSummonItemModels", false,
                "Show cosmetic item attachments on other player-owned summons, including compatible modded summons.");
            lockWindowWhenResuming = Config.Bind("Inspector", "LockWindowWhenResuming", false,
                "Keep F8/F9 diagnostic windows open after unpausing.");
            allowMidRunDamageChanges = Config.Bind("DamageReadjustment", "AllowMidRunDamageChanges", false,
                "When false, the server snapshots the multiplier at run start.");
            maxStageDrones = Config.Bind("StageSpawns", "MaxPurchasableDrones", 4,
                "Maximum naturally spawned purchasable drones per stage; 0 removes the limit. Does not limit owned drones.");
            maxStageGunners = Config.Bind("StageSpawns", "MaxPurchasableGunnerTurrets", 2,
                "Maximum naturally spawned purchasable Gunner Turrets per stage; 0 removes the limit.");
            enableSummonLimits = Config.Bind("Limits", "EnableSummonLimits", true,
                "Enforce per-player Engineer turret and REX offshoot deployable limits using vanilla replacement. Disable to restore vanilla caps.");
            maxRexOffshoots = Config.Bind("Limits", "MaxRexOffshoots", 2,
                "Base REX offshoot cap per player, plus vanilla utility bonus stock (e.g. Afterburners). 0 uses the vanilla limit.");
            maxEngineerTurrets = Config.Bind("Limits", "MaxEngineerTurrets", 2,
                "Engineer turret base cap (default 2), plus +1 per Lysate Cell, hard-capped at 6. 0 uses vanilla limit. Existing configs retain their saved value.");
            gunnerTetherDistance = Config.Bind("GunnerTurrets", "TetherDistanceMeters", 100f,
                "Distance beyond which a grounded purchased gunner turret is repositioned near its owner.");
            gunnerTetherSeconds = Config.Bind("GunnerTurrets", "TetherCheckSeconds", 10f,
                "How often purchased gunner turret tether distance is checked.");
            // Same migration pattern as the gunner mode: the legacy text is applied only if
            // TetherPlacementMode never appears as a key in the saved file.
            var legacyGunnerTether = Config.Bind("GunnerTurrets", "TetherPlacement", "Spread Around Owner", "Legacy selection; migrated to TetherPlacementMode.");
            bool gunnerTetherMigrated = System.IO.File.Exists(Config.ConfigFilePath) && Array.Exists(System.IO.File.ReadAllLines(Config.ConfigFilePath), line => line.Split('=')[0].Trim() == "TetherPlacementMode");
            gunnerTetherPlacement = Config.Bind("GunnerTurrets", "TetherPlacementMode", TetherMode.SpreadAroundOwner,
                "SpreadAroundOwner avoids stacking turrets; SameSpot uses legacy placement.");
            // Only the exact text 'Same Spot' maps to SameSpot; every other legacy value becomes
            // SpreadAroundOwner.
            if (!gunnerTetherMigrated) gunnerTetherPlacement.Value = legacyGunnerTether.Value == "Same Spot" ? TetherMode.SameSpot : TetherMode.SpreadAroundOwner;
            optimizeEffects = Config.Bind("Performance", "AvoidRedundantSnapshots", true,
                "Avoid unnecessary inventory changes when refreshing inherited items. Does not suppress combat VFX.");
            enableItemBlacklist = Config.Bind("ItemInheritance", "EnableBlacklist", true,
                "Exclude unsafe inherited items from all Summon Snapshot item grants.");
            useDefaultItemBlacklist = Config.Bind("ItemInheritance", "UseDefaultBlacklist", true,
                "Default: recursive-summon items plus Zoea, Eclipse Lite, Elusive Antlers, Box of Dynamite, Lepton Daisy, Desk Plant, Orphaned Core, Spare Drone Parts, War Bonds, and Warbanner. Strongly recommended.");
            // Reference text only. The filter code matches its own fragment lists in
            // IsUnsafeSummonItem, and TryRegisterRiskOfOptions skips this key, so no edit control
            // is offered for it.
            defaultBlacklistContents = Config.Bind("ItemInheritance", "DefaultBlacklistContents",
                "Captain Defense Matrix, Shipping Request Form, Newly Hatched Zoea, Eclipse Lite, Elusive Antlers, Box of Dynamite, Lepton Daisy, Interstellar Desk Plant, Orphaned Core, Spare Drone Parts, War Bonds, Warbanner, Squid Polyp, Beetle Gland, Queen’s Gland, Empathy Cores, Defense Nucleus, Proliferation/Offshoot, Goobo/Gummy; plus recursive summon internal patterns",
                "READ ONLY REFERENCE: built-in default blacklist patterns. Editing this field does not change the blacklist; use CustomBlacklist to add entries.");
            customItemBlacklist = Config.Bind("ItemInheritance", "CustomBlacklist", "",
                "Comma-separated internal ItemDef names or name tokens to block. Exact matches, case-insensitive.");
            operatorInventoryCheckSeconds = Config.Bind("Performance", "OperatorInventoryCheckSeconds", 10f,
                "Interval for checking Operator inventory changes; unchanged inventories cause no item writes.");
            inspectorHotkey = Config.Bind("Inspector", "ToggleHotkey", new KeyboardShortcut(KeyCode.F8),
                "Toggle the read-only summon inventory inspector. Shows actual replicated minion inventory, not the owner's items.");
            inspectorScale = Config.Bind("Inspector", "UIScale", 3.0f, new ConfigDescription("F8 inspector size multiplier (default 3x). The window fits within your screen.", new AcceptableValueRange<float>(1f, 3f)));
            nativeArmyScoreboard = Config.Bind("Scoreboard", "NativeArmyRows", true,
                "Show one aggregated Drones row per player for eligible item-inheriting purchased drones/turrets only. Existing saved settings take precedence.");
            armyDebugHotkey = Config.Bind("Scoreboard", "DiagnosticToggleHotkey", new KeyboardShortcut(KeyCode.F9),
                "Toggle TAB army panel independently to diagnose scoreboard input problems.");
            armyDiagnostics = Config.Bind("Scoreboard", "ShowDiagnostics", true,
                "Display candidate counts and identification diagnostics on army panel.");
            focusEnabled = Config.Bind("FocusFire", "Enabled", true,
                "When an M1 primary hit lands, order directly owned AI allies to focus that enemy. Server-authoritative.");
            focusMobile = Config.Bind("FocusFire", "IncludeMobileAllies", true,
                "Allow mobile AI allies to pursue designated targets.");
            focusStationary = Config.Bind("FocusFire", "IncludeStationaryAllies", true,
                "Allow stationary allies; original Engineer turrets use a 1.5-second out-of-range timeout.");
            focusMobileRange = Config.Bind("FocusFire", "MobilePursuitRadiusMeters", 150f,
                "Maximum distance between mobile ally and designated enemy.");
            focusStationaryRange = Config.Bind("FocusFire", "StationaryAttackRangeMeters", 45f,
                "Conservative range for stationary allies and timeout checks for original Engineer turrets; does not modify weapon range.");
            focusDuration = Config.Bind("FocusFire", "FocusDurationSeconds", 8f,
                "How long an ally prioritizes a marked target after a qualifying M1 hit.");
            focusCooldown = Config.Bind("FocusFire", "CommandCooldownSeconds", 0.15f,
                "Rate-limit repeated M1 focus commands.");
            // Parses the two comma lists now, after both entries are bound and before any hook can
            // call ShouldSkipInheritedItem or IsDamageExcluded. Later edits re-parse through the
            // SettingChanged handlers below.
            RebuildCustomBlacklist();
            RebuildDamageExclusions();
            enableSacrificeTotemFailsafe = Config.Bind("Safety", "EnableSacrificeTotemFailsafe", false,
                "Contain repeated NullReferenceExceptions from the vanilla Sacrifice Totem success state. Off by default.");
            sacrificeTotemMaxConsecutiveErrors = Config.Bind("Safety", "MaximumConsecutiveErrors", 3,
                "Consecutive Sacrifice Totem FixedUpdate null-reference exceptions before recovery (minimum 1).");
            logSacrificeTotemFailsafe = Config.Bind("Safety", "LogFailsafeActivation", true,
                "Log once when the Sacrifice Totem failsafe quarantines a broken state.");
            // On. hooks wrap game methods and run on every peer unless the wrapper itself checks
            // NetworkServer.active. Each subscription here has a matching removal in OnDestroy.
            On.EntityStates.Totem.SacrificeSuccess.FixedUpdate += SacrificeTotemFixedUpdateFailsafe;
            damageExclusions.SettingChanged += OnDamageConfigChanged;
            RoR2.EquipmentSlot.onServerEquipmentActivated += OnPlayerEquipmentActivated;
            On.RoR2.HealthComponent.TakeDamage += ScaleSummonDamage;
            On.RoR2.CharacterModel.UpdateItemDisplay += SuppressSummonItemDisplayRefresh;
            On.RoR2.CharacterMaster.GetDeployableSameSlotLimit += GetConfiguredDeployableLimit;
            On.RoR2.UI.ScoreboardController.Rebuild += AppendArmyToNativeScoreboard;
            customItemBlacklist.SettingChanged += OnBlacklistSettingChanged;
            useDefaultItemBlacklist.SettingChanged += OnBlacklistSettingChanged;
            enableItemBlacklist.SettingChanged += OnBlacklistSettingChanged;
            // Body prefabs are patched once the game finishes loading, so BodyCatalog is populated
            // when PatchSummonBodyPrefabs walks it.
            RoR2.RoR2Application.onLoad += PatchSummonBodyPrefabs;
            RoR2.Stage.onStageStartGlobal += OnStageStart;
            RoR2.SceneDirector.onPrePopulateSceneServer += ResetStageInteractableCounters;
            RoR2.SceneDirector.onGenerateInteractableCardSelection += AddUpgradedDroneDirectorCards;
            RoR2.SceneDirector.onSpawnInteractableServer += OnStageInteractableSpawned;
            On.RoR2.DirectorCore.TrySpawnObject += ProbeTrySpawnObject;
            RoR2.Run.onRunStartGlobal += OnRunStarted;
            // Fires for every CharacterMaster on this peer; OnMasterStarted splits the client work
            // from the server work.
            RoR2.CharacterMaster.onStartGlobal += OnMasterStarted;
            Logger.LogInfo("Summon Snapshot v0.5.1 Director patch installed");
            // Runs last so the loop over Config sees every entry bound above, including the Safety
            // entries bound after the name sets were built.
            TryRegisterRiskOfOptions();
        }
        /// <summary>
        /// BaseAI's targetRefreshTimer is non-public. When reflection cannot find it the field is
        /// null and SetTargetRefreshTimer does nothing.
        /// </summary>
        static readonly System.Reflection.FieldInfo focusTargetRefreshField = typeof(RoR2.CharacterAI.BaseAI).GetField("targetRefreshTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Undoes every subscription made in Awake. Also returns focus-controlled AIs to their own
        /// targeting through ClearFocusOrders and destroys the hidden objects created for
        /// scoreboard rows.
        /// </summary>
        void OnDestroy()
        {
            On.EntityStates.Totem.SacrificeSuccess.FixedUpdate -= SacrificeTotemFixedUpdateFailsafe;
            sacrificeTotemErrorCounts.Clear();
            sacrificeTotemQuarantined.Clear();
            ClearScoreboardDisplayObjects();
            ClearFocusOrders();
            RoR2.EquipmentSlot.onServerEquipmentActivated -= OnPlayerEquipmentActivated;
            On.RoR2.HealthComponent.TakeDamage -= ScaleSummonDamage;
            On.RoR2.CharacterModel.UpdateItemDisplay -= SuppressSummonItemDisplayRefresh;
            On.RoR2.CharacterMaster.GetDeployableSameSlotLimit -= GetConfiguredDeployableLimit;
            On.RoR2.UI.ScoreboardController.Rebuild -= AppendArmyToNativeScoreboard;
            damageExclusions.SettingChanged -= OnDamageConfigChanged;
            customItemBlacklist.SettingChanged -= OnBlacklistSettingChanged;
            useDefaultItemBlacklist.SettingChanged -= OnBlacklistSettingChanged;
            enableItemBlacklist.SettingChanged -= OnBlacklistSettingChanged;
            RoR2.RoR2Application.onLoad -= PatchSummonBodyPrefabs;
            RoR2.Stage.onStageStartGlobal -= OnStageStart;
            RoR2.SceneDirector.onPrePopulateSceneServer -= ResetStageInteractableCounters;
            RoR2.SceneDirector.onGenerateInteractableCardSelection -= AddUpgradedDroneDirectorCards;
            RoR2.SceneDirector.onSpawnInteractableServer -= OnStageInteractableSpawned;
            On.RoR2.DirectorCore.TrySpawnObject -= ProbeTrySpawnObject;
            RoR2.Run.onRunStartGlobal -= OnRunStarted;
            RoR2.CharacterMaster.onStartGlobal -= OnMasterStarted;
        }

        /// <summary>
        /// Wraps the Sacrifice Totem success state's FixedUpdate. With the failsafe off it calls
        /// straight through. Otherwise a successful tick clears the state's error count, so only
        /// consecutive NullReferenceExceptions count; other exception types pass through unhandled.
        /// </summary>
        void SacrificeTotemFixedUpdateFailsafe(On.EntityStates.Totem.SacrificeSuccess.orig_FixedUpdate orig, EntityStates.Totem.SacrificeSuccess self)
        {
            if (!enableSacrificeTotemFailsafe.Value) { orig(self); return; }
            // A quarantined state is skipped entirely, so its FixedUpdate does not run again.
            if (sacrificeTotemQuarantined.Contains(self)) return;
            try { orig(self); sacrificeTotemErrorCounts.Remove(self); }
            catch (NullReferenceException e)
            {
                // With MaximumConsecutiveErrors 3, the first and second failures store counts 1
                // and 2 and return. The third reaches 3, clears the count, quarantines the state
                // and asks its state machine to return to its main state. A setting of 0 or less
                // is treated as 1, which quarantines on the first failure.
                sacrificeTotemErrorCounts.TryGetValue(self, out int count); count++;
                int max = Math.Max(1, sacrificeTotemMaxConsecutiveErrors.Value);
                if (count < max) { sacrificeTotemErrorCounts[self] = count; return; }
                sacrificeTotemErrorCounts.Remove(self); sacrificeTotemQuarantined.Add(self);
                if (logSacrificeTotemFailsafe.Value)
                    Logger.LogWarning("[SAFETY] Sacrifice Totem success state threw " + count + " consecutive NullReferenceExceptions. Attempting return to main state. Totem=" + (self.outer ? self.outer.gameObject.name : "<missing>") + "; exception=" + e.Message);
                // The recovery transition is itself guarded. If it throws, the state stays
                // quarantined and the error is only logged.
                try { if (self.outer) self.outer.SetNextStateToMain(); }
                catch (Exception recoveryException) { Logger.LogError("[SAFETY] Sacrifice Totem recovery transition failed; further updates of this broken state will be skipped: " + recoveryException); }
            }
        }

        /// <summary>
        /// Registers settings with RiskOfOptions entirely through reflection, so the plugin has no
        /// compile-time reference and works when it is absent. For each entry it picks a control
        /// type from the setting type, finds a constructor whose first parameter accepts the entry,
        /// then calls a static AddOption overload. A failure for one entry is logged and skipped; a
        /// failure outside the loop ends registration with a warning.
        /// </summary>
        void TryRegisterRiskOfOptions()
        {
            try
            {
                // Finds the options assembly by simple name among the assemblies already loaded.
                var options = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "RiskOfOptions");
                if (options == null) { Logger.LogInfo("[OPTIONS] RiskOfOptions not loaded; BepInEx config remains available."); return; }
                var manager = options.GetType("RiskOfOptions.ModSettingsManager"); if (manager == null) return;
                int registered = 0;
                foreach (var item in Config)
                {
                    // Legacy migration sources, the read-only default blacklist text and
                    // deprecated entries get no control.
                    if (item.Key.Key == "DefaultBlacklistContents" || item.Key.Key == "Stationary Gunner Turrets" || item.Key.Key == "TetherPlacement" || item.Key.Key == "UpgradeMappings" || item.Key.Key == "VisualSuppression") continue;
                    var type = item.Value.SettingType; bool numeric = type == typeof(float) || type == typeof(int);
                    // Control by type: enums get a choice, bools a checkbox, ints an integer
                    // slider, floats a float slider, and strings a text field. Any other type is
                    // skipped.
                    var controlTypeName = type.IsEnum ? "RiskOfOptions.Options.ChoiceOption" : type == typeof(bool) ? "RiskOfOptions.Options.CheckBoxOption" : numeric ? type == typeof(int) ? "RiskOfOptions.Options.IntSliderOption" : "RiskOfOptions.Options.SliderOption" : type == typeof(string) ? "RiskOfOptions.Options.StringInputFieldOption" : null; if (controlTypeName == null) continue;
                    // Falls back to StepSliderOption for ints when IntSliderOption is not in the
                    // loaded assembly.
                    var controlType = options.GetType(controlTypeName); if (controlType == null && type == typeof(int)) controlType = options.GetType("RiskOfOptions.Options.StepSliderOption"); if (controlType == null) continue;
                    // Numeric entries need a range from BuildSliderConfig. A numeric key not
                    // listed there, such as MaximumConsecutiveErrors, gets no control and logs a
                    // warning.
                    object sliderConfig = numeric ? BuildSliderConfig(options, item.Key.Key, type == typeof(int)) : null; if (numeric && sliderConfig == null) { Logger.LogWarning("[OPTIONS] Numeric control skipped (no SliderConfig): " + item.Key.Key); continue; }
                    object instance = null;
                    foreach (var ctor in controlType.GetConstructors())
                    {
                        // Constructors are tried in reflection order. The first whose first
                        // parameter accepts this ConfigEntry, and which can be fully filled, is
                        // used.
                        var parameters = ctor.GetParameters(); if (parameters.Length < 1 || !parameters[0].ParameterType.IsInstanceOfType(item.Value)) continue;
                        var args = new object[parameters.Length]; args[0] = item.Value; bool complete = true; bool suppliedSliderConfig = false;
                        // Remaining parameters get the slider config where its type fits,
                        // otherwise their declared default, otherwise null for reference types. A
                        // value-type parameter with no default rules the constructor out.
                        for (int i = 1; i < parameters.Length; i++) { if (numeric && sliderConfig != null && parameters[i].ParameterType.IsInstanceOfType(sliderConfig)) { args[i] = sliderConfig; suppliedSliderConfig = true; } else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue; else if (!parameters[i].ParameterType.IsValueType) args[i] = null; else { complete = false; break; } }
                        // A numeric control must receive the slider config, so a constructor
                        // without a place for it is passed over rather than built with default
                        // ranges.
                        if (!complete || (numeric && !suppliedSliderConfig)) continue;
                        try { instance = ctor.Invoke(args); break; } catch (Exception e) { Logger.LogWarning("[OPTIONS] Constructor rejected " + item.Key.Key + ": " + (e.InnerException?.Message ?? e.Message)); }
                    }
                    if (instance == null) { Logger.LogWarning("[OPTIONS] Could not register: " + item.Key.Key + " (check option constructor compatibility)"); continue; }
                    // Looks through ModSettingsManager's public static AddOption overloads for one
                    // that takes the built option alone, or with the plugin GUID and display name
                    // strings. The first overload that accepts it counts as registered.
                    foreach (var add in manager.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    {
                        if (add.Name != "AddOption") continue;
                        var p = add.GetParameters();
                        if (p.Length < 1 || !p[0].ParameterType.IsInstanceOfType(instance)) continue;
                        object[] args;
                        if (p.Length == 1) args = new[] { instance };
                        else if (p.Length == 3 && p[1].ParameterType == typeof(string) && p[2].ParameterType == typeof(string)) args = new object[] { instance, "com.dradalio.summonsnapshot", "Summon Snapshot" };
                        else continue;
                        try { add.Invoke(null, args); registered++; break; } catch (Exception e) { Logger.LogWarning("[OPTIONS] AddOption rejected " + item.Key.Key + ": " + (e.InnerException?.Message ?? e.Message)); }
                    }
                }
                Logger.LogInfo("[OPTIONS] Registered " + registered + " RiskOfOptions controls.");
            }
            catch (Exception ex) { Logger.LogWarning("[OPTIONS] Optional RiskOfOptions registration failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds a slider config for the named key via reflection, trying IntSliderConfig and then
        /// StepSliderConfig for ints, or SliderConfig for floats. Each known key gets a range and a
        /// display format; unknown keys return null, which makes the caller skip the control.
        /// </summary>
        object BuildSliderConfig(System.Reflection.Assembly asm, string key, bool integer)
        {
            var type = asm.GetType(integer ? "RiskOfOptions.OptionConfigs.IntSliderConfig" : "RiskOfOptions.OptionConfigs.SliderConfig");
            if (type == null && integer) type = asm.GetType("RiskOfOptions.OptionConfigs.StepSliderConfig");
            if (type == null) return null;
            float min = 0f, max = 100f; string format = "{0:0.##}";
            switch (key)
            {
                case "MobilePursuitRadiusMeters": min = 5f; max = 500f; format = "{0:0.#} m"; break;
                case "StationaryAttackRangeMeters": min = 5f; max = 200f; format = "{0:0.#} m"; break;
                case "FocusDurationSeconds": min = .5f; max = 60f; format = "{0:0.##} s"; break;
                case "CommandCooldownSeconds": min = 0f; max = 2f; format = "{0:0.##} s"; break;
                case "DamageMultiplier": min = .2f; max = 1f; format = "{0:0.00}x"; break;
                case "UIScale": min = 1f; max = 3f; format = "{0:0.##}x"; break;
                case "CheckIntervalSeconds": min = .1f; max = 5f; format = "{0:0.##} s"; break;
                case "OperatorInventoryCheckSeconds": min = 1f; max = 60f; format = "{0:0.##} s"; break;
                case "TetherCheckSeconds": min = 1f; max = 60f; format = "{0:0.##} s"; break;
                case "TetherDistanceMeters": min = 10f; max = 500f; format = "{0:0.#} m"; break;
                case "MaximumLevel": min = 0f; max = 12f; format = "{0:0}"; break;
                case "Level2RelativeWeight": case "Level3RelativeWeight": case "Level4RelativeWeight": min = 0f; max = 1f; format = "{0:0.00}x"; break;
                case "Level2DirectorCostMultiplier": case "Level3DirectorCostMultiplier": case "Level4DirectorCostMultiplier": case "Level2RepairCostMultiplier": case "Level3RepairCostMultiplier": case "Level4RepairCostMultiplier": min = 1f; max = 20f; format = "{0:0.##}x"; break;
                case "MaxRexOffshoots": case "MaxEngineerTurrets": min = 0f; max = 24f; format = "{0:0}"; break;
                case "MaxActivePerOwner": min = 0f; max = 40f; format = "{0:0}"; break;
                case "LinkedMaxSummonActivations": min = 0f; max = 24f; format = "{0:0}"; break;
                case "MaxPurchasableDrones": case "MaxPurchasableGunnerTurrets": min = 0f; max = 40f; format = "{0:0}"; break;
                default: return null;
            }
            // The config class must have a parameterless constructor; if construction fails the
            // entry gets no control.
            object instance; try { instance = Activator.CreateInstance(type); } catch { return null; }
            SetSliderMember(type, instance, "min", min); SetSliderMember(type, instance, "max", max); SetSliderMember(type, instance, "formatString", format);
            // Integer sliders step by 1.
            if (integer) SetSliderMember(type, instance, "increment", 1);
            return instance;
        }
        /// <summary>
        /// Writes a public field if one exists, otherwise a writable public property of that name,
        /// converting the value with Convert.ChangeType; for example, float 5 written to an int min
        /// becomes 5. A missing member is ignored.
        /// </summary>
        static void SetSliderMember(Type type, object instance, string name, object value)
        {
            var f = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (f != null) { f.SetValue(instance, Convert.ChangeType(value, f.FieldType)); return; }
            var p = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (p != null && p.CanWrite) p.SetValue(instance, Convert.ChangeType(value, p.PropertyType), null);
        }

        /// <summary>
        /// Adds an EquipmentSlot to REX flower and Engineer turret or walker body prefabs, matched
        /// by lower-case prefab name. Bodies spawned later then carry a slot for InitializeSummon's
        /// equipment snapshot and for linked activation. It runs once at load, so toggling
        /// RexFlowers or EngineerEquipment afterwards does not add or remove slots.
        /// </summary>
        void PatchSummonBodyPrefabs()
        {
            int patched = 0;
            for (int i = 0; i < BodyCatalog.bodyCount; i++)
            {
                GameObject body = BodyCatalog.GetBodyPrefab((BodyIndex)i); if (!body) continue;
                string name = body.name.ToLowerInvariant();
                bool flower = name.Contains("proliferationflowerturret") || name.Contains("rexflower");
                bool engineer = name.Contains("engiturret") || name.Contains("engiwalker");
                if ((flower && rexFlowers.Value) || (engineer && engineerEquipment.Value))
                {
                    // Prefabs that already carry a slot are left as they are and not counted.
                    if (!body.GetComponent<EquipmentSlot>()) { body.AddComponent<EquipmentSlot>(); patched++; Logger.LogInfo("[PREFAB PATCH] EquipmentSlot added to " + body.name); }
                }
            }
            Logger.LogInfo("[PREFAB PATCH] Finished. Patched " + patched + " body prefabs.");
        }

        /// <summary>
        /// Client and server both track the master for the inspector and try to attach the
        /// item-model filter. Only the server strips clone equipment and runs the item and
        /// equipment snapshot.
        /// </summary>
        void OnMasterStarted(CharacterMaster master)
        {
            if (!master) return;
            if (!inspectorMasters.Contains(master)) inspectorMasters.Add(master);
            StartCoroutine(AttachSummonVisualFilter(master));
            if (!NetworkServer.active) return;
            StartCoroutine(GuardGooboClone(master));
            StartCoroutine(InitializeSummon(master));
        }

        /// <summary>
        /// Waits up to 120 frames for the summon's owner, body and both inventories to exist, then
        /// classifies the summon once and applies its snapshot. Checks run in order: Gummy clones
        /// lose their equipment and stop, summons whose owner is itself owned stop, and summons
        /// with a non-player owner stop. Only after that are categories, item copying, tracking and
        /// equipment set up.
        /// </summary>
        IEnumerator InitializeSummon(CharacterMaster summon)
        {
            bool flowerDebug = summon.name.ToLowerInvariant().Contains("proliferationflowerturret");
            if (flowerDebug) Logger.LogInfo("[FLOWER DEBUG] master started: " + summon.name);
            for (int attempt = 0; attempt < 120; attempt++)
            {
                if (!summon) yield break;
                MinionOwnership ownership = summon.minionOwnership;
                CharacterMaster owner = ownership ? ownership.ownerMaster : null;
                CharacterBody body = summon.GetBody();
                if (owner && body && owner.inventory && summon.inventory)
                {
                    // Add fails for a master already handled, so a second coroutine for the same
                    // master ends here.
                    if (!processed.Add(summon)) yield break;
                    if (flowerDebug) Logger.LogInfo("[FLOWER DEBUG] resolved owner=" + owner.name + " body=" + body.name);
                    string token = body.name.ToLowerInvariant();
                    if (IsGummyClone(summon, body))
                    {
                        summon.inventory.SetEquipmentIndex(RoR2.EquipmentIndex.None);
                        AutoEquipment cloneActivator = body.GetComponent<AutoEquipment>();
                        if (cloneActivator) Destroy(cloneActivator);
                        Logger.LogInfo("[GOOBO GUARD] Clone skipped: " + body.GetDisplayName());
                        yield break;
                    }
                    // A nested summon is one whose owner also has an owner. It gets no snapshot;
                    // only a Goobo-type equipment it already holds is removed.
                    bool nested = owner.minionOwnership && owner.minionOwnership.ownerMaster;
                    if (nested)
                    {
                        if (IsGooboEquipment(RoR2.EquipmentCatalog.GetEquipmentDef(summon.inventory.currentEquipmentIndex))) summon.inventory.SetEquipmentIndex(RoR2.EquipmentIndex.None);
                        Logger.LogInfo("[GOOBO GUARD] Nested summon skipped: " + summon.name + " owner=" + owner.name);
                        yield break;
                    }
                    if (!owner.GetComponent<PlayerCharacterMasterController>()) { Logger.LogInfo("[SAFETY] Non-player-owned summon skipped: " + summon.name); yield break; }
                    bool flower = token.Contains("proliferationflowerturret") || token.Contains("offshoot") || token.Contains("rexflower");
                    bool engineer = token.Contains("engiturret") || token.Contains("engiwalker");
                    bool squid = IsSquid(summon, body);
                    // The cap is applied before any items are copied, so the oldest polyps may be
                    // destroyed even when SquidPolyp copying is off.
                    if (squid) EnforceSquidCap(owner, summon);
                    // Membership here ignores the per-category settings; whether items are
                    // actually copied is decided separately below.
                    if (flower || engineer || squid || IsPurchasedGunner(summon, body) || IsOperatorDrone(summon, body, owner) || IsOperatorPurchasedTurret(summon, body) || IsRecognizedDrone(summon, body)) ownedEligibleSummons.Add(summon);
                    bool gunner = IsPurchasedGunner(summon, body);
                    bool operatorDrone = IsOperatorDrone(summon, body, owner);
                    // A summon counts as an Operator turret only if it matched no other category,
                    // so a purchased Gunner Turret is not also treated as an Operator turret.
                    bool operatorTurret = IsOperatorOwner(owner) && !flower && !engineer && !squid && !gunner && IsOperatorPurchasedTurret(summon, body);
                    // Each category needs its own setting: flowers RexFlowers, polyps SquidPolyp,
                    // Gunner Turrets GunnerEligible, and Operator drones OperatorDroneItems.
                    // Engineer turrets are absent here, so they receive equipment below but no
                    // items.
                    bool copyItems = (flower && rexFlowers.Value) || (squid && squidItems.Value) || (gunner && GunnerEligible(owner)) || (operatorDrone && operatorDroneItems.Value);
                    if (copyItems || operatorTurret)
                    {
                        // Healing items are filtered only for polyps, and only while
                        // BlockInheritedHealing is on.
                        int copied = RefreshInheritedItems(owner.inventory, summon.inventory, summon, squid && squidBlockHealing.Value);
                        if (flower) Logger.LogInfo("[FLOWER DEBUG] owner=" + owner.name + " body=" + body.name + " itemsCopied=" + copied + " inventory=" + summon.inventory.name);
                    }
                    // Only tracked turrets are refreshed at stage start and pulled back by the
                    // tether.
                    if (gunner && GunnerEligible(owner)) ownedStationaryTurrets[summon] = owner;
                    // Operator drones are tracked only while OperatorDroneItems is on; Operator
                    // turrets are tracked whenever they matched.
                    if ((operatorDrone && operatorDroneItems.Value) || operatorTurret)
                    {
                        ownedOperatorDrones[summon] = owner;
                        Logger.LogInfo("[OPERATOR DRONE] Detected " + summon.name + " body=" + body.name + " owner=" + owner.name + " actualInventory=" + summon.inventory.name);
                    }
                    else if (owner.GetBody() && owner.GetBody().name.ToLowerInvariant().Contains("operator"))
                    {
                        string candidate = summon.name + "/" + body.name;
                        if (loggedOperatorCandidates.Add(candidate)) Logger.LogInfo("[OPERATOR CANDIDATE] Unmatched owned minion master=" + summon.name + " body=" + body.name + " display=" + body.GetDisplayName());
                    }
                    // Equipment snapshot: the owner's current equipment is copied unless it is
                    // Goobo-type, the Tricorn or the Sacrifice Totem, which become no equipment.
                    // The written index is recorded so later syncs can follow the owner.
                    if ((flower && rexFlowers.Value) || (engineer && engineerEquipment.Value))
                    {
                        RoR2.EquipmentIndex equipment = owner.inventory.currentEquipmentIndex;
                        RoR2.EquipmentDef equipmentDef = RoR2.EquipmentCatalog.GetEquipmentDef(equipment);
                        if (IsGooboEquipment(equipmentDef) || IsTricorn(equipmentDef) || IsSacrificeTotem(equipmentDef))
                        {
                            equipment = RoR2.EquipmentIndex.None;
                            Logger.LogInfo("[SAFETY] Unsafe equipment excluded from " + body.name);
                        }
                        summon.inventory.SetEquipmentIndex(equipment);
                        snapshotEquipment[summon] = equipment;
                        AutoEquipment activator = body.GetComponent<AutoEquipment>();
                        // An existing activator is reused and re-initialized. The predicate reads
                        // ActivationMode on each call, so switching modes mid-run takes effect
                        // without touching the component.
                        if (!activator) activator = body.gameObject.AddComponent<AutoEquipment>();
                        activator.Initialize(equipmentCheckSeconds.Value, () => equipmentActivationMode.Value == EquipmentActivationMode.LegacyIndependentAutoUse);
                        Logger.LogInfo("Turret equipment enabled: " + body.name + " / " + equipment);
                        if (flower) Logger.LogInfo("[FLOWER DEBUG] equipment owner=" + equipment + " flower=" + summon.inventory.currentEquipmentIndex + " activator=" + (activator != null));
                    }
                    yield break;
                }
                // Not ready yet; try again next frame.
                yield return null;
            }
            // Only REX flower masters log a timeout. Other summons that never resolve an owner and
            // body within the 120 frames end without a log line.
            if (flowerDebug) Logger.LogWarning("[FLOWER DEBUG] Initialization timed out: master=" + summon.name + " body=" + (summon.GetBody() ? summon.GetBody().name : "null") + " owner=" + (summon.minionOwnership && summon.minionOwnership.ownerMaster ? summon.minionOwnership.ownerMaster.name : "null") + " inventory=" + (summon.inventory ? "yes" : "no"));
        }

        /// <summary>
        /// True when a master that is not itself a player has a player somewhere up its ownership
        /// chain. It follows ownerMaster at most 8 times and stops on a repeated master, so a cycle
        /// cannot loop forever. Example: a ghost owned by a drone owned by a player returns true on
        /// the second step.
        /// </summary>
        bool IsPlayerSummonVisual(CharacterMaster master)
        {
            if (!master || master.GetComponent<PlayerCharacterMasterController>()) return false;
            var seen = new HashSet<CharacterMaster>(); var current = master;
            for (int i = 0; i < 8 && current && seen.Add(current); i++)
            {
                var owner = current.minionOwnership ? current.minionOwnership.ownerMaster : null;
                if (!owner) return false;
                if (owner.GetComponent<PlayerCharacterMasterController>()) return true;
                current = owner;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a summon's cosmetic item models are hidden. Polyps are checked first and
        /// need no player owner. Other summons must descend from a player; then the first matching
        /// category, in order REX, Engineer, Gunner Turret, ghost, Zoea or void ally, drone, picks
        /// its Show setting, and anything else falls to ShowOtherSummonItemModels. Every Show
        /// setting defaults to false, so hiding is the default.
        /// </summary>
        bool ShouldHideSummonItemModels(CharacterMaster master, CharacterBody body)
        {
            if (!body) return false;
            if (IsSquid(master, body)) return !showSquidItems.Value;
            if (!IsPlayerSummonVisual(master)) return false;
            string token = (master.name + " " + body.name + " " + body.GetDisplayName()).ToLowerInvariant();
            if (token.Contains("proliferation") || token.Contains("offshoot") || token.Contains("rexflower")) return !showRexItems.Value;
            if (token.Contains("engiturret") || token.Contains("engiwalker")) return !showEngineerItems.Value;
            if (IsPurchasedGunner(master, body)) return !showGunnerItems.Value;
            if (token.Contains("ghost") || token.Contains("happiestmask")) return !showGhostItems.Value;
            if (token.Contains("voidmegacrab") || token.Contains("zoea") || token.Contains("voidinfestor") || token.Contains("voidjailer")) return !showZoeaItems.Value;
            if (IsRecognizedDrone(master, body)) return !showDroneItems.Value;
            return !showOtherSummonItems.Value;
        }

        /// <summary>
        /// Wraps the model's item display refresh. A polyp with its models hidden never calls the
        /// original, so no item displays are built. For other summons the original runs first, and
        /// everything is then disabled if ShouldHideSummonItemModels says so. Both paths attach the
        /// filter component so later changes are also covered.
        /// </summary>
        void SuppressSummonItemDisplayRefresh(On.RoR2.CharacterModel.orig_UpdateItemDisplay orig, CharacterModel model, Inventory inventory)
        {
            if (!model) { orig(model, inventory); return; }
            CharacterBody body = model.GetComponentInParent<CharacterBody>();
            CharacterMaster master = body ? body.master : null;
            if (body && IsSquid(master, body) && !showSquidItems.Value)
            { model.DisableAllItemDisplays(); if (master) AttachSummonVisualFilterToBody(master, body); return; }
            orig(model, inventory);
            if (body && master && ShouldHideSummonItemModels(master, body)) { model.DisableAllItemDisplays(); AttachSummonVisualFilterToBody(master, body); }
        }

        /// <summary>
        /// Polls up to 180 frames for the master's body, then attaches the filter if it is a polyp
        /// or a player's summon. Summons that do not qualify in that time are left to the periodic
        /// scan.
        /// </summary>
        IEnumerator AttachSummonVisualFilter(CharacterMaster master)
        {
            for (int i = 0; i < 180; i++)
            {
                if (!master) yield break;
                CharacterBody body = master.GetBody();
                if (body && (IsSquid(master, body) || IsPlayerSummonVisual(master))) { AttachSummonVisualFilterToBody(master, body); yield break; }
                yield return null;
            }
        }

        /// <summary>
        /// Adds the filter component once per body and re-configures it on every call. The
        /// predicate captures this master and body, so the filter re-evaluates current settings
        /// rather than a stored result.
        /// </summary>
        void AttachSummonVisualFilterToBody(CharacterMaster master, CharacterBody body)
        {
            if (!body || (!IsSquid(master, body) && !IsPlayerSummonVisual(master))) return;
            var filter = body.GetComponent<SummonItemDisplayFilter>();
            if (!filter) filter = body.gameObject.AddComponent<SummonItemDisplayFilter>();
            filter.Configure(() => ShouldHideSummonItemModels(master, body));
            if (IsSquid(master, body)) Logger.LogDebug("[SQUID VISUAL] Filter attached: " + body.name + " hide=" + (!showSquidItems.Value));
        }

        /// <summary>
        /// Every 3 seconds of unscaled time, also while paused, passes every master with a body
        /// through the filter and the visual level cap, covering summons the start-up coroutine
        /// missed.
        /// </summary>
        void ScanSummonVisualFilters()
        {
            if (Time.unscaledTime < nextVisualAttachScan) return;
            nextVisualAttachScan = Time.unscaledTime + 3f;
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master) continue;
                var body = master.GetBody();
                if (!body) continue;
                AttachSummonVisualFilterToBody(master, body);
                AttachLevelFourVisualCap(master, body);
            }
        }
        /// <summary>
        /// Adds the model-size component to directly player-owned bodies that both carry the Drone
        /// flag and resolve to a DroneDef, or that are purchased Gunner Turrets. Its predicate
        /// reads GrowModelsBeyondLevel4 on each call.
        /// </summary>
        void AttachLevelFourVisualCap(CharacterMaster master, CharacterBody body)
        {
            if (!master || !body || !master.inventory || !IsPlayerOwnedSummon(master)) return;
            bool eligibleDrone = (body.bodyFlags & CharacterBody.BodyFlags.Drone) != 0 && DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex));
            if (!eligibleDrone && !IsPurchasedGunner(master, body)) return;
            var cap = body.GetComponent<LevelFourDroneVisualCap>();
            if (!cap) cap = body.gameObject.AddComponent<LevelFourDroneVisualCap>();
            cap.Configure(() => growHighLevelDroneModels.Value);
        }

        /// <summary>
        /// Name test over the lower-cased master name, body name and display name. It is static and
        /// tolerates a missing master or body.
        /// </summary>
        static bool IsSquid(CharacterMaster master, CharacterBody body)
        {
            string token = ((master ? master.name : "") + " " + (body ? body.name : "") + " " + (body ? body.GetDisplayName() : "")).ToLowerInvariant();
            return token.Contains("squidturret") || token.Contains("squidpolyp") || token.Contains("squid polyp");
        }

        /// <summary>
        /// Substring test over the lower-cased internal name and name token, so any item whose name
        /// contains one of these fragments counts as healing. Used only when a polyp's inheritance
        /// has healing blocked.
        /// </summary>
        static bool IsSquidHealingItem(ItemDef def)
        {
            if (!def) return false;
            string token = (def.name + " " + def.nameToken).ToLowerInvariant();
            return token.Contains("mushroom") || token.Contains("fungus") || token.Contains("medkit") || token.Contains("healingpotion") || token.Contains("healwhile") || token.Contains("regen") || token.Contains("planula") || token.Contains("seed") || token.Contains("leech") || token.Contains("rejuvenationrack") || token.Contains("corpsebloom");
        }

        /// <summary>
        /// Keeps at most MaxActivePerOwner live polyps per owner (0 turns this off). Dead or
        /// bodiless entries are dropped, the new polyp is appended, then the front of the list is
        /// removed until the list is within the cap. Example with cap 10: ten live polyps plus a
        /// new one make 11, so the oldest is destroyed. The new polyp itself can only be removed
        /// from the list, not destroyed.
        /// </summary>
        void EnforceSquidCap(CharacterMaster owner, CharacterMaster squid)
        {
            if (maxActiveSquids.Value <= 0) return;
            if (!activeSquids.TryGetValue(owner, out List<CharacterMaster> list)) { list = new List<CharacterMaster>(); activeSquids[owner] = list; }
            list.RemoveAll(m => !m || !m.GetBody());
            if (!list.Contains(squid)) list.Add(squid);
            while (list.Count > maxActiveSquids.Value)
            {
                CharacterMaster oldest = list[0]; list.RemoveAt(0);
                if (oldest && oldest != squid) { Logger.LogInfo("[SQUID CAP] Removing oldest polyp for " + owner.name); UnityEngine.Object.Destroy(oldest.gameObject); }
            }
        }

        /// <summary>
        /// Loose name test: a master or body name containing 'gummy' or 'goob', or a display name
        /// containing 'gummy' or 'goobo', counts as a clone.
        /// </summary>
        static bool IsGummyClone(CharacterMaster master, CharacterBody body)
        {
            string masterName = master ? master.name.ToLowerInvariant() : "";
            string bodyName = body ? body.name.ToLowerInvariant() : "";
            string display = body ? body.GetDisplayName().ToLowerInvariant() : "";
            return masterName.Contains("gummy") || masterName.Contains("goob") || bodyName.Contains("gummy") || bodyName.Contains("goob") || display.Contains("gummy") || display.Contains("goobo");
        }

        static bool IsGooboEquipment(RoR2.EquipmentDef def)
        {
            if (!def) return false;
            string name = (def.name ?? "").ToLowerInvariant();
            string token = (def.nameToken ?? "").ToLowerInvariant();
            return name.Contains("gummyclone") || name.Contains("goobo") || token.Contains("gummyclone") || token.Contains("goobo");
        }

        /// <summary>
        /// Server-side guard that runs independently of InitializeSummon. For up to 180 frames it
        /// waits for a body. If the master is a Gummy clone, it clears equipment on the master
        /// inventory and on a separate body inventory if there is one, and removes any
        /// AutoEquipment.
        /// </summary>
        IEnumerator GuardGooboClone(CharacterMaster master)
        {
            for (int attempt = 0; attempt < 180; attempt++)
            {
                if (!master) yield break;
                CharacterBody body = master.GetBody();
                if (body && IsGummyClone(master, body))
                {
                    if (master.inventory) master.inventory.SetEquipmentIndex(RoR2.EquipmentIndex.None);
                    if (body.inventory && body.inventory != master.inventory) body.inventory.SetEquipmentIndex(RoR2.EquipmentIndex.None);
                    AutoEquipment activator = body.GetComponent<AutoEquipment>();
                    if (activator) Destroy(activator);
                    Logger.LogInfo("[GOOBO GUARD] Clone equipment removed: " + body.GetDisplayName());
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Server handler for a successful equipment use. When a player uses equipment in Linked
        /// mode, it invokes that same equipment on the player's eligible REX flowers and Engineer
        /// turrets that currently hold it, optionally aimed at their focus target. Goobo-type,
        /// Tricorn and Sacrifice Totem uses are not relayed.
        /// </summary>
        void OnPlayerEquipmentActivated(RoR2.EquipmentSlot slot, RoR2.EquipmentIndex equipmentIndex)
        {
            if (sharedEquipmentRelayActive || !NetworkServer.active || !slot || equipmentActivationMode.Value != EquipmentActivationMode.LinkedMasterTriggered) return;
            CharacterBody ownerBody = slot.GetComponent<CharacterBody>();
            CharacterMaster owner = ownerBody ? ownerBody.master : null;
            if (!owner || !owner.GetComponent<PlayerCharacterMasterController>() || !owner.inventory) return;
            RoR2.EquipmentDef equipmentDef = RoR2.EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!equipmentDef || linkedPerformAction == null) return;
            if (IsTricorn(equipmentDef) || IsGooboEquipment(equipmentDef) || IsSacrificeTotem(equipmentDef)) return;
            // Syncs summon equipment to the owner first, so summons holding an older equipment
            // already carry the one just used by the time of the equality check below.
            RefreshSummonEquipmentSnapshots();
            // Iterates a copy, since an equipment action can spawn or destroy masters and change
            // the live list.
            var masters = new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList);
            int activated = 0;
            int limit = Mathf.Max(0, linkedMaxSummonActivations.Value);
            foreach (CharacterMaster master in masters)
            {
                // Example with the default limit 2 and three matching offshoots: once two
                // invocations have reported success the loop stops. A failed or throwing
                // invocation does not count.
                if (limit > 0 && activated >= limit) break;
                if (!master || !master.minionOwnership || master.minionOwnership.ownerMaster != owner || !master.inventory) continue;
                CharacterBody body = master.GetBody(); if (!body || IsGummyClone(master, body) || !body.healthComponent || !body.healthComponent.alive) continue;
                string token = body.name.ToLowerInvariant();
                bool eligible = (rexFlowers.Value && (token.Contains("proliferationflowerturret") || token.Contains("rexflower") || token.Contains("offshoot")) || (engineerEquipment.Value && (token.Contains("engiturret") || token.Contains("engiwalker"))));
                if (!eligible) continue;
                EquipmentSlot summonSlot = body.GetComponent<EquipmentSlot>(); if (!summonSlot) continue;
                // Only summons whose current equipment is exactly the one used take part. Summons
                // whose copy was stripped as unsafe, or that never matched, are skipped.
                if (master.inventory.currentEquipmentIndex != equipmentIndex) continue;
                // A focus target counts only if this ally's order comes from the same owner, has
                // not expired, and points to a living body on another team. It must also be within
                // the ally's stationary or mobile focus range, except for Engineer turrets, which
                // skip the range test.
                CharacterBody target = null; if (linkedUseFocusFireTarget.Value && focusOrders.TryGetValue(master, out FocusOrder focusOrder) && focusOrder != null && focusOrder.owner == owner && focusOrder.target && focusOrder.expires > Time.fixedTime) { var focusBody = focusOrder.target.GetComponent<CharacterBody>(); if (focusBody && focusBody.healthComponent && focusBody.healthComponent.alive && focusBody.teamComponent && body.teamComponent && focusBody.teamComponent.teamIndex != body.teamComponent.teamIndex) { float range = Mathf.Max(0f, IsFocusStationary(master, body) ? focusStationaryRange.Value : focusMobileRange.Value); if (IsEngineerTurret(master, body) || (focusBody.corePosition - body.corePosition).sqrMagnitude <= range * range) target = focusBody; } }
                // When this setting is on, a summon without a valid target is skipped for every
                // equipment, not just directional ones.
                if (linkedRequireFocusTargetForTargetedEquipment.Value && !target) continue;
                InputBankTest inputBank = body.inputBank;
                // The aim direction is saved so it can be put back after the action; the body
                // rotation set below is not restored.
                Vector3 savedAim = inputBank ? inputBank.aimDirection : Vector3.forward;
                bool restoreAim = false;
                if (target && linkedAimAtTarget.Value)
                {
                    Vector3 aim = target.corePosition - body.corePosition;
                    if (aim.sqrMagnitude > .01f)
                    {
                        if (inputBank) { inputBank.aimDirection = aim.normalized; restoreAim = true; }
                        // The body turns only around the vertical axis; a target almost straight
                        // above or below leaves the rotation alone.
                        Vector3 flat = aim; flat.y = 0f; if (flat.sqrMagnitude > .01f) body.transform.rotation = Quaternion.LookRotation(flat.normalized);
                    }
                }
                // Calls the non-public action directly on the summon's slot rather than going
                // through the slot's own activation path. Its boolean result decides whether this
                // counts toward the limit. The finally block restores aim and clears the guard
                // even if the action throws.
                try { sharedEquipmentRelayActive = true; if ((bool)linkedPerformAction.Invoke(summonSlot, new object[] { equipmentDef })) activated++; }
                catch (Exception e) { Logger.LogWarning("[LINKED EQUIPMENT] Summon activation failed: " + e.Message); }
                finally
                {
                    if (restoreAim && inputBank) inputBank.aimDirection = savedAim;
                    sharedEquipmentRelayActive = false;
                }
            }
        }

        /// <summary>
        /// Server-side wrapper on every damage taken. Hits whose attacker body, or a parent body,
        /// belongs to a summon directly owned by a player and not excluded by name are scaled
        /// before the game applies them; with multiplier 0.5, a 100-damage hit lands as 50.
        /// </summary>
        void ScaleSummonDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent victim, DamageInfo damageInfo)
        {
            if (NetworkServer.active && enableDamageReadjustment.Value && damageInfo != null && damageInfo.attacker)
            {
                CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
                if (!attacker) attacker = damageInfo.attacker.GetComponentInParent<CharacterBody>();
                CharacterMaster master = attacker ? attacker.master : null;
                if (master && master.minionOwnership && master.minionOwnership.ownerMaster && IsPlayerOwnedSummon(master) && !IsDamageExcluded(master, attacker))
                {
                    // With mid-run changes allowed, the current setting is read and clamped on
                    // each hit; otherwise the value frozen at run start is used.
                    damageInfo.damage *= allowMidRunDamageChanges.Value ? Mathf.Clamp(summonDamageMultiplier.Value, .2f, 1f) : lockedDamageMultiplier;
                }
            }
            orig(victim, damageInfo);
            // Runs after the original, so a killing hit fails ProcessFocusDamage's alive check and
            // issues no order.
            ProcessFocusDamage(victim, damageInfo);
        }

        /// <summary>
        /// True only when the master's direct owner is a player; summons of summons do not count.
        /// </summary>
        static bool IsPlayerOwnedSummon(CharacterMaster master)
        {
            CharacterMaster owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            return owner && owner.GetComponent<PlayerCharacterMasterController>();
        }

        /// <summary>
        /// Lower-cases master and body names and returns true if any configured fragment is a
        /// substring. An empty exclusion set excludes nothing.
        /// </summary>
        bool IsDamageExcluded(CharacterMaster master, CharacterBody body)
        {
            string token = ((master ? master.name : "") + " " + (body ? body.name : "")).ToLowerInvariant();
            foreach (var excluded in damageExcludedNames) if (token.Contains(excluded)) return true;
            return false;
        }

        void OnDamageConfigChanged(object sender, EventArgs args) { RebuildDamageExclusions(); }

        /// <summary>
        /// Splits on commas, trims, lower-cases and drops empty pieces; ' squidturret ,
        /// ,SquidPolyp' yields squidturret and squidpolyp.
        /// </summary>
        void RebuildDamageExclusions()
        {
            damageExcludedNames.Clear();
            foreach (var raw in (damageExclusions.Value ?? "").Split(','))
                if (raw.Trim().Length > 0) damageExcludedNames.Add(raw.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Returns false when the prefab is missing, lacks a NetworkIdentity, or registration
        /// throws; the caller then destroys the variant copies.
        /// </summary>
        bool TryRegisterDroneVariantPrefab(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<NetworkIdentity>())
            {
                Logger.LogWarning("[DIRECTOR] Variant missing prefab or NetworkIdentity.");
                return false;
            }
            try
            {
                R2API.PrefabAPI.RegisterNetworkPrefab(prefab);
                return true;
            }
            catch (Exception e) { Logger.LogWarning("[DIRECTOR] Prefab registration failed: " + e); return false; }
        }

        /// <summary>
        /// Logging only. Counts all cards, drone cards whose master/prefab name contains 'drone',
        /// and variants recognized by the _SummonSnapshot_L suffix, per category and in total.
        /// </summary>
        void ProbeDirectorSelection(string phase, RoR2.DirectorCardCategorySelection selection)
        {
            if (!selection) { Logger.LogWarning("[DIRECTOR PROBE] " + phase + " selection=NULL"); return; }
            int cards = 0, drones = 0, variants = 0;
            for (int c = 0; c < selection.categories.Length; c++)
            {
                var category = selection.categories[c];
                int saved = category.cards == null ? 0 : category.cards.Length;
                Logger.LogInfo("[DIRECTOR PROBE] " + phase + " category=" + c + " cards=" + saved);
                if (category.cards == null) continue;
                foreach (RoR2.DirectorCard card in category.cards)
                {
                    cards++;
                    if (card == null) { Logger.LogWarning("[DIRECTOR PROBE] NULL card category=" + c); continue; }
                    var spawnCard = card.GetSpawnCard() as RoR2.InteractableSpawnCard;
                    if (!spawnCard || !spawnCard.prefab) continue;
                    var summon = spawnCard.prefab.GetComponent<RoR2.SummonMasterBehavior>();
                    if (!summon || !summon.masterPrefab) continue;
                    string key = summon.masterPrefab.name + "/" + spawnCard.prefab.name;
                    if (key.IndexOf("drone", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    drones++;
                    if (key.Contains("_SummonSnapshot_L")) variants++;
                    Logger.LogInfo("[DIRECTOR PROBE] " + phase + " drone=" + key + " weight=" + card.selectionWeight + " credits=" + spawnCard.directorCreditCost + " maxStage=" + spawnCard.maxSpawnsPerStage + " upgradeCount=" + summon.droneUpgradeCount);
                }
            }
            Logger.LogWarning("[DIRECTOR PROBE] " + phase + " TOTAL cards=" + cards + " droneCards=" + drones + " variants=" + variants);
        }

        /// <summary>
        /// Server hook on interactable card generation. For each base drone card (name contains
        /// drone, not junk, turret or combiner, upgrade count 0) it adds copies for levels 2 to 12
        /// with scaled weight, director credits and purchase price. Levels 2 and 3 use their own
        /// factors; level 4 and up use the level-4 factor times (level-4 factor / level-3 factor)
        /// raised to the power level minus 4.
        /// </summary>
        void AddUpgradedDroneDirectorCards(RoR2.SceneDirector director, RoR2.DirectorCardCategorySelection selection)
        {
            if (!NetworkServer.active) return;
            Logger.LogWarning("[DIRECTOR PROBE] Hook invoked stage=" + (director ? director.name : "NULL") + " enabled=" + upgradedDroneSpawns.Value + " levelsByCredits=" + naturalDroneLevelsByCredits.Value);
            ProbeDirectorSelection("BEFORE", selection);
            // Both StageSpawns switches must be on; the BEFORE probe above is logged either way.
            if (!selection || !upgradedDroneSpawns.Value || !naturalDroneLevelsByCredits.Value) return;
            for (int ci = 0; ci < selection.categories.Length; ci++)
            {
                var category = selection.categories[ci];
                // Iterates a snapshot of the category, so cards added below are not visited again
                // and variants do not get variants of their own.
                var cards = new List<RoR2.DirectorCard>(category.cards);
                foreach (RoR2.DirectorCard card in cards)
                {
                    if (card == null) continue;
                    var sc = card.GetSpawnCard() as RoR2.InteractableSpawnCard;
                    if (!sc || !sc.prefab) continue;
                    var summon = sc.prefab.GetComponent<RoR2.SummonMasterBehavior>();
                    if (!summon || !summon.masterPrefab) continue;
                    string key = (summon.masterPrefab.name + " " + sc.prefab.name).ToLowerInvariant();
                    if ((!key.Contains("drone") || key.Contains("junk") || key.Contains("turret")) || key.Contains("combiner")) continue;
                    // Base drones only: a card that already carries upgrades is not extended.
                    if (summon.droneUpgradeCount != 0) continue;
                    for (int level = 2; level <= 12; level++)
                    {
                        // Weight example with defaults 0.12 and 0.04: level 5 gets 0.04 ×
                        // (0.04/0.12)^1 ≈ 0.0133. A level-3 weight of 0 makes the ratio 0, which
                        // leaves only level 4 (0^0 = 1) among the higher levels.
                        double rawWeightFactor = level == 2 ? tier2Weight.Value : level == 3 ? tier3Weight.Value : tier4Weight.Value * Math.Pow(tier3Weight.Value > 0f ? (double)tier4Weight.Value / tier3Weight.Value : 0.0, level - 4);
                        if (rawWeightFactor <= 0d) continue;
                        // Cost example with defaults 2.25 and 3.5: level 5 gets 3.5 × (3.5/2.25) ≈
                        // 5.44, so a 10-credit base card becomes ceil(54.4) = 55 credits. A
                        // non-positive level-3 factor makes the ratio 1, holding every higher
                        // level at the level-4 factor.
                        double costFactor = level == 2 ? tier2DirectorCost.Value : level == 3 ? tier3DirectorCost.Value : tier4DirectorCost.Value * Math.Pow(tier3DirectorCost.Value > 0f ? (double)tier4DirectorCost.Value / tier3DirectorCost.Value : 1.0, level - 4);
                        double repairFactor = level == 2 ? tier2RepairCost.Value : level == 3 ? tier3RepairCost.Value : tier4RepairCost.Value * Math.Pow(tier3RepairCost.Value > 0f ? (double)tier4RepairCost.Value / tier3RepairCost.Value : 1.0, level - 4);
                        // NaN, infinite or non-positive cost and repair factors skip that level.
                        if (double.IsNaN(rawWeightFactor) || double.IsInfinity(rawWeightFactor) || double.IsNaN(costFactor) || double.IsInfinity(costFactor) || double.IsNaN(repairFactor) || double.IsInfinity(repairFactor) || costFactor <= 0f || repairFactor <= 0f) continue;
                        // Weights are rounded. With base weight 3, level 2 gets round(1.05) = 1
                        // and level 3 gets round(0.36) = 0, so level 3 and above are skipped for
                        // that card.
                        int weight = (int)Math.Min(int.MaxValue, Math.Round(card.selectionWeight * rawWeightFactor)); if (weight < 1) continue;
                        var variant = UnityEngine.Object.Instantiate(sc);
                        variant.name = sc.name + "_SummonSnapshot_L" + level;
                        var prefab = UnityEngine.Object.Instantiate(sc.prefab);
                        prefab.name = sc.prefab.name + "_SummonSnapshot_L" + level;
                        // The copy stays inactive; it serves only as the prefab the variant spawn
                        // card points to.
                        prefab.SetActive(false);
                        var vsummon = prefab.GetComponent<RoR2.SummonMasterBehavior>();
                        vsummon.droneUpgradeCount = level - 1; // 2 = Lv2, ... 12 = Lv12
                        var purchase = prefab.GetComponent<RoR2.PurchaseInteraction>();
                        // Only money prices change, rounded and at least 1; a 40-gold drone at
                        // level 2 with the default 1.75 costs 70. Other cost types keep the base
                        // price.
                        if (purchase && purchase.costType == RoR2.CostTypeIndex.Money)
                            purchase.cost = (int)Math.Min(int.MaxValue, Math.Max(1.0, Math.Round(purchase.cost * repairFactor)));
                        Logger.LogInfo("[DIRECTOR PROBE] Register attempt=" + prefab.name + " level=" + level + " baseCredits=" + sc.directorCreditCost + " costFactor=" + costFactor + " weightFactor=" + rawWeightFactor);
                        if (!TryRegisterDroneVariantPrefab(prefab)) { Logger.LogWarning("[DIRECTOR PROBE] Registration FAILED " + prefab.name); UnityEngine.Object.Destroy(prefab); UnityEngine.Object.Destroy(variant); continue; }
                        variant.prefab = prefab;
                        // Credits round up and are at least 1.
                        variant.directorCreditCost = (int)Math.Min(int.MaxValue, Math.Max(1.0, Math.Ceiling(sc.directorCreditCost * costFactor)));
                        // Variants use the per-stage drone limit as their own spawn cap, or -1
                        // when that limit is 0.
                        variant.maxSpawnsPerStage = maxStageDrones.Value > 0 ? maxStageDrones.Value : -1;
                        // The new card copies the base card's spawn distance, overhead flag,
                        // stage-completion and unlock requirements, and elite settings, so a
                        // variant is gated the same way as its base drone.
                        var vcard = new RoR2.DirectorCard
                        {
                            spawnCard = variant,
                            selectionWeight = weight,
                            spawnDistance = card.spawnDistance,
                            preventOverhead = card.preventOverhead,
                            minimumStageCompletions = card.minimumStageCompletions,
                            requiredUnlockableDef = card.requiredUnlockableDef,
                            forbiddenUnlockableDef = card.forbiddenUnlockableDef,
                            isExclusivelyElite = card.isExclusivelyElite,
                            eliteDef = card.eliteDef
                        };
                        selection.AddCard(ci, vcard);
                        Logger.LogInfo("[DIRECTOR PROBE] ADDED " + variant.name + " category=" + ci + " weight=" + vcard.selectionWeight + " credits=" + variant.directorCreditCost);
                        directorVariantAssets.Add(variant); directorVariantAssets.Add(prefab); variantTiers[variant] = level; variantRepairMultipliers[variant] = (float)repairFactor;
                    }
                }
            }
            ProbeDirectorSelection("AFTER", selection);
        }

        /// <summary>
        /// Reads a fixed list of request fields by name via reflection for log lines, skipping any
        /// that do not exist. An inspection error returns a short marker instead of throwing.
        /// </summary>
        static string ProbeSpawnRequestInfo(RoR2.DirectorSpawnRequest request)
        {
            if (request == null) return "request=NULL";
            try
            {
                Type type = request.GetType();
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                string[] fields = { "spawnCard", "placementRule", "teamIndexOverride", "summonerBodyObject", "onSpawnedServer" };
                var parts = new List<string>();
                foreach (string name in fields)
                {
                    var field = type.GetField(name, flags); if (field == null) continue;
                    object value = field.GetValue(request);
                    parts.Add(name + "=" + (value == null ? "NULL" : value.ToString()));
                }
                return string.Join(" ", parts.ToArray());
            }
            catch (Exception e) { return "request-inspection-error=" + e.GetType().Name; }
        }

        /// <summary>
        /// Wraps every director spawn attempt to count attempts, successes and failures per stage,
        /// with drone, turret and variant names also counted separately. The original's result is
        /// returned unchanged, and any exception is logged and rethrown, so spawning itself is not
        /// altered.
        /// </summary>
        UnityEngine.GameObject ProbeTrySpawnObject(On.RoR2.DirectorCore.orig_TrySpawnObject orig, RoR2.DirectorCore self, RoR2.DirectorSpawnRequest request)
        {
            var card = request != null ? request.spawnCard : null;
            string name = card ? card.name : "NULL";
            string lower = name.ToLowerInvariant();
            bool interesting = lower.Contains("drone") || lower.Contains("turret") || lower.Contains("summonsnapshot");
            probeAttempts++;
            if (interesting) probeDroneAttempts++;
            string info = ProbeSpawnRequestInfo(request);
            UnityEngine.GameObject result = null;
            try
            {
                result = orig(self, request);
                if (result) { probeSuccess++; if (interesting) probeDroneSuccess++; }
                else { probeFailure++; if (!probeFailureByCard.ContainsKey(name)) probeFailureByCard[name] = 0; probeFailureByCard[name]++; }
                if (interesting || !result) Logger.LogWarning("[DIRECTOR PROBE DEEP] TRY card=" + name + " result=" + (result ? result.name : "NULL/FAILED") + " " + info);
                return result;
            }
            catch (Exception e) { Logger.LogError("[DIRECTOR PROBE DEEP] EXCEPTION card=" + name + " " + info + " " + e); throw; }
        }

        void ProbeStageSummary()
        {
            Logger.LogWarning("[DIRECTOR PROBE DEEP] SUMMARY attempts=" + probeAttempts + " success=" + probeSuccess + " failed=" + probeFailure + " droneAttempts=" + probeDroneAttempts + " droneSuccess=" + probeDroneSuccess + " stageDroneSpawned=" + probeStageDroneSpawned + " stageGunnerSpawned=" + probeStageGunnerSpawned + " stageDroneCapped=" + probeStageDroneCapped + " stageGunnerCapped=" + probeStageGunnerCapped + " stageDroneRemaining=" + stageDroneCount + " stageGunnerRemaining=" + stageGunnerCount);
            foreach (var pair in probeFailureByCard) Logger.LogWarning("[DIRECTOR PROBE DEEP] FAILED_CARD " + pair.Key + " count=" + pair.Value);
        }

        /// <summary>
        /// Server hook before scene population. Logs the finished stage's counters, then zeros them
        /// and the per-stage drone and gunner counts that OnStageInteractableSpawned checks against
        /// the limits.
        /// </summary>
        void ResetStageInteractableCounters(RoR2.SceneDirector director)
        {
            if (!NetworkServer.active) return;
            ProbeStageSummary();
            probeAttempts = probeSuccess = probeFailure = probeDroneAttempts = probeDroneSuccess = probeStageDroneSpawned = probeStageGunnerSpawned = probeStageDroneCapped = probeStageGunnerCapped = 0;
            probeFailureByCard.Clear();
            stageDroneCount = 0;
            stageGunnerCount = 0;
            Logger.LogWarning("[DIRECTOR PROBE] Stage population reset: " + (director ? director.name : "NULL"));
        }

        /// <summary>
        /// Counts each naturally spawned purchasable drone or Gunner Turret and destroys it over
        /// the network if it pushes its category past the limit; a name matching both counts as a
        /// gunner. Example with MaxPurchasableDrones 4: the fifth drone makes the count 5, is
        /// destroyed, and the count drops back to 4. A limit of 0 keeps every spawn.
        /// </summary>
        void OnStageInteractableSpawned(RoR2.SceneDirector director, UnityEngine.GameObject spawned, RoR2.DirectorCard card)
        {
            if (!NetworkServer.active || !spawned || card == null) return;
            var summon = spawned.GetComponent<RoR2.SummonMasterBehavior>();
            if (!summon || !summon.masterPrefab) return;
            string token = (summon.masterPrefab.name + " " + spawned.name).ToLowerInvariant();
            bool gunner = token.Contains("gunnerturret") || token.Contains("turret1");
            bool drone = token.Contains("drone") && !token.Contains("junk") && !gunner;
            if (!gunner && !drone) return;
            Logger.LogWarning("[DIRECTOR PROBE] SPAWNED " + spawned.name + " master=" + summon.masterPrefab.name + " drone=" + drone + " gunner=" + gunner);
            if (gunner) { stageGunnerCount++; probeStageGunnerSpawned++; } else { stageDroneCount++; probeStageDroneSpawned++; } Logger.LogWarning("[DIRECTOR PROBE] COUNT category=" + (gunner ? "gunner" : "drone") + " count=" + (gunner ? stageGunnerCount : stageDroneCount) + " limit=" + (gunner ? maxStageGunners.Value : maxStageDrones.Value) + " prefab=" + spawned.name);
            int limit = gunner ? maxStageGunners.Value : maxStageDrones.Value;
            int count = gunner ? stageGunnerCount : stageDroneCount;
            if (limit > 0 && count > limit) { Logger.LogWarning("[DIRECTOR PROBE] DESTROYED over limit: " + spawned.name + " count=" + count + " limit=" + limit); UnityEngine.Networking.NetworkServer.Destroy(spawned); if (gunner) probeStageGunnerCapped++; else probeStageDroneCapped++; if (gunner) stageGunnerCount--; else stageDroneCount--; }
        }

        /// <summary>
        /// Server coroutine started at each stage start. After one second it refreshes the items of
        /// every tracked Gunner Turret. It then runs the drone combiner and afterwards the turret
        /// combiner, each only when enabled, each waiting for the previous one to finish, and each
        /// with its own extra delay.
        /// </summary>
        IEnumerator RefreshAndCombineAfterStageLoad()
        {
            yield return new WaitForSeconds(1f);
            Logger.LogWarning("[COMBINER DIAG] Stage refresh resumed; stationaryTurrets=" + ownedStationaryTurrets.Count);
            foreach (var pair in ownedStationaryTurrets)
                if (pair.Key && pair.Value && pair.Key.inventory && pair.Value.inventory) RefreshInheritedItems(pair.Value.inventory, pair.Key.inventory, pair.Key, false);
            if (enableStageCombiner.Value) yield return StartCoroutine(CombineEligiblePairs());
            if (enableGunnerTurretCombiner.Value) yield return StartCoroutine(CombinePurchasedGunnerTurrets());
        }

        /// <summary>
        /// Merges same-owner, same-body, same-level purchased Gunner Turrets in pairs. Each pass
        /// regroups live turrets by owner, body index and level, merges elements 0 and 1, 2 and 3
        /// and so on, and leaves an odd one over; passes repeat a frame apart until none merges, at
        /// most 12. Example: four level-1 turrets become two level-2 in pass 1 and one level-3 in
        /// pass 2, and pass 3 finds no pair and ends.
        /// </summary>
        IEnumerator CombinePurchasedGunnerTurrets()
        {
            yield return new WaitForSeconds(2f);
            if (!NetworkServer.active || !enableGunnerTurretCombiner.Value) yield break;
            for (int pass = 0; pass < 12; pass++)
            {
                var groups = new Dictionary<string, List<CharacterMaster>>();
                foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                {
                    if (!master || !master.inventory || !IsPlayerOwnedSummon(master)) continue;
                    CharacterBody body = master.GetBody();
                    if (!body || !body.healthComponent || !body.healthComponent.alive || !IsPurchasedGunner(master, body)) continue;
                    CharacterMaster owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                    if (!owner) continue;
                    // Turrets at or above MaximumLevel are left out of the groups, so they neither
                    // keep nor donate.
                    int level = 1 + master.inventory.GetItemCountEffective(RoR2.DLC3Content.Items.DroneUpgradeHidden);
                    if (maximumCombineLevel.Value > 0 && level >= maximumCombineLevel.Value) continue;
                    string key = owner.GetInstanceID() + ":" + (int)body.bodyIndex + ":" + level;
                    if (!groups.TryGetValue(key, out List<CharacterMaster> list)) groups[key] = list = new List<CharacterMaster>();
                    list.Add(master);
                }
                bool combined = false;
                foreach (var kv in groups)
                {
                    var turrets = kv.Value;
                    for (int i = 0; i + 1 < turrets.Count; i += 2)
                    {
                        var keeper = turrets[i]; var donor = turrets[i + 1];
                        if (!keeper || !donor || !keeper.inventory || !keeper.GetBody() || !donor.GetBody()) continue;
                        CharacterMaster keeperOwner = keeper.minionOwnership ? keeper.minionOwnership.ownerMaster : null;
                        if (!keeperOwner || !donor.minionOwnership || donor.minionOwnership.ownerMaster != keeperOwner) continue;
                        // The keeper gains one DroneUpgradeHidden stack (one level). The donor's
                        // body and master are destroyed over the network, and its own items are
                        // lost with it.
                        keeper.inventory.GiveItemPermanent(RoR2.DLC3Content.Items.DroneUpgradeHidden, 1);
                        var donorBody = donor.GetBody(); if (donorBody) UnityEngine.Networking.NetworkServer.Destroy(donorBody.gameObject);
                        // The donor's keys are removed first, while its item list is still
                        // available to find them; then every tracking set forgets the donor.
                        if (inheritedItems.TryGetValue(donor, out List<ItemIndex> donorItems)) foreach (ItemIndex item in donorItems) inheritedCounts.Remove(new SnapshotKey(donor, item));
                        UnityEngine.Networking.NetworkServer.Destroy(donor.gameObject); inheritedItems.Remove(donor); processed.Remove(donor); ownedEligibleSummons.Remove(donor); ownedOperatorDrones.Remove(donor); ownedStationaryTurrets.Remove(donor); combined = true;
                        Logger.LogInfo("[GUNNER TURRET COMBINER] owner=" + RoR2.Util.GetBestMasterName(keeperOwner) + " turret=" + keeper.name + " level=" + (1 + keeper.inventory.GetItemCountEffective(RoR2.DLC3Content.Items.DroneUpgradeHidden)) + " donor=" + donor.name);
                    }
                }
                if (!combined) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// Waits three seconds, then runs CombineOnePass up to 12 times a frame apart, stopping at
        /// the first pass that merges nothing.
        /// </summary>
        IEnumerator CombineEligiblePairs()
        {
            yield return new WaitForSeconds(3f);
            Logger.LogWarning("[COMBINER DIAG] Coroutine resumed server=" + NetworkServer.active + " enabled=" + enableStageCombiner.Value + " repeat=" + repeatCombinePasses.Value + " maxLevel=" + maximumCombineLevel.Value);
            if (!NetworkServer.active || !enableStageCombiner.Value) yield break;
            int maxPasses = 12; for (int pass = 0; pass < maxPasses; pass++) { Logger.LogWarning("[COMBINER DIAG] Pass=" + (pass + 1) + " starting"); if (!CombineOnePass()) { Logger.LogWarning("[COMBINER DIAG] Pass=" + (pass + 1) + " no pairs combined"); break; } yield return null; }
        }
        /// <summary>
        /// One merge pass over directly player-owned drones that the DroneCatalog marks combinable
        /// and that are below MaximumLevel. Drones are grouped by owner, normalized body index and
        /// level. In each group, protected drones sort first, and each unused drone keeps the first
        /// later unused partner unless both are protected. Example: [protected, normal, normal]
        /// pairs the protected keeper with the first normal drone and leaves the second for the
        /// next pass.
        /// </summary>
        bool CombineOnePass()
        {
            var groups = new Dictionary<string, List<CharacterMaster>>();
            bool combined = false;
            int totalInstances = 0, skippedInventoryOrOwner = 0, skippedNoDrone = 0, skippedNotCombinable = 0, skippedMaxLevel = 0, skippedNoOwner = 0, eligibleInstances = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                totalInstances++;
                if (!master || !master.inventory || !IsPlayerOwnedSummon(master)) { skippedInventoryOrOwner++; continue; }
                CharacterBody body = master.GetBody(); if (!body || (body.bodyFlags & CharacterBody.BodyFlags.Drone) == 0) { skippedNoDrone++; continue; }
                DroneDef def = DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex));
                if (!def || !def.canCombine) { skippedNotCombinable++; Logger.LogInfo("[COMBINER DIAG] Ineligible DroneDef master=" + master.name + " body=" + body.name + " def=" + (def ? def.name : "NULL")); continue; }
                int level = 1 + master.inventory.GetItemCountEffective(RoR2.DLC3Content.Items.DroneUpgradeHidden);
                if (maximumCombineLevel.Value > 0 && level >= maximumCombineLevel.Value) { skippedMaxLevel++; continue; }
                CharacterMaster owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                if (!owner) { skippedNoOwner++; continue; }
                eligibleInstances++;
                // Normalizing lets the three bodies listed in NormalizeCombinerBodyIndex share a
                // group with the bodies they map to.
                BodyIndex combinationIndex = NormalizeCombinerBodyIndex(body.bodyIndex);
                string key = owner.GetInstanceID() + ":" + (int)combinationIndex + ":" + level;
                if (!groups.TryGetValue(key, out List<CharacterMaster> list)) groups[key] = list = new List<CharacterMaster>();
                list.Add(master);
            }
            Logger.LogWarning("[COMBINER DIAG] Scan total=" + totalInstances + " notOwnedOrInventory=" + skippedInventoryOrOwner + " noDroneBody=" + skippedNoDrone + " notCombinable=" + skippedNotCombinable + " atMaxLevel=" + skippedMaxLevel + " noOwner=" + skippedNoOwner + " eligible=" + eligibleInstances + " groups=" + groups.Count);
            int skippedProtected = 0; int skippedMissingObjects = 0;
            foreach (var kv in groups)
            {
                Logger.LogWarning("[COMBINER DIAG] Group=" + kv.Key + " count=" + kv.Value.Count);
                // The comparison is called with the operands reversed, so protected drones sort
                // first. The earlier drone in a pair keeps its master, so a protected drone paired
                // with a normal one survives.
                var list = kv.Value; list.Sort((a, b) => IsProtectedCombinerDrone(b).CompareTo(IsProtectedCombinerDrone(a)));
                var used = new HashSet<CharacterMaster>();
                for (int i = 0; i < list.Count; i++)
                {
                    var master = list[i]; if (!master || used.Contains(master)) continue;
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        var partner = list[j]; if (!partner || used.Contains(partner)) continue;
                        // Two protected drones do not merge with each other.
                        if (IsProtectedCombinerDrone(master) && IsProtectedCombinerDrone(partner)) { skippedProtected++; continue; }
                        if (!master.inventory || !master.GetBody() || !partner.GetBody()) { skippedMissingObjects++; continue; }
                        string displayName = master.GetBody().GetDisplayName(); string donor = partner.name;
                        // Both are marked used before the inventory change, so neither is picked
                        // again in this pass.
                        used.Add(master); used.Add(partner);
                        master.inventory.GiveItemPermanent(RoR2.DLC3Content.Items.DroneUpgradeHidden, 1);
                        var donorBody = partner.GetBody(); if (donorBody) UnityEngine.Networking.NetworkServer.Destroy(donorBody.gameObject);
                        if (inheritedItems.TryGetValue(partner, out List<ItemIndex> partnerItems)) foreach (ItemIndex item in partnerItems) inheritedCounts.Remove(new SnapshotKey(partner, item));
                        UnityEngine.Networking.NetworkServer.Destroy(partner.gameObject); inheritedItems.Remove(partner); processed.Remove(partner); ownedEligibleSummons.Remove(partner); ownedOperatorDrones.Remove(partner); ownedStationaryTurrets.Remove(partner); combined = true;
                        Logger.LogInfo("[NATIVE COMBINER] owner=" + RoR2.Util.GetBestMasterName(master.minionOwnership.ownerMaster) + " drone=" + displayName + " master=" + master.name + " level=" + (1 + master.inventory.GetItemCountEffective(RoR2.DLC3Content.Items.DroneUpgradeHidden)) + " donor=" + donor + " donor removed over network.");
                        break;
                    }
                }
            }
            Logger.LogWarning("[COMBINER DIAG] Pass complete combined=" + combined + " protectedPairsBlocked=" + skippedProtected + " missingObjectPairs=" + skippedMissingObjects);
            return combined;
        }

        /// <summary>
        /// Maps the three bodies checked here to the body index they combine with; every other
        /// index is returned unchanged.
        /// </summary>
        static BodyIndex NormalizeCombinerBodyIndex(BodyIndex index)
        {
            if (index == DLC3Content.BodyPrefabs.DTGunnerDroneBody.GetComponent<CharacterBody>().bodyIndex) return RoR2Content.BodyPrefabs.Drone1Body.GetComponent<CharacterBody>().bodyIndex;
            if (index == DLC3Content.BodyPrefabs.DTHealingDroneBody.GetComponent<CharacterBody>().bodyIndex) return RoR2Content.BodyPrefabs.Drone2Body.GetComponent<CharacterBody>().bodyIndex;
            if (index == DLC3Content.BodyPrefabs.DTHaulerDroneBody.GetComponent<CharacterBody>().bodyIndex) return DLC3Content.BodyPrefabs.HaulerDroneBody.GetComponent<CharacterBody>().bodyIndex;
            return index;
        }

        /// <summary>
        /// The same three bodies are protected: they sort first in a group and are not merged with
        /// each other.
        /// </summary>
        static bool IsProtectedCombinerDrone(CharacterMaster master)
        {
            CharacterBody body = master ? master.GetBody() : null; if (!body) return false;
            BodyIndex index = body.bodyIndex;
            return index == DLC3Content.BodyPrefabs.DTGunnerDroneBody.GetComponent<CharacterBody>().bodyIndex ||
                   index == DLC3Content.BodyPrefabs.DTHealingDroneBody.GetComponent<CharacterBody>().bodyIndex ||
                   index == DLC3Content.BodyPrefabs.DTHaulerDroneBody.GetComponent<CharacterBody>().bodyIndex;
        }

        /// <summary>
        /// Destroys the hidden inventory holders created for scoreboard rows by the last rebuild.
        /// </summary>
        void ClearScoreboardDisplayObjects() { foreach (var obj in scoreboardDisplayObjects) if (obj) UnityEngine.Object.Destroy(obj); scoreboardDisplayObjects.Clear(); }

        /// <summary>
        /// Runs after the native scoreboard rebuild on every peer. It groups each player's
        /// item-eligible purchased drones and Gunner Turrets into one row and grows the
        /// scoreboard's strip list by one per group through reflection. Each new strip gets the
        /// first member as its master, a hidden inventory of the stacks shared by all members, and
        /// a label with the count. Errors are logged and leave the native rows as built.
        /// </summary>
        void AppendArmyToNativeScoreboard(On.RoR2.UI.ScoreboardController.orig_Rebuild orig, ScoreboardController self)
        {
            orig(self);
            if (!self) return;
            // Old row inventories are destroyed on every rebuild, even when the feature is now
            // off.
            ClearScoreboardDisplayObjects();
            if (nativeArmyScoreboard == null || !nativeArmyScoreboard.Value || !Run.instance) return;
            try
            {
                var groups = new Dictionary<string, ScoreboardGroup>();
                foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                {
                    if (!master || !master.inventory || !master.minionOwnership) continue;
                    CharacterMaster owner = master.minionOwnership.ownerMaster;
                    if (!owner || !owner.GetComponent<PlayerCharacterMasterController>()) continue;
                    CharacterBody body = master.GetBody(); if (!body) continue;
                    string token = (master.name + " " + body.name + " " + body.GetDisplayName()).ToLowerInvariant();
                    if (IsSquid(master, body) || token.Contains("offshoot") || token.Contains("proliferation") || token.Contains("goobo") || token.Contains("gummy") || token.Contains("engiturret") || token.Contains("engiwalker")) continue;
                    string category = null;
                    // Purchased Gunner Turrets, and recognized drones other than junk drones and
                    // turret-named bodies, both use the Drones category; anything else is not
                    // shown.
                    if (IsPurchasedGunner(master, body)) category = "Drones";
                    else if (IsRecognizedDrone(master, body) && !token.Contains("junkdrone") && !token.Contains("turret")) category = "Drones";
                    if (category == null) continue;
                    // Only allies that are eligible for item grants are summarized here.
                    bool isGunner = IsPurchasedGunner(master, body);
                    bool isOperatorDrone = IsOperatorDrone(master, body, owner);
                    bool isOperatorTurret = IsOperatorOwner(owner) && !isGunner && IsOperatorPurchasedTurret(master, body);
                    bool eligibleItemGrant = (isGunner && GunnerEligible(owner)) || (isOperatorDrone && operatorDroneItems.Value) || isOperatorTurret;
                    // Mirrors the item-copy conditions InitializeSummon uses for these categories,
                    // so the members shown are those that receive owner items.
                    if (!eligibleItemGrant) continue;
                    string key = owner.GetInstanceID() + ":" + category;
                    if (!groups.TryGetValue(key, out ScoreboardGroup group)) { group = new ScoreboardGroup { owner = owner, category = category }; groups.Add(key, group); }
                    group.members.Add(master);
                }
                if (groups.Count == 0) return;
                var controllerType = self.GetType();
                var stripField = controllerType.GetField("stripAllocator", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                object allocator = stripField != null ? stripField.GetValue(self) : null;
                if (allocator == null) { Logger.LogWarning("[SCOREBOARD] Missing stripAllocator"); return; }
                var elementsField = allocator.GetType().GetField("elements", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                var elementsProperty = allocator.GetType().GetProperty("elements", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                object value = elementsField != null ? elementsField.GetValue(allocator) : elementsProperty != null ? elementsProperty.GetValue(allocator, null) : null;
                var elements = value as System.Collections.IList;
                if (elements == null) { Logger.LogWarning("[SCOREBOARD] Missing allocator elements"); return; }
                // Count of native strips before extension; the new rows are written from this
                // index on.
                int baseCount = elements.Count;
                var setCount = controllerType.GetMethod("SetStripCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new[] { typeof(int) }, null);
                if (setCount == null) { Logger.LogWarning("[SCOREBOARD] Missing SetStripCount"); return; }
                // Asks the controller for enough strips for the native rows plus one per group. If
                // fewer appear, the loop below stops at the end of the list.
                setCount.Invoke(self, new object[] { baseCount + groups.Count });
                int inserted = 0;
                foreach (var group in groups.Values)
                {
                    if (baseCount + inserted >= elements.Count) break;
                    var strip = elements[baseCount + inserted] as ScoreboardStrip; inserted++;
                    if (!strip || group.members.Count == 0) continue;
                    var source = group.members[0];
                    strip.SetMaster(source);
                    // The holder object is hidden and not saved. It is tracked so the next rebuild
                    // or OnDestroy destroys it.
                    var display = new GameObject("SummonSnapshotScoreboard_" + group.category); display.hideFlags = HideFlags.HideAndDontSave;
                    var inventory = display.AddComponent<Inventory>(); scoreboardDisplayObjects.Add(display);
                    int itemCount = ItemCatalog.itemCount;
                    for (int item = 0; item < itemCount; item++)
                    {
                        // Each item shows the smallest effective count across the members: counts
                        // 3 and 1 show 1, and an item that one member lacks shows nothing.
                        var itemIndex = (ItemIndex)item; int minimum = int.MaxValue;
                        foreach (var member in group.members)
                        {
                            int c = member && member.inventory ? member.inventory.GetItemCountEffective(itemIndex) : 0; if (c < minimum) minimum = c;
                        }
                        if (minimum > 0 && minimum < int.MaxValue) inventory.GiveItemPermanent(itemIndex, minimum);
                    }
                    if (strip.itemInventoryDisplay) strip.itemInventoryDisplay.SetSubscribedInventory(inventory);
                    // The label is replaced with the owner's name, the category and the member
                    // count.
                    if (strip.nameLabel) strip.nameLabel.text = Util.GetBestMasterName(group.owner) + " - " + group.category + " x" + group.members.Count;
                }
                Logger.LogInfo("[SCOREBOARD] Aggregated rows: " + inserted + " for " + groups.Count + " groups");
            }
            catch (Exception e) { Logger.LogWarning("[SCOREBOARD] Aggregated insertion failed: " + e); }
        }

        /// <summary>
        /// Re-parses the custom list and clears all Operator fingerprints, so the next Operator
        /// inventory check re-syncs every Operator owner under the new filter.
        /// </summary>
        void OnBlacklistSettingChanged(object sender, EventArgs e)
        {
            RebuildCustomBlacklist();
            operatorInventoryFingerprints.Clear();
        }

        /// <summary>
        /// Splits CustomBlacklist on commas, trims, and keeps the non-empty names; the set's
        /// comparer makes matches case-insensitive.
        /// </summary>
        void RebuildCustomBlacklist()
        {
            customBlockedNames.Clear();
            foreach (var raw in (customItemBlacklist.Value ?? "").Split(','))
            {
                string name = raw.Trim();
                if (name.Length > 0) customBlockedNames.Add(name);
            }
            Logger.LogInfo("[ITEM FILTER] Custom blocked item names: " + customBlockedNames.Count);
        }

        /// <summary>
        /// Returns true for items no summon should inherit. Null and hidden items are always
        /// skipped, even with the blacklist disabled, and so are items whose internal name or token
        /// contains 'hex' or 'vengefulspirit', or whose localized name contains 'hex' or normalizes
        /// to 'vengefulspirit'. Otherwise the default patterns apply when enabled, then the custom
        /// list, which must match the whole internal name or name token.
        /// </summary>
        bool ShouldSkipInheritedItem(ItemDef def)
        {
            if (!def || def.hidden) return true;
            string name = (def.name + " " + def.nameToken).ToLowerInvariant();
            string language = RoR2.Language.GetString(def.nameToken ?? "");
            if (name.Contains("hex") || (language ?? "").IndexOf("hex", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.Contains("vengefulspirit") || NormalizeBlacklistName(language) == "vengefulspirit") return true;
            // With EnableBlacklist off, only the checks above apply; neither default nor custom
            // entries are consulted.
            if (!enableItemBlacklist.Value) return false;
            if (useDefaultItemBlacklist.Value && IsUnsafeSummonItem(def)) return true;
            return customBlockedNames.Contains(def.name ?? "") || customBlockedNames.Contains(def.nameToken ?? "");
        }

        /// <summary>
        /// Order-dependent hash of every non-skipped item's permanent count, walked in catalog
        /// order so equal inventories give equal values. unchecked lets the multiply wrap instead
        /// of throwing.
        /// </summary>
        int EligibleInventoryFingerprint(Inventory inventory)
        {
            unchecked
            {
                int hash = 17;
                foreach (ItemDef def in ItemCatalog.allItemDefs)
                {
                    if (ShouldSkipInheritedItem(def)) continue;
                    int count = inventory.GetItemCountPermanent(def.itemIndex);
                    if (count == 0) continue;
                    hash = (hash * 31) + (int)def.itemIndex;
                    hash = (hash * 31) + count;
                }
                return hash;
            }
        }
        /// <summary>
        /// Default blacklist. Hidden items count as unsafe, and names containing the mask or ghost
        /// fragments are exempt from both lists below. Otherwise an item is unsafe if its
        /// lower-cased internal name or token contains any fragment, or if its localized name,
        /// normalized to letters and digits, equals an exact entry; for example, 'War Bonds'
        /// becomes 'warbonds'.
        /// </summary>
        static bool IsUnsafeSummonItem(ItemDef def)
        {
            if (!def || def.hidden) return true;
            string name = (def.name ?? "").ToLowerInvariant();
            string token = (def.nameToken ?? "").ToLowerInvariant();
            string text = name + " " + token;
            string[] unsafeNameFragments =
            {
                "vengefulspirit", "autocastequipment",
                "treasurecache", "treasurecachevoid", "rustedkey", "encrustedkey",
                "captaindefensematrix", "captaindefencematrix",
                "freechest", "shippingrequestform", "wardbanner", "warbanner",
                "squid", "beetlegland", "queensgland", "roboballbuddy", "voidmegacrabitem",
                "zoea", "eclipselite", "elusiveantlers", "boxofdynamite", "leptondaisy", "tphealingnova",
                "interstellardeskplant", "deskplant", "orphanedcore", "goldonstagestart",
                "warbonds", "empathycores", "empathycore", "minorconstructonkill", "constructonkill", "droneparts", "droneweapons",
                "defensenucleus", "defencenucleus",
                // Reason: never copy baseline drone spawning, Gummy cloning, or
                // proliferation abilities to purchased drones / gunner turrets /
                // REX pseudo-drones. Those masters would otherwise, themselves,
                // spawn new drones / gummies / proliferate in a loop.
                "proliferation", "offshoot", "gummy", "goobo",
                "spawnminion", "summon", "allyspawn", "spawnally",
            };
            // Checked before the fragment list, so these items pass here even if a later fragment
            // would also match.
            if (text.Contains("happiestmask") || text.Contains("ghostonkill") || text.Contains("ghostmask")) return false;
            foreach (string fragment in unsafeNameFragments)
                if (text.Contains(fragment)) return true;
            // Second test on the localized display name, so items whose internal names match no
            // fragment can still be caught.
            string displayName = def.nameToken != null ? RoR2.Language.GetString(def.nameToken) : "";
            string normalizedDisplay = NormalizeBlacklistName(displayName);
            string[] exactNameTokens =
            {
                "rustedkey", "encrustedkey", "captaindefensematrix", "captaindefencematrix", "defensivemicrobots", "shippingrequestform", "newlyhatchedzoea",
                "eclipselite", "elusiveantlers", "boxofdynamite", "leptondaisy", "interstellardeskplant", "orphanedcore",
                "sparedroneparts", "warbonds", "warbanner", "vengefulspirit",
            };
            foreach (string exact in exactNameTokens)
                if (normalizedDisplay == exact) return true;
            return false;
        }
        /// <summary>
        /// Keeps only letters and digits, lower-cased; null or empty input gives an empty string.
        /// </summary>
        static string NormalizeBlacklistName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var chars = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
                if (char.IsLetterOrDigit(c)) chars.Append(char.ToLowerInvariant(c));
            return chars.ToString();
        }
        /// <summary>
        /// Grants the owner's full permanent count of each non-skipped item on top of whatever the
        /// summon holds, and returns the total granted. Unlike RefreshInheritedItems, it records
        /// nothing in inheritedCounts.
        /// </summary>
        int CopyItemsOnce(Inventory owner, Inventory summon)
        {
            int changed = 0;
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (ShouldSkipInheritedItem(def)) continue;
                int count = owner.GetItemCountPermanent(def.itemIndex);
                if (count > 0) { summon.GiveItemPermanent(def.itemIndex, count); changed += count; }
            }
            return changed;
        }


        /// <summary>
        /// Server-side override of the same-slot deployable limit. The vanilla value is computed
        /// first and returned when limits are off, the master has no inventory, the slot is another
        /// kind, or the configured base is 0 or less.
        /// </summary>
        int GetConfiguredDeployableLimit(On.RoR2.CharacterMaster.orig_GetDeployableSameSlotLimit orig, CharacterMaster master, DeployableSlot slot)
        {
            int vanilla = orig(master, slot);
            if (!NetworkServer.active || master == null || enableSummonLimits == null || !enableSummonLimits.Value || master.inventory == null) return vanilla;
            if (slot == DeployableSlot.EngiTurret)
            {
                int configured = maxEngineerTurrets.Value;
                if (configured <= 0) return vanilla;
                // Lysate Cell is EquipmentMagazineVoid.
                int lysateBonus = Math.Max(0, master.inventory.GetItemCountEffective(DLC1Content.Items.EquipmentMagazineVoid));
                // Engineer turrets: the configured base (at least 1) plus the Lysate Cell count,
                // capped at 6. Example: base 2 with two cells gives 4; base 5 with three gives 6.
                return Math.Min(6, Math.Max(1, configured) + lysateBonus);
            }
            if (slot == DeployableSlot.ProliferationFlowerTurret)
            {
                int configured = maxRexOffshoots.Value;
                if (configured <= 0) return vanilla;
                int bonus = 0;
                CharacterBody body = master.GetBody();
                if (body) { SkillLocator locator = body.GetComponent<SkillLocator>(); if (locator && locator.utility) bonus = locator.utility.bonusStockFromBody; }
                // REX offshoots: the configured base plus the utility skill's bonus stock from the
                // body, at least 1; base 2 with a bonus of 1 gives 3.
                return Math.Max(1, configured + bonus);
            }
            return vanilla;
        }

        /// <summary>
        /// A body counts as a drone if it has the Drone flag or resolves to a DroneDef.
        /// </summary>
        static bool IsDroneBody(CharacterBody body)
        {
            if (!body) return false;
            if ((body.bodyFlags & CharacterBody.BodyFlags.Drone) != 0) return true;
            return DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex)) != null;
        }

        /// <summary>
        /// Drone bodies pass first; otherwise a name containing 'drone' qualifies unless it also
        /// mentions junkdrone or turret.
        /// </summary>
        static bool IsRecognizedDrone(CharacterMaster master, CharacterBody body)
        {
            if (IsDroneBody(body)) return true;
            string token = ((master ? master.name : "") + " " + (body ? body.name : "") + " " + (body ? body.GetDisplayName() : "")).ToLowerInvariant();
            return token.Contains("drone") && !token.Contains("junkdrone") && !token.Contains("turret"); // Junk Drones and turrets stay excluded
        }

        /// <summary>
        /// Name-only test over master and body names: gunnerturret or turret1 marks a purchased
        /// Gunner Turret unless engi, walker or proliferation also appears.
        /// </summary>
        static bool IsPurchasedGunner(CharacterMaster master, CharacterBody body)
        {
            string token = ((master ? master.name : "") + " " + (body ? body.name : "")).ToLowerInvariant();
            return (token.Contains("gunnerturret") || token.Contains("turret1")) && !token.Contains("engi") && !token.Contains("walker") && !token.Contains("proliferation");
        }

        /// <summary>
        /// An Operator drone is a recognized drone, with no 'turret' in its names or display name,
        /// whose owner's body name or display name mentions operator but not engineer.
        /// </summary>
        static bool IsOperatorDrone(CharacterMaster master, CharacterBody body, CharacterMaster owner)
        {
            CharacterBody ownerBody = owner ? owner.GetBody() : null; if (!ownerBody) return false;
            string ownerToken = (ownerBody.name + " " + ownerBody.GetDisplayName()).ToLowerInvariant();
            string token = ((master ? master.name : "") + " " + (body ? body.name : "")).ToLowerInvariant();
            string display = body ? body.GetDisplayName().ToLowerInvariant() : "";
            return ownerToken.Contains("operator") && !ownerToken.Contains("engineer") && IsRecognizedDrone(master, body) && !token.Contains("turret") && !display.Contains("turret");
        }

        /// <summary>
        /// True when the owner's body name or display name contains operator.
        /// </summary>
        static bool IsOperatorOwner(CharacterMaster owner)
        {
            CharacterBody ownerBody = owner ? owner.GetBody() : null;
            return ownerBody && ((ownerBody.name + " " + ownerBody.GetDisplayName()).ToLowerInvariant().Contains("operator"));
        }

        /// <summary>
        /// Matches any turret-named summon that is not Engineer, walker, REX, polyp or offshoot;
        /// callers supply the Operator owner check.
        /// </summary>
        static bool IsOperatorPurchasedTurret(CharacterMaster master, CharacterBody body)
        {
            string token = ((master ? master.name : "") + " " + (body ? body.name : "") + " " + (body ? body.GetDisplayName() : "")).ToLowerInvariant();
            return token.Contains("turret") && !token.Contains("engi") && !token.Contains("walker") && !token.Contains("proliferation") && !token.Contains("squid") && !token.Contains("offshoot");
        }

        /// <summary>
        /// Everyone accepts any owner. Both restricted modes accept Operator owners;
        /// OperatorAndEnforcerOnly also accepts owners whose lower-case body name starts with
        /// enforcerbody, and OperatorPurchasedOnly accepts nothing more.
        /// </summary>
        bool GunnerEligible(CharacterMaster owner)
        {
            if (!owner) return false;
            GunnerMode mode = stationaryGunnerMode.Value;
            if (mode == GunnerMode.Everyone) return true;
            if (IsOperatorOwner(owner)) return true;
            if (mode == GunnerMode.OperatorAndEnforcerOnly)
            {
                CharacterBody ownerBody = owner.GetBody(); string name = ownerBody ? ownerBody.name.ToLowerInvariant() : "";
                return name.StartsWith("enforcerbody") || name == "enforcerbody(clone)";
            }
            return false; // OperatorPurchasedOnly
        }

        /// <summary>
        /// Matches the Sacrifice Totem by internal name or token. Such equipment is excluded from
        /// snapshots, equipment syncs and linked relays.
        /// </summary>
        static bool IsSacrificeTotem(RoR2.EquipmentDef def)
        {
            if (!def) return false;
            string token = (def.name + " " + def.nameToken).ToLowerInvariant();
            return token.Contains("totemofsacrifice") || token.Contains("sacrificetotem");
        }

        /// <summary>
        /// Matches the Tricorn by name fragments; it is excluded from snapshots and linked relays
        /// in the same way as the Totem.
        /// </summary>
        static bool IsTricorn(RoR2.EquipmentDef def)
        {
            if (!def) return false;
            string token = (def.name + " " + def.nameToken).ToLowerInvariant();
            return token.Contains("boss hunter") || token.Contains("bosshunter") || token.Contains("tricorn");
        }

        /// <summary>
        /// Brings a summon's granted items in line with the owner's current permanent eligible
        /// counts and returns the net stacks added minus removed. inheritedCounts remembers what
        /// was granted last time, so only the difference moves and items the summon got elsewhere
        /// are untouched. Example: owner has 3 and 1 was granted before, so 2 more are granted; if
        /// the owner then drops to 1, 2 are removed.
        /// </summary>
        int RefreshInheritedItems(Inventory owner, Inventory summon, CharacterMaster summonMaster, bool blockHealing = false)
        {
            if (!owner || !summon || !summonMaster) return 0;
            // The first refresh for this summon creates its item-index list.
            if (!inheritedItems.TryGetValue(summonMaster, out List<ItemIndex> previousItems))
            {
                previousItems = new List<ItemIndex>();
                inheritedItems[summonMaster] = previousItems;
            }
            int changed = 0;
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (!def) continue;
                SnapshotKey snapshotKey = new SnapshotKey(summonMaster, def.itemIndex);
                inheritedCounts.TryGetValue(snapshotKey, out int previous);
                bool blocked = ShouldSkipInheritedItem(def) || (blockHealing && IsSquidHealingItem(def));
                if (previous == 0 && blocked) continue; // Skip unrelated definitions every refresh.
                // An item that became blocked is treated as eligible 0, which removes everything
                // granted before.
                int eligible = blocked ? 0 : owner.GetItemCountPermanent(def.itemIndex);
                if (eligible > previous)
                {
                    int add = eligible - previous; summon.GiveItemPermanent(def.itemIndex, add); changed += add;
                }
                else if (eligible < previous)
                {
                    // Removal never exceeds what the summon holds now, so stacks already lost some
                    // other way are not removed twice and the count cannot go negative.
                    int remove = Math.Min(previous - eligible, summon.GetItemCountPermanent(def.itemIndex));
                    if (remove > 0) { summon.RemoveItemPermanent(def.itemIndex, remove); changed -= remove; }
                }
                // The recorded count is the owner's eligible count, not what the summon ended up
                // with; a zero count deletes the key.
                if (eligible > 0) { inheritedCounts[snapshotKey] = eligible; if (previous == 0) previousItems.Add(def.itemIndex); }
                else inheritedCounts.Remove(snapshotKey);
            }
            return changed;
        }

        // Directly orders only owned AI allies. Players/enemies/props/pickups are not targets.
        void TickFocusFire()
        {
            // Runs from Update and does nothing off the server. It refreshes each player's
            // primary-use window, prunes stale state, then re-checks every order. Invalid or
            // expired orders are collected and released after the loop, and valid ones are
            // re-applied so the AI keeps the target. Turning FocusFire off clears every order at
            // once rather than letting them expire.
            if (!NetworkServer.active) return;
            if (focusEnabled == null || !focusEnabled.Value) { ClearFocusOrders(); return; }
            // At most 20 passes per second of fixed time, however often Update runs.
            if (Time.fixedTime < focusNextScan) return; focusNextScan = Time.fixedTime + .05f;
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master || !master.GetComponent<PlayerCharacterMasterController>()) continue;
                CharacterBody playerBody = master.GetBody(); if (!playerBody || !playerBody.skillLocator || !playerBody.skillLocator.primary) continue;
                GenericSkill primary = playerBody.skillLocator.primary;
                if (!focusPrimaryWindows.TryGetValue(master, out FocusPrimaryWindow window)) { window = new FocusPrimaryWindow { lastStock = primary.stock }; focusPrimaryWindows[master] = window; }
                // A drop in primary stock means a primary use and opens a 0.35 s window. Example:
                // stock going from 2 to 1 at t = 10 keeps the window open until 10.35.
                if (primary.stock < window.lastStock) window.expires = Time.fixedTime + .35f;
                window.lastStock = primary.stock;
                // The activation state type is refreshed each pass, so a changed primary skill is
                // followed.
                if (primary.skillDef && primary.skillDef.activationState.stateType != null) window.activationType = primary.skillDef.activationState.stateType;
            }
            PruneFocusPlayerState();
            PruneSuppressedTargets();
            var expired = new List<CharacterMaster>();
            foreach (var pair in focusOrders)
            {
                var order = pair.Value;
                var targetBody = order.target ? order.target.GetComponent<CharacterBody>() : null;
                var allyBody = pair.Key ? pair.Key.GetBody() : null;
                bool stationary = pair.Key && allyBody && IsFocusStationary(pair.Key, allyBody);
                // An order ends when the ally, owner or target is gone or dead, it has expired,
                // ownership changed, ally and target share a team, or focus is now disabled for
                // this ally's mobility type.
                if (!pair.Key || !order.owner || !order.target || !targetBody || !targetBody.healthComponent || !targetBody.healthComponent.alive || Time.fixedTime > order.expires ||
                    !pair.Key.minionOwnership || pair.Key.minionOwnership.ownerMaster != order.owner || !allyBody || !allyBody.healthComponent || !allyBody.healthComponent.alive ||
                    !targetBody.teamComponent || !allyBody.teamComponent || targetBody.teamComponent.teamIndex == allyBody.teamComponent.teamIndex || ((stationary && !focusStationary.Value) || (!stationary && !focusMobile.Value)))
                { expired.Add(pair.Key); continue; }
                // Original Engineer turrets drop a target that stays out of the stationary range for 1.5 seconds.
                if (IsOriginalEngineerStationaryTurret(pair.Key, allyBody))
                {
                    float range = Mathf.Max(0f, focusStationaryRange.Value);
                    bool inRange = allyBody && (allyBody.corePosition - targetBody.corePosition).sqrMagnitude <= range * range;
                    // Coming back into range resets the timer. Example: out of range first seen at
                    // t = 20.0; if the target is still out at t = 21.5, it is suppressed and the
                    // order ends.
                    if (inRange) order.stationaryOutOfRangeSince = 0f;
                    else
                    {
                        if (order.stationaryOutOfRangeSince <= 0f) order.stationaryOutOfRangeSince = Time.fixedTime;
                        if (Time.fixedTime - order.stationaryOutOfRangeSince >= 1.5f)
                        {
                            stationarySuppressedTargets[pair.Key] = order.target;
                            expired.Add(pair.Key);
                            continue;
                        }
                    }
                }
                // Re-applied every pass because the AI may have chosen another enemy since the
                // last one.
                ApplyFocusTarget(pair.Key, order.target);
            }
            // Release after iteration; no partial mutations or dangling keys.
            foreach (var master in expired)
            {
                // Release resets the AI only when the mod set its enemy; the entry is removed
                // either way.
                if (focusOrders.TryGetValue(master, out FocusOrder order)) ReleaseFocusOrder(master, order);
                focusOrders.Remove(master);
            }
        }

        /// <summary>
        /// Server-side, after each damage instance. When a player hits a living enemy with what
        /// IsLikelyFocusPrimaryHit judges a primary attack, and the per-player cooldown has passed,
        /// every living AI ally directly owned by that player and allowed by the mobility settings
        /// and range gets a new focus order on the victim.
        /// </summary>
        void ProcessFocusDamage(HealthComponent victim, DamageInfo info)
        {
            if (!NetworkServer.active || focusEnabled == null || !focusEnabled.Value || !victim || !victim.body || info == null || !info.attacker) return;
            var attacker = info.attacker.GetComponent<CharacterBody>() ?? info.attacker.GetComponentInParent<CharacterBody>();
            if (!attacker || !attacker.master || !attacker.master.GetComponent<PlayerCharacterMasterController>()) return;
            if (!victim.alive || !victim.body.teamComponent || !attacker.teamComponent || victim.body.teamComponent.teamIndex == attacker.teamComponent.teamIndex) return;
            string hitReason; bool primary = IsLikelyFocusPrimaryHit(attacker, info, out hitReason);
            // Hit diagnostics log at most once per second per player.
            if (!focusNextHitDiagnostic.TryGetValue(attacker.master, out float nextDiag) || Time.fixedTime >= nextDiag)
            {
                focusNextHitDiagnostic[attacker.master] = Time.fixedTime + 1f;
                Logger.LogDebug("[FOCUS HIT] player=" + attacker.name + " primary=" + primary + " reason=" + hitReason + " inflictor=" + (info.inflictor ? info.inflictor.name : "null") + " skill=" + ((attacker.skillLocator && attacker.skillLocator.primary && attacker.skillLocator.primary.skillDef) ? attacker.skillLocator.primary.skillDef.skillName : "unknown"));
            }
            if (!primary) return;
            // Example with 0.15 s: hits at 1.00 and 1.10 give one command; the next one can come
            // at 1.15 or later.
            if (focusLastCommand.TryGetValue(attacker.master, out float last) && Time.fixedTime - last < Mathf.Max(0f, focusCooldown.Value)) return;
            focusLastCommand[attacker.master] = Time.fixedTime;
            int directed = 0;
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master || master == attacker.master || !master.minionOwnership || master.minionOwnership.ownerMaster != attacker.master) continue;
                var body = master.GetBody(); if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (!master.GetComponent<RoR2.CharacterAI.BaseAI>()) continue; // directly owned AI-controlled ally only
                bool engineerTurret = IsEngineerTurret(master, body);
                bool stationary = IsFocusStationary(master, body);
                if ((stationary && !focusStationary.Value) || (!stationary && !focusMobile.Value)) continue;
                float maxRange = Mathf.Max(0f, stationary ? focusStationaryRange.Value : focusMobileRange.Value);
                // Engineer turrets take the order at any distance; every other ally must be within
                // its stationary or mobile range of the victim.
                if (!engineerTurret && (body.corePosition - victim.body.corePosition).sqrMagnitude > maxRange * maxRange) continue;
                bool originalStationary = IsOriginalEngineerStationaryTurret(master, body);
                float stationaryRange = Mathf.Max(0f, focusStationaryRange.Value);
                // Original Engineer turrets already beyond stationary range start the 1.5 s
                // out-of-range clock at once.
                bool alreadyOutOfRange = originalStationary && (body.corePosition - victim.body.corePosition).sqrMagnitude > stationaryRange * stationaryRange;
                // A pre-existing suppression remains separate from a fresh player override: a new M1 deliberately recommands
                // the target only while it is still within the stationary range.
                if (originalStationary && stationarySuppressedTargets.TryGetValue(master, out GameObject suppressedTarget))
                {
                    // A suppressed target stays suppressed while it remains out of range. Hitting
                    // it again within range, or hitting another enemy, lifts the suppression.
                    if (suppressedTarget == victim.body.gameObject && alreadyOutOfRange) continue;
                    stationarySuppressedTargets.Remove(master);
                }
                focusOrders.TryGetValue(master, out FocusOrder previousOrder);
                // Re-hitting the same target continues an existing out-of-range clock instead of
                // restarting it, so repeated hits do not reset the 1.5 s timeout.
                float stationarySince = alreadyOutOfRange ? Time.fixedTime : 0f;
                if (alreadyOutOfRange && previousOrder != null && previousOrder.target == victim.body.gameObject && previousOrder.stationaryOutOfRangeSince > 0f)
                    stationarySince = previousOrder.stationaryOutOfRangeSince;
                // Switching targets releases the old one first, so the AI is not left on an enemy
                // the mod assigned.
                if (previousOrder != null && previousOrder.target != victim.body.gameObject) ReleaseFocusOrder(master, previousOrder);
                // assignedByMod carries over only for the same target, because ApplyFocusTarget
                // sets it only when it changes the enemy. Without this, a re-hit on an already
                // assigned target would lose the right to release it later.
                focusOrders[master] = new FocusOrder { owner = attacker.master, target = victim.body.gameObject, expires = Time.fixedTime + Mathf.Max(0f, focusDuration.Value), stationaryOutOfRangeSince = stationarySince, assignedByMod = previousOrder != null && previousOrder.target == victim.body.gameObject && previousOrder.assignedByMod };
                ApplyFocusTarget(master, victim.body.gameObject);
                directed++;
            }
            Logger.LogDebug("[FOCUS COMMAND] " + attacker.name + " directed " + directed + " eligible AI allies toward " + victim.body.name + ".");
        }

        /// <summary>
        /// Judges whether a hit came from the primary skill. A hit through a separate inflictor
        /// counts only if it is a projectile owned by an Engineer attacker and named as the
        /// Engineer primary grenade. A direct hit counts if the primary window is open, the
        /// primary's activation state runs in any state machine, or the primary button is held. The
        /// reason string is only used for logs.
        /// </summary>
        bool IsLikelyFocusPrimaryHit(CharacterBody attacker, DamageInfo info, out string reason)
        {
            reason = "no-primary-window";
            FocusPrimaryWindow window;
            if (!focusPrimaryWindows.TryGetValue(attacker.master, out window)) return false; // No stock/time signal, so ignore.
            bool stockWindow = Time.fixedTime <= window.expires;
            bool activationState = false;
            if (window.activationType != null)
            {
                foreach (var machine in attacker.GetComponents<RoR2.EntityStateMachine>())
                    if (machine != null && machine.state != null && window.activationType.IsAssignableFrom(machine.state.GetType())) activationState = true;
            }
            bool heldPrimaryInput = attacker.inputBank && attacker.inputBank.skill1.down;
            // A missing inflictor, or the attacker itself as inflictor, counts as a direct hit.
            bool selfParent = !info.inflictor || info.inflictor == attacker.gameObject;
            if (!selfParent)
            {
                var controller = info.inflictor.GetComponent<RoR2.Projectile.ProjectileController>(); if (!controller) controller = info.inflictor.GetComponentInParent<RoR2.Projectile.ProjectileController>();
                string projectileName = controller ? controller.gameObject.name.ToLowerInvariant() : "";
                bool ownedEngiPrimaryGrenade = projectileName.Contains("engigrenadeprojectile") && attacker.name.ToLowerInvariant().Contains("engi");
                if (controller && controller.owner == attacker.gameObject && ownedEngiPrimaryGrenade) { reason = "owned-engi-primary-grenade"; return true; }
                reason = "untrusted-separate-inflictor"; return false;
            }
            if (stockWindow || activationState || heldPrimaryInput)
            {
                reason = activationState ? "primary-state" : stockWindow ? "stock-window" : "m1-held-direct"; return true;
            }
            reason = "no-primary-state-stock-or-held-input";
            return false;
        }

        /// <summary>
        /// Names with engiturret but no walker or walking, meaning the non-walking Engineer turret;
        /// only these use the out-of-range timeout.
        /// </summary>
        static bool IsOriginalEngineerStationaryTurret(CharacterMaster master, CharacterBody body)
        {
            string token = ((master ? master.name : "") + " " + (body ? body.name : "")).ToLowerInvariant();
            return token.Contains("engiturret") && !token.Contains("walker") && !token.Contains("walking");
        }

        /// <summary>
        /// Hands targeting back to the AI only if the mod assigned this target and the AI still has
        /// it. The enemy is cleared, attention is set to 0, and the refresh timer is zeroed so the
        /// AI picks its own target at once.
        /// </summary>
        void ReleaseFocusOrder(CharacterMaster master, FocusOrder order)
        {
            if (!master || order == null || !order.assignedByMod) return;
            var ai = master.GetComponent<BaseAI>(); if (!ai || ai.currentEnemy == null) return;
            if (ai.currentEnemy.gameObject != order.target) return; // Never clear an independently acquired enemy.
            ai.currentEnemy.Reset(); ai.enemyAttention = 0f;
            SetTargetRefreshTimer(ai, 0f);
        }

        /// <summary>
        /// Releases every order, then drops all orders and suppressions. Used when focus is
        /// disabled, at run start and on destroy.
        /// </summary>
        void ClearFocusOrders()
        {
            foreach (var pair in focusOrders) ReleaseFocusOrder(pair.Key, pair.Value);
            focusOrders.Clear();
            stationarySuppressedTargets.Clear();
        }

        void PruneFocusPlayerState()
        {
            // Avoid stale master references after reconnects/round transitions. Only current player masters remain tracked.
            var current = new HashSet<CharacterMaster>();
            // Current player masters are gathered first. Then every player-keyed focus entry whose
            // master is destroyed or no longer a player is removed from all three dictionaries
            // together.
            foreach (var master in CharacterMaster.readOnlyInstancesList) if (master && master.GetComponent<PlayerCharacterMasterController>()) current.Add(master);
            var removed = new HashSet<CharacterMaster>();
            foreach (var master in focusPrimaryWindows.Keys) if (!master || !current.Contains(master)) removed.Add(master);
            foreach (var master in focusLastCommand.Keys) if (!master || !current.Contains(master)) removed.Add(master);
            foreach (var master in focusNextHitDiagnostic.Keys) if (!master || !current.Contains(master)) removed.Add(master);
            foreach (var master in removed) { focusPrimaryWindows.Remove(master); focusLastCommand.Remove(master); focusNextHitDiagnostic.Remove(master); }
        }

        /// <summary>
        /// Drops a suppression once the ally is dead, unowned or gone, or the target is dead, gone
        /// or on the ally's team.
        /// </summary>
        void PruneSuppressedTargets()
        {
            var remove = new List<CharacterMaster>();
            foreach (var pair in stationarySuppressedTargets)
            {
                CharacterBody ally = pair.Key ? pair.Key.GetBody() : null;
                CharacterBody target = pair.Value ? pair.Value.GetComponent<CharacterBody>() : null;
                if (!pair.Key || !ally || !ally.healthComponent || !ally.healthComponent.alive || !pair.Key.minionOwnership || !pair.Key.minionOwnership.ownerMaster ||
                    !target || !target.healthComponent || !target.healthComponent.alive || !ally.teamComponent || !target.teamComponent || ally.teamComponent.teamIndex == target.teamComponent.teamIndex)
                    remove.Add(pair.Key);
            }
            foreach (var master in remove) stationarySuppressedTargets.Remove(master);
        }

        /// <summary>
        /// Writes the private timer by reflection. Does nothing when the field was not found, and
        /// logs a failure at debug level.
        /// </summary>
        void SetTargetRefreshTimer(BaseAI ai, float seconds)
        {
            if (focusTargetRefreshField == null) return;
            try { focusTargetRefreshField.SetValue(ai, seconds); }
            catch (Exception e) { Logger.LogDebug("[FOCUS] targetRefreshTimer reflection failed: " + e.Message); }
        }

        /// <summary>
        /// Engineer turret by name: 'engi' and 'turret' together, or engiwalker. These ignore range
        /// limits when taking focus orders and when aiming.
        /// </summary>
        static bool IsEngineerTurret(CharacterMaster master, CharacterBody body)
        {
            string token = ((master ? master.name : "") + " " + (body ? body.name : "")).ToLowerInvariant();
            return (token.Contains("engi") && token.Contains("turret")) || token.Contains("engiwalker");
        }

        /// <summary>
        /// Walkers and names containing walking are mobile; turret, polyp, offshoot and flower
        /// names are stationary. Otherwise a body with neither a CharacterMotor nor a Rigidbody
        /// counts as stationary.
        /// </summary>
        static bool IsFocusStationary(CharacterMaster master, CharacterBody body)
        {
            string token = (master.name + " " + body.name).ToLowerInvariant();
            if (token.Contains("engiwalker") || token.Contains("walking")) return false;
            if (token.Contains("turret") || token.Contains("polyp") || token.Contains("offshoot") || token.Contains("flower")) return true;
            return body.characterMotor == null && body.GetComponent<Rigidbody>() == null;
        }

        /// <summary>
        /// Points an ally's AI at the target, but only through its existing enemy record. If the
        /// enemy differs, it is reset and replaced, the matching order is marked as mod-assigned,
        /// and the AI's own refresh is delayed 0.5 s; attention is raised on each call. Stationary
        /// allies in range, and Engineer turrets at any range, also have their aim direction set at
        /// the target's best hurt box.
        /// </summary>
        void ApplyFocusTarget(CharacterMaster master, GameObject target)
        {
            if (!master || !target) return;
            var ai = master.GetComponent<RoR2.CharacterAI.BaseAI>(); if (!ai) return;
            var enemy = ai.currentEnemy;
            if (enemy == null) return; // Stay within vanilla AI state; never invent a target type.
            var targetBody = target.GetComponent<CharacterBody>();
            var allyBody = master.GetBody();
            if (!targetBody || !targetBody.healthComponent || !targetBody.healthComponent.alive || !targetBody.teamComponent || !allyBody || !allyBody.teamComponent ||
                targetBody.teamComponent.teamIndex == allyBody.teamComponent.teamIndex) return;
            if (enemy.gameObject != target)
            {
                enemy.Reset(); enemy.gameObject = target;
                if (focusOrders.TryGetValue(master, out FocusOrder currentOrder) && currentOrder.target == target) currentOrder.assignedByMod = true;
                // Recompute the aim reference for the new target.
                enemy.bestHurtBox = ai.GetBestHurtBox(target);
                // Briefly delay the AI's own target refresh.
                SetTargetRefreshTimer(ai, 0.5f);
                Logger.LogDebug("[FOCUS TARGET] " + master.name + " -> " + targetBody.name + " hurtbox=" + (enemy.bestHurtBox ? "yes" : "no") + " drivers=" + (ai.skillDrivers != null ? ai.skillDrivers.Length : 0));
            }
            else if (!enemy.bestHurtBox)
            {
                enemy.bestHurtBox = ai.GetBestHurtBox(target);
            }
            ai.enemyAttention = Mathf.Max(ai.enemyAttentionDuration, 0.25f); // Public behavioral field only.
            // Stationary allies and Engineer turrets aim directly at the target's best hurt box.
            if ((IsFocusStationary(master, allyBody) || IsEngineerTurret(master, allyBody)) && enemy.bestHurtBox && allyBody.inputBank)
            {
                float stationaryRange = Mathf.Max(0f, focusStationaryRange.Value);
                Vector3 aim = enemy.bestHurtBox.transform.position - allyBody.inputBank.aimOrigin;
                if (aim.sqrMagnitude > .0001f &&
                    (IsEngineerTurret(master, allyBody) ||
                     (targetBody.corePosition - allyBody.corePosition).sqrMagnitude <= stationaryRange * stationaryRange))
                    allyBody.inputBank.aimDirection = aim.normalized;
            }
            // Focus state logs at most once per second per order.
            if (focusOrders.TryGetValue(master, out FocusOrder diagnosticOrder) && diagnosticOrder != null && Time.fixedTime >= diagnosticOrder.nextDiagnostic)
            {
                diagnosticOrder.nextDiagnostic = Time.fixedTime + 1f;
                var input = allyBody.inputBank;
                Logger.LogDebug("[FOCUS STATE] ally=" + master.name +
                    " target=" + targetBody.name +
                    " assigned=" + (enemy.gameObject == target) +
                    " hurtbox=" + (enemy.bestHurtBox ? "yes" : "no") +
                    " skill1=" + (input && input.skill1.down) +
                    " drivers=" + (ai.skillDrivers != null ? ai.skillDrivers.Length : 0));
            }
        }

        /// <summary>
        /// Resets per-run state: stage counters and all focus bookkeeping. Also freezes the damage
        /// multiplier for this run; for example, 0.5 stays in force while AllowMidRunDamageChanges
        /// is off, even if the setting changes mid-run.
        /// </summary>
        void OnRunStarted(RoR2.Run run)
        {
            stageDroneCount = stageGunnerCount = 0; ClearFocusOrders(); focusLastCommand.Clear(); focusPrimaryWindows.Clear(); focusNextHitDiagnostic.Clear(); focusNextScan = 0f;
            lockedDamageMultiplier = Mathf.Clamp(summonDamageMultiplier.Value, .2f, 1f);
        }
        /// <summary>
        /// Logs on every peer, but only the server starts the refresh-and-combine coroutine.
        /// </summary>
        void OnStageStart(RoR2.Stage stage)
        {
            Logger.LogWarning("[COMBINER DIAG] StageStart event=" + (stage ? stage.name : "NULL") + " server=" + NetworkServer.active + " enabled=" + enableStageCombiner.Value);
            if (!NetworkServer.active) return;
            StartCoroutine(RefreshAndCombineAfterStageLoad());
        }
        /// <summary>
        /// Runs on every peer. Focus ticking (which returns unless this is the server) and visual
        /// filter scanning happen even outside a run. Outside a run the panel state is reset;
        /// inside one the hotkeys toggle the panels.
        /// </summary>
        void Update()
        {
            TickFocusFire();
            ScanSummonVisualFilters();
            if (!Run.instance)
            {
                inspectorOpen = false;
                armyDebugPinned = false;
                armyTabHeld = false;
                return;
            }

            bool paused = Time.timeScale <= 0.001f;
            // A time scale at or below 0.001 counts as paused. On the frame play resumes, both
            // panels close unless LockWindowWhenResuming is on.
            if (previousPaused && !paused && !lockWindowWhenResuming.Value) { inspectorOpen = false; armyDebugPinned = false; }
            previousPaused = paused;
            if (inspectorHotkey != null && inspectorHotkey.Value.IsDown()) inspectorOpen = !inspectorOpen;
            armyTabHeld = false;
            if (armyDebugHotkey != null && armyDebugHotkey.Value.IsDown()) armyDebugPinned = !armyDebugPinned;
        }
        /// <summary>
        /// Draws the pinned army panel, then the inspector. The inspector is scaled by UIScale; if
        /// the scaled window would be under 250 by 180 units, the scale is lowered to fit, and if
        /// it is still too small nothing is drawn. Example: at 1920 by 1080 with scale 3 the window
        /// is 616 by 336; at 800 by 600 the scale drops to about 2.92, leaving exactly 250 wide.
        /// </summary>
        void OnGUI()
        {
            if (!Run.instance) return;
            if (armyDebugPinned) { int depth = GUI.depth; GUI.depth = -1000; DrawArmyTabOverlay(); GUI.depth = depth; }
            if (!inspectorOpen) return;

            // GUILayout uses the physical screen width/height. Deduct the GUI scale so the window fits.
            float scale = Mathf.Clamp(inspectorScale.Value, 1f, 3f);
            float windowWidth = Mathf.Min(760f, Screen.width / scale - 24f);
            float windowHeight = Mathf.Min(560f, Screen.height / scale - 24f);
            if (windowWidth < 250f || windowHeight < 180f)
            {
                scale = Mathf.Min(scale, Mathf.Min(Screen.width / 274f, Screen.height / 204f));
                windowWidth = Mathf.Min(760f, Screen.width / scale - 24f);
                windowHeight = Mathf.Min(560f, Screen.height / scale - 24f);
            }
            if (windowWidth < 250f || windowHeight < 180f) return;

            // The scale matrix is applied on top of the current one and restored at the end, so
            // other GUI drawing is unaffected.
            Matrix4x4 original = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f)) * original;
            GUILayout.BeginArea(new Rect(12, 12, windowWidth, windowHeight), GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label("SUMMON SNAPSHOT — ACTUAL INVENTORY INSPECTOR", GUILayout.ExpandWidth(true));
            if (GUILayout.Button("Close (F8)", GUILayout.Width(110f))) inspectorOpen = false;
            GUILayout.EndHorizontal();
            GUILayout.Label("Read-only. Item counts are read from each summon master inventory, never from its owner.");
            GUILayout.Label("Multiplayer: requires the game's replicated minion inventory to be visible on this client.");
            inspectorScroll = GUILayout.BeginScrollView(inspectorScroll);
            int rows = 0;
            // Iterates backwards so RemoveAt on a destroyed master does not skip the next row.
            for (int i = inspectorMasters.Count - 1; i >= 0; --i)
            {
                var master = inspectorMasters[i];
                if (!master) { inspectorMasters.RemoveAt(i); continue; }
                if (!master.minionOwnership || !master.minionOwnership.ownerMaster) continue;
                var body = master.GetBody();
                string masterName = (master.name ?? "");
                string bodyName = body ? body.name : "";
                string display = body ? body.GetDisplayName() : masterName;
                GUILayout.BeginHorizontal(GUI.skin.box);
                // Clicking the expanded row collapses it; clicking another row expands that one
                // instead.
                bool selected = inspectorSelected == master.GetInstanceID();
                if (GUILayout.Button((selected ? "▼ " : "▶ ") + display + "  [" + masterName + "]", GUILayout.ExpandWidth(true))) inspectorSelected = selected ? 0 : master.GetInstanceID();
                GUILayout.EndHorizontal();
                rows++;
                if (!selected) continue;
                // Never fall back to the owner's inventory.
                var inventory = master.inventory;
                if (!inventory) { GUILayout.Label("NO INVENTORY COMPONENT"); continue; }
                int stacks = 0, total = 0;
                foreach (ItemDef def in ItemCatalog.allItemDefs)
                {
                    if (!def) continue;
                    int count = inventory.GetItemCountEffective(def.itemIndex);
                    if (count <= 0) continue;
                    stacks++;
                    total += count;
                    GUILayout.Label("    " + (def.name ?? def.nameToken ?? "Unknown item") + "  x" + count);
                }
                if (stacks == 0) GUILayout.Label("    EMPTY INVENTORY (0 item stacks)"); else GUILayout.Label("    Total: " + total + " stacks across " + stacks + " item types");
                GUILayout.Label("    Master: " + masterName + " | Body: " + bodyName);
            }
            if (rows == 0) GUILayout.Label("No owned summons detected on this client yet. Spawn a summon and reopen F8.");
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            GUI.matrix = original;
        }

        /// <summary>
        /// Builds the pinned army panel from inspectorMasters on this peer. Owned summons with
        /// inventories, other than polyps, REX, Gummy and Engineer summons, are grouped by the
        /// owner's display name if they are purchased Gunner Turrets, Operator drones or turrets,
        /// or recognized non-junk drones. Up to 6 rejected or pending names are kept for
        /// diagnostics. Each group lists the smallest count of each item across its members.
        /// </summary>
        void DrawArmyTabOverlay()
        {
            var groups = new SortedDictionary<string, List<CharacterMaster>>(StringComparer.Ordinal);
            int owned = 0, player = 0, army = 0; var diagnostics = new List<string>();
            foreach (var master in inspectorMasters)
            {
                if (!master || !master.minionOwnership) continue;
                var owner = master.minionOwnership.ownerMaster; if (!owner) continue;
                owned++;
                var body = master.GetBody();
                string masterName = (master.name ?? ""); string bodyName = body ? (body.name ?? "") : ""; string display = body ? body.GetDisplayName() : masterName;
                string token = (masterName + " " + bodyName + " " + display).ToLowerInvariant();
                bool ownerIsPlayer = owner.GetComponent<PlayerCharacterMasterController>() != null;
                if (ownerIsPlayer) player++;
                if (master.inventory == null) { if (diagnostics.Count < 6) diagnostics.Add((body ? body.GetDisplayName() : masterName) + " [owner/inventory pending]"); continue; }
                if (IsSquid(master, body) || token.Contains("offshoot") || token.Contains("proliferationflower") || token.Contains("gummy") || token.Contains("goobo") || token.Contains("engiturret") || token.Contains("engiwalker")) continue;
                bool purchasedGunner = IsPurchasedGunner(master, body) || token.Contains("gunner turret");
                var ownerBody = owner.GetBody();
                bool operatorDrone = IsOperatorOwner(owner) && (IsRecognizedDrone(master, body) || token.Contains("turret"));
                bool droneOrTurret = IsRecognizedDrone(master, body) && !token.Contains("junkdrone");
                if (!purchasedGunner && !operatorDrone && !droneOrTurret)
                {
                    if (diagnostics.Count < 6) diagnostics.Add(body ? body.GetDisplayName() : masterName);
                    continue;
                }
                army++;
                var ownerName = ownerBody ? ownerBody.GetDisplayName() : owner.name;
                string group = ownerName + "'s Army";
                if (!groups.TryGetValue(group, out List<CharacterMaster> members)) { members = new List<CharacterMaster>(); groups[group] = members; }
                members.Add(master);
            }
            // Read-only panel showing the minimum shared stacks of each group.
            /* The TAB debug panel intentionally uses the same GUI scale setting as F8. It clamps
               the scale if necessary so the visual width and height both remain on the screen. */
            float armyUiScale = Mathf.Clamp(inspectorScale.Value, 1f, 3f);
            // UIScale is lowered if the panel would not fit a 330 by 260 area, but never below
            // 0.5. At 1280 by 720 the cap is 720/260 ≈ 2.77, so scale 3 becomes 2.77.
            armyUiScale = Mathf.Min(armyUiScale, Mathf.Max(.5f, Mathf.Min(Screen.width / 330f, Screen.height / 260f)));
            float scaledScreenWidth = Screen.width / armyUiScale;
            float scaledScreenHeight = Screen.height / armyUiScale;

            float panelWidth = Mathf.Min(520f, scaledScreenWidth - 24f);
            float panelHeight = Mathf.Min(530f, scaledScreenHeight - 90f);
            // If there is too little room even after scaling, nothing is drawn.
            if (panelWidth < 200f || panelHeight < 150f) return;

            Matrix4x4 originalMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(armyUiScale, armyUiScale, 1f)) * originalMatrix;
            // The drawing rectangle is measured in the same scaled GUI units as the content.
            var area = new Rect(scaledScreenWidth - panelWidth - 12, 65, panelWidth, panelHeight);
            GUILayout.BeginArea(area, GUI.skin.box);
            GUILayout.Label("SUMMON SNAPSHOT — ARMY (TAB / F9 diagnostic)");
            GUILayout.Label("F9 pins this window; F8 opens the separate full inspector.");
            if (armyDiagnostics.Value)
            {
                /* Only show actual visibility/ownership counts. */
                GUILayout.Label("TAB held: " + armyTabHeld + " | F9 pinned: " + armyDebugPinned);
                GUILayout.Label("Tracked masters: " + inspectorMasters.Count + " | Owned: " + owned + " | Player-owned: " + player + " | Army: " + army);
            }
            if (groups.Count == 0)
            {
                GUILayout.Label("No eligible permanent allies identified yet. Open F8 to inspect all owned summons.");
                if (armyDiagnostics.Value) foreach (string entry in diagnostics) GUILayout.Label("Candidate: " + entry);
            }
            else GUILayout.Label("Shared stacks = minimum count present in every member.");
            armyScroll = GUILayout.BeginScrollView(armyScroll);
            foreach (var group in groups)
            {
                GUILayout.Label(group.Key + "  x" + group.Value.Count);
                int entries = 0;
                foreach (ItemDef def in ItemCatalog.allItemDefs)
                {
                    if (!def) continue;
                    int minimum = int.MaxValue;
                    foreach (var member in group.Value) minimum = Math.Min(minimum, member.inventory.GetItemCountEffective(def.itemIndex));
                    if (minimum <= 0 || minimum == int.MaxValue) continue;
                    GUILayout.Label("    " + (def.name ?? "Item") + " x" + minimum);
                    entries++;
                }
                if (entries == 0) GUILayout.Label("    No shared item stacks");
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            GUI.matrix = originalMatrix;
        }

        /// <summary>
        /// Server-only timers on fixed time. The tether and Operator inventory checks use their
        /// settings with a 1 s minimum; the equipment sync and the cleanup run once per second.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float now = Time.fixedTime;
            if (now >= nextTetherCheck)
            {
                nextTetherCheck = now + Mathf.Max(1f, gunnerTetherSeconds.Value);
                CheckStationaryGunnerTethers();
            }
            if (now >= nextOperatorInventoryCheck)
            {
                nextOperatorInventoryCheck = now + Mathf.Max(1f, operatorInventoryCheckSeconds.Value);
                RefreshOperatorDronesOnInventoryChange();
            }
            if (now >= nextEquipmentSync) { nextEquipmentSync = now + 1f; RefreshSummonEquipmentSnapshots(); }
            if (now >= nextCleanup)
            {
                nextCleanup = now + 1f;
                CleanupMissingSummons();
            }
        }
        /// <summary>
        /// Keeps each snapshotted summon's equipment equal to its player owner's current equipment,
        /// with unsafe equipment replaced by none. A summon stops being tracked if it is gone, has
        /// lost its player owner, or holds equipment that no longer equals the last value written
        /// here (meaning something else changed it).
        /// </summary>
        void RefreshSummonEquipmentSnapshots()
        {
            var stale = new List<CharacterMaster>();
            foreach (var pair in snapshotEquipment)
            {
                var summon = pair.Key;
                if (!summon || !summon.inventory || !summon.minionOwnership) { stale.Add(summon); continue; }
                var owner = summon.minionOwnership.ownerMaster;
                if (!owner || !owner.inventory || !owner.GetComponent<PlayerCharacterMasterController>()) { stale.Add(summon); continue; }
                if (summon.inventory.currentEquipmentIndex != pair.Value) { stale.Add(summon); continue; }
                var equipment = owner.inventory.currentEquipmentIndex; var equipmentDef = RoR2.EquipmentCatalog.GetEquipmentDef(equipment);
                if (IsGooboEquipment(equipmentDef) || IsTricorn(equipmentDef) || IsSacrificeTotem(equipmentDef)) equipment = RoR2.EquipmentIndex.None;
                if (equipment == pair.Value) continue;
                summon.inventory.SetEquipmentIndex(equipment); stale.Add(summon); pendingEquipmentSync.Add(new KeyValuePair<CharacterMaster, RoR2.EquipmentIndex>(summon, equipment));
            }
            // Order matters: a re-synced summon appears in both lists, so removing stale entries
            // first and adding pending ones second leaves it tracked with its new index.
            foreach (var summon in stale) snapshotEquipment.Remove(summon);
            foreach (var pair in pendingEquipmentSync) snapshotEquipment[pair.Key] = pair.Value;
            pendingEquipmentSync.Clear();
        }

        /// <summary>
        /// Pulls a tracked Gunner Turret back near its owner when it is farther than
        /// TetherDistanceMeters (at least 5). Only turrets standing on ground are moved: a motor
        /// that is not grounded, or no World hit within 3 m below, leaves the turret in place. The
        /// landing point is found by casting 12 m down from 2 m above the chosen spot; the turret
        /// is placed 0.5 m above the hit, and then its items are refreshed.
        /// </summary>
        void CheckStationaryGunnerTethers()
        {
            float maxDistance = Mathf.Max(5f, gunnerTetherDistance.Value);
            foreach (var pair in ownedStationaryTurrets)
            {
                var turret = pair.Key ? pair.Key.GetBody() : null;
                var owner = pair.Value ? pair.Value.GetBody() : null;
                if (!turret || !owner) continue;
                if ((turret.transform.position - owner.transform.position).sqrMagnitude <= maxDistance * maxDistance) continue;
                // Reposition only grounded gunners.
                var motor = turret.GetComponent<RoR2.CharacterMotor>(); if (motor && !motor.isGrounded) continue;
                // Without a World layer no raycast can succeed, so the check is skipped.
                int worldLayer = LayerMask.GetMask("World"); if (worldLayer == 0) continue;
                RaycastHit groundHit;
                if (!Physics.Raycast(turret.transform.position + Vector3.up * 1f, Vector3.down, out groundHit, 3f, worldLayer)) continue; // Reposition only grounded gunners.
                RaycastHit targetGround;
                Vector3 side = owner.transform.right * 3f;
                if (gunnerTetherPlacement.Value == TetherMode.SpreadAroundOwner)
                {
                    var group = new List<CharacterMaster>();
                    foreach (var other in ownedStationaryTurrets) if (other.Key && other.Value == pair.Value && other.Key.GetBody()) group.Add(other.Key);
                    // Sorting by instance ID gives each turret a stable slot regardless of
                    // dictionary order.
                    group.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
                    int index = group.IndexOf(pair.Key); if (index < 0) index = 0;
                    // Slots are spread over at least 4 positions, at a radius of at least 4 m that
                    // grows 1.25 m per turret. Example with 3 turrets: index 1 sits at 90 degrees,
                    // 4 m from the owner, on world axes rather than relative to the owner's
                    // facing.
                    float angle = Mathf.PI * 2f * index / Mathf.Max(4, group.Count);
                    float radius = Mathf.Max(4f, group.Count * 1.25f);
                    side = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                }
                Vector3 requested = owner.transform.position + side + Vector3.up * 2f;
                if (!Physics.Raycast(requested, Vector3.down, out targetGround, 12f, worldLayer)) continue;
                TeleportHelper.TeleportBody(turret, targetGround.point + Vector3.up * 0.5f, false);
                if (pair.Key && pair.Value && pair.Key.inventory && pair.Value.inventory)
                {
                    int delta = RefreshInheritedItems(pair.Value.inventory, pair.Key.inventory, pair.Key, false);
                    if (delta != 0) Logger.LogInfo("[GUNNER TETHER] Refreshed inherited items after relocation: " + pair.Key.name + " owner=" + pair.Value.name + " delta=" + delta);
                }
            }
        }

        /// <summary>
        /// Re-syncs Operator drones only for owners whose eligible inventory fingerprint changed
        /// since the last check; an owner seen for the first time is re-synced.
        /// </summary>
        void RefreshOperatorDronesOnInventoryChange()
        {
            // Only owners whose eligible inventory fingerprint changed are re-synced.
            var owners = new HashSet<CharacterMaster>();
            foreach (var pair in ownedOperatorDrones) if (pair.Value && pair.Value.inventory) owners.Add(pair.Value);
            foreach (var owner in owners)
            {
                int fingerprint = EligibleInventoryFingerprint(owner.inventory);
                if (operatorInventoryFingerprints.TryGetValue(owner, out int previous) && previous == fingerprint) continue;
                operatorInventoryFingerprints[owner] = fingerprint;
                foreach (var pair in ownedOperatorDrones)
                {
                    if (pair.Value != owner || !pair.Key || !pair.Key.inventory) continue;
                    int granted = RefreshInheritedItems(owner.inventory, pair.Key.inventory, pair.Key, false);
                    Logger.LogInfo("[OPERATOR DRONE] Inventory change sync: " + pair.Key.name + " granted=" + granted);
                }
            }
        }

        /// <summary>
        /// Once-per-second server cleanup. Drops tracking for destroyed summons or owners, dead or
        /// bodiless polyps and empty polyp lists, inheritance records of destroyed masters, and
        /// fingerprints of owners who no longer own a tracked Operator drone.
        /// </summary>
        void CleanupMissingSummons()
        {
            RemoveDestroyedKeys(ownedStationaryTurrets);
            RemoveDestroyedKeys(ownedOperatorDrones);
            var squidOwners = new List<CharacterMaster>(activeSquids.Keys);
            foreach (CharacterMaster owner in squidOwners) { if (!owner) activeSquids.Remove(owner); else { activeSquids[owner].RemoveAll(m => !m || !m.GetBody()); if (activeSquids[owner].Count == 0) activeSquids.Remove(owner); } }
            staleMasters.Clear();
            // Destroyed masters are collected first because processed cannot change while it is
            // being enumerated.
            foreach (CharacterMaster master in processed) if (!master) staleMasters.Add(master);
            foreach (CharacterMaster master in staleMasters)
            {
                processed.Remove(master);
                if (inheritedItems.TryGetValue(master, out List<ItemIndex> items))
                {
                    foreach (ItemIndex item in items) inheritedCounts.Remove(new SnapshotKey(master, item));
                    inheritedItems.Remove(master);
                }
            }
            staleMasters.Clear();
            // These sets retain masters between ticks; purge destroyed masters during the same 1 Hz cleanup.
            ownedEligibleSummons.RemoveWhere(m => !m);
            // An owner dropped here gets a full re-sync the next time it has tracked drones, since
            // no previous fingerprint remains.
            var liveOperatorOwners = new HashSet<CharacterMaster>(ownedOperatorDrones.Values);
            var staleOwners = new List<CharacterMaster>();
            foreach (CharacterMaster owner in operatorInventoryFingerprints.Keys) if (!owner || !liveOperatorOwners.Contains(owner)) staleOwners.Add(owner);
            foreach (CharacterMaster owner in staleOwners) operatorInventoryFingerprints.Remove(owner);
        }

        /// <summary>
        /// Removes entries whose summon or owner is destroyed, collecting the keys first so the
        /// dictionary is not changed during enumeration.
        /// </summary>
        static void RemoveDestroyedKeys(Dictionary<CharacterMaster, CharacterMaster> dict)
        {
            var remove = new List<CharacterMaster>();
            foreach (var pair in dict) if (!pair.Key || !pair.Value) remove.Add(pair.Key);
            foreach (var key in remove) dict.Remove(key);
        }
    }
}
