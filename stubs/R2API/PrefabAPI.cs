// Stand-in for R2API's prefab module (R2API.PrefabAPI): records prefabs registered as network
// prefabs, refusing one without a NetworkIdentity; a new prefab under a name registered before is
// recorded too.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkIdentity>()) throw new ArgumentException("Prefab " + prefab.name + " has no NetworkIdentity.");
            networkPrefabs.Add(prefab);
        }

        public static bool IsNetworkPrefab(GameObject prefab) => prefab && networkPrefabs.Contains(prefab);

        public static void Reset() => networkPrefabs.Clear();
    }
}
