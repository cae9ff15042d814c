/*
 * Periodically fires the equipment of the body this component sits on, and runs only on the
 * server. Each fixed step past nextAttempt, FixedUpdate finds the body, inventory and
 * EquipmentSlot. It strips Goobo-like equipment from gummy clone bodies and from minions whose
 * owner is itself a minion, then disables itself. Otherwise it activates the current equipment
 * while the predicate from Initialize returns true.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System;

namespace SummonSnapshotMod
{
    internal sealed class AutoEquipment : MonoBehaviour
    {
        /// <summary>
        /// Fixed-time stamp of the next allowed attempt; it starts at zero, so the first server
        /// step attempts at once.
        /// </summary>
        private float nextAttempt;
        private EquipmentSlot slot;
        private bool gooboUsed;
        private bool allowGoobo;
        private bool missingSlotLogged;
        private float interval = 0.25f;
        private Func<bool> autoUse;

        /// <summary>
        /// Case-insensitive substring match on the internal name or name token; a null def gives
        /// false.
        /// </summary>
        private static bool IsGooboEquipmentLocal(EquipmentDef def)
        {
            if (!def) return false;
            string name = (def.name ?? "").ToLowerInvariant();
            string token = (def.nameToken ?? "").ToLowerInvariant();
            return name.Contains("gummyclone") || name.Contains("goobo") || token.Contains("gummyclone") || token.Contains("goobo");
        }

        private static bool IsGummyCloneBody(CharacterBody body)
        {
            if (!body) return false;
            string display = body.GetDisplayName().ToLowerInvariant();
            string name = body.name.ToLowerInvariant();
            CharacterMaster master = body.master;
            string masterName = master ? master.name.ToLowerInvariant() : "";
            return display.Contains("gummy") || display.Contains("goobo") || name.Contains("gummy") || name.Contains("goob") || masterName.Contains("gummy") || masterName.Contains("goob");
        }

        public void Initialize(float seconds, Func<bool> autoUseEnabled)
        {
            // Clamped so that, for example, 0.05 becomes 0.1, which allows at most ten attempts
            // per second.
            interval = Mathf.Max(0.1f, seconds);
            autoUse = autoUseEnabled;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || Time.fixedTime < nextAttempt) return;
            // Rescheduled before any early return, so a missing slot or inventory is also retried
            // only once per interval.
            nextAttempt = Time.fixedTime + interval;
            if (!slot) slot = GetComponent<EquipmentSlot>();
            CharacterBody body = GetComponent<CharacterBody>();
            if (!body || !body.inventory) return;
            if (!slot)
            {
                // The warning is logged once per component instance.
                if (!missingSlotLogged)
                {
                    missingSlotLogged = true;
                    UnityEngine.Debug.LogWarning("[Summon Snapshot] No prefab EquipmentSlot on " + body.name + "; skipping activation to avoid network RPC corruption.");
                }
                return;
            }
            CharacterMaster master = body.master;
            if (IsGummyCloneBody(body))
            {
                body.inventory.SetEquipmentIndex(EquipmentIndex.None);
                enabled = false;
                return;
            }
            if (master && master.minionOwnership && master.minionOwnership.ownerMaster)
            {
                CharacterMaster owner = master.minionOwnership.ownerMaster;
                // The owner is itself owned, so this body is a minion of a minion; the component
                // disables itself whether or not equipment was removed.
                if (owner.minionOwnership && owner.minionOwnership.ownerMaster)
                {
                    EquipmentDef minionDef = EquipmentCatalog.GetEquipmentDef(body.inventory.currentEquipmentIndex);
                    if (IsGooboEquipmentLocal(minionDef))
                    {
                        body.inventory.SetEquipmentIndex(EquipmentIndex.None);
                    }
                    enabled = false;
                    return;
                }
            }
            // Fires by itself only while the predicate (legacy independent auto-use) is true.
            if (!autoUse()) return;
            EquipmentIndex index = body.inventory.currentEquipmentIndex;
            if (index == EquipmentIndex.None) return;
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
            if (!def) return;
            bool goobo = IsGooboEquipmentLocal(def);
            string defName = (def.name + " " + def.nameToken).ToLowerInvariant();
            // Equipment whose combined name and token contain either word is never fired here.
            if (defName.Contains("bosshunter") || defName.Contains("tricorn")) return;
            // Goobo equipment fires only when allowed and not yet used; the flag is set before the
            // call, so it counts even if the slot wasn't ready.
            if (goobo && (!allowGoobo || gooboUsed)) return;
            if (goobo) gooboUsed = true;
            slot.ExecuteIfReady();
        }
    }
}
