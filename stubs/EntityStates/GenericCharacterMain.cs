// Stand-in for the game's GenericCharacterMain (game not available here): turns the InputBankTest into movement,
// jumps and skill activations every physics step.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;
        protected bool jumpInputReceived;
        protected bool sprintInputReceived;
        protected bool hasCharacterMotor;
        protected bool hasCharacterDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            hasCharacterMotor = characterMotor;
            hasCharacterDirection = characterDirection;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public override void Update()
        {
            base.Update();
            UpdateAnimationParameters();
        }

        protected virtual void GatherInputs()
        {
            InputBankTest bank = inputBank;
            if (!bank) return;
            moveVector = bank.moveVector;
            aimDirection = bank.aimDirection;
            jumpInputReceived = bank.jump.justPressed;
            sprintInputReceived |= bank.sprint.down;
        }

        protected virtual void HandleMovements()
        {
            CharacterBody body = characterBody;
            if (hasCharacterMotor) characterMotor.moveDirection = moveVector;
            if (hasCharacterDirection)
            {
                Vector3 aimFlat = new Vector3(aimDirection.x, 0f, aimDirection.z);
                characterDirection.moveVector = body && body.shouldAim && aimFlat.sqrMagnitude > 0.0001f ? aimFlat : moveVector;
            }
            if (body && isAuthority)
            {
                // A sprint press starts sprinting while moving; stopping (or a skill) ends it.
                bool moving = moveVector.sqrMagnitude >= 0.0001f;
                if (sprintInputReceived && moving) body.isSprinting = true;
                if (!moving) body.isSprinting = false;
                sprintInputReceived = false;
            }
            ProcessJump();
        }

        // Jumps when jump was just pressed and the body has jumps left.
        public virtual void ProcessJump()
        {
            CharacterBody body = characterBody;
            if (!hasCharacterMotor || !jumpInputReceived || !body || !isAuthority) return;
            jumpInputReceived = false;
            CharacterMotor motor = characterMotor;
            if (motor.jumpCount >= body.maxJumpCount) return;
            // Only the vertical speed is set here. The game's jump also plays its jump animation
            // and effect, and it ungrounds the motor.
            Vector3 v = motor.velocity;
            v.y = body.jumpPower;
            motor.velocity = v;
            motor.jumpCount++;
        }

        protected virtual void PerformInputs()
        {
            InputBankTest bank = inputBank;
            if (!isAuthority || !bank) return;
            SkillLocator loc = skillLocator;
            if (loc)
            {
                HandleSkill(loc.primary, ref bank.skill1);
                HandleSkill(loc.secondary, ref bank.skill2);
                HandleSkill(loc.utility, ref bank.skill3);
                HandleSkill(loc.special, ref bank.skill4);
            }
        }

        // A held button fires the skill whenever it is ready; a must-key-press skill fires once per press.
        protected void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (!slot || !button.down || slot.mustKeyPress && button.hasPressBeenClaimed) return;
            if (slot.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }

        /// <summary>
        /// Empty in this stub, so nothing reaches the animator. The game's version writes movement
        /// and aim parameters to the model's animator every frame.
        /// </summary>
        protected virtual void UpdateAnimationParameters() { }
    }
}
