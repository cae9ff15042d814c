/*
 * Runs the summon mod through whole-game scenarios and checks the results through public game
 * state only. Each test prepares body prefabs and config, loads the plugin and then the game,
 * spawns a player and its summons, and moves time forward by frames or seconds. It then asserts on
 * permanent item counts, the current equipment index and the EquipmentSlot's performed actions.
 * Config files are edited before LoadPlugin. Settings changed after that point are checked only
 * against later spawns, uses or timed checks.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace SummonSnapshotMod.Tests
{
    public class SummonTests : GameTest
    {
        /// <summary>
        /// These are filled only by LoadWithPlayer, so Turret and Flower need LoadWithPlayer to
        /// have run first.
        /// </summary>
        GameObject turretPrefab, flowerPrefab;

        /// <summary>
        /// Lists every item def with a positive permanent count as "name=count" in ItemCatalog
        /// order, joined by commas. For example, two syringes and one medkit give
        /// "Syringe=2,Medkit=1", and an empty inventory gives "". Expected strings must therefore
        /// follow catalog order.
        /// </summary>
        static string Held(CharacterMaster m) => string.Join(",", ItemCatalog.allItemDefs.Where(d => Count(m, d) > 0).Select(d => d.name + "=" + Count(m, d)));

        /// <summary>
        /// Reads only permanent counts, so every assertion built on it ignores any other kind of
        /// stack.
        /// </summary>
        static int Count(CharacterMaster m, ItemDef item) => m.inventory.GetItemCountPermanent(item.itemIndex);

        static EquipmentIndex Equipped(CharacterMaster m) => m.inventory.currentEquipmentIndex;

        /// <summary>
        /// Needs a spawned body that has an EquipmentSlot. Otherwise Fired and the stock checks
        /// fail on a null slot.
        /// </summary>
        static EquipmentSlot Slot(CharacterMaster m) => m.GetBody().GetComponent<EquipmentSlot>();

        /// <summary>
        /// Counts the slot's performed actions, which the tests treat as the number of equipment
        /// uses a summon carried out.
        /// </summary>
        static int Fired(CharacterMaster m) => Slot(m).performedActions.Count;

        CharacterMaster Turret(CharacterMaster owner, string name = "EngiTurretMaster") => Summon(name, turretPrefab, owner);

        CharacterMaster Flower(CharacterMaster owner) => Summon("ProliferationFlowerTurretMaster", flowerPrefab, owner);

        /// <summary>
        /// Adds an EquipmentSlot to the player prefab, plus a SkillLocator whose primary is a
        /// GenericSkill, before the game loads. It fetches the summon prefabs at the same stage.
        /// The player exists and can be equipped only after LoadPlugin and LoadGame.
        /// </summary>
        CharacterMaster LoadWithPlayer(EquipmentDef equipment = null, string bodyName = "CommandoBody")
        {
            var prefab = BodyPrefab(bodyName);
            prefab.AddComponent<EquipmentSlot>();
            prefab.AddComponent<SkillLocator>().primary = prefab.AddComponent<GenericSkill>();
            turretPrefab = BodyPrefab("EngiTurretBody");
            flowerPrefab = BodyPrefab("ProliferationFlowerTurretBody");
            LoadPlugin();
            LoadGame();
            var player = Player(prefab);
            // Converting a UnityEngine.Object to bool is false for null, so leaving out the
            // equipment keeps the slot empty.
            if (equipment) player.inventory.SetEquipmentIndex(equipment.equipmentIndex);
            return player;
        }

        /// <summary>
        /// Uses the game's own Drone1Body prefab instead of one fetched through BodyPrefab.
        /// </summary>
        CharacterMaster Drone(CharacterMaster owner) => Summon("Drone1Master", RoR2Content.BodyPrefabs.Drone1Body, owner);

        /// <summary>
        /// Each case switches on one setting only. The flower slot follows RexFlowers, both
        /// engineer turret bodies follow EngineerEquipment, and the Commando body never gets a
        /// slot.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void GameLoadGivesSlotsToSwitchedOnSummonBodies(bool rex, bool engineer)
        {
            var flower = BodyPrefab("ProliferationFlowerTurretBody");
            var turret = BodyPrefab("EngiTurretBody");
            var walker = BodyPrefab("EngiWalkerTurretBody");
            var other = BodyPrefab("CommandoBody");
            LoadPlugin();
            Setting<bool>("Summons", "RexFlowers").Value = rex;
            Setting<bool>("Summons", "EngineerEquipment").Value = engineer;
            LoadGame();
            // Converting a component to bool tests whether it is present.
            Assert.Equal(new[] { rex, engineer, engineer, false }, new[] { flower, turret, walker, other }.Select(p => (bool)p.GetComponent<EquipmentSlot>()));
            // Spawns the flower prefab under another master name and owner body, so the slot
            // depends on the body prefab and not on the master.
            Assert.Equal(rex, (bool)Summon("FlowerMaster", flower, Player(other)).GetBody().GetComponent<EquipmentSlot>());
        }

        /// <summary>
        /// Expects every summon kind to copy the owner's items at spawn. The exceptions are the
        /// polyp, which gets the syringes but not the medkit, and the engineer turret, which gets
        /// nothing.
        /// </summary>
        [Fact]
        public void EachKindInheritsOwnersItemsAtSpawnButEngineerTurretsDoNot()
        {
            var syringe = Item("Syringe");
            var medkit = Item("Medkit");
            var squid = BodyPrefab("SquidTurretBody");
            var gunner = BodyPrefab("Turret1Body");
            var missile = BodyPrefab("MissileTurretBody");
            var player = LoadWithPlayer(null, "OperatorBody");
            player.inventory.GiveItemPermanent(syringe, 2);
            player.inventory.GiveItemPermanent(medkit, 1);
            // Creates the master without a body. Its body is spawned five frames later, which
            // checks that inheritance also happens on a late body spawn.
            var late = Master("ProliferationFlowerTurretMaster", flowerPrefab, player);
            var polyp = Summon("SquidTurretMaster", squid, player);
            var others = new[] { Summon("Turret1Master", gunner, player), Drone(player), Summon("MissileTurretMaster", missile, player) };
            var turret = Turret(player);
            Frames(5);
            late.SpawnBody(Vector3.zero, Quaternion.identity);
            Frames(2);
            Assert.Equal("Syringe=2,Medkit=1", Held(late));
            Assert.Equal("Syringe=2", Held(polyp));
            Assert.All(others, s => Assert.Equal("Syringe=2,Medkit=1", Held(s)));
            Assert.Equal("", Held(turret));
        }

        /// <summary>
        /// Expected counts are for Commando, Operator and Enforcer gunners in that order. Each
        /// owner holds one syringe.
        /// </summary>
        [Theory]
        [InlineData("Everyone", "1,1,1")]
        [InlineData("OperatorPurchasedOnly", "0,1,0")]
        [InlineData("OperatorAndEnforcerOnly", "0,1,1")]
        public void StationaryGunnerModeDecidesWhoseGunnersInherit(string mode, string expected)
        {
            EditConfigFile("Summons", "StationaryGunnerMode", mode);
            var syringe = Item("Syringe");
            var gunner = BodyPrefab("Turret1Body");
            var owners = new[] { "CommandoBody", "OperatorBody", "EnforcerBody" }.Select(n => BodyPrefab(n)).ToList();
            LoadPlugin();
            LoadGame();
            var gunners = owners.Select(body =>
            {
                var player = Player(body);
                player.inventory.GiveItemPermanent(syringe, 1);
                return Summon("Turret1Master", gunner, player);
            }).ToList();
            Frames(2);
            Assert.Equal(expected, string.Join(",", gunners.Select(g => Count(g, syringe))));
        }

        [Fact]
        public void BlacklistRulesDecideInheritedItems()
        {
            // One entry is an item name and the other a name token, so this checks that both forms
            // are matched.
            EditConfigFile("ItemInheritance", "CustomBlacklist", "Hoof, ITEM_BEAR_NAME");
            var items = new[] { Item("Syringe"), Item("BoxOfDynamite"), Item("GhostOnKill", "Happiest Mask"), Item("Bonds", "War Bonds"), Item("BondsPlus", "War Bonds Plus"), Item("Hoof"), Item("Bear"), Item("HoofRing"), Item("Secret", hidden: true), Item("Curse", "Hex Doll"), Item("Doppel", "Vengeful Spirit") };
            var player = LoadWithPlayer();
            foreach (var item in items) player.inventory.GiveItemPermanent(item, 1);
            var before = Flower(player);
            Frames(2);
            // Turning the blacklist off after the first flower shows which exclusions depend on
            // it. BoxOfDynamite, Bonds, Hoof and Bear come back, while Secret, Curse and Doppel
            // stay excluded either way.
            Setting<bool>("ItemInheritance", "EnableBlacklist").Value = false;
            var after = Flower(player);
            Frames(2);
            // HoofRing is kept while Hoof is blocked, so list entries must match whole names and
            // not prefixes.
            Assert.Equal("Syringe=1,GhostOnKill=1,BondsPlus=1,HoofRing=1", Held(before));
            Assert.Equal("Syringe=1,BoxOfDynamite=1,GhostOnKill=1,Bonds=1,BondsPlus=1,Hoof=1,Bear=1,HoofRing=1", Held(after));
        }

        [Fact]
        public void ClonesSummonsOfSummonsAndNonPlayerSummonsGetNothing()
        {
            var syringe = Item("Syringe");
            var fruit = Equipment("Fruit");
            var goobo = Equipment("GummyClone");
            var player = LoadWithPlayer(fruit);
            // A monster master with a null owner serves as the non-player owner for the last case.
            var monster = Master("LemurianMaster", flowerPrefab, null);
            foreach (var owner in new[] { player, monster })
            {
                owner.inventory.GiveItemPermanent(syringe, 1);
                owner.inventory.SetEquipmentIndex(fruit.equipmentIndex);
            }
            var original = Flower(player);
            Frames(2);
            // The clone is summoned from the live body object of the first flower, which makes it
            // a summon copied from a summon.
            var clone = Summon("GummyCloneMaster", original.GetBody().gameObject, player);
            clone.inventory.SetEquipmentIndex(fruit.equipmentIndex);
            // Single throws unless the clone carries exactly one AutoEquipment component at this
            // point.
            var activator = clone.GetBody().GetComponents<MonoBehaviour>().Single(c => c.GetType().Name == "AutoEquipment");
            var nested = Flower(Turret(player));
            nested.inventory.SetEquipmentIndex(goobo.equipmentIndex);
            var monsters = Flower(monster);
            Frames(3);
            // A destroyed Unity object converts to false, so this asserts the AutoEquipment
            // component was destroyed.
            Assert.False(activator);
            foreach (var summon in new[] { clone, nested, monsters })
            {
                Assert.Equal("", Held(summon));
                Assert.Equal(EquipmentIndex.None, Equipped(summon));
            }
        }

        /// <summary>
        /// Summons eleven polyps one frame apart, so each one spawns on its own frame.
        /// </summary>
        [Fact]
        public void EleventhPolypDestroysOwnersOldestAndACapOfZeroDisablesIt()
        {
            var squid = BodyPrefab("SquidTurretBody");
            var player = LoadWithPlayer();
            var polyps = Enumerable.Range(0, 11).Select(i =>
            {
                Frames(1);
                return Summon("SquidTurretMaster", squid, player);
            }).ToList();
            Frames(1);
            // Expects only the first polyp to be destroyed. The default cap is ten, since the
            // eleventh spawn removes one.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i > 0), polyps.Select(p => (bool)p));
            Setting<int>("SquidSafety", "MaxActivePerOwner").Value = 0;
            polyps.Add(Summon("SquidTurretMaster", squid, player));
            polyps.Add(Summon("SquidTurretMaster", squid, player));
            Frames(2);
            // Ten survivors plus two new polyps make twelve, showing that a cap of zero stops all
            // destruction.
            Assert.Equal(12, polyps.Count(p => p));
        }

        [Fact]
        public void SummonsTakeOwnersEquipmentAndPerformItOnlyWhenTheOwnerUsesIt()
        {
            var fruit = Equipment("Fruit");
            var player = LoadWithPlayer(fruit);
            var summons = new[] { Flower(player), Turret(player) };
            Frames(2);
            Assert.All(summons, s => Assert.Equal(fruit.equipmentIndex, Equipped(s)));
            Assert.True(Slot(player).ExecuteIfReady());
            Engine.Run(3f);
            // After the owner's single use, each summon has performed one action and still has a
            // stock of one.
            Assert.All(summons, s => Assert.Equal((1, 1), (Fired(s), Slot(s).stock)));
        }

        /// <summary>
        /// Each case gives the owner an equipment that must not be copied to summons.
        /// </summary>
        [Theory]
        [InlineData("BossHunter")]
        [InlineData("GummyClone")]
        [InlineData("TotemOfSacrifice")]
        public void SummonEquipmentFollowsOwnerUnsafeBecomingNone(string unsafeName)
        {
            var fruit = Equipment("Fruit");
            var other = Equipment("Other");
            var bad = Equipment(unsafeName);
            var player = LoadWithPlayer(bad);
            var turret = Turret(player);
            var flower = Flower(player);
            Frames(2);
            Assert.Equal(EquipmentIndex.None, Equipped(turret));
            player.inventory.SetEquipmentIndex(fruit.equipmentIndex);
            Engine.Run(1f);
            Assert.Equal((fruit.equipmentIndex, fruit.equipmentIndex), (Equipped(turret), Equipped(flower)));
            // The flower now holds equipment that differs from the owner's. The next assertion
            // expects it to keep that equipment when the owner switches back to the unsafe one,
            // while the turret is cleared to None.
            flower.inventory.SetEquipmentIndex(other.equipmentIndex);
            player.inventory.SetEquipmentIndex(bad.equipmentIndex);
            Engine.Run(1f);
            Assert.Equal((EquipmentIndex.None, other.equipmentIndex), (Equipped(turret), Equipped(flower)));
        }

        /// <summary>
        /// Traces the relay limit. The first use reaches only two of the three matching turrets,
        /// which gives "1,1,0". After the limit is set to zero the second use reaches all three.
        /// The three unsafe equipments add nothing, so the totals are "2,2,1" and the skipped
        /// summons stay at zero.
        /// </summary>
        [Fact]
        public void LinkedUseRelaysToLivingMatchingSummonsUpToTheLimit()
        {
            var fruit = Equipment("Fruit");
            var other = Equipment("Other");
            var unsafeDefs = new[] { "BossHunter", "GummyClone", "TotemOfSacrifice" }.Select(n => Equipment(n)).ToList();
            var player = LoadWithPlayer(fruit);
            var turrets = Enumerable.Range(0, 3).Select(i => Turret(player)).ToList();
            // The skipped summons are a turret holding other equipment, a turret with zero health,
            // and a clone-master turret holding the same fruit.
            var skipped = new[] { Turret(player), Turret(player), Turret(player, "GummyCloneMaster") };
            Frames(2);
            skipped[0].inventory.SetEquipmentIndex(other.equipmentIndex);
            skipped[1].GetBody().healthComponent.health = 0f;
            skipped[2].inventory.SetEquipmentIndex(fruit.equipmentIndex);
            Slot(player).ExecuteIfReady();
            Frames(1);
            Assert.Equal("1,1,0", string.Join(",", turrets.Select(Fired)));
            Setting<int>("Equipment", "LinkedMaxSummonActivations").Value = 0;
            Slot(player).ExecuteIfReady();
            Frames(1);
            foreach (var bad in unsafeDefs)
            {
                foreach (var summon in turrets.Append(player)) summon.inventory.SetEquipmentIndex(bad.equipmentIndex);
                // The owner's own use still succeeds with unsafe equipment. Only the relay to
                // summons is expected to stay silent.
                Assert.True(Slot(player).ExecuteIfReady());
                Frames(1);
            }
            Assert.Equal("2,2,1,0,0,0", string.Join(",", turrets.Concat(skipped).Select(Fired)));
        }

        [Fact]
        public void LinkedUseAimsAtFocusTargetAndCanRequireOne()
        {
            // Requires a focus target for targeted equipment, so the first use, made with no enemy
            // engaged, must not reach the turret.
            EditConfigFile("Equipment", "LinkedRequireFocusTargetForTargetedEquipment", "true");
            var fruit = Equipment("Fruit");
            var enemyPrefab = BodyPrefab("LemurianBody", team: TeamIndex.Monster);
            var player = LoadWithPlayer(fruit);
            var turret = Summon("EngiTurretMaster", turretPrefab, player, new Vector3(3f, 0f, 0f));
            var enemy = Master("LemurianMaster", enemyPrefab, null).SpawnBody(new Vector3(0f, 0f, 10f), Quaternion.identity);
            Frames(2);
            Slot(player).ExecuteIfReady();
            Frames(1);
            Assert.Equal(0, Fired(turret));
            var body = player.GetBody();
            // Holding the primary skill and damaging the enemy as the player's body is how the
            // test gives the player a focus target.
            body.inputBank.skill1.down = true;
            enemy.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 1f });
            Slot(player).ExecuteIfReady();
            Frames(1);
            var action = Assert.Single(Slot(turret).performedActions);
            // The turret stands at (3,0,0) and the enemy at (0,0,10), so the relayed aim should be
            // (-3,0,10) normalized, measured from the turret.
            Assert.True(Vector3.Distance(new Vector3(-3f, 0f, 10f).normalized, action.aimDirection) < 1e-4f);
            // The turret's own input aim is expected to remain forward after the relayed use.
            Assert.Equal(Vector3.forward, turret.GetBody().inputBank.aimDirection);
        }

        [Fact]
        public void LegacyModeFiresOwnEquipmentEachIntervalButNeverTricorn()
        {
            EditConfigFile("Equipment", "ActivationMode", "LegacyIndependentAutoUse");
            EditConfigFile("Equipment", "CheckIntervalSeconds", "1");
            var fruit = Equipment("Fruit");
            var tricorn = Equipment("BossHunter");
            var player = LoadWithPlayer(tricorn);
            var turret = Turret(player);
            var holder = Turret(player);
            Frames(1);
            turret.inventory.SetEquipmentIndex(fruit.equipmentIndex);
            holder.inventory.SetEquipmentIndex(tricorn.equipmentIndex);
            Engine.Run(2.5f);
            // With a one-second interval, 2.5 seconds gives two checks, so the fruit turret fires
            // twice and the BossHunter holder never fires.
            Assert.Equal((2, 0), (Fired(turret), Fired(holder)));
        }

        [Fact]
        public void OperatorDronesSyncAtChecksAndDestroyedOnesLeaveTracking()
        {
            EditConfigFile("Performance", "OperatorInventoryCheckSeconds", "1");
            var syringe = Item("Syringe");
            var hoof = Item("Hoof");
            var player = LoadWithPlayer(null, "OperatorBody");
            player.inventory.GiveItemPermanent(syringe, 1);
            player.inventory.GiveItemPermanent(hoof, 1);
            var drone = Drone(player);
            Frames(2);
            drone.inventory.GiveItemPermanent(syringe, 2);
            player.inventory.GiveItemPermanent(syringe, 2);
            Engine.Run(1.1f);
            // The drone inherited one syringe and then got two of its own. Only the owner's gain
            // of two is added at the check, which gives 1 + 2 + 2 = 5.
            Assert.Equal(5, Count(drone, syringe));
            var inventory = drone.inventory;
            int writes = inventory.changeCount;
            Engine.Run(2.1f);
            // With no change on the owner, the later checks must not write to the drone's
            // inventory at all.
            Assert.Equal(writes, inventory.changeCount);
            player.inventory.RemoveItemPermanent(syringe.itemIndex, 3);
            Setting<string>("ItemInheritance", "CustomBlacklist").Value = "Hoof";
            Engine.Run(1.1f);
            // The owner drops from three syringes to zero, so the drone goes from five to two.
            // Blacklisting Hoof removes the inherited hoof at the same check.
            Assert.Equal("Syringe=2", Held(drone));
            writes = inventory.changeCount;
            Object.Destroy(drone.gameObject);
            Engine.Run(1.1f);
            player.inventory.GiveItemPermanent(syringe, 2);
            Engine.Run(1.1f);
            // Once the drone is destroyed, later owner changes cause no writes to its inventory.
            Assert.Equal(writes, inventory.changeCount);
            var next = Drone(player);
            Frames(2);
            // The new drone inherits the owner's current two syringes at spawn.
            Assert.Equal("Syringe=2", Held(next));
            writes = next.inventory.changeCount;
            Object.Destroy(player.gameObject);
            Engine.Run(2.1f);
            // Destroying the owner also stops the checks from writing to its remaining drone.
            Assert.Equal(writes, next.inventory.changeCount);
        }
    }
}
