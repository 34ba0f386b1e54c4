// Stand-in for RoR2's masters, monster AI, navigation graph and scene info (game not available here).
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public bool isBoss;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.Monster;
        GameObject bodyInstanceObject;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                CharacterBody b = GetBody();
                if (b && b.teamComponent) b.teamComponent.teamIndex = value;
            }
        }

        public Loadout loadout { get; private set; } = new Loadout();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        void Awake() { loadout = new Loadout(); }

        public GameObject GetBodyObject() => bodyInstanceObject;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Instantiates bodyPrefab on the master's team and links the two (server side).
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!NetworkServer.active || !bodyPrefab) return null;
            if (bodyInstanceObject) return GetBody();
            GameObject o = Object.Instantiate(bodyPrefab, position, rotation);
            CharacterBody b = o.GetComponent<CharacterBody>();
            if (b)
            {
                b.masterObject = gameObject;
                b.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(b.bodyIndex);
            }
            TeamComponent t = o.GetComponent<TeamComponent>();
            if (t) t.teamIndex = _teamIndex;
            CharacterDirection d = o.GetComponent<CharacterDirection>();
            if (d) d.yaw = rotation.eulerAngles.y;
            bodyInstanceObject = o;
            if (o.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(o);
            return b;
        }
    }
}

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public SkillSlot skillSlot = SkillSlot.None;
        public float minDistance, maxDistance = float.PositiveInfinity;
    }

    // Picks the nearest visible enemy and keeps it for enemyAttention seconds (taunts overwrite both), then
    // steers the body's input bank at it: aim at its core, walk toward it, and hold the skill button of the first
    // driver whose distance range holds it.
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            GameObject _gameObject;
            public HurtBox bestHurtBox;
            /// <summary>
            /// The owner argument is dropped in this stub, unlike the game's Target, which keeps a
            /// reference to its BaseAI.
            /// </summary>
            public Target(BaseAI owner) { }

            public GameObject gameObject
            {
                get => _gameObject;
                set { if (_gameObject != value) { _gameObject = value; bestHurtBox = null; } }
            }
            public CharacterBody characterBody => _gameObject ? _gameObject.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent => _gameObject ? _gameObject.GetComponent<HealthComponent>() : null;

            public bool GetBullseyePosition(out Vector3 position)
            {
                if (bestHurtBox) { position = bestHurtBox.transform.position; return true; }
                CharacterBody b = characterBody;
                position = b ? b.corePosition : (_gameObject ? _gameObject.transform.position : Vector3.zero);
                return _gameObject;
            }

        }

        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public bool fullVision;
        public float stopDistance = 4f;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public Target currentEnemy;
        public Target customTarget;
        CharacterMaster _master;
        public CharacterMaster master => _master ? _master : (_master = GetComponent<CharacterMaster>());
        public CharacterBody body { get; private set; }

        void Awake()
        {
            currentEnemy = new Target(this);
            customTarget = new Target(this);
            skillDrivers = GetComponents<AISkillDriver>();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            body = master ? master.GetBody() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            enemyAttention -= Time.fixedDeltaTime;
            HealthComponent hc = currentEnemy.healthComponent;
            if (enemyAttention <= 0f || !currentEnemy.gameObject || (hc && !hc.alive))
            {
                HurtBox h = FindEnemyHurtBox(float.PositiveInfinity);
                currentEnemy.gameObject = h && h.healthComponent ? h.healthComponent.gameObject : null;
                currentEnemy.bestHurtBox = h;
                enemyAttention = currentEnemy.gameObject ? enemyAttentionDuration : 0f;
            }
            Steer();
        }

        public HurtBox FindEnemyHurtBox(float maxDistance)
        {
            if (!body || !body.teamComponent) return null;
            var s = new BullseyeSearch {
                viewer = body, searchOrigin = body.corePosition, searchDirection = Vector3.zero,
                maxDistanceFilter = maxDistance, teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                filterByLoS = !fullVision, filterByDistinctEntity = true, sortMode = BullseyeSearch.SortMode.Distance
            };
            s.RefreshCandidates();
            s.FilterOutGameObject(body.gameObject);
            foreach (HurtBox h in s.GetResults()) return h;
            return null;
        }

        void Steer()
        {
            InputBankTest bank = body.inputBank;
            if (!bank) return;
            Target t = customTarget.gameObject ? customTarget : currentEnemy;
            SkillSlot slot = SkillSlot.None;
            if (!t.GetBullseyePosition(out Vector3 at)) bank.moveVector = Vector3.zero;
            else
            {
                Vector3 to = at - bank.aimOrigin;
                if (to.sqrMagnitude > 0.0001f) bank.aimDirection = to.normalized;
                Vector3 flat = at - body.footPosition; flat.y = 0f;
                bank.moveVector = flat.magnitude > stopDistance ? flat.normalized : Vector3.zero;
                float distance = (at - body.corePosition).magnitude;
                AISkillDriver d = System.Array.Find(skillDrivers, s => s && distance >= s.minDistance && distance <= s.maxDistance);
                if (d) slot = d.skillSlot;
            }
            bank.skill1.PushState(slot == SkillSlot.Primary);
            bank.skill2.PushState(slot == SkillSlot.Secondary);
            bank.skill3.PushState(slot == SkillSlot.Utility);
            bank.skill4.PushState(slot == SkillSlot.Special);
        }
    }
}

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && n.nodeIndex == nodeIndex;
            public override int GetHashCode() => nodeIndex;
        }

        public struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
        }

        [System.Flags]
        public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

        public Node[] nodes = new Node[0];

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            HullMask hull = (HullMask)(1 << (int)hullClassification);
            int best = -1;
            float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                if ((nodes[i].forbiddenHulls & hull) != 0) continue;
                float d = (nodes[i].position - position).sqrMagnitude;
                if (d <= bestSqr) { bestSqr = d; best = i; }
            }
            return new NodeIndex(best);
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            int i = nodeIndex.nodeIndex;
            if (i < 0 || i >= nodes.Length) { position = Vector3.zero; return false; }
            position = nodes[i].position;
            return true;
        }
    }
}

namespace RoR2
{
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}
