using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // Base of the hand-drawn effects spawned through EffectManager: reads the EffectData once,
    // calls Begin, and removes the effect once its Age passes life.
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        /// Seconds the effect lives; Begin sets it.
        protected float life = 1f;
        float born = -1f;

        /// Seconds since Begin; 0 before it.
        protected float Age => born < 0f ? 0f : Time.time - born;

        protected abstract void Begin();

        // Start, not Awake: EffectManager hands the data to the EffectComponent after Awake.
        void Start()
        {
            var ec = GetComponent<EffectComponent>();
            // Without data (an effect placed by hand) it starts where it stands.
            data = ec && ec.effectData != null ? ec.effectData : new EffectData { origin = transform.position };
            born = Time.time;
            Begin();
        }

        void Update()
        {
            if (born >= 0f && Age > life) Destroy(gameObject);
        }
    }
}
