// Stand-in for the game's RoR2 and EntityStates: Body. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using R2API;
using EntityStates;

namespace RoR2
{
    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        /// <summary>Given by BuffCatalog at content load; None until then.</summary>
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public bool canStack;
        public Sprite iconSprite;
        public bool isCooldown;
        public bool isDebuff;
        public bool isHidden;
    }
    public enum BuffIndex
    {
        None = -1,
    }

    /// <summary>
    /// A character: stats from the base and level fields with every GetStatCoefficients handler
    /// applied, buffs (timed ones expire), and links to the body's other components.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class CharacterBody : MonoBehaviour
    {
        // Runs after the states (0) and before the character motors (100), so a stat change made by
        // a state (sprint, a buff) reaches the motor in the same fixed step.

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        static readonly ReadOnlyCollection<CharacterBody> instancesView = instances.AsReadOnly();
        /// <summary>The live, enabled bodies.</summary>
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList => instancesView;

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;
        public bool isChampion;

        public float baseMaxHealth;
        public float levelMaxHealth;
        public float baseRegen;
        public float levelRegen;
        public float baseDamage;
        public float levelDamage;
        public float baseArmor;
        public float baseAttackSpeed = 1f;
        public float baseCrit;
        public float baseMoveSpeed;
        public float levelMoveSpeed;
        public float sprintingSpeedMultiplier = 1.45f;
        public float baseAcceleration;
        public float baseJumpPower;
        public int baseJumpCount = 1;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }

        public bool isBoss { get; set; }
        public bool isElite { get; set; }
        public bool hasEffectiveAuthority => true;
        public SkinIndex skinIndex { get; set; }
        public CharacterMaster master { get; internal set; }

        bool sprinting;
        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting != value) { sprinting = value; MarkAllStatsDirty(); } }
        }

        bool statsDirty = true;
        bool recalculating;
        int[] buffs = new int[0];
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        struct TimedBuff { public BuffIndex index; public float timer; }

        CharacterMotor motorCache;
        CharacterDirection directionCache;
        InputBankTest inputCache;
        HealthComponent healthCache;
        SkillLocator skillCache;
        TeamComponent teamCache;
        ModelLocator modelCache;
        Rigidbody rigidbodyCache;
        CapsuleCollider capsuleCache;

        // Looked up on use, so they also answer on a dormant prefab (no Awake there).
        T Find<T>(ref T cache) where T : Component
        {
            if (!cache) cache = GetComponent<T>();
            return cache;
        }
        public CharacterMotor characterMotor => Find(ref motorCache);
        public CharacterDirection characterDirection => Find(ref directionCache);
        public InputBankTest inputBank => Find(ref inputCache);
        public HealthComponent healthComponent => Find(ref healthCache);
        public SkillLocator skillLocator => Find(ref skillCache);
        public TeamComponent teamComponent => Find(ref teamCache);
        public ModelLocator modelLocator => Find(ref modelCache);
        public Rigidbody rigidbody => Find(ref rigidbodyCache);

        public BodyIndex bodyIndex => BodyCatalog.FindBodyIndex(gameObject);

        /// <summary>Gives each skill slot the variant the loadout picks for this body (slots are
        /// numbered in component order), and the body the loadout's skin.</summary>
        public void SetLoadoutServer(Loadout loadout)
        {
            skinIndex = (SkinIndex)loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex);
            var slots = gameObject.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var family = slots[i].skillFamily;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i);
                if (family && family.variants != null && variant < family.variants.Length)
                    slots[i].SetBaseSkill(family.variants[variant].skillDef);
            }
        }

        public Vector3 corePosition => transform.position;
        /// <summary>The bottom of the body's capsule (its centre is the transform's position).</summary>
        public Vector3 footPosition
        {
            get
            {
                var c = Find(ref capsuleCache);
                if (!c) return transform.position;
                return transform.TransformPoint(c.center) + Vector3.down * (c.height * 0.5f * transform.lossyScale.y);
            }
        }
        public float radius
        {
            get
            {
                var c = Find(ref capsuleCache);
                return c ? c.radius : 1f;
            }
        }

        void Awake()
        {
            RecalculateStats();
        }

        void OnEnable()
        {
            if (!instances.Contains(this)) instances.Add(this);
        }

        void OnDisable()
        {
            instances.Remove(this);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) { timedBuffs[i] = t; continue; }
                timedBuffs.RemoveAt(i);
                SetBuffCount(t.index, GetBuffCount(t.index) - 1);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>Stand-in: recalculates now when a change is pending.</summary>
        internal void EnsureStats()
        {
            if (statsDirty) RecalculateStats();
        }

        /// <summary>
        /// Base plus level growth, then the GetStatCoefficients handlers: a stat with a multiplier
        /// is base * (1 + multAdd) / (1 + reductionMultAdd); armor adds armorAdd.
        /// </summary>
        public void RecalculateStats()
        {
            if (recalculating) return;
            recalculating = true;
            try
            {
                statsDirty = false;
                float lv = level - 1f;
                var args = new RecalculateStatsAPI.StatHookEventArgs();
                RecalculateStatsAPI.GetStatCoefficientsFor(this, args);
                float oldMax = maxHealth;
                maxHealth = baseMaxHealth + levelMaxHealth * lv;
                regen = baseRegen + levelRegen * lv;
                damage = (baseDamage + levelDamage * lv) * (1f + args.damageMultAdd);
                armor = baseArmor + args.armorAdd;
                attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd) / (1f + args.attackSpeedReductionMultAdd);
                crit = baseCrit;
                float speed = (baseMoveSpeed + levelMoveSpeed * lv) * (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd);
                if (sprinting) speed *= sprintingSpeedMultiplier;
                moveSpeed = speed;
                acceleration = baseAcceleration;
                jumpPower = baseJumpPower;
                maxJumpCount = baseJumpCount;
                var hc = healthComponent;
                if (hc) hc.OnMaxHealthChanged(oldMax, maxHealth);
            }
            finally { recalculating = false; }
        }

        /// <summary>Rolled on UnityEngine.Random (seeded), so a run repeats.</summary>
        public bool RollCrit() => crit > 0f && UnityEngine.Random.value * 100f < crit;

        /// <summary>Keeps the body facing its aim for the duration (the input bank's aim mode).</summary>
        public void SetAimTimer(float duration)
        {
            var bank = inputBank;
            if (bank) bank.RaiseAimMode(duration);
        }

        // ---- buffs ----
        public int GetBuffCount(BuffIndex buffType)
        {
            int i = (int)buffType;
            return i >= 0 && i < buffs.Length ? buffs[i] : 0;
        }
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        /// <summary>Unregistered buffs (index None) are ignored, as in the game.</summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            int i = (int)buffType;
            if (i < 0) return;
            if (i >= buffs.Length) Array.Resize(ref buffs, Mathf.Max(i + 1, BuffCatalog.buffCount));
            newCount = Mathf.Max(0, newCount);
            if (buffs[i] == newCount) return;
            buffs[i] = newCount;
            MarkAllStatsDirty();
        }

        /// <summary>A buff that cannot stack is held once.</summary>
        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            int count = GetBuffCount(buffDef.buffIndex);
            if (!buffDef.canStack && count > 0) return;
            SetBuffCount(buffDef.buffIndex, count + 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) - 1);
        }

        /// <summary>
        /// A stacking buff gets one more stack with its own timer; a non-stacking one keeps one
        /// timer, raised to the longer duration.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            var index = buffDef.buffIndex;
            if (!buffDef.canStack)
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == index)
                    {
                        var t = timedBuffs[i];
                        t.timer = Mathf.Max(t.timer, duration);
                        timedBuffs[i] = t;
                        return;
                    }
                if (GetBuffCount(index) > 0) return;
            }
            timedBuffs.Add(new TimedBuff { index = index, timer = duration });
            SetBuffCount(index, GetBuffCount(index) + 1);
        }

        /// <summary>Removes every timed stack of the buff.</summary>
        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (!buffDef) return;
            var index = buffDef.buffIndex;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].index != index) continue;
                timedBuffs.RemoveAt(i);
                SetBuffCount(index, GetBuffCount(index) - 1);
            }
        }

        [Flags]
        public enum BodyFlags
        {
            IgnoreFallDamage = 1,
        }
    }

    /// <summary>Health, damage (armor, crit, force), death, regeneration and fall damage.</summary>
    public class HealthComponent : MonoBehaviour
    {
        /// <summary>Landing speeds above this (m/s) hurt, unless the body ignores fall damage.</summary>
        public const float FallDamageSpeed = 23f;
        /// <summary>Each m/s beyond FallDamageSpeed costs this share of full health.</summary>
        public const float FallDamagePerSpeed = 1f / 40f;

        public CharacterBody body;
        public float health { get; private set; }
        /// <summary>Set in Awake: health starts full there and follows max health from then on.</summary>
        bool healthSet;

        public float fullHealth => body ? body.maxHealth : 0f;
        public float combinedHealth => health;
        public bool alive => health > 0f;

        void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (body) body.EnsureStats();
            health = fullHealth;
            healthSet = true;
            // The game's server hears every landing and deals the fall damage.
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.onHitGround += hit => TakeFallDamage(hit.velocity.y);
        }

        internal void OnMaxHealthChanged(float oldMax, float newMax)
        {
            if (!healthSet || !alive) return;
            if (newMax > oldMax) health += newMax - oldMax;
            else health = Mathf.Min(health, newMax);
        }

        void FixedUpdate()
        {
            if (!alive || !body) return;
            float max = fullHealth;
            if (health < max) health = Mathf.Min(max, health + body.regen * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Rejected when dead or already rejected. Otherwise crit doubles, armor scales by
        /// 100 / (100 + armor), health drops, the force pushes, the hit is notified, and a hit that
        /// empties health kills.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            if (!alive || damageInfo.rejected) { damageInfo.rejected = true; return; }
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            float armor = body ? body.armor : 0f;
            amount *= 100f / (100f + armor);
            amount = Mathf.Max(0f, amount);
            health -= amount;
            if (damageInfo.force.sqrMagnitude > 0f) TakeDamageForce(damageInfo.force);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage
            {
                attacker = damageInfo.attacker,
                victim = gameObject,
                damage = amount,
                crit = damageInfo.crit,
                position = damageInfo.position
            });
            if (health <= 0f) Die();
        }

        void Die()
        {
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }

        /// <summary>
        /// Pushes the body: velocity changes by force / mass through its CharacterMotor (an upward
        /// result lifts it off the ground), else through its Rigidbody.
        /// </summary>
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var motor = body ? body.characterMotor : GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.velocity += force / Mathf.Max(1f, motor.mass);
                if (motor.velocity.y > 0f && motor.Motor) motor.Motor.ForceUnground();
                return;
            }
            var rb = body ? body.rigidbody : GetComponent<Rigidbody>();
            if (rb) rb.velocity += force / Mathf.Max(1f, rb.mass);
        }

        /// <summary>
        /// Stand-in: called by the character motor on landing with the downward speed. Above
        /// FallDamageSpeed the body loses FallDamagePerSpeed of full health per m/s beyond it;
        /// never lethal, none with BodyFlags.IgnoreFallDamage.
        /// </summary>
        public void TakeFallDamage(float landingSpeed)
        {
            landingSpeed = Mathf.Abs(landingSpeed);
            if (!alive || !body || landingSpeed <= FallDamageSpeed) return;
            if ((body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            float amount = Mathf.Min(fullHealth * (landingSpeed - FallDamageSpeed) * FallDamagePerSpeed, health - 1f);
            if (amount <= 0f) return;
            TakeDamage(new DamageInfo { damage = amount, position = body.footPosition, procCoefficient = 0f });
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;

        /// <summary>Puts a new deathState into the body's "Body" machine at Death priority.</summary>
        public void OnDeath()
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            var state = deathState.Instantiate();
            if (machine && state != null) machine.SetInterruptState(state, InterruptPriority.Death);
        }
    }

    /// <summary>Turns the model (targetTransform, else this transform) by yaw to face forward.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        float yaw;
        bool yawRead;

        Transform Target => targetTransform ? targetTransform : transform;

        public Vector3 forward
        {
            get { ReadYaw(); return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; }
            set
            {
                yawRead = true;
                if (value.x * value.x + value.z * value.z < 1e-8f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        void ReadYaw()
        {
            if (yawRead) return;
            yawRead = true;
            Vector3 f = Target.forward;
            if (f.x * f.x + f.z * f.z > 1e-8f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        void Apply() => Target.rotation = Quaternion.Euler(0f, yaw, 0f);

        void Awake() => ReadYaw();
    }

    /// <summary>Spawns and owns a body; its TeamComponent gives the body's team.</summary>
    public class CharacterMaster : MonoBehaviour
    {
        /// <summary>The loadout its bodies spawn with.</summary>
        public Loadout loadout = new Loadout();
        public GameObject bodyPrefab;
        GameObject bodyInstance;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;

        /// <summary>
        /// A live copy of bodyPrefab placed at position/rotation, with master and team set before
        /// its components wake.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            CharacterBody body = null;
            Engine.Spawn(bodyPrefab, position, rotation, go =>
            {
                body = go.GetComponent<CharacterBody>();
                if (body) { body.master = this; body.SetLoadoutServer(loadout); }
                var myTeam = GetComponent<TeamComponent>();
                var bodyTeam = go.GetComponent<TeamComponent>();
                if (myTeam && bodyTeam) bodyTeam.teamIndex = myTeam.teamIndex;
                bodyInstance = go;
            });
            return body;
        }
    }

    public enum DamageColorIndex
    {
        Default = 0,
    }
    /// <summary>What clients hear of an accepted hit (GlobalEventManager.onClientDamageNotified).</summary>
    public class DamageDealtMessage
    {
        public GameObject attacker;
        public GameObject victim;
        public float damage;
        public bool crit;
        public Vector3 position;
    }
    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool rejected;
    }
    public enum DamageSource
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Special = 8,
    }
    public enum DamageType
    {
        Generic = 0,
    }
    public enum DamageTypeExtended
    {
        Generic = 0,
    }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    public static class FriendlyFireManager
    {
        /// <summary>Friendly fire is off: a hit on the attacker's own team does not proceed.</summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            var team = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return team == TeamIndex.None || team != attackerTeamIndex;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        /// <summary>Raised after every accepted hit.</summary>
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        // The game's on-hit item effects: there are no items here.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        /// <summary>
        /// The game delivers this as a network message, apart from the hit itself, so a failing
        /// listener is reported and does not break the hit.
        /// </summary>
        internal static void ClientDamageNotified(DamageDealtMessage message) =>
            Engine.GuardEach(onClientDamageNotified, h => h(message), "RoR2", "onClientDamageNotified");
    }

    public enum HullClassification
    {
        Human = 0,
        Golem = 1,
    }

    /// <summary>A collider that takes hits for a HealthComponent.</summary>
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye;
        [SerializeField] Collider _collider;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;

        public Collider collider
        {
            get { if (!_collider) _collider = GetComponent<Collider>(); return _collider; }
            set => _collider = value;
        }
        /// <summary>The owning body's team when it has one, else the value set here.</summary>
        public TeamIndex teamIndex
        {
            get
            {
                var b = healthComponent ? healthComponent.body : null;
                var t = b ? b.teamComponent : null;
                return t ? t.teamIndex : _teamIndex;
            }
            set => _teamIndex = value;
        }
    }
    /// <summary>
    /// A hurt box as a state holds it and sends it (NetworkExtensions); one process holds
    /// everybody, so the reference is the hurt box itself.
    /// </summary>
    public struct HurtBoxReference
    {
        HurtBox hurtBox;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => new HurtBoxReference { hurtBox = hurtBox };

        /// <summary>The hurt box, or null when there is none or it was destroyed.</summary>
        public HurtBox ResolveHurtBox() => hurtBox ? hurtBox : null;
    }

    public class RoR2Content
    {
        public class Buffs
        {
            /// <summary>The game's own buff; registered in the buff catalog at content load.</summary>
            public static BuffDef Nullified = Make("bdNullified");

            static BuffDef Make(string name)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.isDebuff = true;
                return def;
            }
        }
    }

    /// <summary>The run: counts cleared stages.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount { get; private set; }

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        /// <summary>Stand-in only: the current stage is cleared and the next one begins.</summary>
        public void AdvanceStage() => stageClearCount++;
    }

    /// <summary>
    /// The body's team. Setting it on a body also moves the body onto the player or enemy body
    /// layer.
    /// </summary>
    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                if (GetComponent<CharacterBody>())
                    gameObject.layer = value == TeamIndex.Player ? LayerIndex.playerBody.intVal : LayerIndex.enemyBody.intVal;
            }
        }
    }
    public enum TeamIndex
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
    }

    public static class Util
    {
        /// <summary>LookRotation, or identity for a zero vector.</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-10f) return Quaternion.identity;
            return Quaternion.LookRotation(forward);
        }
    }
}
