// Stand-in for RoR2's Util helpers and target Indicator (game not available here).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) =>
            string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) =>
            NetworkServer.active ? NetworkServer.FindLocalObject(networkInstanceId) : ClientScene.FindLocalObject(networkInstanceId);

        // The server owns every object no client drives; a client owns what it has authority over.
        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) =>
            networkIdentity && (networkIdentity.hasAuthority || NetworkServer.active && !networkIdentity.localPlayerAuthority);
    }

    // A marker shown over a target: the visualizer prefab is instantiated while active and placed on targetTransform.
    public class Indicator
    {
        public readonly GameObject visualizerPrefab;
        public GameObject visualizerInstance { get; private set; }
        public Transform visualizerTransform => visualizerInstance ? visualizerInstance.transform : null;
        Transform _targetTransform;
        bool _active;

        /// <summary>
        /// The owner argument is ignored in this stub, whereas the game's Indicator keeps it.
        /// </summary>
        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.visualizerPrefab = visualizerPrefab;
        }

        public Transform targetTransform
        {
            get => _targetTransform;
            set { _targetTransform = value; Place(); }
        }

        public bool active
        {
            get => _active;
            set
            {
                _active = value;
                if (value && !visualizerInstance && visualizerPrefab) visualizerInstance = Object.Instantiate(visualizerPrefab);
                else if (!value && visualizerInstance) { Object.Destroy(visualizerInstance); visualizerInstance = null; }
                Place();
            }
        }

        void Place()
        {
            if (!visualizerInstance) return;
            visualizerInstance.SetActive(_targetTransform);
            if (_targetTransform) visualizerTransform.position = _targetTransform.position;
        }
    }
}

namespace RoR2
{
    [System.Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
    }

    // A camera shake source; there is no camera rig here to read it, so it just lives out its duration.
    public class ShakeEmitter : MonoBehaviour
    {
        public float duration;
        float age;

        /// <summary>
        /// The wave, radius and scale flag are dropped in this stub, while the game's emitter keeps
        /// them to shape and bound the shake.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var o = new GameObject("ShakeEmitter");
            o.transform.position = position;
            ShakeEmitter e = o.AddComponent<ShakeEmitter>();
            e.duration = duration;
            return e;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }
}
