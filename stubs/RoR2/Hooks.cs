// Stand-in for the loader's generated method hooks of the game (On.*): each hooked game method's
// event chains its handlers. The last handler added runs first, its orig calls the one added
// before it, and the first one's orig is the method's own body; -= removes one.
using System;

namespace On
{
    static class HookChain
    {
        /// <summary>
        /// The chain runs only where a method here passes its body to Call. The loader's hooks
        /// patch the game method itself, so every call of that method goes through them.
        /// </summary>
        internal static TOrig Build<TOrig, THook>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            TOrig current = body;
            if (hooks != null) foreach (Delegate handler in hooks.GetInvocationList()) current = wrap((THook)handler, current);
            return current;
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;
        internal static void Call(orig_TakeDamage body, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo) =>
            HookChain.Build(TakeDamage, body, (hook, next) => (s, d) => hook(next, s, d))(self, damageInfo);
    }

    public static class CharacterModel
    {
        public delegate void orig_UpdateItemDisplay(global::RoR2.CharacterModel self, global::RoR2.Inventory inventory);
        public delegate void hook_UpdateItemDisplay(orig_UpdateItemDisplay orig, global::RoR2.CharacterModel self, global::RoR2.Inventory inventory);
        public static event hook_UpdateItemDisplay UpdateItemDisplay;
        internal static void Call(orig_UpdateItemDisplay body, global::RoR2.CharacterModel self, global::RoR2.Inventory inventory) =>
            HookChain.Build(UpdateItemDisplay, body, (hook, next) => (s, i) => hook(next, s, i))(self, inventory);
    }

    public static class CharacterMaster
    {
        public delegate int orig_GetDeployableSameSlotLimit(global::RoR2.CharacterMaster self, global::RoR2.DeployableSlot slot);
        public delegate int hook_GetDeployableSameSlotLimit(orig_GetDeployableSameSlotLimit orig, global::RoR2.CharacterMaster self, global::RoR2.DeployableSlot slot);
        public static event hook_GetDeployableSameSlotLimit GetDeployableSameSlotLimit;
        internal static int Call(orig_GetDeployableSameSlotLimit body, global::RoR2.CharacterMaster self, global::RoR2.DeployableSlot slot) =>
            HookChain.Build(GetDeployableSameSlotLimit, body, (hook, next) => (s, d) => hook(next, s, d))(self, slot);
    }

    public static class DirectorCore
    {
        public delegate global::UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public delegate global::UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;
        internal static global::UnityEngine.GameObject Call(orig_TrySpawnObject body, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest request) =>
            HookChain.Build(TrySpawnObject, body, (hook, next) => (s, r) => hook(next, s, r))(self, request);
    }
}

namespace On.RoR2.UI
{
    public static class ScoreboardController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.ScoreboardController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.ScoreboardController self);
        public static event hook_Rebuild Rebuild;
        internal static void Call(orig_Rebuild body, global::RoR2.UI.ScoreboardController self) =>
            HookChain.Build(Rebuild, body, (hook, next) => s => hook(next, s))(self);
    }
}

namespace On.EntityStates.Totem
{
    public static class SacrificeSuccess
    {
        public delegate void orig_FixedUpdate(global::EntityStates.Totem.SacrificeSuccess self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.Totem.SacrificeSuccess self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static void Call(orig_FixedUpdate body, global::EntityStates.Totem.SacrificeSuccess self) =>
            HookChain.Build(FixedUpdate, body, (hook, next) => s => hook(next, s))(self);
    }
}
