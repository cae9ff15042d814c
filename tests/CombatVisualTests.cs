/*
 * Checks the plugin's combat and visual behaviour end to end: damage readjustment for player
 * summons, focus-fire orders that the player's primary hits give to owned allies, and item
 * displays and model sizes for player drones. Every test first calls StartRunWithPlayer, then
 * spawns summons and enemies through GameTest, advances frames and changes settings live through
 * their config entries. Hit measures damage as the drop in the victim's health, Strike is the
 * player's 1-damage hit that can issue an order, and EnemyOf reads an ally AI's current enemy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace SummonSnapshotMod.Tests
{
    public class CombatVisualTests : GameTest
    {
        /// <summary>
        /// Empty state used as the primary skill's activation state; putting the body's state
        /// machine into it is expected to count as firing the primary.
        /// </summary>
        private class FirePrimary : EntityStates.EntityState { }

        /// <summary>
        /// Both are set by StartRunWithPlayer; every Enemy is spawned from enemyPrefab, a Lemurian
        /// body on the Monster team.
        /// </summary>
        private CharacterMaster player;
        private GameObject enemyPrefab;

        [Fact]
        public void SummonHitIsHalvedWhilePlayerEnemyAndNestedSummonHitsAreFull()
        {
            StartRunWithPlayer();
            var gunnerBody = BodyPrefab("Turret1Body");
            var gunner = Summon("Turret1Master", gunnerBody, player);
            var nested = Summon("Turret1Master", gunnerBody, gunner);
            var enemy = Enemy();
            Frames(1);
            // With 100 damage per hit, only the summon whose owner is the player is halved to 50;
            // the player, a summon of that summon and an enemy hitting the player all deal the
            // full 100.
            Assert.Equal(50f, Hit(gunner.GetBody().gameObject, enemy));
            Assert.Equal(100f, Hit(player.GetBody().gameObject, enemy));
            Assert.Equal(100f, Hit(nested.GetBody().gameObject, enemy));
            Assert.Equal(100f, Hit(enemy, player.GetBody().gameObject));
        }

        [Fact]
        public void ParentAttackerIsScaledButExcludedSummonsAndDisabledReadjustmentDealFull()
        {
            StartRunWithPlayer();
            var gunner = Summon("Turret1Master", BodyPrefab("Turret1Body"), player);
            var squid = Summon("SquidTurretMaster", BodyPrefab("SquidTurretBody"), player);
            var enemy = Enemy();
            // This child of the gunner body, used as attacker, still gets the summon's 50, so the
            // attacker is expected to be matched through its parents.
            var muzzle = new GameObject("Muzzle");
            muzzle.transform.parent = gunner.GetBody().transform;
            Frames(1);
            var excluded = Setting<string>("DamageReadjustment", "ExcludedSummons");
            Assert.Equal(50f, Hit(muzzle, enemy));
            // The squid turret deals full damage even before the list is edited.
            Assert.Equal(100f, Hit(squid.GetBody().gameObject, enemy));
            // Names in the list are expected to match regardless of case and of the space after
            // the comma, so TURRET1 reaches the Turret1 summon.
            excluded.Value = "squidturret, TURRET1";
            Assert.Equal(100f, Hit(gunner.GetBody().gameObject, enemy));
            excluded.Value = "";
            Setting<bool>("DamageReadjustment", "Enabled").Value = false;
            Assert.Equal(100f, Hit(gunner.GetBody().gameObject, enemy));
        }

        [Fact]
        public void RunStartCopyHoldsUnlessMidRunChangesAllowedThenLiveValueApplies()
        {
            StartRunWithPlayer();
            var gunner = Summon("Turret1Master", BodyPrefab("Turret1Body"), player).GetBody().gameObject;
            var enemy = Enemy();
            Frames(1);
            var multiplier = Setting<float>("DamageReadjustment", "DamageMultiplier");
            // Raised mid-run, 0.8 does not apply yet: the run keeps the multiplier copied at its
            // start, so the hit is still 50.
            multiplier.Value = 0.8f;
            Assert.Equal(50f, Hit(gunner, enemy));
            // A new run copies 0.8, and the same gunner then deals 100 × 0.8 = 80, compared to
            // three decimal places because the product is a float.
            StartRun();
            Frames(1);
            Assert.Equal(80f, Hit(gunner, enemy), 3);
            multiplier.Value = 0.3f;
            // With mid-run changes allowed the live value applies at once, 100 × 0.3 = 30, without
            // a new run.
            Setting<bool>("DamageReadjustment", "AllowMidRunDamageChanges").Value = true;
            Assert.Equal(30f, Hit(gunner, enemy), 3);
        }

        [Fact]
        public void PrimaryHitOrdersOwnedAllyOntoVictimAndIgnoresRepeatWithinCooldown()
        {
            StartRunWithPlayer();
            var drone = Ally();
            GameObject first = Enemy(), second = Enemy();
            // Holding the primary input for two frames is what lets the player's next hit count as
            // a primary hit.
            player.GetBody().inputBank.skill1.down = true;
            Frames(2);
            Strike(first);
            // Struck right after the first, the second enemy falls within the order cooldown and
            // leaves the drone on the first.
            Strike(second);
            Assert.Equal(first, EnemyOf(drone));
            // Four frames later the cooldown has passed and the same strike moves the drone to the
            // second enemy.
            Frames(4);
            Strike(second);
            Assert.Equal(second, EnemyOf(drone));
        }

        [Fact]
        public void PrimaryHitCountsByStockDropStateOrHeldInputAndOnlyOwnGrenadeAsSeparateObject()
        {
            StartRunWithPlayer("EngiBody");
            var body = player.GetBody();
            var drone = Ally();
            Frames(2);
            // Two frames with full stock, no state and no held input: a hit gives no order.
            Assert.False(Counts(drone));
            // Stock dropping from 2 to 1 marks a primary use, so the next hit orders the drone.
            body.skillLocator.primary.stock = 1;
            Frames(2);
            Assert.True(Counts(drone));
            // Eight frames later that stock drop no longer counts.
            Frames(8);
            Assert.False(Counts(drone));
            // Entering FirePrimary counts at once, without a frame passing.
            body.GetComponent<EntityStateMachine>().SetNextState(new FirePrimary());
            Assert.True(Counts(drone));
            // State cleared, so only the held input, after four frames, makes the hit count.
            body.GetComponent<EntityStateMachine>().state = null;
            body.inputBank.skill1.down = true;
            Frames(4);
            Assert.True(Counts(drone));
            Frames(4);
            // Even with the input held, a hit carried by another object as inflictor does not
            // count.
            Assert.False(Counts(drone, new GameObject("Bullet")));
            body.inputBank.skill1.down = false;
            // Named like an Engineer grenade but owned by an enemy, so it is not the player's own.
            var foreign = new GameObject("EngiGrenadeProjectile(Clone)");
            foreign.AddComponent<ProjectileController>().owner = Enemy();
            Assert.False(Counts(drone, foreign));
            var grenade = new GameObject("EngiGrenadeProjectile(Clone)");
            grenade.AddComponent<ProjectileController>().owner = body.gameObject;
            // The player's own grenade counts even with the input released.
            Assert.True(Counts(drone, grenade));
        }

        [Fact]
        public void OrderReachesAlliesInRangeByKindWhileEngineerTurretsIgnoreRange()
        {
            StartRunWithPlayer();
            var near = Ally();
            // This drone stands 200 units from the player and 260 from the enemy spawned at x =
            // 60, and is expected to be out of reach.
            var far = Ally(x: -200f);
            var gunner = Ally("Turret1");
            var engi = Ally("EngiTurret", -200f);
            player.GetBody().inputBank.skill1.down = true;
            Frames(2);
            // The drone near the player and the gunner stand at the same spot, yet only the drone
            // is ordered onto this enemy, so reach depends on the ally's kind; the Engineer turret
            // 260 units away is ordered regardless of range.
            var distant = Enemy(60f);
            Strike(distant);
            Assert.Equal(distant, EnemyOf(near));
            Assert.Null(EnemyOf(far));
            Assert.Null(EnemyOf(gunner));
            Assert.Equal(distant, EnemyOf(engi));

            var mobile = Setting<bool>("FocusFire", "IncludeMobileAllies");
            // With mobile allies excluded the drone is left out of the next order while the
            // stationary gunner takes it; four frames let the cooldown pass first.
            mobile.Value = false;
            Frames(4);
            var close = Enemy();
            Strike(close);
            Assert.NotEqual(close, EnemyOf(near));
            Assert.Equal(close, EnemyOf(gunner));

            mobile.Value = true;
            // With stationary allies excluded both the gunner and the Engineer turret are left out
            // and only the drone follows.
            Setting<bool>("FocusFire", "IncludeStationaryAllies").Value = false;
            Frames(4);
            var other = Enemy();
            Strike(other);
            Assert.Equal(other, EnemyOf(near));
            Assert.NotEqual(other, EnemyOf(gunner));
            Assert.NotEqual(other, EnemyOf(engi));
        }

        [Fact]
        public void ExpiredOrderReleasesOnlyTheEnemyThePluginSetAndLetsTheAiRefresh()
        {
            StartRunWithPlayer();
            // A one-second focus, so the order expires within the frames advanced below.
            Setting<float>("FocusFire", "FocusDurationSeconds").Value = 1f;
            var ordered = Ally();
            var chose = Ally();
            var enemy = Enemy();
            // This ally's AI already targets the enemy before any order.
            chose.GetComponent<BaseAI>().currentEnemy.gameObject = enemy;
            player.GetBody().inputBank.skill1.down = true;
            Frames(2);
            Strike(enemy);
            Assert.Equal(enemy, EnemyOf(ordered));
            Assert.NotEqual(0f, RefreshTimer(ordered));
            // Thirty frames outlast the one-second focus: the ordered ally drops the enemy and its
            // refresh timer is zeroed so its AI can pick again, while the ally whose AI chose the
            // enemy keeps it.
            Frames(30);
            Assert.Null(EnemyOf(ordered));
            Assert.Equal(0f, RefreshTimer(ordered));
            Assert.Equal(enemy, EnemyOf(chose));
        }

        [Fact]
        public void OriginalEngineerTurretDropsOutOfRangeTargetAndIsReorderedOnlyInRange()
        {
            StartRunWithPlayer();
            var turret = Ally("EngiTurret");
            var enemy = Enemy(100f);
            player.GetBody().inputBank.skill1.down = true;
            Frames(2);
            // The Engineer turret takes the order although the enemy at x = 100 is far off, and
            // still holds it 20 frames later.
            Strike(enemy);
            Frames(20);
            Assert.Equal(enemy, EnemyOf(turret));
            // After 20 more frames the turret has dropped the out-of-range enemy.
            Frames(20);
            Assert.Null(EnemyOf(turret));
            // Striking the same enemy at the same spot does not order the turret back.
            Strike(enemy);
            Assert.Null(EnemyOf(turret));
            // Moved to x = 10 and struck after four frames, the enemy is in range and the turret
            // is ordered again.
            enemy.transform.position = new Vector3(10f, 0f, 0f);
            Frames(4);
            Strike(enemy);
            Assert.Equal(enemy, EnemyOf(turret));
        }

        [Fact]
        public void DisablingFocusFireOrStartingARunReleasesEveryOrder()
        {
            StartRunWithPlayer();
            var drone = Ally();
            var turret = Ally("EngiTurret");
            var enemy = Enemy();
            player.GetBody().inputBank.skill1.down = true;
            Frames(2);
            Strike(enemy);
            // Switching focus fire off releases the orders of both the drone and the Engineer
            // turret within one frame.
            Setting<bool>("FocusFire", "Enabled").Value = false;
            Frames(1);
            Assert.Null(EnemyOf(drone));
            Assert.Null(EnemyOf(turret));

            // Switched back on, four frames pass before the next strike so it can order again.
            Setting<bool>("FocusFire", "Enabled").Value = true;
            Frames(4);
            Strike(enemy);
            Assert.Equal(enemy, EnemyOf(drone));
            // Starting a new run releases the orders as well.
            StartRun();
            Frames(1);
            Assert.Null(EnemyOf(drone));
            Assert.Null(EnemyOf(turret));
        }

        [Fact]
        public void DefaultsHidePlayerSummonsItemModelsButNotPlayersOrNonPlayersDrone()
        {
            // Items are created before StartRunWithPlayer so they are in the content its LoadGame
            // call loads.
            var item = Item("Syringe");
            StartRunWithPlayer();
            player.inventory.GiveItemPermanent(item, 1);
            // Each of these kinds summoned by the player is expected to show no item display by
            // default.
            var hidden = new[] { "SquidTurret", "ProliferationFlowerTurret", "EngiTurret", "Turret1", "BackupDrone" }
                .Select(name => Summon(name + "Master", BodyPrefab(name + "Body"), player)).ToList();
            // Same drone kind, but owned by an ownerless Lemurian master, so it is no player's
            // summon and keeps its displays like the player does.
            var enemyDrone = Summon("BackupDroneMaster", BodyPrefab("BackupDroneBody"), Master("LemurianMaster", enemyPrefab, null));
            foreach (var summon in hidden.Append(enemyDrone)) summon.inventory.GiveItemPermanent(item, 1);
            Frames(3);
            Assert.All(hidden, summon => Assert.Empty(Shown(summon)));
            Assert.Contains(item.itemIndex, Shown(player));
            Assert.Contains(item.itemIndex, Shown(enemyDrone));
        }

        [Fact]
        public void ShowDroneItemModelsReachesExistingBodyAndInventoryChangeStaysHidden()
        {
            var item = Item("Syringe");
            var other = Item("Hoof");
            StartRunWithPlayer();
            var drone = Summon("BackupDroneMaster", BodyPrefab("BackupDroneBody"), player);
            drone.inventory.GiveItemPermanent(item, 1);
            Frames(3);
            var show = Setting<bool>("ItemDisplays", "ShowDroneItemModels");
            // Turned on, the setting reaches the drone's existing body within a frame.
            show.Value = true;
            Frames(1);
            Assert.Contains(item.itemIndex, Shown(drone));
            show.Value = false;
            Frames(1);
            Assert.Empty(Shown(drone));
            // An item gained while the setting is off stays hidden.
            drone.inventory.GiveItemPermanent(other, 1);
            Frames(1);
            Assert.Empty(Shown(drone));
            var model = Model(drone);
            // Detached while the setting turns on, so the body has no model child during that
            // frame; once the model is back, the next frame shows the newer item.
            model.parent = null;
            show.Value = true;
            Frames(1);
            model.parent = drone.GetBody().transform;
            Frames(1);
            Assert.Contains(other.itemIndex, Shown(drone));
        }

        [Fact]
        public void ScanGrowsPlayersLevelSixDroneToOneAndAHalfLevelFourSizeNotNonPlayers()
        {
            // Built before the game loads so its DroneDef is in the loaded content.
            var prefab = DronePrefab();
            StartRunWithPlayer();
            var drone = Summon("BackupDroneMaster", prefab, player);
            var enemyDrone = Summon("BackupDroneMaster", prefab, Master("LemurianMaster", enemyPrefab, null));
            // Scale 2 is set before the 3.1 seconds pass; the asserts show it taken as the
            // level-four size.
            Model(drone).localScale = new Vector3(2f, 2f, 2f);
            Engine.Run(3.1f);
            // Five hidden upgrade items, level six by the test name: the player's drone ends at 2
            // × 1.5 = 3, while the enemy-owned drone stays at 1 and gets no
            // LevelFourDroneVisualCap component.
            drone.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden, 5);
            enemyDrone.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden, 5);
            Frames(1);
            Assert.Equal(3f, Model(drone).localScale.x);
            Assert.Equal(1f, Model(enemyDrone).localScale.x);
            Assert.DoesNotContain(enemyDrone.GetBody().GetComponents<MonoBehaviour>(), c => c.GetType().Name == "LevelFourDroneVisualCap");
        }

        [Fact]
        public void DroneModelIsUntouchedUpToLevelFourAndKeepsLevelFourSizeWithoutGrowth()
        {
            var prefab = DronePrefab();
            StartRunWithPlayer();
            // With growth beyond level four off, the drone keeps the scale it has at level four.
            Setting<bool>("StageCombiner", "GrowModelsBeyondLevel4").Value = false;
            var drone = Summon("BackupDroneMaster", prefab, player);
            Engine.Run(3.1f);
            // Three upgrade items, level four by the test name; the model set to 2.5 afterwards is
            // left untouched.
            drone.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden, 3);
            Model(drone).localScale = new Vector3(2.5f, 2.5f, 2.5f);
            Frames(2);
            Assert.Equal(2.5f, Model(drone).localScale.x);
            // Two more items still leave 2.5.
            drone.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden, 2);
            Frames(2);
            Assert.Equal(2.5f, Model(drone).localScale.x);
        }

        /// <summary>
        /// Builds the player prefab fully, a primary skill with two stock and FirePrimary as
        /// activation state, a skill locator and a state machine, before LoadGame, since BodyPrefab
        /// puts the prefab in the content that call loads; then loads the plugin, the game and a
        /// run, spawns the player and runs two frames.
        /// </summary>
        private void StartRunWithPlayer(string bodyName = "CommandoBody")
        {
            enemyPrefab = BodyPrefab("LemurianBody", null, TeamIndex.Monster);
            var prefab = BodyPrefab(bodyName);
            var skill = prefab.AddComponent<GenericSkill>();
            skill.skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skill.skillDef.activationState = new EntityStates.SerializableEntityStateType(typeof(FirePrimary));
            skill.stock = 2;
            prefab.AddComponent<SkillLocator>().primary = skill;
            prefab.AddComponent<EntityStateMachine>();
            LoadPlugin();
            LoadGame();
            StartRun();
            player = Player(prefab);
            Frames(2);
        }

        private GameObject DronePrefab()
        {
            var prefab = BodyPrefab("BackupDroneBody");
            prefab.GetComponent<CharacterBody>().bodyFlags = CharacterBody.BodyFlags.Drone;
            var drone = ScriptableObject.CreateInstance<DroneDef>();
            drone.bodyPrefab = prefab;
            content.droneDefs.Add(drone);
            return prefab;
        }

        /// <summary>
        /// Each call spawns a new ownerless Lemurian at (x, 0, 0), 10 units from the origin by
        /// default.
        /// </summary>
        private GameObject Enemy(float x = 10f) => Master("LemurianMaster", enemyPrefab, null).SpawnBody(new Vector3(x, 0f, 0f), Quaternion.identity).gameObject;

        /// <summary>
        /// Names containing Drone get a CharacterMotor and the turrets do not, which the tests
        /// treat as mobile versus stationary allies.
        /// </summary>
        private CharacterMaster Ally(string name = "BackupDrone", float x = 0f)
        {
            var prefab = BodyPrefab(name + "Body");
            if (name.Contains("Drone")) prefab.AddComponent<CharacterMotor>();
            return Summon(name + "Master", prefab, player, new Vector3(x, 0f, 0f));
        }

        /// <summary>
        /// Returns the drop in the victim's health, so a 100-damage hit halved by the plugin gives
        /// 50.
        /// </summary>
        private static float Hit(GameObject attacker, GameObject victim, float damage = 100f, GameObject inflictor = null)
        {
            var health = victim.GetComponent<HealthComponent>();
            float before = health.health;
            health.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage });
            return before - health.health;
        }

        private void Strike(GameObject enemy, GameObject inflictor = null) => Hit(player.GetBody().gameObject, enemy, 1f, inflictor);

        /// <summary>
        /// A fresh enemy for each check, so an earlier order onto another enemy cannot make it
        /// true.
        /// </summary>
        private bool Counts(CharacterMaster ally, GameObject inflictor = null)
        {
            var enemy = Enemy();
            Strike(enemy, inflictor);
            return EnemyOf(ally) == enemy;
        }

        private static GameObject EnemyOf(CharacterMaster ally) => ally.GetComponent<BaseAI>().currentEnemy.gameObject;

        /// <summary>
        /// Reads BaseAI's private targetRefreshTimer by reflection.
        /// </summary>
        private static float RefreshTimer(CharacterMaster ally) =>
            (float)typeof(BaseAI).GetField("targetRefreshTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ally.GetComponent<BaseAI>());

        /// <summary>
        /// Found through the model child with a CharacterModel under the body.
        /// </summary>
        private static IReadOnlyCollection<ItemIndex> Shown(CharacterMaster master) => master.GetBody().GetComponentInChildren<CharacterModel>().shownItemDisplays;

        private static Transform Model(CharacterMaster master) => master.GetBody().GetComponentInChildren<CharacterModel>().transform;
    }
}
