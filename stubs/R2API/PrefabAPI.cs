// Stand-in for R2API's prefab module (R2API.PrefabAPI): records prefabs registered as network
// prefabs, refusing one without a NetworkIdentity or whose name is registered already.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        static readonly Dictionary<string, GameObject> networkPrefabs = new Dictionary<string, GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkIdentity>()) throw new ArgumentException("Prefab " + prefab.name + " has no NetworkIdentity.");
            if (networkPrefabs.ContainsKey(prefab.name)) throw new InvalidOperationException("Prefab name " + prefab.name + " is registered already.");
            networkPrefabs[prefab.name] = prefab;
        }

        public static bool IsNetworkPrefab(GameObject prefab) => prefab && networkPrefabs.TryGetValue(prefab.name, out var registered) && registered == prefab;

        public static void Reset() => networkPrefabs.Clear();
    }
}
