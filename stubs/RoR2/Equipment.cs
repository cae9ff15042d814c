// Stand-in for the game's equipment slot (RoR2.EquipmentSlot): uses a ready charge to perform the
// body's equipment, records each performed action where the host can read it, and tells the
// server's listeners.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EquipmentSlot : MonoBehaviour
    {
        public struct PerformedAction
        {
            public EquipmentDef equipment;
            public Vector3 aimDirection;
        }

        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        /// <summary>
        /// The ready charge: 1 when ready, 0 while the equipment's cooldown runs.
        /// </summary>
        public int stock = 1;
        float rechargeAt;
        public readonly List<PerformedAction> performedActions = new List<PerformedAction>();

        public bool ExecuteIfReady()
        {
            var body = GetComponent<CharacterBody>();
            var index = body && body.inventory ? body.inventory.currentEquipmentIndex : EquipmentIndex.None;
            var def = EquipmentCatalog.GetEquipmentDef(index);
            if (!def || stock <= 0 || !PerformEquipmentAction(def)) return false;
            stock--;
            rechargeAt = Time.fixedTime + def.cooldown;
            if (NetworkServer.active) onServerEquipmentActivated?.Invoke(this, index);
            return true;
        }

        bool PerformEquipmentAction(EquipmentDef equipmentDef)
        {
            var inputBank = GetComponent<InputBankTest>();
            performedActions.Add(new PerformedAction { equipment = equipmentDef, aimDirection = inputBank ? inputBank.aimDirection : transform.forward });
            return true;
        }

        void FixedUpdate()
        {
            if (stock <= 0 && Time.fixedTime >= rechargeAt) stock = 1;
        }
    }
}
