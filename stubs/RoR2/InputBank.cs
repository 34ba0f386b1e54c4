// Stand-in for the game's InputBankTest (game not available here): the body's current inputs as plain data.
// Whoever drives the body (player controller, AI, test) pushes one state per button each step.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justPressed { get { return down && !wasDown; } }

            // Starts a new frame: the old state becomes wasDown; releasing frees the press claim.
            public void PushState(bool newState)
            {
                if (!newState) hasPressBeenClaimed = false;
                wasDown = down;
                down = newState;
            }
        }

        private Vector3 _aimDirection = Vector3.forward;
        private Vector3? _aimOrigin;

        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;

        public Vector3 aimDirection
        {
            get { return _aimDirection; }
            set { _aimDirection = value.sqrMagnitude > 0f ? value.normalized : Vector3.forward; }
        }

        // Where aiming starts; the body's aim origin unless set.
        public Vector3 aimOrigin
        {
            get
            {
                if (_aimOrigin.HasValue) return _aimOrigin.Value;
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
            set { _aimOrigin = value; }
        }
    }
}

namespace RoR2
{
    // The master-side marker of a player-driven character; its inputs are pushed into the body's InputBankTest by the host.
    public class PlayerCharacterMasterController : UnityEngine.Networking.NetworkBehaviour { }
}
