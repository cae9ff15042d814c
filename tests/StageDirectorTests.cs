/*
 * These tests cover the plugin's server-side stage behavior: raised deployable limits, the gunner
 * item resync and drone combiner that run after a stage starts, extra upgraded drone cards added
 * to the scene director, per-stage spawn caps and spawn logging, and tethering of stray gunner
 * turrets back beside their owner. The helpers at the bottom build what these need: director cards
 * with inactive interactable prefabs, ground colliders on the World layer, and a fresh
 * SceneDirector that runs PopulateScene and hands back the card list as the plugin leaves it.
 * Timing is checked with Engine.Run, so the delays asserted here are measured in seconds of game
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SummonSnapshotMod.Tests
{
    public class StageDirectorTests : GameTest
    {
        readonly GameObject commando;

        /// <summary>
        /// Every test gets its own instance, so the Commando body prefab is looked up again for
        /// each test.
        /// </summary>
        public StageDirectorTests() => commando = BodyPrefab("CommandoBody");

        [Fact]
        public void DeployableLimitsAddCellsAndUtilityStockUnlessOff()
        {
            LoadPlugin();
            LoadGame();
            var player = Player(commando);
            // The utility skill gets one bonus stock and is registered with a SkillLocator as the
            // body's utility.
            var utility = player.GetBody().gameObject.AddComponent<GenericSkill>();
            utility.bonusStockFromBody = 1;
            utility.gameObject.AddComponent<SkillLocator>().utility = utility;
            int[] Limits() => new[] { player.GetDeployableSameSlotLimit(DeployableSlot.EngiTurret), player.GetDeployableSameSlotLimit(DeployableSlot.ProliferationFlowerTurret) };
            player.inventory.GiveItemPermanent(DLC1Content.Items.EquipmentMagazineVoid, 1);
            // One EquipmentMagazineVoid gives 3 for both engineer turrets and offshoots; at five,
            // engineer turrets go to 6 while offshoots stay at 3.
            Assert.Equal(new[] { 3, 3 }, Limits());
            player.inventory.GiveItemPermanent(DLC1Content.Items.EquipmentMagazineVoid, 4);
            Assert.Equal(new[] { 6, 3 }, Limits());

            // Without an active server, with the limits switched off, or with both maximums at 0,
            // the limits are 2 and 1.
            NetworkServer.active = false;
            Assert.Equal(new[] { 2, 1 }, Limits());
            NetworkServer.active = true;
            Setting<bool>("Limits", "EnableSummonLimits").Value = false;
            Assert.Equal(new[] { 2, 1 }, Limits());
            Setting<bool>("Limits", "EnableSummonLimits").Value = true;
            Setting<int>("Limits", "MaxEngineerTurrets").Value = 0;
            Setting<int>("Limits", "MaxRexOffshoots").Value = 0;
            Assert.Equal(new[] { 2, 1 }, Limits());
        }

        [Fact]
        public void StageEntryResyncsGunnersThenCombinesFourDronesIntoOneLevelThree()
        {
            LoadPlugin();
            var syringe = Item("Syringe");
            var turret = BodyPrefab("Turret1Body");
            LoadGame();
            var player = Player(commando);
            var gunner = Summon("Turret1Master", turret, player);
            var drones = Summons(4, Drone1, player);
            var bodies = drones.Select(d => d.GetBody()).ToList();
            Frames(1);
            // The syringes are given after the gunner exists, so the gunner gets them only from
            // the resync after the stage starts.
            player.inventory.GiveItemPermanent(syringe, 2);
            StartStage();
            // The resync hasn't run at 0.9 seconds into the stage and has run by 1.2 seconds.
            Engine.Run(0.9f);
            Assert.Equal(0, gunner.inventory.GetItemCountEffective(syringe));
            Engine.Run(0.3f);
            Assert.Equal(2, gunner.inventory.GetItemCountEffective(syringe));

            Engine.Run(3.2f);
            // By 4.4 seconds the four drones have been combined into one that carries two hidden
            // upgrades, and only one of the four bodies is left.
            Assert.Equal(2, Upgrades(drones.Single(d => d)));
            Assert.Single(bodies, b => b);
        }

        [Fact]
        public void CombinerKeepsDtDronesAndSkipsOtherOwnersUncombinableAndMaximumLevel()
        {
            LoadPlugin();
            LoadGame();
            Setting<int>("StageCombiner", "MaximumLevel").Value = 2;
            var hauler = DLC3Content.BodyPrefabs.HaulerDroneBody;
            // The hauler's drone definition is marked as not combinable, so the two haulers have
            // to stay at 0 upgrades.
            DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(hauler.GetComponent<CharacterBody>().bodyIndex)).canCombine = false;
            var first = Player(commando);
            var second = Player(commando);
            CharacterMaster Drone(GameObject prefab, CharacterMaster owner) => Summon("DroneMaster", prefab, owner);
            var drone = Summon("DroneMaster", Drone1, first);
            var kept = new[] { DLC3Content.BodyPrefabs.DTGunnerDroneBody, DLC3Content.BodyPrefabs.DTGunnerDroneBody, hauler, hauler }.Select(prefab => Drone(prefab, first)).ToList();
            kept.Add(Drone(RoR2Content.BodyPrefabs.Drone2Body, first));
            kept.Add(Drone(RoR2Content.BodyPrefabs.Drone2Body, second));
            var capped = Summons(4, Drone1, second);
            StartStage();
            Engine.Run(5f);
            Assert.False(drone);
            // Kept, in order: two DT gunner drones, two haulers, then a Drone2 from each owner.
            // The first DT drone gains one upgrade and the first owner's Drone1 is gone; the other
            // four stay at 0. The second owner's four Drone1 end as two survivors with one upgrade
            // each, since the maximum level is 2.
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 1, 1 }, kept.Concat(capped.Where(d => d)).Select(Upgrades));
        }

        [Fact]
        public void GunnersCombineOnlyWhenEnabledAndAfterTheDroneCombiner()
        {
            LoadPlugin();
            var turret = BodyPrefab("Turret1Body");
            LoadGame();
            var player = Player(commando);
            var drones = Summons(2, Drone1, player);
            var gunners = Summons(2, turret, player, "Turret1Master");
            Setting<bool>("StageCombiner", "Enabled").Value = false;
            StartStage();
            // With the combiner off, all four summons are still there after 8 seconds.
            Engine.Run(8f);
            Assert.Equal(4, drones.Concat(gunners).Count(m => m));

            Setting<bool>("StageCombiner", "Enabled").Value = true;
            Setting<bool>("StageCombiner", "CombinePurchasedGunnerTurrets").Value = true;
            StartStage();
            Engine.Run(4.3f);
            // At 4.3 seconds the two drones have become one while both gunners remain; the gunners
            // are combined in the next 2 seconds, into one with a single upgrade.
            Assert.Equal(new[] { 1, 2 }, new[] { drones.Count(m => m), gunners.Count(m => m) });
            Engine.Run(2f);
            Assert.Equal(1, Upgrades(gunners.Single(m => m)));
        }

        [Fact]
        public void UpgradedCardsAddRegisteredLevelsTwoToFourForBaseDroneCardsOnly()
        {
            LoadPlugin();
            LoadGame();
            var unregistered = Card("Drone2Broken", "Drone2Master", network: false);
            // Copy records every instance made; the list is cleared right after the prefab's own
            // instance, so anything added later comes from copies of that prefab.
            unregistered.spawnCard.prefab.AddComponent<Copy>();
            Copy.made.Clear();
            // The six input cards come back first, so Skip(6) leaves the added ones: only the
            // plain Drone1 card gets upgraded versions, not the junk drone, gunner, combiner
            // station, the card with an upgrade already or the one without a NetworkIdentity.
            var variants = Populate(0, Card("Drone1Broken", "Drone1Master"), Card("JunkDroneBroken", "JunkDroneMaster"), Card("DroneTurretBroken", "Turret1Master"), Card("DroneCombinerStation", "DroneCombinerMaster"), Card("Drone3Broken", "Drone3Master", upgrades: 1), unregistered).Skip(6).ToList();
            Assert.Equal(new[] { "L2", "L3", "L4" }, variants.Select(c => c.spawnCard.name.Replace("iscDrone1Broken_SummonSnapshot_", "")));
            // The L2, L3 and L4 cards are weighted 7, 2 and 1, and L2 costs 23 credits and a price
            // of 44, compared with the base card's 15 and 25.
            Assert.Equal(new[] { 7, 2, 1 }, variants.Select(c => c.selectionWeight));
            Assert.Equal(23, variants[0].spawnCard.directorCreditCost);
            Assert.Equal(44, variants[0].spawnCard.prefab.GetComponent<PurchaseInteraction>().cost);
            Assert.All(variants, c => Assert.True(R2API.PrefabAPI.IsNetworkPrefab(c.spawnCard.prefab)));
            Assert.All(variants, c => Assert.Equal(4, ((InteractableSpawnCard)c.spawnCard).maxSpawnsPerStage));
            // No Copy instance is still alive, so the unregistered prefab leaves no live copies
            // behind.
            Assert.DoesNotContain(Copy.made, c => c);
        }

        [Fact]
        public void UpgradedCardsFollowLevelThreeWeightCapAndSwitches()
        {
            LoadPlugin();
            LoadGame();
            // A Level 3 weight of 0 drops the L3 card, and a purchasable cap of 0 turns into -1
            // for maxSpawnsPerStage.
            Setting<float>("StageSpawns", "Level3RelativeWeight").Value = 0f;
            Setting<int>("StageSpawns", "MaxPurchasableDrones").Value = 0;
            var variants = Populate(0, Card("Drone1Broken", "Drone1Master")).Skip(1).ToList();
            Assert.Equal(new[] { "L2", "L4" }, variants.Select(c => c.spawnCard.name.Split('_').Last()));
            Assert.All(variants, c => Assert.Equal(-1, ((InteractableSpawnCard)c.spawnCard).maxSpawnsPerStage));
            Setting<bool>("StageSpawns", "EnableUpgradedDroneSpawns").Value = false;
            // Turning off upgraded spawns, or leveling by director credits, leaves only the input
            // card; other base card names are used here for these cases.
            Assert.Single(Populate(0, Card("Drone4Broken", "Drone4Master")));
            Setting<bool>("StageSpawns", "EnableUpgradedDroneSpawns").Value = true;
            Setting<bool>("StageSpawns", "LevelByDirectorCredits").Value = false;
            Assert.Single(Populate(0, Card("Drone5Broken", "Drone5Master")));
            Setting<bool>("StageSpawns", "LevelByDirectorCredits").Value = true;
            // With both switches back on, the Drone1 card gets its L2 and L4 again, three cards in
            // all, as the Level 3 weight is still 0.
            Assert.Equal(3, Populate(0, Card("Drone1Broken", "Drone1Master")).Length);
        }

        [Fact]
        public void StageCapsAndSpawnProbeCountPerStageAndResetBeforeTheNext()
        {
            LoadPlugin();
            LoadGame();
            var spawned = new List<GameObject>();
            SceneDirector.onSpawnInteractableServer += (director, obj, card) => spawned.Add(obj);
            // Each card costs 1 credit at weight 1; the failing card has no prefab, so its
            // attempts fail and are counted.
            var failing = Card("Drone3Broken", "Drone3Master", 1, 1);
            failing.spawnCard.prefab = null;
            var cards = new[] { Card("Drone1Broken", "Drone1Master", 1, 1), Card("Turret1Broken", "Turret1Master", 1, 1), Card("JunkDroneBroken", "JunkDroneMaster", 1, 1), failing };
            int Spawned(string name, bool standing) => spawned.Count(o => o.name.StartsWith(name) && (!standing || o));
            int[] Count(bool standing) => new[] { Spawned("Drone1", standing), Spawned("Turret1", standing), Spawned("Junk", standing) };
            Populate(40, cards);
            // Only 4 Drone1 and 2 gunner turrets are left standing after 40 credits, while junk
            // drones have no cap; the next assertion shows that more of each were spawned, so the
            // extras were removed.
            Assert.Equal(new[] { 4, 2, Spawned("Junk", false) }, Count(true));
            Assert.True(Spawned("Drone1", false) > 4 && Spawned("Turret1", false) > 2);

            // Every credit is one attempt, so the failures are 40 minus the objects spawned.
            int failed = 40 - spawned.Count;
            spawned.Clear();
            Setting<int>("StageSpawns", "MaxPurchasableDrones").Value = 0;
            Populate(30, cards);
            // Populating the next stage logs the previous stage's summary, its failed card, and a
            // line with 4 drones and 2 gunners remaining.
            Assert.True(Logged("attempts=40 success=" + (40 - failed) + " failed=" + failed));
            Assert.True(Logged("FAILED_CARD iscDrone3Broken count=" + failed));
            Assert.True(Logged("stageDroneRemaining=4 stageGunnerRemaining=2"));
            // With MaxPurchasableDrones at 0, every Drone1 stays standing, while gunners are still
            // held at 2.
            Assert.Equal(new[] { Spawned("Drone1", false), 2, Spawned("Junk", false) }, Count(true));
            // A null card still throws, but the attempt is logged as EXCEPTION card=NULL.
            Assert.Throws<NullReferenceException>(() => DirectorCore.instance.TrySpawnObject(null));
            Assert.True(Logged("EXCEPTION card=NULL"));
            Populate(0);
            // The closing summary counts 31 attempts: the 30 credits of the second stage plus the
            // null card.
            Assert.True(Logged("SUMMARY attempts=31 success=" + spawned.Count + " "));
        }

        [Fact]
        public void TetherSpreadsFarGroundedGunnersAroundTheOwnerAndResyncsItems()
        {
            // The check interval comes from the config file so that it's in force from startup; it
            // is lowered later through the live setting.
            EditConfigFile("GunnerTurrets", "TetherCheckSeconds", "3");
            LoadPlugin();
            var syringe = Item("Syringe");
            var turret = Gunner();
            LoadGame();
            Ground(Vector3.zero);
            Ground(new Vector3(150f, 0f, 0f));
            var player = Player(commando);
            var gunners = new[] { 150f, 152f, 154f }.Select(x => Summon("Turret1Master", turret, player, new Vector3(x, 0f, 0f)).GetBody()).ToList();
            Frames(1);
            // After one frame, the three gunners spawned 150 units away are placed around the
            // owner at +x, +z and -x, 4 units out and 0.5 up.
            Near(new Vector3(4f, 0.5f, 0f), gunners[0]);
            Near(new Vector3(0f, 0.5f, 4f), gunners[1]);
            Near(new Vector3(-4f, 0.5f, 0f), gunners[2]);

            var far = new Vector3(150f, 0f, 0f);
            var home = new Vector3(4f, 0.5f, 0f);
            gunners[0].transform.position = far;
            player.inventory.GiveItemPermanent(syringe, 1);
            // With checks every 3 seconds, the moved gunner is still far at 2.85 seconds.
            Engine.Run(2.85f);
            Near(far, gunners[0]);
            Setting<float>("GunnerTurrets", "TetherCheckSeconds").Value = 0.2f;
            Engine.Run(0.2f);
            // After the interval is cut to 0.2 seconds, the gunner is back in its spot and has the
            // syringe given while it was away, so a tether also resyncs items.
            Near(home, gunners[0]);
            Assert.Equal(1, gunners[0].inventory.GetItemCountEffective(syringe));
            gunners[0].transform.position = far;
            // With the interval at 0.2, the second move is still far after 0.8 seconds and back
            // home after 1.0.
            Engine.Run(0.8f);
            Near(far, gunners[0]);
            Engine.Run(0.2f);
            Near(home, gunners[0]);
        }

        [Fact]
        public void TetherSameSpotGoesRightOfOwnerAndLeavesAirborneOrUngroundedGunners()
        {
            EditConfigFile("GunnerTurrets", "TetherPlacementMode", "SameSpot");
            LoadPlugin();
            var turret = Gunner();
            LoadGame();
            Ground(Vector3.zero);
            Ground(new Vector3(150f, 0f, 0f));
            new GameObject("Crate").AddComponent<BoxCollider>().transform.position = new Vector3(0f, 1f, -3f);
            var player = Player(commando);
            // The owner faces +x, so its right side is -z, which is where the placed gunner ends
            // up, at (0, 0.5, -3).
            player.GetBody().transform.rotation = Quaternion.LookRotation(Vector3.right);
            var stranded = Player(commando, new Vector3(0f, 0f, 500f));
            var placed = Summon("Turret1Master", turret, player, new Vector3(150f, 0f, 0f)).GetBody();
            var stays = new[] { new Vector3(150f, 0f, 2f), new Vector3(300f, 0f, 0f) }.Select(p => Summon("Turret1Master", turret, player, p).GetBody()).ToList();
            // These three stay where they are: one is marked airborne, one stands 300 units out
            // where there is no ground, and one belongs to an owner standing 500 units away with
            // no ground under them.
            stays[0].characterMotor.isGrounded = false;
            stays.Add(Summon("Turret1Master", turret, stranded, new Vector3(150f, 0f, -2f)).GetBody());
            var before = stays.Select(b => b.transform.position).ToList();
            Frames(1);
            Near(new Vector3(0f, 0.5f, -3f), placed);
            for (int i = 0; i < stays.Count; i++) Near(before[i], stays[i]);
        }

        class Copy : MonoBehaviour
        {
            public static readonly List<Copy> made = new List<Copy>();
            public Copy() => made.Add(this);
        }

        static GameObject Drone1 => RoR2Content.BodyPrefabs.Drone1Body;

        /// <summary>
        /// Spawns count summons of one body under the same owner; the master name defaults to
        /// Drone1Master.
        /// </summary>
        CharacterMaster[] Summons(int count, GameObject prefab, CharacterMaster owner, string name = "Drone1Master") => Enumerable.Range(0, count).Select(i => Summon(name, prefab, owner)).ToArray();

        /// <summary>
        /// Upgrade level is read as the effective count of the hidden drone upgrade item.
        /// </summary>
        static int Upgrades(CharacterMaster master) => master.inventory.GetItemCountEffective(DLC3Content.Items.DroneUpgradeHidden);

        /// <summary>
        /// Passes within 0.01 units, and prints the actual position when it fails.
        /// </summary>
        static void Near(Vector3 expected, CharacterBody body) => Assert.True(Vector3.Distance(expected, body.transform.position) < 0.01f, body.transform.position.ToString());

        GameObject Gunner()
        {
            var prefab = BodyPrefab("Turret1Body");
            // The gunner body gets a CharacterMotor marked as grounded, which the tether tests
            // need before they move it.
            prefab.AddComponent<CharacterMotor>().isGrounded = true;
            return prefab;
        }

        static void Ground(Vector3 center)
        {
            // A slab 20 by 20 and 1 thick on the World layer, set half a unit down so that its top
            // face is at center's height.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("World") };
            ground.transform.position = center + Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        }

        /// <summary>
        /// Builds an inactive interactable prefab that summons the named master for a price of 25,
        /// with a NetworkIdentity unless network is false; the card costs credits and carries
        /// weight.
        /// </summary>
        static DirectorCard Card(string name, string master, int credits = 15, int weight = 20, bool network = true, int upgrades = 0)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var summon = prefab.AddComponent<SummonMasterBehavior>();
            summon.masterPrefab = new GameObject(master);
            summon.droneUpgradeCount = upgrades;
            prefab.AddComponent<PurchaseInteraction>().cost = 25;
            if (network) prefab.AddComponent<NetworkIdentity>();
            var spawnCard = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            spawnCard.name = "isc" + name;
            spawnCard.prefab = prefab;
            spawnCard.directorCreditCost = credits;
            return new DirectorCard { spawnCard = spawnCard, selectionWeight = weight };
        }

        static DirectorCard[] Populate(int credit, params DirectorCard[] cards)
        {
            // A DirectorCore is created only when none exists, so later calls share it.
            if (!DirectorCore.instance) new GameObject("DirectorCore").AddComponent<DirectorCore>();
            var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.categories = new[] { new DirectorCardCategorySelection.Category { name = "Drones", cards = cards } };
            var director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
            director.interactableCredit = credit;
            director.interactableCategories = selection;
            director.PopulateScene();
            Engine.Frame();
            // Returns the category's cards as they stand after PopulateScene, so cards added by
            // the plugin come after the input cards.
            return selection.categories[0].cards;
        }
    }
}
