// Stand-in for RoR2's character parts (game not available here): model locator, model renderers, death and hurt state hand-off.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        // The model stays parented under the body here, so it follows the body without a per-frame copy.
        public Transform modelTransform;
        public bool noCorpse;
    }

    public class ItemDisplayRuleSet : ScriptableObject { }

    public class FootstepHandler : MonoBehaviour { }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        bool materialsDirty = true;
        int _invisibilityCount;

        // While above zero every base renderer is hidden (the game swaps in a cloak material instead).
        public int invisibilityCount
        {
            get => _invisibilityCount;
            set { if (_invisibilityCount != value) { _invisibilityCount = value; materialsDirty = true; } }
        }

        void LateUpdate()
        {
            if (!materialsDirty) return;
            materialsDirty = false;
            bool visible = _invisibilityCount <= 0;
            if (baseRendererInfos == null) return;
            foreach (RendererInfo ri in baseRendererInfos)
            {
                if (!ri.renderer) continue;
                if (ri.defaultMaterial) ri.renderer.sharedMaterial = ri.defaultMaterial;
                ri.renderer.shadowCastingMode = ri.defaultShadowCastingMode;
                ri.renderer.enabled = visible;
            }
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        // Called by HealthComponent when the body dies.
        public void OnDeath()
        {
            if (Util.HasEffectiveAuthority(gameObject))
            {
                if (deathStateMachine)
                {
                    EntityState s = EntityStateCatalog.InstantiateState(deathState.stateType);
                    if (s != null) deathStateMachine.SetNextState(s);
                }
                if (idleStateMachine != null)
                    foreach (EntityStateMachine m in idleStateMachine)
                        if (m && m != deathStateMachine) m.SetNextState(new Idle());
            }
            gameObject.layer = LayerIndex.debris.intVal;
        }
    }

    // Holds the state machines a hurt/stun would go to; hit-stun itself is not simulated in this stand-in.
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }
}
