using System.Collections.Generic;
using EntityStates;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MightGuyMod
{
    /// <summary>
    /// His form. The plain form goes by several names that are all 0; the gates are numbered
    /// as they are counted.
    /// </summary>
    public enum GuyForm
    {
        Base = 0, None = 0, Zero = 0, Rest = 0,
        Seventh = 7,
        Eighth = 8,
        Blind = 9
    }

    /// <summary>
    /// The two-form loop on one component per body.
    ///
    /// Base: the 7th Gate opens as a timed buff. Seventh: buffs and Hirudora on the special
    /// slot; holding X inside it charges the 8th Gate, once per stage. Eighth: stronger buffs,
    /// NightGuy on the special slot and Sekizo on the second extra slot. The clothes burn when
    /// the Eighth runs low, and ending it applies Burnout.
    ///
    /// The forms are mutually exclusive: opening the Eighth ends the Seventh at once.
    /// </summary>
    public sealed class GuyGates : MonoBehaviour
    {
        public static float ToggleLockout = 1f;
        public static float HoldSeconds = 0.5f;
        public static float BurnAtSecondsLeft = 12f;
        // An X shorter than this is a tap, not a hold.
        public static float TapMax = 0.22f;
        public static float DenyAfter = 0.35f;

        private float lastToggle = -9f;
        // The form whose skill overrides were last applied on the owner.
        private GuyForm appliedForm = (GuyForm)(-1);

        private CharacterBody body;
        private float formEnds;
        private float formLength;

        // The skill slots this toggles, held once so toggling is a field copy only.
        private GenericSkill sUtil, sSpecial, sC;
        private GenericSkill sX;

        private static bool hudWarned;
        private static Sprite ringSprite;
        private static Sprite markSprite;
        private static readonly List<SkillIcon> icons = new List<SkillIcon>();
        private static float iconsAt = -9f;

        // ----- read side, so every click and state agrees without inventing a second buff -----

        public static GuyForm Form(CharacterBody b)
        {
            // The Eighth is checked first, so it wins if both buffs are present.
            if (b && b.HasBuff(GuyBuffs.Eighth))
            {
                return GuyForm.Eighth;
            }
            if (b && b.HasBuff(GuyBuffs.Seventh))
            {
                return GuyForm.Seventh;
            }
            return GuyForm.Base;
        }

        /// <summary>
        /// One Eighth per stage. The stage id is the run's stage clear count.
        /// </summary>
        public static bool EighthUsed(CharacterBody b) => b && b.HasBuff(GuyBuffs.EighthUsed);

        /// <summary>
        /// With no run the id is 0.
        /// </summary>
        public static int StageId => Run.instance ? Run.instance.stageClearCount : 0;

        /// <summary>Locked while Burnout is up and for a short gap after every toggle.</summary>
        public static bool Locked(CharacterBody b)
        {
            var g = b ? b.GetComponent<GuyGates>() : null;
            // A missing body counts as locked. A body with no GuyGates yet is never in the toggle
            // gap, since lastToggle starts at -9.
            return !b || b.HasBuff(GuyBuffs.Burnout) || (g && Time.time - g.lastToggle < ToggleLockout);
        }

        /// <summary>X toggles in the base and from the 7th, never from the 8th.</summary>
        public static bool CanToggle(CharacterBody b)
        {
            return b && Form(b) != GuyForm.Eighth && !Locked(b);
        }

        /// <summary>One GuyGates per body, added on first use.</summary>
        public static GuyGates For(CharacterBody b)
        {
            if (!b)
            {
                return null;
            }
            var g = b.GetComponent<GuyGates>();
            return g ?? b.gameObject.AddComponent<GuyGates>();
        }

        public static void MarkToggle(CharacterBody b)
        {
            var g = For(b);
            if (g)
            {
                g.lastToggle = Time.time;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            // A fresh body re-reads the master's stage memory, so a respawn keeps the
            // spent Eighth and the burnt clothes of this stage.
            if (!NetworkServer.active || !body || !body.master)
            {
                return;
            }
            var mem = body.master.GetComponent<GuyStageMemory>();
            // The memory is compared against the current stage id, never cleared. Once the stage
            // id changes, the old entry simply stops matching.
            if (mem && mem.eighthStage == StageId && !body.HasBuff(GuyBuffs.EighthUsed))
            {
                body.AddBuff(GuyBuffs.EighthUsed);
            }
            if (mem && mem.burntStage == StageId && !body.HasBuff(GuyBuffs.Burnt))
            {
                body.AddBuff(GuyBuffs.Burnt);
            }
        }

        public static bool Burnt(CharacterBody b) => b && b.HasBuff(GuyBuffs.Burnt);

        /// <summary>Burns the clothes once per stage and remembers it on the master.</summary>
        public static void Burn(CharacterBody b, string why)
        {
            // Burn is guarded on the Burnt buff, so repeated calls within a stage do nothing.
            if (!NetworkServer.active || !b || b.HasBuff(GuyBuffs.Burnt))
            {
                return;
            }
            b.AddBuff(GuyBuffs.Burnt);
            if (b.master)
            {
                var mem = b.master.GetComponent<GuyStageMemory>()
                          ?? b.master.gameObject.AddComponent<GuyStageMemory>();
                mem.burntStage = StageId;
            }
            Plugin.Log.LogInfo("MIGHTGUY_BURN clothes burnt (" + why + ") stage=" + StageId);
        }

        public static void AddReady(CharacterBody b, float amount, string why)
        {
        }

        // ----- opening and ending (SERVER only: these write the replicated buff counts) -----

        private static void SetSeconds(CharacterBody b, BuffDef d, float seconds)
        {
            // The count is the seconds left, and only written on change: the count
            // replicates, and a per-tick write is a packet every FixedUpdate.
            int want = Mathf.Max(1, Mathf.CeilToInt(seconds));
            // Example: 7.3s left gives a count of 8, and 0.2s left gives 1. The floor of 1 keeps
            // the buff present, so Form keeps reporting the gate until an End call clears the
            // count.
            if (b.GetBuffCount(d) != want)
            {
                b.SetBuffCount(d.buffIndex, want);
            }
        }

        public static void OpenSeventh(CharacterBody b)
        {
            if (!NetworkServer.active || !b || Form(b) != GuyForm.Base)
            {
                return;
            }
            var g = For(b);
            g.formLength = Tuning.SeventhSeconds.Value;
            // formEnds runs on fixedTime because FixedUpdate measures the time left against it.
            // lastToggle runs on Time.time because Locked and Update compare against that clock.
            // Keep each field on its own clock.
            g.formEnds = Time.fixedTime + g.formLength;
            SetSeconds(b, GuyBuffs.Seventh, g.formLength);
            g.lastToggle = Time.time;
            Plugin.Log.LogInfo("MIGHTGUY_GATE open SEVENTH " + g.formLength + "s");
        }

        public static void OpenEighth(CharacterBody b)
        {
            if (!NetworkServer.active || !b || Form(b) != GuyForm.Seventh || EighthUsed(b))
            {
                return;
            }
            var g = For(b);
            // The Seventh count is cleared before the Eighth is written, which keeps the forms
            // exclusive. Form also checks the Eighth first, so a body holding both buffs still
            // reads as Eighth.
            b.SetBuffCount(GuyBuffs.Seventh.buffIndex, 0);

            g.formLength = Tuning.EighthSeconds.Value;
            g.formEnds = Time.fixedTime + g.formLength;
            SetSeconds(b, GuyBuffs.Eighth, g.formLength);
            g.lastToggle = Time.time;
            // Both the buff and the master's memory are written. A body spawned later this stage
            // gets the buff back in Start, so the Eighth stays spent across a respawn.
            b.AddBuff(GuyBuffs.EighthUsed);
            if (b.master)
            {
                var mem = b.master.GetComponent<GuyStageMemory>()
                          ?? b.master.gameObject.AddComponent<GuyStageMemory>();
                mem.eighthStage = StageId;
            }
            Plugin.Log.LogInfo("MIGHTGUY_GATE open EIGHTH " + g.formLength + "s (once this stage)");
        }

        /// <summary>Opens the next gate from the current form.</summary>
        public static void OpenNext(CharacterBody b)
        {
            if (Form(b) == GuyForm.Base)
            {
                OpenSeventh(b);
            }
            else if (Form(b) == GuyForm.Seventh)
            {
                OpenEighth(b);
            }
        }

        public static void EndSeventh(CharacterBody b, string why)
        {
            if (!NetworkServer.active || !b || !b.HasBuff(GuyBuffs.Seventh))
            {
                return;
            }
            b.SetBuffCount(GuyBuffs.Seventh.buffIndex, 0);
            For(b).lastToggle = Time.time;
            Plugin.Log.LogInfo("MIGHTGUY_GATE end SEVENTH (" + why + ")");
        }

        /// <summary>Ends the 8th: burns the clothes and applies Burnout, or the shorter
        /// expiry recovery.</summary>
        public static void EndEighth(CharacterBody b, bool burnout, string why)
        {
            if (!NetworkServer.active || !b || !b.HasBuff(GuyBuffs.Eighth))
            {
                return;
            }
            // Burn sets the flag BEFORE the buff goes.
            Burn(b, "eighth ended (" + why + ")");
            b.SetBuffCount(GuyBuffs.Eighth.buffIndex, 0);
            For(b).lastToggle = Time.time;
            float cost = burnout ? Tuning.BurnoutSeconds.Value : Tuning.ExpiryRecoverySeconds.Value;
            if (cost > 0f)
            {
                // A configured cost of zero or less applies no Burnout. Locking then comes only
                // from the toggle gap.
                b.AddTimedBuff(GuyBuffs.Burnout, cost);
            }
            Plugin.Log.LogInfo("MIGHTGUY_GATE end EIGHTH (" + why + ") burnout=" + burnout);
        }

        /// <summary>The self-test's hand: open exactly one gate through the real path.</summary>
        public static void TestOpen(CharacterBody b, GuyForm to)
        {
            if (!NetworkServer.active || !b)
            {
                return;
            }
            // Burnout is cleared first so the test can open gates even right after an End.
            if (b.HasBuff(GuyBuffs.Burnout))
            {
                b.ClearTimedBuffs(GuyBuffs.Burnout);
            }
            if (to == GuyForm.Seventh && Form(b) == GuyForm.Base)
            {
                OpenSeventh(b);
            }
            else if (to == GuyForm.Base)
            {
                EndSeventh(b, "test");
                // Each End returns early unless its own buff is up, so only the active form is
                // ended. Ending the Eighth still burns the clothes, and its recovery is cleared
                // below.
                EndEighth(b, false, "test");
                if (b.HasBuff(GuyBuffs.Burnout))
                {
                    b.ClearTimedBuffs(GuyBuffs.Burnout);
                }
            }
            else if (to == GuyForm.Eighth)
            {
                if (b.HasBuff(GuyBuffs.EighthUsed))
                {
                    // Only the buff is removed. If the stage memory says the Eighth was spent, a
                    // respawn this stage re-adds the buff.
                    b.RemoveBuff(GuyBuffs.EighthUsed);
                }
                if (Form(b) == GuyForm.Base)
                {
                    OpenSeventh(b);
                }
                OpenEighth(b);
            }
            Plugin.Log.LogInfo("MIGHTGUY_GATE TEST open " + to);
        }

        private void FixedUpdate()
        {
            if (!body || !NetworkServer.active)
            {
                return;
            }
            GuyForm f = Form(body);
            // Base, or a finished timer (formEnds 0), means no countdown is running.
            if (f == GuyForm.Base || formEnds <= 0f)
            {
                return;
            }
            float left = formEnds - Time.fixedTime;
            // This runs every tick at or below the threshold. Burn returns early once Burnt is up,
            // so only the first call has an effect. An Eighth configured at 12s or less burns on
            // its first tick.
            if (f == GuyForm.Eighth && left <= BurnAtSecondsLeft)
            {
                Burn(body, "eighth " + BurnAtSecondsLeft + "s left");
            }
            if (left <= 0f)
            {
                if (f == GuyForm.Seventh)
                {
                    EndSeventh(body, "expired");
                }
                else
                {
                    EndEighth(body, false, "expired");
                }
                // formEnds is zeroed so the next tick, which may still see the buff before the
                // cleared count is read, does not end the form again.
                formEnds = 0f;
                return;
            }
            SetSeconds(body, f == GuyForm.Eighth ? GuyBuffs.Eighth : GuyBuffs.Seventh, left);
        }

        /// <summary>The 7 and 8 bars taper down from full. The denominator is the form's
        /// peak count, held per form and never below the form's configured length.</summary>
        private float seenMax;
        private GuyForm seenForm;

        public float Fraction()
        {
            GuyForm f = Form(body);
            if (f == GuyForm.Base)
            {
                seenMax = 0f;
                return 0f;
            }
            int c = body.GetBuffCount(f == GuyForm.Eighth ? GuyBuffs.Eighth : GuyBuffs.Seventh);
            // The denominator is reset when the form changes, and raised whenever the count
            // exceeds it. Example: Seventh length 10 and count 8 gives 0.8. If the count was ever
            // 15, the same 8 gives about 0.53.
            if (f != seenForm || c > seenMax)
            {
                seenForm = f;
                seenMax = Mathf.Max(c, f == GuyForm.Eighth ? Tuning.EighthSeconds.Value : Tuning.SeventhSeconds.Value);
            }
            // The floor of 1 keeps the division finite when the configured length is 0 or less.
            return Mathf.Clamp01(c / Mathf.Max(1f, seenMax));
        }

        public static bool EighthAvailable(CharacterBody b)
        {
            return b && !EighthUsed(b) && !b.HasBuff(GuyBuffs.Burnout);
        }

        // ----- the X hold -----

        private float xHeldSince = -1f;
        private float holdTotal = 1.3f;
        private bool xHoldFired;
        private float lastDown = -9f;
        private bool xPrev;
        private bool chargeStarted;
        private bool denied;
        private float pressAt = -9f;
        private GuyForm holdFrom;
        private GuyForm prevForm;
        private void Update()
        {
            // Input and skill overrides are handled only on the body's authority, not on the
            // server for remote players.
            if (!body || !body.hasEffectiveAuthority || !body.skillLocator)
            {
                return;
            }
            GuyForm f = Form(body);
            var extras = body.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
            if (!sX && extras)
            {
                sX = extras.extraFirst;
            }

            // ----- forms: the skill overrides are pushed once, on the change edge.
            if (f != appliedForm)
            {
                var sl = body.skillLocator;
                if (!sUtil)
                {
                    sUtil = sl.utility;
                }
                if (!sSpecial)
                {
                    sSpecial = sl.special;
                }
                if (!sC && extras)
                {
                    sC = extras.extraSecond;
                }

                // Each Swap unsets its override when its form is not active. Moving between forms
                // therefore removes the previous form's skills.
                Swap(sUtil, SkillSetup.DashSeventh, f == GuyForm.Seventh);
                Swap(sUtil, SkillSetup.DashEighth, f == GuyForm.Eighth);
                Swap(sSpecial, SkillSetup.Hirudora, f == GuyForm.Seventh);
                Swap(sSpecial, SkillSetup.NightGuy, f == GuyForm.Eighth);
                Swap(sC, SkillSetup.AsakujakuLocked, f == GuyForm.Base);
                Swap(sC, SkillSetup.Sekizo, f == GuyForm.Eighth);
                appliedForm = f;
                Plugin.Log.LogInfo("MIGHTGUY_FORM owner form=" + f + (sC ? " C=" + (sC.skillDef ? sC.skillDef.skillName : "-") + " " + sC.stock + "/" + sC.maxStock : ""));
            }

            // ----- leaving a gate empties X, so its cooldown runs from the moment the form ends.
            if (prevForm != GuyForm.Base && f == GuyForm.Base && sX)
            {
                // Zero stock with a reset stopwatch starts a full recharge interval at the moment
                // the gate closes.
                sX.stock = 0;
                sX.rechargeStopwatch = 0f;
                Plugin.Log.LogInfo("MIGHTGUY_GATE rest " + Tuning.GateRestSeconds.Value + "s (X cooldown " + sX.CalculateFinalRechargeInterval().ToString("0.0") + ")");
            }
            prevForm = f;
            var bank = body.GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            bool down = bank && bank.extraSkill1.down;
            // tap is the rising edge: down now, up on the previous frame.
            bool tap = down && !xPrev;
            xPrev = down;
            // A fresh press in the Seventh starts the hold toward the Eighth.
            if (tap && xHeldSince < 0f)
            {
                if (f == GuyForm.Seventh && Time.time - lastToggle >= ToggleLockout)
                {
                    xHeldSince = Time.time;
                    holdFrom = GuyForm.Seventh;
                    holdTotal = Tuning.EighthHoldSeconds.Value;
                    xHoldFired = chargeStarted = false;
                    Plugin.Log.LogInfo("MIGHTGUY_GATE X pressed in the Seventh");
                }
            }
            if (down)
            {
                lastDown = Time.time;
            }
            if (tap)
            {
                pressAt = Time.time;
                // Each fresh press clears the denial, so one denial covers one press only.
                denied = false;
                // A press with the Eighth spent and Burnout up is denied at once.
                if (EighthUsed(body) && body.HasBuff(GuyBuffs.Burnout))
                {
                    denied = true;
                    GuyHoldHud.Deny(body);
                }
            }
            // A hold in the Seventh with the Eighth already spent is denied after a short wait.
            if (down && !denied && EighthUsed(body) && f == GuyForm.Seventh && Time.time - pressAt >= DenyAfter)
            {
                denied = true;
                GuyHoldHud.Deny(body);
                Plugin.Log.LogInfo("MIGHTGUY_GATE X hold denied (Eighth spent this stage)");
            }

            if (xHeldSince < 0f)
            {
                return;
            }
            var esm = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (down)
            {
                // Past the tap window the held X hands over to the Eighth's charge state.
                if (!chargeStarted && holdFrom == GuyForm.Seventh && f == GuyForm.Seventh
                    && Time.time - xHeldSince >= TapMax
                    && EighthAvailable(body) && esm && !(esm.state is GateOpen))
                {
                    chargeStarted = true;
                    // The original press time is passed on, not the time the tap window ended.
                    esm.SetInterruptState(new EighthCharge { heldSince = xHeldSince }, InterruptPriority.PrioritySkill);
                    Plugin.Log.LogInfo("MIGHTGUY_GATE X hold -> Eighth charge");
                }
                if (f == GuyForm.Eighth)
                {
                    // Once the Eighth is up, the hold that opened it ends here.
                    xHeldSince = -1f;   // the Eighth owns its own press
                }
            }
            else if (Time.time - lastDown < 0.1f)
            {
                return;
            }
            else
            {
                // lastDown minus xHeldSince is how long the button was held. Below TapMax with no
                // charge started, the release counts as a tap and nothing is closed.
                if (holdFrom == GuyForm.Seventh && f == GuyForm.Seventh && lastDown - xHeldSince < TapMax && !chargeStarted)
                {
                    Plugin.Log.LogInfo("MIGHTGUY_GATE X tap in the Seventh: ignored (no close)");
                }
                xHeldSince = -1f;
            }
        }

        /// <summary>The X hold's progress (0..1) while the Eighth can still be opened.</summary>
        public static float HoldProgress(CharacterBody b)
        {
            var g = b ? b.GetComponent<GuyGates>() : null;
            // Example: holdTotal 1.3 with 0.65s held gives 0.5. The 0.2 floor keeps the division
            // finite for a zero or negative configured hold.
            return (g && g.xHeldSince >= 0f && EighthAvailable(b) && Form(b) != GuyForm.Eighth)
                ? Mathf.Clamp01((Time.time - g.xHeldSince) / Mathf.Max(0.2f, g.holdTotal)) : 0f;
        }

        // X down now, or released within the last 0.1s.
        public static bool XHeld(CharacterBody b)
        {
            var g = b ? b.GetComponent<GuyGates>() : null;
            return XDown(b) || (g && Time.time - g.lastDown < 0.1f);
        }

        // Client-side X read
        public static bool XDown(CharacterBody b)
        {
            var bank = b ? b.GetComponent<ExtraSkillSlots.ExtraInputBankTest>() : null;
            return bank && bank.extraSkill1.down;
        }

        public static void CancelHold(CharacterBody b)
        {
            var g = b ? b.GetComponent<GuyGates>() : null;
            if (g) { g.xHeldSince = -1f; g.chargeStarted = false; }
        }

        public static bool HoldingX(CharacterBody b)
        {
            var g = b ? b.GetComponent<GuyGates>() : null;
            return g && g.xHeldSince >= 0f;
        }

        public static void ChargeStarted(CharacterBody b)
        {
            var g = b ? b.GetComponent<GuyGates>() : null;
            if (g) { g.chargeStarted = true; }
        }

        /// <summary>Swaps a slot's skill through the skill override API.</summary>
        private void Swap(GenericSkill s, SkillDef d, bool on)
        {
            if (!s || !d)
            {
                return;
            }
            if (on)
            {
                s.SetSkillOverride(this, d, GenericSkill.SkillOverridePriority.Upgrade);
                // A swap changes the def but not the stock; defs flagged for a full restock get one.
                if (s.skillDef == d && d.fullRestockOnAssign)
                {
                    s.RecalculateMaxStock();
                    s.stock = s.maxStock;
                }
            }
            else
            {
                // Only the override registered by this component for this def is removed.
                s.UnsetSkillOverride(this, d, GenericSkill.SkillOverridePriority.Upgrade);
            }
        }

        public static void StatHook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!b)
            {
                return;
            }
            // The Seventh and Eighth bonuses are added separately, so both would stack if both
            // buffs were present.
            if (b.HasBuff(GuyBuffs.Seventh))
            {
                args.damageMultAdd += Tuning.SeventhDamageMul.Value;
                args.moveSpeedMultAdd += Tuning.SeventhSpeedMul.Value;
                args.attackSpeedMultAdd += Tuning.SeventhSpeedMul.Value;
            }
            if (b.HasBuff(GuyBuffs.Eighth))
            {
                args.damageMultAdd += Tuning.EighthDamageMul.Value;
                args.moveSpeedMultAdd += Tuning.EighthSpeedMul.Value;
                args.attackSpeedMultAdd += Tuning.EighthSpeedMul.Value;
                args.armorAdd += 40f;
            }
            if (b.HasBuff(GuyBuffs.Burnout))
            {
                // Burnout keeps this fraction of move speed.
                float keep = Mathf.Clamp(Tuning.BurnoutMoveFraction.Value, 0.1f, 1f);
                // RecalculateStatsAPI divides move speed by one plus this reduction. Example: keep
                // 0.5 adds 1, which halves speed. The 0.1 floor caps the added reduction at 9. The
                // 0.25 below divides attack speed by 1.25, which is 80%.
                args.moveSpeedReductionMultAdd += 1f / keep - 1f;
                args.attackSpeedReductionMultAdd += 0.25f;
            }
        }

        public static void InstallHud()
        {
            // The diagonal stroke mark, in the crosshair ring's deny cue.
            GuyHoldHud.XSprite = MarkSprite;
        }

        private void LateUpdate()
        {
            if (!body || !body.hasEffectiveAuthority)
            {
                return;
            }
            try
            {
                // The icon list is rescanned at most every 2s of unscaled time, so the scan keeps
                // running while the game is paused. The list is static and shared by every
                // instance.
                if (Time.unscaledTime - iconsAt > 2f)
                {
                    iconsAt = Time.unscaledTime;
                    icons.Clear();
                    foreach (var h in HUD.readOnlyInstanceList)
                    {
                        if (h && h.targetBodyObject == gameObject)
                        {
                            icons.AddRange(h.GetComponentsInChildren<SkillIcon>(true));
                        }
                    }
                }
                foreach (var icon in icons)
                {
                    if (icon)
                    {
                        UpdateIcon(icon);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only the first HUD exception is logged. Later ones are swallowed without a log
                // line.
                if (!hudWarned)
                {
                    hudWarned = true;
                    Plugin.Log.LogWarning("MIGHTGUY_HUD " + e.Message);
                }
            }
        }

        /// <summary>The ring drawn around the X icon: the hold's fill, or the form's time left.</summary>
        internal static Sprite RingSprite => ringSprite
            ? ringSprite
            : (ringSprite = Sprite.Create(Fx.Ring, new Rect(0, 0, Fx.Ring.width, Fx.Ring.height), new Vector2(0.5f, 0.5f)));

        private static Sprite MarkSprite
        {
            get
            {
                if (markSprite)
                {
                    return markSprite;
                }
                // The texture is built once and cached in markSprite.
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // |y-x|/sqrt2 = perpendicular distance to the y=x diagonal; 3px band
                        // with a 1.5px feather
                        float d = Mathf.Abs(y - x) / 1.4142f;
                        // a is 1 up to d=3 and falls to 0 at d=4.5. Example: |y-x|=5 gives d≈3.54
                        // and a≈0.64.
                        float a = Mathf.Clamp01(1f - (d - 3f) / 1.5f);
                        px[y * 64 + x] = new Color(1, 1, 1, a);
                    }
                }
                t.SetPixels(px);
                t.Apply();
                return markSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            }
        }

        private static void UpdateIcon(SkillIcon icon)
        {
            var sk = icon.targetSkill;
            // Icons of any other skill hide a ring or badge left from when their slot held the X
            // skill.
            bool gateSkill = sk && sk.skillDef is GateSkillDef && sk.characterBody;
            var existing = icon.transform.Find("MightGuyGateRing");
            var badge = icon.transform.Find("MightGuyEighthUsed");
            if (!gateSkill)
            {
                if (existing)
                {
                    existing.gameObject.SetActive(false);
                }
                if (badge)
                {
                    badge.gameObject.SetActive(false);
                }
                return;
            }
            var body = sk.characterBody;
            var g = body.GetComponent<GuyGates>();
            GuyForm form = Form(body);
            // The ring and the badge are always created together, so later code finds both.
            if (!existing)
            {
                var ring = new GameObject("MightGuyGateRing", typeof(RectTransform));
                ring.transform.SetParent(icon.transform, false);
                var rt = (RectTransform)ring.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // The ring extends 6 px beyond the icon on every side.
                rt.offsetMin = new Vector2(-6, -6);
                rt.offsetMax = new Vector2(6, 6);
                var ringImage = ring.AddComponent<Image>();
                ringImage.sprite = RingSprite;
                ringImage.type = Image.Type.Filled;
                ringImage.fillMethod = Image.FillMethod.Radial360;
                // For a Radial360 fill, origin 2 is the top.
                ringImage.fillOrigin = 2;
                ringImage.fillClockwise = false;
                ringImage.raycastTarget = false;
                existing = ring.transform;

                // The red X badge in the icon's lower right corner.
                var mark = new GameObject("MightGuyEighthUsed", typeof(RectTransform));
                mark.transform.SetParent(icon.transform, false);
                var mt = (RectTransform)mark.transform;
                mt.anchorMin = new Vector2(0.56f, 0f);
                mt.anchorMax = new Vector2(1f, 0.44f);
                mt.offsetMin = new Vector2(-2, -2);
                mt.offsetMax = new Vector2(2, 2);
                var markImage = mark.AddComponent<Image>();
                markImage.sprite = GuyHoldHud.XSprite;
                markImage.color = new Color(1f, 0.16f, 0.12f, 1f);
                markImage.raycastTarget = false;
                badge = mark.transform;
            }
            var img = existing.GetComponent<Image>();
            // The ring fills clockwise over a held X; otherwise it shows the 7/8 bar.
            bool showBar = form != GuyForm.Base && g;
            float hold = HoldProgress(body);
            // A running hold takes priority over the form's time bar.
            if (hold > 0f)
            {
                existing.gameObject.SetActive(true);
                img.fillClockwise = true;
                img.fillAmount = hold;
                img.color = new Color(1f, 0.55f, 0.45f, 1f);
            }
            else
            {
                existing.gameObject.SetActive(showBar);
                img.fillClockwise = false;
                if (showBar)
                {
                    img.fillAmount = g.Fraction();
                    var formColor = GuyFx.FormColor(form);
                    img.color = new Color(formColor.r, formColor.g, formColor.b, 0.95f);
                }
            }
            badge.gameObject.SetActive(EighthUsed(body));
        }
        public GuyGates()
        {
        }
    }

    /// <summary>The X skill whose icon and text follow the current form.</summary>
    public sealed class GateSkillDef : SkillDef
    {
        public static Sprite IconSeventh, IconEighth, IconEighthGrey;
        public override bool CanExecute(GenericSkill s)
        {
            // Nullified blocks X even when it is ready.
            return IsReady(s) && !s.characterBody.HasBuff(RoR2Content.Buffs.Nullified);
        }
        public override bool IsReady(GenericSkill s)
        {
            if (!s || !s.characterBody)
            {
                return false;
            }
            // In the 7th, X is ready while the Eighth can still be opened.
            if (GuyGates.Form(s.characterBody) == GuyForm.Seventh)
            {
                // In the Seventh, stock and the toggle gap are ignored. Only the Eighth's
                // availability counts.
                return GuyGates.EighthAvailable(s.characterBody);
            }
            // In the Eighth, CanToggle is false, so X is never ready there.
            return GuyGates.CanToggle(s.characterBody) && s.stock >= 1;
        }

        public override UnityEngine.Sprite GetCurrentIcon(RoR2.GenericSkill s)
        {
            var cb = s ? s.characterBody : null;
            GuyForm f = GuyGates.Form(cb);
            if (f == GuyForm.Seventh)
            {
                return GuyGates.EighthUsed(cb)
                    ? (IconEighthGrey ? IconEighthGrey : base.GetCurrentIcon(s))
                    : (IconEighth ? IconEighth : base.GetCurrentIcon(s));
            }
            if (f == GuyForm.Eighth)
            {
                return IconEighth ? IconEighth : base.GetCurrentIcon(s);
            }
            return IconSeventh ? IconSeventh : base.GetCurrentIcon(s);
        }

        public override string GetCurrentNameToken(RoR2.GenericSkill s)
        {
            // Both gate forms show the X8 name and description.
            return GuyGates.Form(s ? s.characterBody : null) == GuyForm.Base
                ? base.GetCurrentNameToken(s)
                : "MIGHTGUY_SKILL_X8";
        }

        public override string GetCurrentDescriptionToken(RoR2.GenericSkill s)
        {
            return GuyGates.Form(s ? s.characterBody : null) == GuyForm.Base
                ? base.GetCurrentDescriptionToken(s)
                : "MIGHTGUY_SKILL_X8_DESC";
        }

        public override void OnExecute(RoR2.GenericSkill s)
        {
            // In the 7th, the X hold does the arming, so executing does nothing.
            if (s && s.characterBody && GuyGates.Form(s.characterBody) == GuyForm.Seventh)
            {
                return;
            }
            base.OnExecute(s);
        }
    }

    /// <summary>A skill that can never be used.</summary>
    public sealed class LockedSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s)
        {
            return false;
        }
        public override bool IsReady(GenericSkill s)
        {
            return false;
        }
    }

    /// <summary>
    /// The ring around the crosshair that fills while X is held toward the Eighth, and the cue
    /// when a hold is refused: the ring flashes red, full, with a diagonal stroke in its middle. One
    /// driver object keeps a ring on each HUD that watches a body with gates.
    /// </summary>
    public sealed class GuyHoldHud : MonoBehaviour
    {
        /// <summary>The diagonal stroke mark; GuyGates.InstallHud hands it over.</summary>
        public static Sprite XSprite;
        /// <summary>Half the ring's size in HUD units about the screen centre, and how long a
        /// deny cue shows.</summary>
        public static float Size = 46f, DenySeconds = 0.6f;
        private static GuyHoldHud driver;
        private static bool warned;
        // Per body (instance id): the time its deny cue ends.
        private static readonly Dictionary<int, float> deniedUntil = new Dictionary<int, float>();

        public static void Install()
        {
            if (driver)
            {
                return;
            }
            var go = new GameObject("MightGuyHoldHud");
            DontDestroyOnLoad(go);
            driver = go.AddComponent<GuyHoldHud>();
        }

        public static void Deny(CharacterBody b)
        {
            if (!b)
            {
                return;
            }
            deniedUntil[b.GetInstanceID()] = Time.time + DenySeconds;
            Plugin.Log.LogInfo("MIGHTGUY_HUD hold denied cue " + DenySeconds + "s");
        }

        private void Update()
        {
            // A missing list reads as no HUD at all.
            var huds = HUD.readOnlyInstanceList;
            if (huds == null)
            {
                return;
            }
            try
            {
                foreach (var h in huds)
                {
                    if (h)
                    {
                        Show(h);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only the first exception is logged, as in GuyGates' own HUD code.
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogWarning("MIGHTGUY_HUD " + e.Message);
                }
            }
        }

        private static void Show(HUD h)
        {
            var target = h.targetBodyObject;
            var body = target ? target.GetComponent<CharacterBody>() : null;
            var ring = h.transform.Find("MightGuyHoldRing");
            // A HUD watching another body hides a ring left from before.
            if (!body || !body.GetComponent<GuyGates>())
            {
                if (ring)
                {
                    ring.gameObject.SetActive(false);
                }
                return;
            }
            float hold = GuyGates.HoldProgress(body);
            int id = body.GetInstanceID();
            bool deny = deniedUntil.TryGetValue(id, out float until) && Time.time < until;
            if (!deny)
            {
                deniedUntil.Remove(id);
            }
            // The ring is made on first need.
            if (!ring && (hold > 0f || deny))
            {
                ring = Build(h.transform);
            }
            if (!ring)
            {
                return;
            }
            ring.gameObject.SetActive(hold > 0f || deny);
            var img = ring.GetComponent<Image>();
            var mark = ring.Find("MightGuyHoldDenied");
            if (mark)
            {
                mark.gameObject.SetActive(deny);
            }
            if (deny)
            {
                // Full and red, blinking about five times a second.
                img.fillAmount = 1f;
                img.color = new Color(1f, 0.16f, 0.12f, Mathf.Repeat(until - Time.time, 0.2f) < 0.1f ? 1f : 0.35f);
            }
            else if (hold > 0f)
            {
                // The same colour as the hold on the X icon's ring.
                img.fillAmount = hold;
                img.color = new Color(1f, 0.55f, 0.45f, 1f);
            }
        }

        private static Transform Build(Transform hud)
        {
            // The ring sprite needs the effects' ring texture, which Fx.Prepare draws.
            if (!Fx.Ring)
            {
                return null;
            }
            var ring = new GameObject("MightGuyHoldRing", typeof(RectTransform));
            ring.transform.SetParent(hud, false);
            var rt = (RectTransform)ring.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(-Size, -Size);
            rt.offsetMax = new Vector2(Size, Size);
            var img = ring.AddComponent<Image>();
            img.sprite = GuyGates.RingSprite;
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Radial360;
            // For a Radial360 fill, origin 2 is the top; the hold fills clockwise from there.
            img.fillOrigin = 2;
            img.fillClockwise = true;
            img.raycastTarget = false;

            // The stroke mark in the middle of the ring, shown only by the deny cue.
            var mark = new GameObject("MightGuyHoldDenied", typeof(RectTransform));
            mark.transform.SetParent(ring.transform, false);
            var mt = (RectTransform)mark.transform;
            mt.anchorMin = new Vector2(0.3f, 0.3f);
            mt.anchorMax = new Vector2(0.7f, 0.7f);
            mt.offsetMin = Vector2.zero;
            mt.offsetMax = Vector2.zero;
            var markImage = mark.AddComponent<Image>();
            markImage.sprite = XSprite;
            markImage.color = new Color(1f, 0.16f, 0.12f, 1f);
            markImage.raycastTarget = false;
            mark.SetActive(false);
            return ring.transform;
        }
    }
}
