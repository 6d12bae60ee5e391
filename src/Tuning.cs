/*
 * Declares the character's tuning values as static BepInEx config entries and binds each one to a
 * section and key in the plugin's config file. Bind is the single entry point: it runs Bind04,
 * Bind06, Bind07 and BindMain, then Migrate10, which moves values still sitting at older defaults
 * onto the current ones exactly once. Every entry field stays null until Bind has run, so nothing
 * may read these fields before then. The MD, MF, M7M, M8M, M7T, M8T, M8AT and ACD constants serve
 * both as bind defaults and as migration targets, which keeps new and migrated files in agreement.
 * HurricaneMul7 and HurricaneMul8 are plain static floats read through HurricaneMul and are never
 * bound to the file.
 */
using BepInEx.Configuration;

namespace MightGuyMod
{
    /// <summary>
    /// Best reasonable guesses. Every one is a config entry, so it can be tuned without a rebuild.
    /// </summary>
    public static class Tuning
    {
        /// <summary>
        /// Bound in BindMain under "Debug"; it stays null until Bind runs.
        /// </summary>
        public static ConfigEntry<bool> Verbose;

        // ----------------------------------------------------------------- pass 07 (0.6.0)
        public static ConfigEntry<float> GateRestSeconds, M1SeventhMul, M1EighthMul, M1EighthProc, M1FlurryExtra;

        // ----------------------------------------------------------------- Wall Run
        public static ConfigEntry<float> WallSpeed, WallMinimumAngle;

        // ----------------------------------------------------------------- Body
        public static ConfigEntry<float> BaseHealth, BaseArmor, BaseDamage, MoveSpeed, SprintMultiplier,
            Acceleration, JumpPower, AirControl;
        /// <summary>
        /// An int entry, so the file holds a whole number; its description reads 2 as one ground
        /// jump plus one air jump.
        /// </summary>
        public static ConfigEntry<int> JumpCount;

        // ----------------------------------------------------------------- Voice
        public static ConfigEntry<float> PrimaryVoiceChance, PrimaryVoiceCooldown;

        // ----------------------------------------------------------------- CloseCombat (M1)
        public static ConfigEntry<float> M1Damage, M1FinisherDamage, M1Proc, M1Speed, M1MoveFraction,
            M1Reach, M1Shove, M1AirHang;

        // ----------------------------------------------------------------- Heavenly Dash
        public static ConfigEntry<float> DashCooldown, HurricaneWindow, HurricaneDamage, HurricaneRadius;

        // Heavenly Dash run
        public static ConfigEntry<float> DashSpeed, DashMaxTime, DashStartFraction, DashAccelTime, DashTurnRate,
            DashHardTurn, DashPlantSpeed, DashPlantTime, DashWallHeadOn, DashBrakeTime, DashBrakeRate,
            DashM1Carry, AirStepSpeed, AirStepTime;

        // ----------------------------------------------------------------- Dynamic Entry
        public static ConfigEntry<float> EntryDamage, EntrySpeed, EntryMaxTime, EntryCooldown, EntryLaunch, EntryRebound;

        // ----------------------------------------------------------------- Gates
        public static ConfigEntry<float> ReadyMax, ReadyPerFinisher, ReadyPerEntry, ReadyPerHurricane,
            EighthSeconds, BurnoutSeconds, LockoutSeconds, ExpiryRecoverySeconds,
            BurnoutMoveFraction, SeventhDamageMul, EighthDamageMul, SeventhSpeedMul, EighthSpeedMul, GateCooldown,
            EighthHoldSeconds, EighthHoldFromBase, ChargePulseRadius, ChargePulseDamage;

        // ----------------------------------------------------------------- Primary Lotus
        public static ConfigEntry<float> LotusDamage, LotusCooldown, LotusLandRadius, LotusLandDamage;

        // ----------------------------------------------------------------- Asakujaku
        public static ConfigEntry<float> AsakujakuDamage, AsakujakuCooldown, AsakujakuRange,
            AsakujakuHalfAngle, AsakujakuSeconds, M1SeventhTime, M1EighthTime, M1EighthAirTime;

        // ----------------------------------------------------------------- Hirudora
        public static ConfigEntry<float> HirudoraDamage, HirudoraLaneDamage, HirudoraRange, HirudoraSpeed,
            HirudoraRadius, HirudoraBlastRadius, NightGuyBlastRadius6, HirudoraBlastRadius6;

        // ----------------------------------------------------------------- Sekizo
        public static ConfigEntry<float> SekizoDamage, SekizoRange, SekizoWidth, SekizoWindow;
        /// <summary>
        /// An int entry bound in BindMain with a default of 5.
        /// </summary>
        public static ConfigEntry<int> SekizoPunches;

        // ----------------------------------------------------------------- Night Guy
        public static ConfigEntry<float> NightGuyDamage, NightGuyRange, NightGuySpeed,
            NightGuyPathDamage, NightGuyPathRadius, NightGuyEndRadius, NightGuyHold;

        // ----------------------------------------------------------------- Body Flicker
        public static ConfigEntry<float> FlickerReach, FlickerReach7, FlickerReach8, FlickerCooldown, FlickerWindow,
            ClingSeconds, KickOffSpeed, FlickerPrePose;

        // Pass 06 (0.5.0)
        public static ConfigEntry<float> AsakujakuSeconds6, AsakujakuRange6, AsakujakuBurstScale6,
            HurricaneSpinSeconds;

        // ----------------------------------------------------------------- Pass 04 (0.4.0)
        public static ConfigEntry<float> SeventhSeconds;

        // Current default balance.
        public const float
            MD = 2.16f, MF = 4.14f,           // M1 damage, finisher
            M7M = 0.89f, M8M = 0.70f,         // strike multiplier x Gate bonus (+.25 / +.6)
            M7T = 1.39f, M8T = 1.39f, M8AT = 1.06f, // strike time scale by gate
            ACD = 14f;                        // Asakujaku cooldown (s)
        // Severe Leaf Hurricane power by gate.
        public static float HurricaneMul7 = 1.6f, HurricaneMul8 = 2.2f;
        /// <summary>
        /// Returns the Severe Leaf Hurricane multiplier for a form: 1.6 for Seventh and 2.2 for
        /// Eighth by default, and 1 for every other GuyForm value, base included. These come from
        /// plain statics, so only code can change them, not the config file.
        /// </summary>
        public static float HurricaneMul(GuyForm f)
        {
            switch (f)
            {
                case GuyForm.Seventh: return HurricaneMul7;
                case GuyForm.Eighth: return HurricaneMul8;
                // Any form without its own case falls through to 1, leaving the power unscaled.
                default: return 1f;
            }
        }
        /// <summary>
        /// Binds Body Flicker reach, cooldown, window and cling entries, the Seventh Gate duration,
        /// the Eighth hold and charge-pulse entries, the gate strike time scales and the Night Guy
        /// radii. BepInEx identifies each entry by its section and key strings, so renaming either
        /// one reads as a brand-new entry at its default and leaves the old value behind in the
        /// file.
        /// </summary>
        static void Bind04(ConfigFile c)
        {
            FlickerReach = c.Bind("Body Flicker", "Reach", 20f, "Body Flicker reach (m) in base form.");
            FlickerReach7 = c.Bind("Body Flicker", "Reach in the Seventh Gate", 28f, "Body Flicker reach (m) in the Seventh Gate.");
            FlickerReach8 = c.Bind("Body Flicker", "Reach in the Eighth Gate", 36f, "Body Flicker reach (m) in the Eighth Gate.");
            FlickerCooldown = c.Bind("Body Flicker", "Cooldown", 3f, "Cooldown (s) in base form; Seventh x0.8, Eighth x0.6.");
            FlickerWindow = c.Bind("Body Flicker", "Hurricane window", 1.0f,
                "Seconds after reappearing behind an enemy during which M2 is Severe Leaf Hurricane on it.");
            ClingSeconds = c.Bind("Body Flicker", "Wall cling seconds", 1.5f, "Longest hold on a wall or the ground after a Flicker.");
            KickOffSpeed = c.Bind("Body Flicker", "Kick-off speed", 30f, "Speed (m/s) of the Hurricane kicked off a wall or the ground.");
            // Lives in the "Gates (0.4.0)" section rather than "Gates", so it shows up under its
            // own header in the file; the section string is part of the entry's identity.
            SeventhSeconds = c.Bind("Gates (0.4.0)", "Seventh Gate seconds", 52f,
                "Seconds the Seventh Gate stays open (Hirudora ends it early). Pass 04: twice the 0.3.0 26 s.");
            EighthHoldSeconds = c.Bind("Gates (0.4.0)", "Eighth hold seconds", 1.3f, "Hold X this long in the Seventh to open the Eighth.");
            EighthHoldFromBase = c.Bind("Gates (0.4.0)", "Eighth hold seconds from base", 1.5f,
                "Hold X this long from base form (through the Seventh opening) to open the Eighth.");
            ChargePulseRadius = c.Bind("Gates (0.4.0)", "Charge pulse radius", 8f, "Radius (m) of the AoE pulses while the Eighth charges.");
            ChargePulseDamage = c.Bind("Gates (0.4.0)", "Charge pulse damage", 1.2f, "Damage coefficient of each charge pulse (every 0.3 s, proc 0.25).");
            // Defaults to M7T, 1.39, which is also the value Migrate10 moves old 1.25 entries to.
            M1SeventhTime = c.Bind("M1 (0.4.0)", "Seventh Gate strike time scale", M7T, "Seventh Gate chains play this much slower than their authored timing (before attack speed).");
            M1EighthTime = c.Bind("M1 (0.4.0)", "Eighth Gate strike time scale", M8T, "Eighth Gate chains play this much slower than their authored timing (before attack speed).");
            // Defaults to M8AT, 1.06, which is also Migrate10's target for entries still at 0.95.
            M1EighthAirTime = c.Bind("M1 (0.4.0)", "Eighth Gate air strike time scale", M8AT,
                "Eighth Gate air chain timing (its flurry finisher is long; .95 keeps it under 0.32 s per strike, faster than base M1).");
            NightGuyPathRadius = c.Bind("Night Guy (0.4.0)", "Path radius", 9f, "Radius (m) of the capsule along the charge that takes the path damage.");
            NightGuyEndRadius = c.Bind("Night Guy (0.4.0)", "End blast radius", 24f, "Radius (m) of the blast where the kick ends.");
        }

        /// <summary>
        /// Binds entries whose fields end in 6, next to older fields of the same kind
        /// (AsakujakuRange against AsakujakuRange6, for example). Because the section and key
        /// differ, both sit in the file as independent values.
        /// </summary>
        static void Bind06(ConfigFile c)
        {
            AsakujakuSeconds6 = c.Bind("Pass 06 (0.5.0)", "Asakujaku barrage seconds", 2.1f,
                "Length of the Asakujaku barrage (s). 0.4.1: 1.1 s.");
            AsakujakuRange6 = c.Bind("Pass 06 (0.5.0)", "Asakujaku range", 27f, "Asakujaku damage reach (m); the fan of fire follows it. 0.4.1: 24 m.");
            // Scales the damage of each Asakujaku burst by 0.8 by default; the description ties
            // this to the longer barrage throwing about 21 bursts instead of 11.
            AsakujakuBurstScale6 = c.Bind("Pass 06 (0.5.0)", "Asakujaku damage per burst scale", 0.8f,
                "Damage per burst x this (the longer barrage throws ~21 bursts instead of 11).");
            LotusLandRadius = c.Bind("Pass 06 (0.5.0)", "Primary Lotus landing radius", 9f, "Radius (m) of the AoE where Primary Lotus lands. 0.4.1: 7 m.");
            // A fraction of the Lotus damage coefficient, not an absolute one: at defaults that is
            // 0.5 × 14 = 7.
            LotusLandDamage = c.Bind("Pass 06 (0.5.0)", "Primary Lotus landing damage", 0.5f,
                "Landing AoE damage as a fraction of the Lotus damage coefficient. 0.4.1: 0.35.");
            NightGuyHold = c.Bind("Pass 06 (0.5.0)", "Night Guy impact hold seconds", 0.4f,
                "Seconds Guy stays pressed into the target at heel contact before the blast.");
            NightGuyBlastRadius6 = c.Bind("Pass 06 (0.5.0)", "Night Guy blast radius", 30f, "Radius (m) of the Night Guy blast. 0.4.1: 24 m.");
            HirudoraBlastRadius6 = c.Bind("Pass 06 (0.5.0)", "Hirudora blast radius", 28f, "Radius (m) of the Hirudora final blast. 0.4.1: 20 m.");
            FlickerPrePose = c.Bind("Pass 06 (0.5.0)", "Body Flicker preparation seconds", 0.15f,
                "Seconds of the preparation pose before Guy vanishes.");
            HurricaneSpinSeconds = c.Bind("Pass 06 (0.5.0)", "Hurricane spin seconds", 0.78f,
                "Seconds of Severe Leaf Hurricane's three spins (attack speed scales it).");
        }

        /// <summary>
        /// Binds the gate rest time and the Seventh and Eighth strike damage, proc and flurry
        /// entries. M1SeventhMul and M1EighthMul use the M7M and M8M constants as their defaults so
        /// that they line up with Migrate10's targets.
        /// </summary>
        static void Bind07(ConfigFile c)
        {
            // The description says this cooldown applies after any exit from the Seventh or Eighth
            // and shows up as the X cooldown.
            GateRestSeconds = c.Bind("Pass 07 (0.6.0)", "Gate rest seconds", 23f, "After leaving the Seventh or the Eighth (any way out), no gate can open for this long (shown as the X cooldown). 0.5.0: 30 s.");
            M1SeventhMul = c.Bind("Pass 07 (0.6.0)", "Seventh Gate strike multiplier", M7M, "Damage multiplier of the Seventh Gate chains, on top of the gate's own damage bonus. 0.5.0: 1.35.");
            M1EighthMul = c.Bind("Pass 07 (0.6.0)", "Eighth Gate strike multiplier", M8M, "Damage multiplier of the Eighth Gate chains, on top of the gate's own damage bonus. 0.5.0: 1.8.");
            // A proc-coefficient scale for Eighth Gate chains, defaulting to 0.75, separate from
            // the M1Proc entry bound in BindMain.
            M1EighthProc = c.Bind("Pass 07 (0.6.0)", "Eighth Gate strike proc scale", 0.75f, "Proc coefficient scale of the Eighth Gate chains (many fast hits). 0.5.0: 1.");
            M1FlurryExtra = c.Bind("Pass 07 (0.6.0)", "Eighth air flurry extra hit fraction", 0.2f, "Each extra hit of the Eighth air flurry deals this fraction of a finisher. 0.5.0: 0.45.");
        }

        /// <summary>
        /// The order matters: Migrate10 reads M1Damage, M1FinisherDamage and AsakujakuCooldown
        /// (bound in BindMain), M1SeventhMul and M1EighthMul (Bind07) and the time-scale entries
        /// (Bind04), so it must run after all four bind methods or it would dereference null
        /// fields.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Bind04(c);
            Bind06(c);
            Bind07(c);
            BindMain(c);
            // Runs last so every entry it compares already holds the value read from the file.
            Migrate10(c);
        }

        // 0.8.0 (pass 10): tuning changes ship through config migration; config values the
        // player changed always win, v0.7.0 values that still sit at the old defaults get the
        // new defaults once.
        static void Migrate10(ConfigFile c)
        {
            // A file without this key gets 0, so a fresh file runs the migration as well. Its
            // values already equal the new defaults, none of which match an old value, so nothing
            // moves, the log says " nothing to move" and the schema becomes 1.
            ConfigEntry<int> schema = c.Bind("Meta", "Balance schema", 0,
                "Internal. Configs older than the current schema get the new default balance once (values the player changed are kept).");
            // Once the schema is 1 or higher the migration is skipped, so each file is migrated at
            // most once and later player edits are never overwritten.
            if (schema.Value >= 1) return;
            // Collects one entry per moved value for the single summary line logged at the end.
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            // Replaces a value with the new default only when it still equals the old default to
            // within 0.0001. The tolerance allows for floats parsed from text not matching the
            // literal bit for bit; any value the player changed fails the test and is kept.
            void M(ConfigEntry<float> e, float old, float now)
            {
                // Example: M1Damage read as 2.4 is set to MD, 2.16, and " Strike damage
                // 2.4->2.16;" is appended, because Definition.Key is the key string given to Bind.
                // A value of 2.5 is left alone.
                if (System.Math.Abs(e.Value - old) < 0.0001f) { e.Value = now;
                    log.Append(" " + e.Definition.Key + " " + old + "->" + now + ";"); }
            }
            M(M1Damage, 2.4f, MD);
            M(M1FinisherDamage, 4.6f, MF);
            M(M1SeventhMul, 1.0f, M7M);
            M(M1EighthMul, 0.9f, M8M);
            // The targets are M7T and M8T, the same constants Bind04 binds as the defaults, so the
            // new-file default and the migration target agree.
            M(M1SeventhTime, 1.25f, M7T);
            M(M1EighthTime, 1.25f, M8T);
            // The target is M8AT, the same constant Bind04 binds as the default, so migrated and
            // new files end up the same.
            M(M1EighthAirTime, 0.95f, M8AT);
            // The target is ACD, the same constant BindMain binds as the default, so migrated and
            // new files end up the same.
            M(AsakujakuCooldown, 9f, ACD);
            schema.Value = 1;
            // Writes the moved values and the new schema to disk so they persist across launches.
            c.Save();
            // Logged with a fixed MIGHTGUY_CONFIG prefix. It lists every moved key with its old
            // and new value, or " nothing to move" when the builder stayed empty.
            Plugin.Log.LogInfo("MIGHTGUY_CONFIG balance schema 0 -> 1:" + (log.Length > 0 ? log.ToString() : " nothing to move"));
        }

        /// <summary>
        /// Binds the Debug, Wall Run, Body, Voice, M1, Heavenly Dash, Dynamic Entry, Gates, Primary
        /// Lotus, Asakujaku, Hirudora, Sekizo and Night Guy entries. It runs after the
        /// pass-specific binds, but before Migrate10, whose comparisons depend on these entries.
        /// </summary>
        static void BindMain(ConfigFile c)
        {
            Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines.");

            // The AcceptableValueRange limits this entry to 2 to 25 m/s; BepInEx clamps a value
            // outside that range into it.
            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f,
                new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.",
                new AcceptableValueRange<float>(2f, 25f)));
            // Limited to -30 to 0 degrees, so the angle can only be set at or below the wall's
            // horizontal tangent.
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f,
                new ConfigDescription("Degrees above the wall's horizontal tangent his wall-run travel may point (Asuma default -12: sideways and diagonal runs allowed; steeper downward input lets go).",
                new AcceptableValueRange<float>(-30f, 0f)));

            // The description gives vanilla-style scaling of +30% per level on top of this base.
            BaseHealth = c.Bind("Body", "Base health", 140f, "Base max health (+30% per level like vanilla).");
            BaseArmor = c.Bind("Body", "Base armor", 20f, "Base armor.");
            BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
            MoveSpeed = c.Bind("Body", "Move speed", 7.5f, "Base move speed (m/s).");
            SprintMultiplier = c.Bind("Body", "Sprint multiplier", 1.5f, "Sprint speed multiplier.");
            Acceleration = c.Bind("Body", "Acceleration", 90f, "Ground acceleration.");
            JumpPower = c.Bind("Body", "Jump power", 17f, "Jump power.");
            // Only 2 is explained in the description: one ground jump plus one air jump.
            JumpCount = c.Bind("Body", "Jump count", 2, "Jumps (2 = one air jump).");
            // The description gives a range of 0 to 1, but unlike the Wall Run entries no
            // AcceptableValueRange enforces it.
            AirControl = c.Bind("Body", "Air control", 0.35f, "Air control (0-1).");

            PrimaryVoiceChance = c.Bind("Voice", "Primary voice chance per combo", 0.35f, "Chance that one combo string gets one grunt.");
            PrimaryVoiceCooldown = c.Bind("Voice", "Primary voice cooldown", 6f, "Seconds between primary grunts.");

            // Defaults to MD, the same constant Migrate10 uses as its target for values still at
            // 2.4.
            M1Damage = c.Bind("M1", "Strike damage", MD, "Damage coefficient of an ordinary strike.");
            // Defaults to MF; the description lists the strikes that count as a chain's last one.
            M1FinisherDamage = c.Bind("M1", "Finisher damage", MF, "Damage coefficient of a chain's last strike (backfist, spin kick, heel strike, axe kick, last pressure punch, barrage end).");
            M1Proc = c.Bind("M1", "Proc coefficient", 1f, "Proc coefficient.");
            M1Speed = c.Bind("M1", "Strike time scale", 1f, "1 = authored strike timing at attack speed 1.");
            M1MoveFraction = c.Bind("M1", "Move fraction while striking", 0.55f, "Move speed fraction while a strike plants his feet.");
            M1Reach = c.Bind("M1", "Reach", 3.4f, "Strike reach (m) from his front.");
            M1Shove = c.Bind("M1", "Finisher shove", 2400f, "Force of the grounded finisher.");
            M1AirHang = c.Bind("M1", "Air strike hang", 0.35f, "Fraction of gravity while an air strike plays (brief suspension).");

            DashSpeed = c.Bind("Heavenly Dash run", "Top speed", 18.5f, "Run speed (m/s) at base movement speed; scales with movement speed (gates, items).");
            DashMaxTime = c.Bind("Heavenly Dash run", "Max burst seconds", 1.7f, "Longest burst while Shift is held (about 30 m on flat ground in base form).");
            DashStartFraction = c.Bind("Heavenly Dash run", "Press-frame speed fraction", 0.55f, "Fraction of top speed he has on the press frame.");
            DashAccelTime = c.Bind("Heavenly Dash run", "Acceleration seconds", 0.14f, "Seconds from the press-frame speed to top speed.");
            // Degrees per second of bending toward the input; the description says half this rate
            // applies in the air.
            DashTurnRate = c.Bind("Heavenly Dash run", "Turn rate", 600f, "Degrees per second he bends toward the move input (half in the air).");
            DashHardTurn = c.Bind("Heavenly Dash run", "Hard turn angle", 100f, "Input change (deg) above which he plants a foot and leaves in the new direction.");
            DashPlantSpeed = c.Bind("Heavenly Dash run", "Plant speed fraction", 0.3f, "Speed fraction right after a hard-turn plant.");
            DashPlantTime = c.Bind("Heavenly Dash run", "Plant seconds", 0.06f, "Seconds of the hard-turn foot plant.");
            // A cosine threshold, not an angle: 0.72 is roughly 44 degrees from head-on, and the
            // description has lower values sliding along the wall.
            DashWallHeadOn = c.Bind("Heavenly Dash run", "Head-on wall", 0.72f, "Cosine above which a wall in front ends the burst (lower hits slide along it).");
            DashBrakeTime = c.Bind("Heavenly Dash run", "Brake seconds", 0.14f, "Seconds of the planted stop after release.");
            DashBrakeRate = c.Bind("Heavenly Dash run", "Brake rate", 38f, "Exponential horizontal brake per second (38 = under 10% left after 4 frames).");
            DashM1Carry = c.Bind("Heavenly Dash run", "M1 carry speed", 7f, "Ground speed kept into the M1 strike out of the run.");
            AirStepSpeed = c.Bind("Heavenly Dash run", "Air step speed", 34f, "Speed of a Seventh/Eighth air step (m/s).");
            AirStepTime = c.Bind("Heavenly Dash run", "Air step seconds", 0.15f, "Seconds one air step pushes.");

            // Bound under "Heavenly Dash run" although its field is declared with the Hurricane
            // fields.
            DashCooldown = c.Bind("Heavenly Dash run", "Cooldown", 3f, "Cooldown after a burst ends (s); Seventh x0.8, Eighth x0.6.");
            HurricaneWindow = c.Bind("Heavenly Dash run", "Hurricane grace", 0.35f, "Seconds after a burst ends during which M2 still gives Severe Leaf Hurricane.");
            HurricaneDamage = c.Bind("Heavenly Dash", "Hurricane damage", 5.5f, "Damage coefficient of Severe Leaf Hurricane (each of its two heel passes deals half).");
            HurricaneRadius = c.Bind("Heavenly Dash", "Hurricane radius", 5.5f, "Radius of the heel arc (m); Seventh x1.2, Eighth x1.45.");

            EntryDamage = c.Bind("Dynamic Entry", "Damage", 6f, "Damage coefficient of Dynamic Entry.");
            EntrySpeed = c.Bind("Dynamic Entry", "Speed", 42f, "Flying kick speed (m/s).");
            EntryMaxTime = c.Bind("Dynamic Entry", "Max time", 0.55f, "Seconds the kick flies before it lands without a hit.");
            EntryCooldown = c.Bind("Dynamic Entry", "Cooldown", 4f, "Cooldown (s).");
            EntryLaunch = c.Bind("Dynamic Entry", "Launch speed", 17f, "Upward speed given to small enemies (aerial-combo range).");
            EntryRebound = c.Bind("Dynamic Entry", "Rebound", 11f, "Guy's rebound speed off large targets.");

            // One threshold serves both openings: Seventh from base and Eighth from Seventh.
            ReadyMax = c.Bind("Gates", "Readiness to open a gate", 100f, "Readiness needed for X (Seventh from base, Eighth from Seventh).");
            ReadyPerFinisher = c.Bind("Gates", "Readiness per landed M1 finisher", 14f, "Readiness from each M1 chain finisher that lands.");
            ReadyPerEntry = c.Bind("Gates", "Readiness per landed Dynamic Entry", 18f, "Readiness from each Dynamic Entry that lands.");
            ReadyPerHurricane = c.Bind("Gates", "Readiness per landed Hurricane", 8f, "Readiness from each Severe Leaf Hurricane that lands.");
            // Like SeventhSeconds, a duration in seconds that a finishing technique ends early,
            // according to its description.
            EighthSeconds = c.Bind("Gates", "Eighth Gate seconds", 36f, "Seconds the Eighth Gate stays open (Night Guy ends it early). Pass 02: twice the 0.1.0 18 s.");
            BurnoutSeconds = c.Bind("Gates", "Burnout duration", 6f, "Seconds of burnout after Night Guy (slowed, no gates).");
            LockoutSeconds = c.Bind("Gates", "Gate lockout", 25f, "Seconds after Night Guy before gate readiness builds again.");
            ExpiryRecoverySeconds = c.Bind("Gates", "Eighth expiry recovery", 2f, "Seconds of recovery (slowed) when the Eighth Gate simply runs out.");
            BurnoutMoveFraction = c.Bind("Gates", "Burnout move fraction", 0.6f, "Move speed fraction during burnout and recovery.");
            SeventhDamageMul = c.Bind("Gates", "Seventh damage bonus", 0.25f, "Extra damage in the Seventh Gate (all attacks).");
            EighthDamageMul = c.Bind("Gates", "Eighth damage bonus", 0.6f, "Extra damage in the Eighth Gate (all attacks).");
            SeventhSpeedMul = c.Bind("Gates", "Seventh move/attack speed bonus", 0.2f, "Extra move and attack speed in the Seventh Gate.");
            EighthSpeedMul = c.Bind("Gates", "Eighth move/attack speed bonus", 0.35f, "Extra move and attack speed in the Eighth Gate.");
            // A short 1 s cooldown on X after an opening, distinct from GateRestSeconds, which is
            // bound in Bind07.
            GateCooldown = c.Bind("Gates", "X cooldown", 1f, "Short cooldown on X after an opening.");

            LotusDamage = c.Bind("Primary Lotus", "Damage", 14f, "Damage coefficient of the slam.");
            LotusCooldown = c.Bind("Primary Lotus", "Cooldown", 12f, "Cooldown (s).");

            AsakujakuDamage = c.Bind("Asakujaku", "Damage per burst", 1.1f, "Damage coefficient of each punch burst.");
            // The bind default is ACD, 14. Configs still at 9 are moved to 14 once by
            // Migrate10.
            AsakujakuCooldown = c.Bind("Asakujaku", "Cooldown", ACD, "Cooldown (s). 0.8.0: 9 s.");
            // These are the older Asakujaku range and barrage length keys, 24 m and 1.1 s; Bind06
            // binds separate 27 m and 2.1 s keys under its own section.
            AsakujakuRange = c.Bind("Asakujaku", "Range", 24f, "Cone range (m).");
            AsakujakuHalfAngle = c.Bind("Asakujaku", "Half angle", 32f, "Cone half angle (deg).");
            AsakujakuSeconds = c.Bind("Asakujaku", "Barrage seconds", 1.1f, "Length of the barrage (s).");

            HirudoraDamage = c.Bind("Hirudora", "Blast damage", 22f, "Damage coefficient of the final pressure blast.");
            HirudoraLaneDamage = c.Bind("Hirudora", "Lane damage", 8f, "Damage coefficient to enemies the tiger passes through.");
            HirudoraRange = c.Bind("Hirudora", "Range", 90f, "Max travel (m).");
            HirudoraSpeed = c.Bind("Hirudora", "Speed", 40f, "Travel speed (m/s).");
            HirudoraRadius = c.Bind("Hirudora", "Tiger radius", 5f, "Radius of the tiger's body (lane hits).");
            // This 20 m blast radius and the 28 m HirudoraBlastRadius6 from Bind06 are separate
            // keys, and both appear in the file.
            HirudoraBlastRadius = c.Bind("Hirudora", "Blast radius", 20f, "Radius of the final blast.");

            SekizoDamage = c.Bind("Sekizo", "Damage per punch", 9f, "Damage coefficient of each pressure column.");
            SekizoRange = c.Bind("Sekizo", "Range", 32f, "Column length (m).");
            SekizoWidth = c.Bind("Sekizo", "Width", 3.2f, "Column radius (m).");
            // Bound under "Sekizo (0.4.0)" while the other Sekizo entries use "Sekizo", so it sits
            // under a separate header in the file.
            SekizoWindow = c.Bind("Sekizo (0.4.0)", "Seconds between punches", 3.5f,
                "Seconds to press C again before the remaining punches are lost and the whole set recharges (Pass 04: 1.4 -> 3.5 s, room to aim each punch).");
            // An int cap of 5 punches per sequence; by its description, missing the window above
            // loses the remaining punches.
            SekizoPunches = c.Bind("Sekizo", "Punches", 5, "Max punches per sequence.");

            NightGuyDamage = c.Bind("Night Guy", "Kick damage", 60f, "Damage coefficient of the full kick on the first large target (or the terrain impact).");
            NightGuyPathDamage = c.Bind("Night Guy", "Path damage", 10f, "Damage coefficient to smaller enemies along the charge.");
            NightGuyRange = c.Bind("Night Guy", "Range", 70f, "Max charge distance (m).");
            // Range and speed are both 70 by default, so a full-length charge takes about one
            // second.
            NightGuySpeed = c.Bind("Night Guy", "Speed", 70f, "Charge speed (m/s).");
        }
    }
}
