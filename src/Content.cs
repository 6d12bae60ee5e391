/*
 * Builds every skill definition for the character from the Tuning config values, registers their
 * display text, and gives each skill slot a single-variant family. Build calls Make for each
 * skill, then overrides Make's shared defaults per skill before handing the defs to the body's
 * four standard slots and two extra slots. All defs and families are also added to Plugin.Skills
 * and Plugin.Families. EntrySkillDef and MightGuyMain check GuyDashMemory on the body, which lets
 * the flying kick skip its cooldown and turns a leftover air step into the next air jump.
 * ComboSlow keeps an end time on the body and feeds a move-speed reduction into the stat
 * recalculation until that time passes.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using EntityStates;
using ExtraSkillSlots;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace MightGuyMod
{
    // ============================================================================================
    // SkillDefs and the character setup.
    // ============================================================================================

    public static class SkillSetup
    {
        /// <summary>
        /// Static references filled in by Build; they stay null until Build has run.
        /// </summary>
        public static SkillDef Strike, Entry, Dash, DashSeventh, DashEighth, Gate,
            Asakujaku, AsakujakuLocked, Sekizo, Lotus, Hirudora, NightGuy;

        /// <summary>
        /// Creates a def with one stock, one charge per recharge and skill-level interrupt
        /// priority; callers change fields on the returned def afterwards. Key "m1" gives name
        /// "MightGuy_m1", tokens "MIGHTGUY_SKILL_M1" and "MIGHTGUY_SKILL_M1_DESC", and its text is
        /// registered under those tokens.
        /// </summary>
        static T Make<T>(string key, string title, string description, Type state, string machine,
            float cooldown, string icon) where T : SkillDef
        {
            T d = ScriptableObject.CreateInstance<T>();
            d.name = d.skillName = "MightGuy_" + key;
            d.skillNameToken = "MIGHTGUY_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = 1;
            d.rechargeStock = 1;
            d.requiredStock = 1;
            d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            Plugin.Skills.Add(d);
            return d;
        }

        /// <summary>
        /// Turns a multiplier into a whole percent for descriptions: 2.5 gives "250%", and 0.333
        /// rounds to "33%".
        /// </summary>
        static string Pct(float v)
        {
            return (v * 100f).ToString("0") + "%";
        }


        public static void Build(GameObject body)
        {
            Strike = Make<HandsSkillDef>("m1", "Hot-Blooded Taijutsu",
                "Strike for <style=cIsDamage>" + Pct(Tuning.M1Damage.Value) +
                "</style>; each chain ends in a finisher for <style=cIsDamage>" + Pct(Tuning.M1FinisherDamage.Value) +
                "</style>. On the ground: <style=cIsUtility>Hot-Blooded Back Fist</style>. In the air: <style=cIsUtility>Might Cyclone</style>. The open gate brings its own chains.",
                typeof(GuyStrike), "Weapon", 0f, "m1");
            // With zero required and consumed stock, the primary can always fire and never waits
            // on a charge.
            Strike.stockToConsume = 0; Strike.requiredStock = 0;
            // Any priority lets other skills cut into the strike chain.
            Strike.interruptPriority = InterruptPriority.Any; Strike.cancelSprintingOnActivation = true;
            Entry = Make<EntrySkillDef>("m2", "Dynamic Entry",
                "A committed flying kick for <style=cIsDamage>" + Pct(Tuning.EntryDamage.Value) +
                "</style>. Launches smaller enemies into the air; rebounds off large ones. <style=cIsUtility>Right after Severe Leaf Hurricane's flicker (Shift), M2 becomes its three-spin kick</style> for <style=cIsDamage>" +
                Pct(Tuning.HurricaneDamage.Value) + "</style>.",
                typeof(DynamicEntry), "Body", Tuning.EntryCooldown.Value, "m2");
            // Must be pressed, not held, and outranks ordinary skills when interrupting.
            Entry.interruptPriority = InterruptPriority.PrioritySkill; Entry.mustKeyPress = true;

            // Shared opening of the three flicker descriptions; each variant appends its own
            // ending.
            string dash = "<style=cIsUtility>Body Flicker</style> to a target or surface. Press <style=cIsDamage>M2</style> right after to unleash a <style=cIsDamage>three-spin kick</style>";
            Dash = Make<SkillDef>("shift", "Severe Leaf Hurricane",
                dash + ".",
                typeof(BodyFlicker), "Body", Tuning.FlickerCooldown.Value, "shift");
            // The gate variants scale the base cooldown, so a 5 s flicker becomes 4 s in the
            // Seventh Gate and 3 s in the Eighth.
            DashSeventh = Make<SkillDef>("shift7", "Severe Leaf Hurricane",
                dash + " with a <style=cIsUtility>wider blast</style> (Seventh Gate).",
                typeof(BodyFlicker), "Body", Tuning.FlickerCooldown.Value * 0.8f, "shift7");
            DashEighth = Make<SkillDef>("shift8", "Severe Leaf Hurricane",
                dash + " with the <style=cIsUtility>widest blast</style> (Eighth Gate).",
                typeof(BodyFlicker), "Body", Tuning.FlickerCooldown.Value * 0.6f, "shift8");
            // Applies the same overrides of Make's defaults to all three flicker variants: not a
            // combat skill, and sprinting continues.
            foreach (SkillDef d in new[] { Dash, DashSeventh, DashEighth })
            {
                d.baseMaxStock = 1; d.beginSkillCooldownOnSkillEnd = false; d.mustKeyPress = true;
                d.isCombatSkill = false; d.interruptPriority = InterruptPriority.PrioritySkill;
                d.cancelSprintingOnActivation = false;
            }
            // Only the gate variants refill on assignment, so swapping one into the slot gives a
            // ready flicker; the base Dash keeps its charge state.
            DashSeventh.fullRestockOnAssign = DashEighth.fullRestockOnAssign = true;
            // The X cooldown equals the gate rest time, which the description presents as the
            // pause after a gate ends.
            Gate = Make<GateSkillDef>("x", "Seventh Gate",
                "Open the <style=cIsDamage>Seventh Gate</style> for " + Tuning.SeventhSeconds.Value.ToString("0") +
                " s: more damage and speed, and every skill changes. It ends only through <style=cIsUtility>Hirudora</style> or when its time runs out. Inside it, X becomes the <style=cIsDamage>Eighth Gate</style>. After any gate ends, <style=cIsHealth>no gate can open for " +
                Tuning.GateRestSeconds.Value.ToString("0") + " s</style>.",
                typeof(GateOpen), "Body", Tuning.GateRestSeconds.Value, "x7");
            // The three gate icons are kept as statics on GateSkillDef. The Eighth Gate has no def
            // of its own from Make, so its tokens are registered by hand below.
            GateSkillDef.IconSeventh = Gate.icon;
            GateSkillDef.IconEighth = Media.Icon("x8");
            GateSkillDef.IconEighthGrey = Media.Icon("x8_grey");
            LanguageAPI.Add("MIGHTGUY_SKILL_X8", "Eighth Gate");
            LanguageAPI.Add("MIGHTGUY_SKILL_X8_DESC", "<style=cIsUtility>Hold</style> X in the Seventh Gate until the ring around the crosshair fills: open the <style=cIsDamage>Eighth Gate</style> for " +
                Tuning.EighthSeconds.Value.ToString("0") + " s, <style=cIsHealth>once per stage</style> (greyed once spent); the charge pulses damage around him. It ends only through <style=cIsUtility>Night Guy</style> or when its time runs out.");
            Gate.mustKeyPress = true;
            Gate.interruptPriority = InterruptPriority.PrioritySkill;
            Gate.cancelSprintingOnActivation = false;
            // A charge must be present to press X, but this def spends none on use.
            Gate.stockToConsume = 0;
            Gate.requiredStock = 1; Gate.rechargeStock = 1;
            Asakujaku = Make<SkillDef>("c", "Asakujaku",
                "<style=cIsHealth>Requires the Seventh Gate (X).</style> Open the <style=cIsUtility>Sixth Gate</style> for a moment: about a second of punch bursts in a wide cone for <style=cIsDamage>" +
                Pct(Tuning.AsakujakuDamage.Value) + "</style> each, building into a fan of fire. Steer it with your aim, even into the sky. <style=cStack>" +
                Tuning.AsakujakuCooldown.Value.ToString("0.#") + " s cooldown.</style>",
                typeof(Asakujaku), "Body", Tuning.AsakujakuCooldown.Value, "c");
            Asakujaku.mustKeyPress = true; Asakujaku.interruptPriority = InterruptPriority.PrioritySkill;
            // The locked form reuses the "c" icon and runs NotBuiltYet with no cooldown.
            AsakujakuLocked = Make<LockedSkillDef>("c0", "Asakujaku (locked)",
                "<style=cIsHealth>Requires the Seventh Gate.</style> Press X to open it; then C is Asakujaku (Sekizo in the Eighth Gate).",
                typeof(NotBuiltYet), "Body", 0f, "c");
            // Sekizo's 10 s cooldown is fixed rather than read from Tuning.
            Sekizo = Make<SekizoSkillDef>("c8", "Sekizo",
                "Up to <style=cIsUtility>" + Tuning.SekizoPunches.Value + " punches</style>, one per press, each aimed fresh: white pressure columns for <style=cIsDamage>" +
                Pct(Tuning.SekizoDamage.Value) + "</style>. Air punches lift him. Go straight into Night Guy at any time.",
                typeof(SekizoPunch), "Body", 10f, "c8");
            // One stock per punch, clamped to at least one, so a punch count of 0 still gives a
            // single stock. A recharge restores the whole set at once.
            Sekizo.baseMaxStock = Mathf.Max(1, Tuning.SekizoPunches.Value);
            Sekizo.rechargeStock = Sekizo.baseMaxStock;
            Sekizo.mustKeyPress = true; Sekizo.fullRestockOnAssign = true;
            Sekizo.interruptPriority = InterruptPriority.PrioritySkill;
            Sekizo.beginSkillCooldownOnSkillEnd = false;
            Lotus = Make<SkillDef>("r", "Primary Lotus",
                "Kick an enemy into the sky, wrap it and drive it into the ground for <style=cIsDamage>" +
                Pct(Tuning.LotusDamage.Value) + "</style>. Against bosses he rises and drops on them himself.",
                typeof(PrimaryLotus), "Body", Tuning.LotusCooldown.Value, "r");
            Lotus.mustKeyPress = true; Lotus.interruptPriority = InterruptPriority.PrioritySkill;
            Hirudora = Make<SkillDef>("r7", "Hirudora",
                "<style=cIsDamage>Ends the Seventh Gate.</style> An enormous pressure tiger tears down the lane for <style=cIsDamage>" +
                Pct(Tuning.HirudoraLaneDamage.Value) + "</style> and collapses into a blast for <style=cIsDamage>" +
                Pct(Tuning.HirudoraDamage.Value) + "</style>. Aim it anywhere, even into the sky.",
                typeof(Hirudora), "Body", 30f, "r7");
            // Hirudora and Night Guy refill on assignment, so each finisher is ready when swapped
            // in despite its fixed 30 s cooldown.
            Hirudora.mustKeyPress = true; Hirudora.fullRestockOnAssign = true; Hirudora.interruptPriority = InterruptPriority.PrioritySkill;
            NightGuy = Make<SkillDef>("r8", "Night Guy",
                "<style=cIsDamage>Ends the Eighth Gate.</style> The crimson dragon: he charges down your aim, hitting everything in the way for <style=cIsDamage>" +
                Pct(Tuning.NightGuyPathDamage.Value) + "</style>, and kicks the first large target for <style=cIsDamage>" +
                Pct(Tuning.NightGuyDamage.Value) + "</style>. Leaves him burnt out for a moment.",
                typeof(NightGuy), "Body", 30f, "r8");
            NightGuy.mustKeyPress = true; NightGuy.fullRestockOnAssign = true; NightGuy.interruptPriority = InterruptPriority.PrioritySkill;
            // Reads the locator from the body, so the body passed in must already carry a
            // SkillLocator.
            var locator = body.GetComponent<SkillLocator>();
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "MIGHTGUY_PASSIVE";
            locator.passiveSkill.skillDescriptionToken = "MIGHTGUY_PASSIVE_DESC";
            locator.passiveSkill.icon = Media.Icon("x8");
            LanguageAPI.Add("MIGHTGUY_PASSIVE", "Eight Inner Gates");
            LanguageAPI.Add("MIGHTGUY_PASSIVE_DESC",
                "<style=cIsUtility>X</style> opens the <style=cIsDamage>Seventh Gate</style> (" + Tuning.SeventhSeconds.Value.ToString("0") +
                " s). Inside it, <style=cIsUtility>hold</style> X until the ring around the crosshair fills: the <style=cIsDamage>Eighth Gate</style> (" +
                Tuning.EighthSeconds.Value.ToString("0") + " s), <style=cIsHealth>once per stage</style>. A gate ends only through its finisher (<style=cIsUtility>Hirudora</style> ends the Seventh, <style=cIsUtility>Night Guy</style> ends the Eighth and burns him out for a moment) or when its time runs out. <style=cIsHealth>After a gate ends, X rests for " +
                Tuning.GateRestSeconds.Value.ToString("0") + " s</style> (the X cooldown). A ring on the X icon shows the time left.");



            // Each slot gets its own family holding only the one skill shown.
            Assign(locator.primary, Strike, "Primary");
            Assign(locator.secondary, Entry, "Secondary");
            Assign(locator.utility, Dash, "Utility");
            Assign(locator.special, Lotus, "Special");
            // X and C live in two extra GenericSkill components linked through ExtraSkillLocator.
            // Their skillName is set before Assign, because Assign reads only the def's name.
            var extra = body.AddComponent<ExtraSkillLocator>();
            extra.extraFirst = body.AddComponent<GenericSkill>();
            extra.extraSecond = body.AddComponent<GenericSkill>();
            extra.extraFirst.skillName = "MightGuyGates";
            extra.extraSecond.skillName = "MightGuyAsakujaku";
            Assign(extra.extraFirst, Gate, "Gates");
            Assign(extra.extraSecond, Asakujaku, "Asakujaku");
            // The callbacks add the families and defs that VoiceLoadout creates into the same
            // plugin lists used here.
            VoiceLoadout.Register(body, "MIGHTGUY", Media.Icon("voice_jp"), Media.Icon("voice_en"),
                f => Plugin.Families.Add(f),
                d => Plugin.Skills.Add(d));
        }

        /// <summary>
        /// Wraps one def in a one-variant family and writes it into GenericSkill's non-public
        /// _skillFamily field by reflection. If that field is not found, GetField returns null and
        /// SetValue throws a NullReferenceException.
        /// </summary>
        static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "MightGuyFamily" + slot;
            // The viewable node is named after the skill name and passed false as its second
            // argument.
            family.variants = new[] { new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false) } };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(s, family);
            Plugin.Families.Add(family);
        }
    }
    /// <summary>
    /// The flying kick. Right after the flicker it is ready whatever its cooldown and spends
    /// nothing; outside that window it behaves like any other skill.
    /// </summary>
    public sealed class EntrySkillDef : SkillDef
    {
        // While the window is live the kick READS as ready and does not spend its stock.

        public override bool CanExecute(GenericSkill s)
        {
            // A missing slot or body makes the kick unusable.
            if (!s || !s.characterBody) return false;
            // Inside the post-flicker window only Nullified blocks the kick; cooldown and stock
            // are ignored.
            if (GuyDashMemory.InWindow(s.characterBody))
                return !s.characterBody.HasBuff(RoR2.RoR2Content.Buffs.Nullified);
            return base.CanExecute(s);
        }

        public override bool IsReady(GenericSkill s)
        {
            // Reports ready during the window even when the stock is empty or recharging.
            return s && s.characterBody && (GuyDashMemory.InWindow(s.characterBody) || base.IsReady(s));
        }

        public override void OnExecute(GenericSkill s)
        {
            // The window check and the stock and stopwatch are captured before base.OnExecute, so
            // the restore puts back the values from before the spend.
            bool inWindow = s && s.characterBody && GuyDashMemory.InWindow(s.characterBody);
            int stocks = s ? s.stock : 0;
            float timer = s ? s.rechargeStopwatch : 0f;
            base.OnExecute(s);                       // starts the cooldown and consumes a stock
            // With a null slot nothing is restored, so the fallback zeros are never written.
            if (inWindow && s)                        // ...but in the window the kick stays ready
            {
                s.stock = stocks;
                s.rechargeStopwatch = timer;
            }
        }
    }

    /// <summary>
    /// His main state: a wall run keeps the jump for itself, and an air step left over from a
    /// burst is spent on the next jump press in the air.
    /// </summary>
    public sealed class MightGuyMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            // A wall run that claims the jump gets it exclusively. Clearing the received input
            // stops the base state from also performing a normal jump.
            var wallRun = GetComponent<WallRun>();
            if (wallRun && wallRun.OwnsJump())
            {
                jumpInputReceived = false;
                return;
            }
            base.ProcessJump();
        }

        public override void FixedUpdate()
        {
            // Runs before the base update, so an air jump press is taken for the air step before
            // base jump handling sees it.
            if (isAuthority && characterMotor && !characterMotor.isGrounded &&
                (jumpInputReceived || (inputBank && inputBank.jump.justPressed)))
            {
                var memory = characterBody.GetComponent<GuyDashMemory>();
                if (memory && memory.airStepsLeft > 0)
                {
                    // The next state gets one step fewer than remain, and the memory is zeroed.
                    // With 2 steps left, GuyAirStep receives 1 and the memory holds 0.
                    int left = memory.airStepsLeft - 1;
                    memory.airStepsLeft = 0;
                    jumpInputReceived = false;
                    Plugin.Log.LogInfo("MIGHTGUY_AIRSTEP after the burst, left " + left);
                    // Returning after SetNextState skips base.FixedUpdate for this tick.
                    outer.SetNextState(new GuyAirStep { afterBurst = true, AirStepsLeftAfter = left, runSpeed = 0f });
                    return;
                }
            }
            base.FixedUpdate();
            // Landing clears any unused air steps, so they cannot carry over to the next time he
            // is airborne.
            if (isAuthority && characterMotor && characterMotor.isGrounded)
            {
                var memory = characterBody.GetComponent<GuyDashMemory>();
                if (memory && memory.airStepsLeft > 0) memory.airStepsLeft = 0;
            }
        }
    }

    internal static class Aim
    {
        /// <summary>The direction on the ground plane; straight up or down falls back to forward.</summary>
        public static Vector3 Flat(Vector3 v)
        {
            // Removes height, then normalizes. (3, 1, 4) gives (0.6, 0, 0.8); (0, 5, 0) shrinks
            // below the threshold and falls back to world forward.
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }
    }

    /// <summary>Slows his movement for a while as the strike chain runs.</summary>
    public sealed class ComboSlow : MonoBehaviour
    {
        /// <summary>
        /// Fixed time at which the slow ends; 0 means no slow is set.
        /// </summary>
        public float until;

        /// <summary>
        /// A non-positive duration clears the slow by writing 0.
        /// </summary>
        public static void Set(CharacterBody b, float secondsFromNow)
        {
            if (!b) return;
            var slow = b.GetComponent<ComboSlow>() ?? b.gameObject.AddComponent<ComboSlow>();
            float end = secondsFromNow > 0f ? Time.fixedTime + secondsFromNow : 0f;
            // Skips the stat refresh when the end time has not changed.
            if (Mathf.Abs(end - slow.until) < 0.0001f) return;
            slow.until = end;
            // Stats are marked dirty so the stat recalculation picks up the new end time.
            b.MarkAllStatsDirty();
        }

        public static bool Active(CharacterBody b)
        {
            var slow = b ? b.GetComponent<ComboSlow>() : null;
            return slow && slow.until > 0f && Time.fixedTime < slow.until;
        }

        void FixedUpdate()
        {
            // On expiry the end time is reset and stats are dirtied once more, so the next
            // recalculation drops the reduction.
            if (until > 0f && Time.fixedTime >= until)
            {
                until = 0f;
                var body = GetComponent<CharacterBody>();
                if (body) body.MarkAllStatsDirty();
            }
        }

        /// <summary>
        /// Has the form of a RecalculateStatsAPI stat handler and adds a reduction only while the
        /// slow is running.
        /// </summary>
        public static void Hook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!b) return;
            var slow = b.GetComponent<ComboSlow>();
            if (!slow || slow.until <= 0f || Time.fixedTime >= slow.until) return;
            // The move fraction falls back to 0.8 when the config entry is null and is clamped to
            // 0.05–1.
            float fraction = Mathf.Clamp(Tuning.M1MoveFraction != null ? Tuning.M1MoveFraction.Value : 0.8f, 0.05f, 1f);
            // RecalculateStatsAPI divides move speed by one plus this reduction. A fraction of 0.8
            // adds 0.25, giving 1/1.25 = 0.8 of normal speed when no other reduction applies.
            args.moveSpeedReductionMultAdd += 1f / fraction - 1f;
        }
    }

    /// <summary>A short stand-in for a skill that is not there yet: a gesture, a sound and a log line.</summary>
    public sealed class NotBuiltYet : BaseSkillState
    {
        /// <summary>
        /// Sets both how long the state lasts and how long the gesture plays.
        /// </summary>
        const float Duration = 0.45f;
        /// <summary>
        /// Stays null unless a gesture was started, so OnExit only ends a gesture that was actually
        /// played.
        /// </summary>
        Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            var visual = CharVisual.Find(characterBody);
            // The gesture plays only when the character visual has the "skla_s" clip. Frames 4 to
            // 16 are stretched over the state's duration.
            if (visual && visual.Anim && visual.Anim["skla_s"])
            {
                gest = new Gesture { clip = "skla_s", startF = 4f, endF = 16f, playSeconds = Duration, duration = 0.6f, fadeIn = 0.08f, fadeOut = 0.15f };
                visual.PlayGesture(gest, 0.08f);
            }
            Snd.Sfx("Karasu", gameObject);
            // Logs the def's name and the slot's name, with "?" when either is missing.
            Plugin.Log.LogInfo("MIGHTGUY_PLACEHOLDER skill=" +
                (activatorSkillSlot && activatorSkillSlot.skillDef ? activatorSkillSlot.skillDef.skillName : "?") +
                " slot=" + (activatorSkillSlot ? activatorSkillSlot.skillName : "?"));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, returning to main after the fixed duration.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var visual = CharVisual.Find(characterBody);
            if (visual && gest != null) visual.EndGesture(gest, 0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only skills of at least skill priority can cut this state short.
            return InterruptPriority.Skill;
        }
    }
}
