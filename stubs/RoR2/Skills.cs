// Stand-in for the game's RoR2 and EntityStates: Skills. Plain own code written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;
using RoR2.Skills;
using EntityStates;

namespace RoR2
{
    /// <summary>
    /// A skill slot: the base skill is the family's first variant, an override of higher priority
    /// replaces it. Each skill def keeps its own stock and recharge while another one is shown.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] private SkillFamily _skillFamily;
        public string skillName;

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        private struct Charge
        {
            public int stock;
            public float rechargeStopwatch;
        }

        private readonly List<SkillOverride> overrides = new List<SkillOverride>();
        private readonly Dictionary<SkillDef, Charge> charges = new Dictionary<SkillDef, Charge>();
        private SkillFamily baseFamily;
        private SkillDef baseSkill;
        private SkillDef current;
        private int currentStock;
        private int currentMaxStock;
        private float currentStopwatch;

        /// <summary>Looked up on use: the body component may wake after this one.</summary>
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get { Refresh(); return current; } }
        public int maxStock { get { Refresh(); return currentMaxStock; } }
        public int stock { get { Refresh(); return currentStock; } set { Refresh(); currentStock = value; } }
        public float rechargeStopwatch { get { Refresh(); return currentStopwatch; } set { Refresh(); currentStopwatch = value; } }

        private void Awake()
        {
            Refresh();
        }

        private void FixedUpdate()
        {
            var def = skillDef;
            if (def) def.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        // Brings the shown skill in line with the family and the overrides.
        private void Refresh()
        {
            if (baseFamily != _skillFamily)
            {
                baseFamily = _skillFamily;
                var variants = baseFamily ? baseFamily.variants : null;
                baseSkill = variants != null && variants.Length > 0 ? variants[0].skillDef : null;
            }
            SkillDef wanted = baseSkill;
            bool found = false;
            SkillOverridePriority best = default;
            foreach (var o in overrides)
            {
                if (!found || o.priority >= best)
                {
                    found = true;
                    best = o.priority;
                    wanted = o.skillDef;
                }
            }
            if (wanted != current) Assign(wanted);
        }

        private void Assign(SkillDef def)
        {
            if (current) charges[current] = new Charge { stock = currentStock, rechargeStopwatch = currentStopwatch };
            current = def;
            currentMaxStock = def ? def.baseMaxStock : 0;
            if (def && charges.TryGetValue(def, out var saved))
            {
                currentStock = saved.stock;
                currentStopwatch = saved.rechargeStopwatch;
            }
            else
            {
                // A skill shown for the first time starts charged.
                currentStock = currentMaxStock;
                currentStopwatch = 0f;
            }
            if (def && def.fullRestockOnAssign) currentStock = currentMaxStock;
        }

        /// <summary>The slot's own skill (a loadout variant of its family), under any overrides.</summary>
        public void SetBaseSkill(SkillDef def)
        {
            Refresh();
            baseSkill = def;
            Refresh();
        }

        public float CalculateFinalRechargeInterval()
        {
            var def = skillDef;
            // The interval is the skill def's base value clamped at zero, and nothing of the slot
            // or body changes it in this stub; the game's GenericSkill also applies the slot's
            // cooldown scale and flat cooldown reduction, with a floor, so recharge timings here
            // match the game only when those are neutral.
            return def ? Mathf.Max(0f, def.baseRechargeInterval) : 0f;
        }

        public void RecalculateMaxStock()
        {
            var def = skillDef;
            currentMaxStock = def ? def.baseMaxStock : 0;
        }

        public bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !def.CanExecute(this)) return false;
            def.OnExecute(this);
            return true;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, GenericSkill.SkillOverridePriority priority)
        {
            if (!skillDef) return;
            foreach (var o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, GenericSkill.SkillOverridePriority priority)
        {
            for (int i = 0; i < overrides.Count; i++)
            {
                var o = overrides[i];
                if (o.source == source && o.skillDef == skillDef && o.priority == priority)
                {
                    overrides.RemoveAt(i);
                    Refresh();
                    return;
                }
            }
        }

        /// <summary>The machine the shown skill activates its state in.</summary>
        internal EntityStateMachine FindStateMachine(SkillDef def)
        {
            return def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
        }

        /// <summary>Recharge while below the maximum: rechargeStock per interval.</summary>
        internal void RunRecharge(float deltaTime)
        {
            var def = skillDef;
            if (!def || currentStock >= currentMaxStock) return;
            if (def.beginSkillCooldownOnSkillEnd)
            {
                // The cooldown waits until the skill's own state has ended.
                var machine = FindStateMachine(def);
                var running = def.activationState.stateType;
                if (machine && running != null && machine.state != null && machine.state.GetType() == running) return;
            }
            currentStopwatch += deltaTime;
            float interval = CalculateFinalRechargeInterval();
            if (currentStopwatch >= interval)
            {
                currentStopwatch -= interval;
                currentStock = Mathf.Min(currentMaxStock, currentStock + def.rechargeStock);
                if (currentStock >= currentMaxStock) currentStopwatch = 0f;
            }
        }

        public enum SkillOverridePriority
        {
            /// <summary>
            /// The stub names only Upgrade, at 2, though the game's enum has more priorities, such
            /// as Replacement and Contextual; Refresh still compares any integer value, so another
            /// number cast to this type ranks by its size.
            /// </summary>
            Upgrade = 2,
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public SkillLocator.PassiveSkill passiveSkill;

        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }
    }
}
namespace RoR2.Skills
{
    /// <summary>A skill: its state, its machine, its stock and recharge rules.</summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return skillSlot && skillSlot.stock >= requiredStock;
        }

        /// <summary>Ready, and the skill's machine has nothing queued and lets this priority in.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || !IsReady(skillSlot)) return false;
            var machine = skillSlot.FindStateMachine(this);
            return machine && machine.nextState == null && machine.CanInterruptState(interruptPriority);
        }

        /// <summary>Puts the activation state into its machine, spends stock, stops a sprint.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.FindStateMachine(this);
            var next = activationState.Instantiate();
            if (next is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            if (machine && next != null) machine.SetInterruptState(next, interruptPriority);
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body && body.isSprinting) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
        }

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => skillNameToken;
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;
    }

    public class SkillFamily : ScriptableObject
    {
        public SkillFamily.Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
