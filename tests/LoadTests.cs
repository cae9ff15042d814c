/*
 * Checks one load cycle: on load a legacy key is migrated and defaults are saved, unloading
 * detaches every handler, and a reload picks up values edited in the file.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace SummonSnapshotMod.Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void LoadSavesSettingsMigratesLegacyOnceAndUnloadDetachesEverything()
        {
            // Legacy spelling, with spaces in key and value, saved back as StationaryGunnerMode =
            // OperatorPurchasedOnly.
            EditConfigFile("Summons", "Stationary Gunner Turrets", "Operator Purchased Only");
            LoadPlugin();
            string saved = File.ReadAllText(ConfigPath);
            Assert.Contains("StationaryGunnerMode = OperatorPurchasedOnly", saved);
            Assert.Contains("DamageMultiplier = 0.5", saved);
            Assert.Contains("ToggleHotkey = F8", saved);
            Assert.True(Logged("Director patch installed"));
            Assert.NotEmpty(AttachedHandlers());

            UnloadPlugin();
            Assert.Empty(AttachedHandlers());

            EditConfigFile("Summons", "StationaryGunnerMode", "Everyone");
            EditConfigFile("Inspector", "ToggleHotkey", "F9");
            LoadPlugin();
            // The legacy line is still in the file, yet the edited value wins, so the migration
            // does not repeat.
            Assert.Equal("Everyone", Entry("Summons", "StationaryGunnerMode").BoxedValue.ToString());
            StartRun();
            // The F9 edited into the file, not the default F8, opens the inspector.
            Engine.PressKey(KeyCode.F9);
            Engine.Frame();
            Assert.Contains(Engine.Screen, line => line.Contains("INVENTORY INSPECTOR"));
        }
    }
}
