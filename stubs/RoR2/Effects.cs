// Stand-in for RoR2's effect spawning (game not available here): instantiates the effect prefab and hands it its EffectData.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject effectPrefab)
        {
            prefab = effectPrefab;
        }
        public string prefabName => prefab ? prefab.name : null;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public float genericFloat;
        public uint genericUInt;
        NetworkInstanceId rootObjectId = NetworkInstanceId.Invalid;
        NetworkInstanceId networkedObjectId = NetworkInstanceId.Invalid;

        // Objects travel as network ids, so only networked objects can be referenced.
        public GameObject rootObject
        {
            get => Util.FindNetworkObject(rootObjectId);
            set => rootObjectId = IdOf(value);
        }

        public void SetNetworkedObjectReference(GameObject networkedObject) { networkedObjectId = IdOf(networkedObject); }
        public GameObject ResolveNetworkedObjectReference() => Util.FindNetworkObject(networkedObjectId);

        public EffectData Clone() => (EffectData)MemberwiseClone();

        static NetworkInstanceId IdOf(GameObject o)
        {
            NetworkIdentity id = o ? o.GetComponent<NetworkIdentity>() : null;
            return id ? id.netId : NetworkInstanceId.Invalid;
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public string soundName;

        void Start()
        {
            if (effectData == null) return;
            GameObject root = effectData.rootObject;
            if (root && positionAtReferencedTransform) transform.SetPositionAndRotation(root.transform.position, root.transform.rotation);
            if (root && parentToReferencedTransform) transform.SetParent(root.transform, true);
            if (applyScale) transform.localScale = Vector3.one * effectData.scale;
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public static class EffectManager
    {
        // transmit would also send it to the clients; in this single-process host the one spawn is everything.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            // The prefab is instantiated directly. RoR2's EffectManager first looks the prefab up
            // in the effect catalog and refuses one that is not registered there, so an
            // unregistered effect appears with this stub but not in the game.
            GameObject o = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent ec = o.GetComponent<EffectComponent>();
            if (ec) ec.effectData = effectData.Clone();
        }
    }
}
