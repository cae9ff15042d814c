/*
 * These tests drive the plugin's overlays through a simulated engine whose on-screen text is read
 * back as a list of lines. The F8 inspector lists the player's owned summons, expands and
 * collapses each row to show its items, shrinks on a small screen, and closes on resume or at run
 * end. The F9 army panel and the scoreboard army strips show, for the summons that count as army
 * members, only the items every member holds. Each test calls StartGame first, so the plugin is
 * loaded before the items and bodies are registered, and the game is loaded before the run starts.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace SummonSnapshotMod.Tests
{
    public class ScreenTests : GameTest
    {
        /// <summary>
        /// Each test fills these in through StartGame; xUnit builds a new instance for every test,
        /// so no values carry over between tests.
        /// </summary>
        ItemDef syringe, hoof;
        GameObject commando, gunner, engiTurret;

        // Loads the plugin and the game and starts a run.
        void StartGame()
        {
            LoadPlugin();
            syringe = Item("Syringe", "Soldier's Syringe");
            hoof = Item("Hoof", "Paul's Goat Hoof");
            commando = BodyPrefab("CommandoBody", "Commando");
            gunner = BodyPrefab("Turret1Body", "Gunner Turret");
            engiTurret = BodyPrefab("EngiTurretBody", "Engineer Turret");
            LoadGame();
            StartRun();
        }

        /// <summary>
        /// Returns the same master so that calls can be chained, as in Give(Give(summon, syringe,
        /// 3), hoof, 2).
        /// </summary>
        static CharacterMaster Give(CharacterMaster master, ItemDef item, int count)
        {
            master.inventory.GiveItemPermanent(item, count);
            return master;
        }

        /// <summary>
        /// Keeps only the summon header lines: a collapsed row starts with "[▶" and an expanded one
        /// with "[▼", so item lines, totals and hints are dropped.
        /// </summary>
        static string[] Rows() => Engine.Screen.Where(line => line.StartsWith("[▶") || line.StartsWith("[▼")).ToArray();

        [Fact]
        public void F8ListsOwnedSummonsWhoseRowsShowTheirOwnItems()
        {
            StartGame();
            var player = Give(Player(commando), syringe, 3);
            Give(Summon("Turret1Master", gunner, player), hoof, 2);
            Summon("EngiTurretMaster", engiTurret, player);
            // A Monster-team Lemurian with no owner is spawned so the test can show that the list
            // leaves out summons that aren't the player's.
            Summon("LemurianMaster", BodyPrefab("LemurianBody", "Lemurian", TeamIndex.Monster), null);
            Frames(5);
            Engine.PressKey(KeyCode.F8);
            Engine.Frame();
            // The Engineer Turret is listed before the Gunner Turret even though it was spawned
            // after it, so the rows are not in spawn order.
            Assert.Equal(new[] { "[▶ Engineer Turret  [EngiTurretMaster]]", "[▶ Gunner Turret  [Turret1Master]]" }, Rows());

            Engine.Click("▶ Gunner Turret  [Turret1Master]");
            Frames(2);
            // Syringe x3 is the player's stack, which the gunner also holds, and Hoof x2 was given
            // to the gunner directly; the total adds 3 + 2 = 5 stacks over 2 item types.
            string[] expanded = { "[▼ Gunner Turret  [Turret1Master]]", "    Syringe  x3", "    Hoof  x2", "    Total: 5 stacks across 2 item types" };
            // SkipWhile finds the expanded header and Take(4) reads the header and the three lines
            // after it, so the item lines must come right under their row and in this order.
            Assert.Equal(expanded, Engine.Screen.SkipWhile(line => line != expanded[0]).Take(4));

            Engine.Click("▼ Gunner Turret  [Turret1Master]");
            Frames(2);
            Assert.Equal(new[] { "[▶ Engineer Turret  [EngiTurretMaster]]", "[▶ Gunner Turret  [Turret1Master]]" }, Rows());
            Engine.Click("▶ Engineer Turret  [EngiTurretMaster]");
            Frames(2);
            Assert.Equal(new[] { "[▼ Engineer Turret  [EngiTurretMaster]]", "[▶ Gunner Turret  [Turret1Master]]" }, Rows());
            // The Engineer Turret holds none of the player's three syringes, unlike the gunner, so
            // its expanded row reports an empty inventory.
            Assert.Contains("    EMPTY INVENTORY (0 item stacks)", Engine.Screen);

            Engine.Click("Close (F8)");
            Frames(2);
            // The close button clears every line, not just the rows.
            Assert.Empty(Engine.Screen);
        }

        [Fact]
        public void F8ShrinksOnASmallScreenAndShowsTheHintOnceTheSummonIsGone()
        {
            StartGame();
            var summon = Summon("Turret1Master", gunner, Player(commando));
            Frames(5);
            // The screen is resized before F8 is pressed, so the window is laid out for 800x600
            // when it opens; its first line reports the area and scale used.
            Screen.width = 800;
            Screen.height = 600;
            Engine.PressKey(KeyCode.F8);
            Engine.Frame();
            Assert.Equal("[area 12 12 250x182 scale 2.92]", Engine.Screen[0]);
            Assert.Single(Rows());
            Assert.DoesNotContain("No owned summons detected on this client yet. Spawn a summon and reopen F8.", Engine.Screen);

            // The window stays open while its only summon is destroyed, so the test shows the list
            // rebuilding and the hint appearing without reopening F8.
            Object.Destroy(summon.gameObject);
            Frames(2);
            Assert.Empty(Rows());
            Assert.Contains("No owned summons detected on this client yet. Spawn a summon and reopen F8.", Engine.Screen);
        }

        [Fact]
        public void F8ClosesOnResumeUnlessLockedAndWhenTheRunEnds()
        {
            StartGame();
            Player(commando);
            Engine.PressKey(KeyCode.F8);
            Engine.Frame();
            // A time scale of 0 counts as paused here, and the window stays open while paused; it
            // closes on the frame after the time scale goes back to 1.
            Time.timeScale = 0f;
            Engine.Frame();
            Assert.NotEmpty(Engine.Screen);
            Time.timeScale = 1f;
            Engine.Frame();
            Assert.Empty(Engine.Screen);

            // With the lock setting on, the same pause and resume leaves the window open.
            Setting<bool>("Inspector", "LockWindowWhenResuming").Value = true;
            Engine.PressKey(KeyCode.F8);
            Engine.Frame();
            Time.timeScale = 0f;
            Engine.Frame();
            Time.timeScale = 1f;
            Engine.Frame();
            Assert.NotEmpty(Engine.Screen);

            // Ending the run and starting a new one closes even a locked window.
            Object.Destroy(Run.instance.gameObject);
            Frames(2);
            StartRun();
            Engine.Frame();
            Assert.Empty(Engine.Screen);
        }

        [Fact]
        public void F9PinsTheArmyPanelWithTheItemsEveryMemberHolds()
        {
            StartGame();
            var player = Player(commando);
            // The first gunner holds Syringe x3 and Hoof x2, the second Syringe x1 and the drone
            // Syringe x2, so the shared items are Syringe at the lowest count, 1; Hoof is held by
            // only one member and is left out.
            Give(Give(Summon("Turret1Master", gunner, player), syringe, 3), hoof, 2);
            Give(Summon("Turret1Master", gunner, player), syringe, 1);
            Give(Summon("Drone1Master", RoR2Content.BodyPrefabs.Drone1Body, player), syringe, 2);
            Frames(5);
            Engine.PressKey(KeyCode.F9);
            Frames(3);
            Assert.Contains("Commando's Army  x3", Engine.Screen);
            Assert.Contains("    Syringe x1", Engine.Screen);
            Assert.DoesNotContain(Engine.Screen, line => line.Contains("Hoof"));

            // F9 toggles: a second press removes the panel.
            Engine.PressKey(KeyCode.F9);
            Engine.Frame();
            Assert.Empty(Engine.Screen);
        }

        [Fact]
        public void F9LeavesOutPolypsOffshootsAndEngineerTurretsAndListsCandidatesWithDiagnostics()
        {
            StartGame();
            var player = Player(commando);
            Summon("SquidTurretMaster", BodyPrefab("SquidTurretBody", "Squid Polyp"), player);
            Summon("ProliferationFlowerTurretMaster", BodyPrefab("ProliferationFlowerTurretBody", "Offshoot"), player);
            Summon("EngiTurretMaster", engiTurret, player);
            var beetle = BodyPrefab("BeetleGuardAllyBody", "Beetle Guard");
            // Seven beetle guards plus the polyp, offshoot and engineer turret make the 10 owned
            // summons in the expected diagnostics line; none of them joins the army.
            for (int i = 0; i < 7; i++) Summon("BeetleGuardAllyMaster", beetle, player);
            Frames(5);
            Engine.PressKey(KeyCode.F9);
            Engine.Frame();
            Assert.Contains("Tracked masters: 11 | Owned: 10 | Player-owned: 10 | Army: 0", Engine.Screen);
            Assert.Contains("No eligible permanent allies identified yet. Open F8 to inspect all owned summons.", Engine.Screen);
            // Only six of the seven beetle guards get a "Candidate" line.
            Assert.Equal(6, Engine.Screen.Count(line => line == "Candidate: Beetle Guard"));

            // Diagnostics are turned off while the panel stays pinned; the gunner spawned next
            // must show up as a one-member army without F9 being pressed again.
            Setting<bool>("Scoreboard", "ShowDiagnostics").Value = false;
            Summon("Turret1Master", gunner, player);
            Frames(3);
            Assert.Contains("Commando's Army  x1", Engine.Screen);
            Assert.DoesNotContain(Engine.Screen, line => line.StartsWith("Tracked masters") || line.StartsWith("Candidate"));
        }

        [Fact]
        public void ScoreboardRebuildAddsAnArmyStripWithTheStacksEveryMemberHolds()
        {
            StartGame();
            var player = Player(commando);
            Give(Give(Summon("Turret1Master", gunner, player), syringe, 3), hoof, 2);
            Give(Summon("Turret1Master", gunner, player), syringe, 1);
            Frames(5);
            // A bare ScoreboardController is built and Rebuild is called directly, so the strips
            // can be checked without opening the game's scoreboard.
            var scoreboard = new GameObject("Scoreboard").AddComponent<ScoreboardController>();
            scoreboard.Rebuild();
            // The army strip comes after the player's own strip and counts both gunners as "Drones
            // x2".
            Assert.Equal(new[] { "Commando", "Commando - Drones x2" }, scoreboard.strips.Select(strip => strip.nameLabel.text));
            var shown = scoreboard.strips[1].itemInventoryDisplay.inventory;
            // The strip's inventory holds only the shared items at the lowest count: Syringe 1
            // (from 3 and 1) and no Hoof.
            Assert.Equal(1, shown.GetItemCountEffective(syringe));
            Assert.Equal(0, shown.GetItemCountEffective(hoof));
        }

        [Fact]
        public void ScoreboardAddsOneStripPerOwnerOfEligibleDronesOnlyAndDestroysOldInventories()
        {
            StartGame();
            var drone = RoR2Content.BodyPrefabs.Drone1Body;
            // Operator's drone is spawned before Commando's master exists, so the army strips
            // follow that order as well.
            Summon("Drone1Master", drone, Player(BodyPrefab("OperatorBody", "Operator")));
            var player = Player(commando);
            Summon("Turret1Master", gunner, player);
            Summon("Drone1Master", drone, player);
            Summon("EngiTurretMaster", engiTurret, Player(BodyPrefab("EngiBody", "Engineer")));
            Frames(5);
            var scoreboard = new GameObject("Scoreboard").AddComponent<ScoreboardController>();
            scoreboard.Rebuild();
            // Player strips come first, then one army strip per owner; Commando's gunner is not
            // counted (Drones x1), and Engineer's turret gives Engineer no army strip.
            Assert.Equal(new[] { "Operator", "Commando", "Engineer", "Operator - Drones x1", "Commando - Drones x1" }, scoreboard.strips.Select(strip => strip.nameLabel.text));

            var first = scoreboard.strips[3].itemInventoryDisplay.inventory;
            // Unity objects compare false once destroyed; a frame is run after the second Rebuild
            // because Destroy takes effect at the end of the frame.
            Assert.True(first);
            scoreboard.Rebuild();
            Engine.Frame();
            var second = scoreboard.strips[3].itemInventoryDisplay.inventory;
            // Rebuilding destroys the inventory shown by the previous army strip and puts a new
            // one in its place.
            Assert.False(first);
            Assert.True(second);

            // With native army rows off, only the three player strips are left and the last army
            // inventory is destroyed.
            Setting<bool>("Scoreboard", "NativeArmyRows").Value = false;
            scoreboard.Rebuild();
            Engine.Frame();
            Assert.Equal(3, scoreboard.strips.Count);
            Assert.False(second);
        }
    }
}
