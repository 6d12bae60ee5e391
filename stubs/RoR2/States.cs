// Stand-in for the game's RoR2 and EntityStates: States. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using ExtraSkillSlots;
using Object = UnityEngine.Object;

namespace RoR2
{
    /// <summary>
    /// Runs one entity state at a time. A queued state (SetNextState) takes over at the next
    /// fixed tick; the old state's OnExit still sees it in nextState.
    /// </summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        /// <summary>The state waiting for the next fixed tick (non-public in the game).</summary>
        public EntityState nextState;
        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>())
                if (m && m.customName == customName) return m;
            return null;
        }

        public bool IsInMainState()
        {
            var main = mainStateType.stateType;
            return state != null && main != null && state.GetType() == main;
        }

        /// <summary>Queues the state if the priority reaches what the queued (else current) state allows.</summary>
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        internal bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var s = nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public void SetNextState(EntityState newNextState)
        {
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(mainStateType.Instantiate() ?? new Idle());
        }

        private void Start()
        {
            EnterInitialState();
        }

        private void EnterInitialState()
        {
            if (state != null) return;
            var first = initialStateType.stateType != null ? initialStateType.Instantiate() : mainStateType.Instantiate();
            SetState(first ?? new Idle());
        }

        private void SetState(EntityState newState)
        {
            var old = state;
            try
            {
                // nextState is still set while the old state exits.
                if (old != null) old.OnExit();
            }
            finally
            {
                if (nextState == newState) nextState = null;
                newState.outer = this;
                state = newState;
                newState.OnEnter();
            }
        }

        private void FixedUpdate()
        {
            EnterInitialState();
            if (nextState != null) SetState(nextState);
            state.AdvanceFixedAge(Time.fixedDeltaTime);
            state.FixedUpdate();
        }

        private void Update()
        {
            EnterInitialState();
            state.AdvanceAge(Time.deltaTime);
            state.Update();
        }

        private void OnDestroy()
        {
            if (state != null) state.OnExit();
        }
    }

    /// <summary>The body's input for this tick: buttons, move vector and aim.</summary>
    public class InputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState skill1;
        public InputBankTest.ButtonState skill2;
        public InputBankTest.ButtonState skill3;
        public InputBankTest.ButtonState skill4;
        public InputBankTest.ButtonState jump;
        public InputBankTest.ButtonState sprint;
        public Vector3 moveVector { get; set; }

        private Vector3 aim;
        /// <summary>Fixed time until which the body keeps facing its aim (CharacterBody.SetAimTimer).</summary>
        internal float aimModeUntil = -1f;

        /// <summary>Keeps aim mode on for at least the duration from now.</summary>
        internal void RaiseAimMode(float duration) => aimModeUntil = Mathf.Max(aimModeUntil, Time.fixedTime + duration);

        /// <summary>Where the body aims; straight ahead while nothing has set it.</summary>
        public Vector3 aimDirection
        {
            get { return aim.sqrMagnitude > 0f ? aim : transform.forward; }
            set { aim = value.sqrMagnitude > 0f ? value.normalized : Vector3.zero; }
        }

        /// <summary>The body's core, else this object's position.</summary>
        public Vector3 aimOrigin
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                return body ? body.corePosition : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;

            /// <summary>One tick of input: the previous state moves to wasDown.</summary>
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }
    }
}
namespace EntityStates
{
    public enum InterruptPriority
    {
        Any = 0,
        Skill = 1,
        PrioritySkill = 2,
        Death = 7,
    }

    /// <summary>An entity state type kept by name, so copies of a component keep it.</summary>
    [Serializable]
    public struct SerializableEntityStateType
    {
        private static readonly ConcurrentDictionary<string, Type> known = new ConcurrentDictionary<string, Type>();

        /// <summary>The state class's assembly-qualified name.</summary>
        public string typeName;

        public SerializableEntityStateType(Type stateType)
        {
            typeName = null;
            this.stateType = stateType;
        }

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(typeName)) return null;
                return known.TryGetValue(typeName, out var t) ? t : Type.GetType(typeName, false);
            }
            set
            {
                typeName = value != null ? value.AssemblyQualifiedName : null;
                if (value != null) known[typeName] = value;
            }
        }

        /// <summary>Stand-in helper: a new instance of the state, or null when none is set.</summary>
        public EntityState Instantiate()
        {
            var t = stateType;
            if (t == null || t.IsAbstract || !typeof(EntityState).IsAssignableFrom(t)) return null;
            return (EntityState)Activator.CreateInstance(t);
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        protected float age { get; set; }
        protected float fixedAge { get; set; }
        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        // The body's other components are reached through the body's own accessors.
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => Of(characterBody, b => b.characterMotor);
        protected CharacterDirection characterDirection => Of(characterBody, b => b.characterDirection);
        protected InputBankTest inputBank => Of(characterBody, b => b.inputBank);
        protected SkillLocator skillLocator => Of(characterBody, b => b.skillLocator);
        /// <summary>There is one host, and it has authority over everything.</summary>
        protected bool isAuthority => true;

        internal void AdvanceAge(float dt) { age += dt; }
        internal void AdvanceFixedAge(float dt) { fixedAge += dt; }

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        private static T Of<T>(CharacterBody body, Func<CharacterBody, T> part) where T : Component => body ? part(body) : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (body)
            {
                attackSpeedStat = body.attackSpeed;
                damageStat = body.damage;
                moveSpeedStat = body.moveSpeed;
            }
        }

        protected Ray GetAimRay()
        {
            var bank = inputBank;
            if (bank) return bank.GetAimRay();
            var t = transform;
            return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        /// <summary>Keeps the body facing its aim for the duration; snap turns it now.</summary>
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (snap && characterDirection)
            {
                var flat = GetAimRay().direction;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f) characterDirection.forward = flat.normalized;
            }
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public class BaseSkillState : BaseState
    {
        /// <summary>The skill slot whose activation entered this state.</summary>
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseCharacterMain : BaseState
    {
    }

    /// <summary>
    /// The body's main state: walks toward the move input, faces the move (or the aim while aim
    /// mode lasts), jumps, sprints and runs the skills from their buttons.
    /// </summary>
    public class GenericCharacterMain : BaseCharacterMain
    {
        protected bool jumpInputReceived;
        private bool sprintInputReceived;
        private Vector3 moveVector;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                GatherInputs();
                HandleMovements();
                PerformInputs();
            }
            jumpInputReceived = false;
            sprintInputReceived = false;
        }

        public override void OnExit()
        {
            if (isAuthority && characterMotor) characterMotor.moveDirection = Vector3.zero;
            base.OnExit();
        }

        private void GatherInputs()
        {
            var bank = inputBank;
            if (!bank)
            {
                moveVector = Vector3.zero;
                return;
            }
            moveVector = bank.moveVector;
            jumpInputReceived |= bank.jump.justPressed;
            sprintInputReceived |= bank.sprint.down;
        }

        private void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection)
            {
                var bank = inputBank;
                bool aiming = bank && Time.fixedTime < bank.aimModeUntil;
                var face = aiming ? bank.aimDirection : moveVector;
                face.y = 0f;
                if (face.sqrMagnitude > 0.0001f) characterDirection.forward = face.normalized;
            }
            ProcessJump();
        }

        /// <summary>A fresh jump press jumps while jumps are left (grounded or in the air).</summary>
        public virtual void ProcessJump()
        {
            var motor = characterMotor;
            var body = characterBody;
            if (!jumpInputReceived || !motor || !body) return;
            jumpInputReceived = false;
            if (motor.jumpCount >= body.maxJumpCount) return;
            var v = motor.velocity;
            v.y = body.jumpPower;
            motor.velocity = v;
            if (motor.Motor) motor.Motor.ForceUnground();
            motor.jumpCount++;
        }

        private void PerformInputs()
        {
            var body = characterBody;
            if (body)
            {
                // The sprint button starts a sprint; it lasts while he moves.
                bool sprinting = body.isSprinting || sprintInputReceived;
                if (moveVector.sqrMagnitude < 0.01f) sprinting = false;
                if (sprinting != body.isSprinting) body.isSprinting = sprinting;
            }
            var bank = inputBank;
            if (!bank) return;
            var locator = skillLocator;
            if (locator)
            {
                HandleSkill(locator.primary, bank.skill1);
                HandleSkill(locator.secondary, bank.skill2);
                HandleSkill(locator.utility, bank.skill3);
                HandleSkill(locator.special, bank.skill4);
            }
            var extraBank = GetComponent<ExtraInputBankTest>();
            var extra = GetComponent<ExtraSkillLocator>();
            if (extraBank && extra)
            {
                if (extraBank.extraSkill1.justPressed && extra.extraFirst) extra.extraFirst.ExecuteIfReady();
                if (extraBank.extraSkill2.justPressed && extra.extraSecond) extra.extraSecond.ExecuteIfReady();
            }
        }

        // Held for most skills; a skill that must be pressed fires on a fresh press only.
        private static void HandleSkill(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot) return;
            var def = slot.skillDef;
            if (!def) return;
            if (def.mustKeyPress ? button.justPressed : button.down) slot.ExecuteIfReady();
        }
    }

    /// <summary>Death: the body stops, plays its death animation and is removed a moment later.</summary>
    public class GenericCharacterDeath : BaseState
    {
        private const float BodyPreservationDuration = 1f;
        private bool bodyRemoved;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && !bodyRemoved && fixedAge >= BodyPreservationDuration)
            {
                bodyRemoved = true;
                Object.Destroy(gameObject);
            }
        }

        /// <summary>The stand-in's animator plays no clips, so there is nothing to play here.</summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class Idle : EntityState
    {
    }
}
