// Stand-in for UnityEngine.Networking (UNet, not available here): a single-player host where this
// process is both server and client; ids, spawn and lookup are kept in plain tables.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        internal static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);

        private readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }
        public uint Value => value;
        public bool IsEmpty() => value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && o.value == value;
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
    }

    // Present on every networked object; the id is handed out on Awake so objects that were never
    // spawned still have one (like a client-side object would after its spawn message).
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint nextId = 1;
        internal static readonly Dictionary<uint, NetworkIdentity> Live = new Dictionary<uint, NetworkIdentity>();

        private NetworkInstanceId id;
        internal bool spawned;
        public bool localPlayerAuthority;
        // Set by the host for the object the local player drives.
        public bool isLocalPlayer;
        public bool hasAuthority = true;

        public NetworkInstanceId netId => id;

        // A fresh id on Awake (a clone must not keep its original's), or at spawn if never awoken.
        private void Awake() => AssignId();

        internal void AssignId()
        {
            id = new NetworkInstanceId(nextId++);
            Live[id.Value] = this;
        }

        private void OnDestroy()
        {
            if (Live.TryGetValue(id.Value, out NetworkIdentity n) && ReferenceEquals(n, this)) Live.Remove(id.Value);
        }

        internal static GameObject Find(NetworkInstanceId netId)
        {
            return Live.TryGetValue(netId.Value, out NetworkIdentity n) && n ? n.gameObject : null;
        }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        public NetworkIdentity networkIdentity
        {
            get
            {
                if (!identity) identity = GetComponent<NetworkIdentity>();
                return identity;
            }
        }

        public NetworkInstanceId netId => networkIdentity ? networkIdentity.netId : NetworkInstanceId.Zero;
        public bool isLocalPlayer => networkIdentity && networkIdentity.isLocalPlayer;
        // Default: nothing to send. Subclasses write their state and say whether anything was written.
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) { return false; }
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public static class NetworkServer
    {
        // Single-player host: the server runs here unless a test says otherwise.
        public static bool active = true;
        public static readonly List<GameObject> Spawned = new List<GameObject>();

        public static void Spawn(GameObject obj)
        {
            if (!active || !obj)
            {
                Debug.LogError("NetworkServer.Spawn: no active server or no object");
                return;
            }
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>();
            if (!id)
            {
                Debug.LogError("NetworkServer.Spawn: " + obj.name + " has no NetworkIdentity");
                return;
            }
            if (id.spawned) return;
            if (id.netId.IsEmpty() || NetworkIdentity.Find(id.netId) != obj) id.AssignId();
            id.spawned = true;
            Spawned.RemoveAll(o => !o);
            Spawned.Add(obj);
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            Spawned.Remove(obj);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
    }
}
