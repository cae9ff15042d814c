/*
 * These tests cover the plugin's settings: legacy config keys that migrate once, blacklist edits
 * that take effect on the next summon, controls registered in the RiskOfOptions menu when that
 * assembly is loaded first, and a failsafe around the Sacrifice Totem success state. The config
 * file is edited before LoadPlugin so that the plugin reads the values at startup, while Setting
 * changes a live entry afterwards. The totem tests add their own hook through the On. events
 * before loading the plugin, so they can count how often the original FixedUpdate still runs, and
 * they remove it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx.Configuration;
using EntityStates.Totem;
using RoR2;
using UnityEngine;
using Xunit;

namespace SummonSnapshotMod.Tests
{
    public class SettingsTests : GameTest
    {
        [Fact]
        public void LegacyPlacementsMigrateOnFirstLoadOnly()
        {
            // Legacy keys are written with display values such as "Same Spot", and the first load
            // has to turn them into the enum names SameSpot and OperatorAndEnforcerOnly.
            EditConfigFile("GunnerTurrets", "TetherPlacement", "Same Spot");
            EditConfigFile("Summons", "Stationary Gunner Turrets", "Operator and Enforcer Only");
            LoadPlugin();
            Assert.Equal("SameSpot", Entry("GunnerTurrets", "TetherPlacementMode").BoxedValue.ToString());
            Assert.Equal("OperatorAndEnforcerOnly", Entry("Summons", "StationaryGunnerMode").BoxedValue.ToString());

            UnloadPlugin();
            // On the second load the new keys are edited while the migrated values are still in
            // the file; the edited values win, so the migration doesn't run again.
            EditConfigFile("GunnerTurrets", "TetherPlacementMode", "SpreadAroundOwner");
            EditConfigFile("Summons", "StationaryGunnerMode", "OperatorPurchasedOnly");
            LoadPlugin();
            Assert.Equal("SpreadAroundOwner", Entry("GunnerTurrets", "TetherPlacementMode").BoxedValue.ToString());
            Assert.Equal("OperatorPurchasedOnly", Entry("Summons", "StationaryGunnerMode").BoxedValue.ToString());

            UnloadPlugin();
            // Deleting the config file makes the next load a first load again, and this time the
            // legacy values map to SpreadAroundOwner and Everyone.
            File.Delete(ConfigPath);
            EditConfigFile("GunnerTurrets", "TetherPlacement", "Next To Me");
            EditConfigFile("Summons", "Stationary Gunner Turrets", "Nobody");
            LoadPlugin();
            Assert.Equal("SpreadAroundOwner", Entry("GunnerTurrets", "TetherPlacementMode").BoxedValue.ToString());
            Assert.Equal("Everyone", Entry("Summons", "StationaryGunnerMode").BoxedValue.ToString());
        }

        [Fact]
        public void BlacklistChangesApplyToTheNextGrant()
        {
            LoadPlugin();
            var commando = BodyPrefab("CommandoBody");
            var gunner = BodyPrefab("Turret1Body");
            var syringe = Item("Syringe");
            var warbanner = Item("Warbanner");
            LoadGame();
            StartRun();
            var player = Player(commando);
            player.inventory.GiveItemPermanent(syringe, 2);
            player.inventory.GiveItemPermanent(warbanner, 1);
            Engine.Frame();
            // Spawns a new gunner for each call and reads its permanent Syringe and Warbanner
            // counts after one frame, so each call is a fresh grant under the current settings.
            int[] Grant()
            {
                var summon = Summon("Turret1Master", gunner, player);
                Engine.Frame();
                return new[] { summon.inventory.GetItemCountPermanent(syringe.itemIndex), summon.inventory.GetItemCountPermanent(warbanner.itemIndex) };
            }

            // With the default blacklist on, the two syringes are passed on but the Warbanner is
            // not.
            Assert.Equal(new[] { 2, 0 }, Grant());
            Setting<string>("ItemInheritance", "CustomBlacklist").Value = "Syringe";
            // The custom blacklist stacks on top of the default one, so both items are withheld.
            Assert.Equal(new[] { 0, 0 }, Grant());
            Setting<bool>("ItemInheritance", "UseDefaultBlacklist").Value = false;
            // With the default blacklist off, the Warbanner comes through while the custom entry
            // still withholds Syringe; neither change needs the plugin to be reloaded.
            Assert.Equal(new[] { 0, 1 }, Grant());
        }

        [Fact]
        public void OptionsMenuLoadedFirstGetsOneControlPerSetting()
        {
            var controls = new List<Control>();
            var context = LoadPluginAfterOptionsMenu(controls);
            // The context is collectible, so it only goes away once nothing holds a reference to
            // the RiskOfOptions types; collecting up to 20 times and then asserting it is gone
            // shows the plugin kept no such reference.
            for (int i = 0; context.IsAlive && i < 20; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            Assert.False(context.IsAlive);

            // These keys must get no control at all, whatever their setting type.
            string[] none = { "DefaultBlacklistContents", "Stationary Gunner Turrets", "TetherPlacement", "UpgradeMappings", "VisualSuppression", "MaximumConsecutiveErrors" };
            foreach (var pair in plugin.Config)
            {
                var type = pair.Value.SettingType;
                // Expected control kind for each setting type: enum to ChoiceOption, bool to
                // CheckBoxOption, int to IntSliderOption, float to SliderOption, string to
                // StringInputFieldOption; any other type gets none.
                string kind = none.Contains(pair.Key.Key) ? null : type.IsEnum ? "ChoiceOption" : type == typeof(bool) ? "CheckBoxOption" : type == typeof(int) ? "IntSliderOption"
                    : type == typeof(float) ? "SliderOption" : type == typeof(string) ? "StringInputFieldOption" : null;
                // Every config entry gets exactly one control of the expected kind, or none, so a
                // duplicate registration would fail here.
                Assert.Equal(kind == null ? new string[0] : new[] { kind }, controls.Where(c => c.Entry == pair.Value).Select(c => c.Kind));
            }
            Assert.All(controls, c => Assert.Equal(("com.dradalio.summonsnapshot", "Summon Snapshot"), (c.Guid, c.Name)));
            Assert.DoesNotContain(controls, c => c.Entry.SettingType == typeof(KeyboardShortcut));
            // MaximumConsecutiveErrors is an int without slider settings; it is skipped with a
            // single warning instead of getting a control.
            Assert.Single(log, line => line.Contains("Numeric control skipped"));
            Assert.True(Logged("Warning: [OPTIONS] Numeric control skipped (no SliderConfig): MaximumConsecutiveErrors"));
            var damage = controls.Single(c => c.Entry.Definition.Key == "DamageMultiplier").Slider;
            // The float slider carries its range and display format, and the int slider its range
            // and step, read from the copied public fields of each option's config object.
            Assert.Equal((0.2f, 1f, "{0:0.00}x"), ((float)damage["min"], (float)damage["max"], (string)damage["formatString"]));
            var turrets = controls.Single(c => c.Entry.Definition.Key == "MaxEngineerTurrets").Slider;
            Assert.Equal((0, 24, 1), ((int)turrets["min"], (int)turrets["max"], (int)turrets["increment"]));
            // The count in the log has to match the number of controls actually recorded.
            Assert.True(Logged("[OPTIONS] Registered " + controls.Count + " RiskOfOptions controls."));
            Assert.False(Logged("config remains available"));
        }

        [Fact]
        public void WithoutOptionsMenuLogSaysConfigFileStaysAvailable()
        {
            LoadPlugin();
            Assert.True(Logged("[OPTIONS] RiskOfOptions not loaded; BepInEx config remains available."));
            Assert.False(Logged("RiskOfOptions controls"));
        }

        [Fact]
        public void FailsafeQuarantinesTotemAtThirdNullReference()
        {
            EditConfigFile("Safety", "EnableSacrificeTotemFailsafe", "true");
            int runs = 0;
            // The counting hook is added before the plugin loads, and runs counts how many ticks
            // still reach the original FixedUpdate.
            On.EntityStates.Totem.SacrificeSuccess.hook_FixedUpdate count = (orig, self) => { runs++; orig(self); };
            On.EntityStates.Totem.SacrificeSuccess.FixedUpdate += count;
            LoadPlugin();
            var success = Totem(out var machine);

            // The totem has no PurchaseInteraction, so every tick here fails with a null
            // reference; the first two are swallowed, the state stays put and nothing is logged.
            Assert.Null(Record.Exception(success.FixedUpdate));
            Assert.Null(Record.Exception(success.FixedUpdate));
            Assert.Same(success, machine.state);
            Assert.False(Logged("[SAFETY]"));
            // The third consecutive failure quarantines the totem: the machine falls back to its
            // main state, a plain EntityState, and one warning is logged.
            Assert.Null(Record.Exception(success.FixedUpdate));
            Assert.Equal(typeof(EntityStates.EntityState), machine.state.GetType());
            Assert.Single(log, line => line.StartsWith("Warning: [SAFETY] Sacrifice Totem success state threw 3"));
            success.FixedUpdate();
            success.FixedUpdate();
            // Five ticks were made but only three reached the original, so a quarantined state no
            // longer calls it.
            Assert.Equal(3, runs);
            On.EntityStates.Totem.SacrificeSuccess.FixedUpdate -= count;
        }

        [Fact]
        public void FailsafeCountsOnlyConsecutiveNullReferencesAndOffRunsOriginal()
        {
            EditConfigFile("Safety", "EnableSacrificeTotemFailsafe", "true");
            Exception other = null;
            int runs = 0;
            On.EntityStates.Totem.SacrificeSuccess.hook_FixedUpdate inner = (orig, self) => { runs++; if (other != null) throw other; orig(self); };
            On.EntityStates.Totem.SacrificeSuccess.FixedUpdate += inner;
            LoadPlugin();
            var success = Totem(out var machine);
            success.FixedUpdate();
            success.FixedUpdate();
            // With a PurchaseInteraction present, the tick doesn't throw, which breaks the run of
            // two failures; the component is then destroyed and a frame is run so that the removal
            // takes effect.
            var purchase = machine.gameObject.AddComponent<PurchaseInteraction>();
            success.FixedUpdate();
            UnityEngine.Object.Destroy(purchase);
            Engine.Frame();
            success.FixedUpdate();
            success.FixedUpdate();
            // Two failures after the successful tick are not enough, which shows the counter was
            // reset; the third one makes the quarantine.
            Assert.Same(success, machine.state);
            success.FixedUpdate();
            Assert.NotSame(success, machine.state);

            // With the limit at 0, the very first failure quarantines.
            Setting<int>("Safety", "MaximumConsecutiveErrors").Value = 0;
            success = Totem(out machine);
            success.FixedUpdate();
            Assert.NotSame(success, machine.state);

            // Exceptions other than a null reference are rethrown and do not quarantine the totem.
            other = new InvalidOperationException();
            success = Totem(out machine);
            Assert.Throws<InvalidOperationException>(success.FixedUpdate);
            Assert.Same(success, machine.state);

            other = null;
            Setting<bool>("Safety", "EnableSacrificeTotemFailsafe").Value = false;
            success = Totem(out machine);
            runs = 0;
            // With the failsafe off, every tick runs the original and the null reference reaches
            // the caller, three times in a row, without a quarantine.
            for (int tick = 1; tick <= 3; tick++)
            {
                Assert.Throws<NullReferenceException>(success.FixedUpdate);
                Assert.Equal(tick, runs);
            }
            Assert.Same(success, machine.state);
            On.EntityStates.Totem.SacrificeSuccess.FixedUpdate -= inner;
        }

        /// <summary>
        /// A totem in its success state and without a PurchaseInteraction; inactive, so only the test ticks it.
        /// </summary>
        private static SacrificeSuccess Totem(out EntityStateMachine machine)
        {
            var totem = new GameObject("TotemOfSacrifice");
            totem.SetActive(false);
            machine = totem.AddComponent<EntityStateMachine>();
            // The main state is a plain EntityState, which is the type the quarantine tests expect
            // the machine to fall back to.
            machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.EntityState));
            var success = new SacrificeSuccess();
            machine.SetNextState(success);
            return success;
        }

        /// <summary>
        /// Plain copy of one registered option: the types and fields it uses come from BepInEx or
        /// the base library, so it holds nothing that belongs to the unloadable options assembly.
        /// </summary>
        private sealed class Control
        {
            public string Guid, Name, Kind;
            public ConfigEntryBase Entry;
            /// <summary>
            /// Public fields of the option's config object by name, such as min, max or
            /// formatString; null when the option has no config object.
            /// </summary>
            public Dictionary<string, object> Slider;
        }

        /// <summary>
        /// Loads the options menu before the plugin in a context unloaded afterwards, copying what it recorded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WeakReference LoadPluginAfterOptionsMenu(List<Control> controls)
        {
            // The second argument makes the context collectible, so it can be unloaded after the
            // plugin has registered its controls.
            var context = new AssemblyLoadContext("RiskOfOptions", true);
            try
            {
                var options = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "RiskOfOptions.dll"));
                LoadPlugin();
                // The options are read by reflection, since their types exist only inside the
                // loaded assembly.
                foreach (object registered in (IEnumerable)options.GetType("RiskOfOptions.ModSettingsManager").GetField("Options").GetValue(null))
                {
                    object option = Read(registered, "Option"), config = Read(option, "Config");
                    controls.Add(new Control
                    {
                        Guid = (string)Read(registered, "ModGuid"),
                        Name = (string)Read(registered, "ModName"),
                        Kind = option.GetType().Name,
                        Entry = (ConfigEntryBase)Read(option, "ConfigEntry"),
                        Slider = config?.GetType().GetFields().ToDictionary(field => field.Name, field => field.GetValue(config)),
                    });
                }
            }
            finally
            {
                // The unload is in finally so that it runs even when loading or reading fails.
                context.Unload();
            }
            // Only a weak reference goes back to the caller, so its check doesn't keep the context
            // alive.
            return new WeakReference(context);
        }

        /// <summary>
        /// Reads a public field when one of that name exists, and a public property otherwise.
        /// </summary>
        private static object Read(object source, string member) => source.GetType().GetField(member) is var field && field != null ? field.GetValue(source) : source.GetType().GetProperty(member).GetValue(source);
    }
}
