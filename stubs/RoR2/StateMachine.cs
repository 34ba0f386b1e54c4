// Stand-in for the game's EntityStateMachine / NetworkStateMachine (game not available here): runs one EntityState at a
// time; a pending state replaces the current one at the start of the next FixedUpdate.
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        public EntityState nextState;

        void Awake()
        {
            nextState = null;
            state = new Uninitialized { outer = this };
        }

        void Start()
        {
            if (!(state is Uninitialized)) return;
            EntityState first = initialStateType.Instantiate() ?? mainStateType.Instantiate();
            if (first != null) SetState(first);
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state != null) state.FixedUpdate();
        }

        void Update()
        {
            if (state != null) state.Update();
        }

        void OnDestroy()
        {
            if (state == null) return;
            EntityState old = state;
            state = null;
            old.OnExit();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null) newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() { SetNextState(mainStateType.Instantiate()); }

        // Exits the current state and enters the new one right away.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            if (state != null) state.OnExit();
            state = newState;
            state.OnEnter();
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        // Queues the state if the current (or pending) one may be interrupted at this priority.
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() { return nextState != null; }

        public bool IsInMainState() { return state != null && state.GetType() == mainStateType.stateType; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine m in gameObject.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }
    }

    // The machines the game syncs over the network; kept as plain data here.
    public class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField] internal EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
