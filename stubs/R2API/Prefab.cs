// Stand-in for R2API's PrefabAPI (mod library not available here): copies a prefab into a new inactive prefab.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        static readonly HashSet<string> networkNames = new HashSet<string>();

        // The copy sits with the other prefabs (inactive, nothing runs on it). A networked copy needs a
        // NetworkIdentity and a name no other networked prefab uses.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new System.ArgumentNullException(nameof(g));
            GameObject copy = Object.Instantiate(g, RoR2.PrefabHolder.parent, false);
            copy.name = nameToSet;
            if (registerNetwork)
            {
                if (!copy.GetComponent<NetworkIdentity>()) Debug.LogError("PrefabAPI: " + nameToSet + " has no NetworkIdentity to register");
                else if (!networkNames.Add(nameToSet)) Debug.LogError("PrefabAPI: a networked prefab named " + nameToSet + " is already registered");
            }
            return copy;
        }
    }
}
