/*
 * Drives a rig that is instantiated under its own pivot on a character model. Each LateUpdate it
 * picks clips on the legacy Animation component, then layers procedural bone corrections on top of
 * the sampled pose. Build strips the model's own renderers and animators, creates the pivot and
 * rig, and fills the CharacterModel renderer infos, skins, child locator and panel camera.
 * LateUpdate first follows the skin, then places and turns the pivot (wall run, cling, spin, aim),
 * then chooses a locomotion, air or action clip. After that it runs passes in a fixed order; each
 * pass reads the bone transforms the earlier ones wrote. ActionPlay and Gesture hold timing data
 * read against Time.time, and a running Action keeps gestures from being applied.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace MightGuyMod
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with a lower order, so its
    /// bone and pivot writes come after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class CharVisual : MonoBehaviour
    {
        /// <summary>
        /// When set, LateUpdate takes the lobby path: the fixed lobby yaw, intro and idle clips,
        /// and the face only; it does no locomotion or placement.
        /// </summary>
        public bool isDisplay;
        public CharacterBody body;
        /// <summary>
        /// Presentation is the pivot whose world position and rotation LateUpdate rewrites each
        /// frame; Rig is the instantiated hierarchy under it whose bones are sampled and posed.
        /// </summary>
        public Transform Presentation, Rig;
        Quaternion wallRot = Quaternion.identity;
        WallRun wall;
        /// <summary>
        /// Moves toward 1 while the wall view is running and toward 0 otherwise, at 8 per second,
        /// so a full switch takes about 0.125 s.
        /// </summary>
        float wallBlend;
        Vector3 wallPos;
        /// <summary>
        /// Smoothed signed distance of the body core from the wall contact along the wall normal;
        /// wallDistKnown is cleared whenever the wall run stops, so the next run starts from the
        /// raw distance instead of a stale value.
        /// </summary>
        float wallDist;
        bool wallDistKnown;
        public Animation Anim;
        public ActionPlay Action;
        public Gesture Gest;
        public bool Dying;
        string current;
        /// <summary>
        /// Every transform under Rig, inactive ones and Rig itself included, in hierarchy order.
        /// The parallel arrays below are indexed the same way, so they all go stale together
        /// whenever bones is rebuilt.
        /// </summary>
        Transform[] bones;
        /// <summary>
        /// upper marks the spine bone and everything below it; legs marks both thighs and
        /// everything below them. A bone can carry both flags when a thigh hangs under the spine,
        /// and ApplyGesture then treats it as a leg while AttackSpineFix is on.
        /// </summary>
        bool[] upper, legs;
        /// <summary>
        /// Per-bone scratch copy of the locomotion pose, taken by ApplyGesture just before it
        /// samples the gesture clip over it.
        /// </summary>
        Vector3[] cachePos;
        Quaternion[] cacheRot;
        /// <summary>
        /// Weight from 0 to 1 for how much the legs and hips follow the gesture clip; FlareCape
        /// also scales by it.
        /// </summary>
        float legWeight;
        /// <summary>
        /// Extra yaw in degrees added on top of the movement facing; it tracks the running action's
        /// yaw at 900 degrees per second and returns to 0 once no action runs.
        /// </summary>
        float yawNow;

        /// <summary>
        /// Bone prepends this to every suffix, so a bone is found only when its full name is
        /// exactly prefix plus suffix.
        /// </summary>
        public const string Prefix = "guy00t0 ";
        /// <summary>
        /// Filled by the first non-display Build and reused by later display builds, so lobby and
        /// body models share the same SkinDef objects.
        /// </summary>
        public static SkinDef[] SharedSkins;
        MightGuyRemoteMotion motion;
        /// <summary>
        /// The last JumpSerial read from the remote motion; a differing value counts as exactly one
        /// jump edge for AirStep.
        /// </summary>
        int seenJumpSerial;
        readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        [NonSerialized] public float auraAcc;
        public static readonly string[] SkinTokens = { "MIGHTGUY_SKIN_DEFAULT", "MIGHTGUY_SKIN_WAR" };
        public static readonly string[] SkinIds = { "MightGuySkinDefault", "MightGuySkinWar" };
        public static readonly string[] SkinIcons = { "skin_default", "skin_war" };
        /// <summary>
        /// While Time.time is below this, FollowSkin picks skin group 7 and the aura tick gets
        /// true; the -9 default keeps it inactive from the start.
        /// </summary>
        [NonSerialized] public float SixthUntil = -9f;
        /// <summary>
        /// A value of 0 or more forces that skin group and turns burnt tracking off; -1 lets the
        /// form choose.
        /// </summary>
        [NonSerialized] public int SkinOverride = -1;
        /// <summary>
        /// Last group FollowSkin showed; -1 until the first call, which ShownSkin reports as 0.
        /// </summary>
        int shownSkin = -1;
        /// <summary>
        /// hitStopUntil holds the action clip at speed 0 until that time; firstFollow is when
        /// FollowSkin first ran, and it keeps the burn burst from firing in the first 1.5 seconds.
        /// </summary>
        float hitStopUntil, firstFollow = -1f;
        bool shownBurnt;
        /// <summary>
        /// Time at which the burnt look is actually handed to the rig; 0 means hand it over at
        /// once.
        /// </summary>
        float burnSwapAt;
        public static float BurnSwapDelay = 0.14f;
        int shownOutfit = -1;
        ModelSkinController msc;
        public static ItemDisplayRuleSet NoRules;
        /// <summary>
        /// Air posture state: Up and Up2 are the first and second jump lifts on jmp0 and jmp1, and
        /// Fall loops the fall clip.
        /// </summary>
        enum AirSt { None, Up, Up2, Fall }
        AirSt air = AirSt.None;
        bool groundedBefore = true;
        /// <summary>
        /// airMin is the lowest vertical speed seen in this airtime and is compared with HardLandVy
        /// on landing; landUntil ends the landing hold; prevVy feeds the sudden-rise test;
        /// takeoffAt is when the ground was last left.
        /// </summary>
        float airMin, landUntil, prevVy, takeoffAt;
        /// <summary>
        /// Start time of the snapshot cross-fade that PlayGesture sets up; ApplyGesture reads it
        /// together with snapLen.
        /// </summary>
        float snapFrom = -9f;
        /// <summary>
        /// Sentinels that any real pitch in degrees replaces at once; LogKick resets them after it
        /// reports.
        /// </summary>
        float kickMin = 999f, kickMax = -999f;
        [NonSerialized] public float AirTuckUntil = -9f;
        /// <summary>
        /// Until this time the pivot is scaled to 0.001 of its size; presScale keeps the size to
        /// restore.
        /// </summary>
        [NonSerialized] public float HideUntil = -9f;
        Vector3 presScale = Vector3.one;
        /// <summary>
        /// UprightAir keeps running until this time, 0.35 s after a hard landing's hold ends.
        /// </summary>
        float settleUntil = -9f;
        [NonSerialized] public float PoseAimUntil = -9f;
        /// <summary>
        /// The aim stays here after PoseAimUntil passes, so the aim weight can fade out against a
        /// fixed direction.
        /// </summary>
        Vector3 lastPoseAim = Vector3.forward;
        [NonSerialized] public float SpinDeg;
        [NonSerialized] public Vector3 PoseAim;
        float poseAimW;
        /// <summary>
        /// 0 leaves the arms alone, 1 poses the hand seal, and any other value poses a forward
        /// reach toward ArmAim; ArmW weights either pose.
        /// </summary>
        [NonSerialized] public int ArmMode;
        [NonSerialized] public float ArmW;
        [NonSerialized] public Vector3 ArmAim;
        public int FallEntries;
        public static string LobbyIntro = "charsel11", LobbyIdle = "charsel_nut0";
        const string FallClip = "dow0", LandClip = "lan0";
        /// <summary>
        /// Start and end values are clip frames at 30 per second and times are seconds; StartUp
        /// turns them into a clip speed.
        /// </summary>
        public static float UpStartF = 3f, UpEndF = 21f, UpTime = 0.42f;
        public static float Up2StartF = 6f, Up2EndF = 21f, Up2Time = 0.36f;
        public static float FallBlend = 0.25f, WalkOffBlend = 0.2f;
        /// <summary>
        /// Vertical speeds that count as a crest or a jump; with the default 2, a rise above 4
        /// counts as a lift, and a fall below -2 can end a lift early.
        /// </summary>
        public static float CrestVy = 2f, HardLandVy = -1000f;
        public static float LobbyYaw = -12f;
        /// <summary>
        /// RunRef is the flat speed that plays run1 at speed 1; RunMin and RunMax bound the run
        /// tempo. WalkBelow is the speed under which walk or idle is used instead of run.
        /// </summary>
        public static float RunRef = 6.8f, RunMin = 0.7f, RunMax = 1.75f;
        public static float WalkRef = 0.5f, WalkMax = 3.2f, WalkBelow = 2.2f;
        /// <summary>
        /// Bone pose at the moment a gesture replaced another; ApplyGesture blends from it over
        /// snapLen seconds.
        /// </summary>
        Vector3[] snapPos;
        Quaternion[] snapRot;
        float snapLen;
        /// <summary>
        /// True only after a full ApplyGesture pass this frame; PlayGesture and the later
        /// LateUpdate passes read it.
        /// </summary>
        bool gestApplied;
        /// <summary>
        /// Time at which the current lobby pose has played out; after it the intro holds still, and
        /// any other clip gives way to lobby idle.
        /// </summary>
        float lobbyPoseUntil;
        static readonly string[] ArmSides = { "l", "r" };
        /// <summary>
        /// Factors for the run arm tuck in RunCalm: sideways scale, downward offset and
        /// forward-swing scale of the upper-arm direction in pivot space.
        /// </summary>
        public static float RunArmIn = 0.62f, RunArmDown = 0.5f, RunArmSwing = 0.85f;
        Quaternion presRot;
        bool presRotSet;
        public static bool JumpEdgeFromOwner;
        int ownerJumpSeen;
        /// <summary>
        /// RunCalm keeps BounceKeep of the pelvis bounce and WagKeep of the pelvis and spine wag.
        /// FingerRelax weights the finger straightening, and FingerHyper adds that many extra
        /// degrees past it.
        /// </summary>
        public static float BounceKeep = 0.3f, WagKeep = 0.3f, FingerRelax = 1f, FingerHyper = 14f;
        public static float HeadKeep = 0.15f, HeadRate = 3f, EighthLean = 9f, EighthTempo = 1.12f;
        public static float CalmRate = 2.5f;
        public static bool RunSeed = true, IdleFix = true;
        /// <summary>
        /// EighthIdle tuning: yaw, roll and pitch are degrees at full weight; FootY is sole
        /// clearance; DropMax caps the pelvis drop; Spread narrows the stance; Reach is the usable
        /// fraction of leg length.
        /// </summary>
        public static float IdleYaw = 0f, IdleRoll = -26f, IdlePitch = -76f, IdleFootY = 0.075f;
        public static float IdleDropMax = 1.1f, IdleSpread = 0.7f, IdleReach = 0.97f;
        public static bool IdleSoleFix = true, IdleToeFix = true, IdleGroundIK = true;
        public static float IdleSolePitch = -25f, IdleToePitch = 0f;
        /// <summary>
        /// Kick direction in pivot space; its y is replaced by KickY before it is normalized, so
        /// the default aims back-left along the ground plane.
        /// </summary>
        public static Vector3 KickDir = new Vector3(-0.8f, 0.58f, 0.3f);
        public static float KickLean = 18f, KickReach = 0.997f, KickY = 0f;
        public static string KickSide = "l";
        /// <summary>
        /// jmp1 frame, at 30 per second, that TuckPose holds still.
        /// </summary>
        public static float TuckFrame = 5f;
        /// <summary>
        /// Upper bound on run tempo while dash running; the lower bound there is 1.
        /// </summary>
        public static float DashRunMax = 2.7f;
        [NonSerialized] public float KickW;
        /// <summary>
        /// Count and sums of the kick pitches collected at near-full kick weight, averaged and
        /// cleared by LogKick.
        /// </summary>
        int kickN;
        float kickT, kickS, kickL;
        [NonSerialized] public bool DashRun;
        [NonSerialized] public bool Cling;
        [NonSerialized] public Vector3 ClingNormal, ClingPoint, ClingFwd;
        /// <summary>
        /// Fraction of each leveling angle UprightAir applies; 0 or less turns the pass off.
        /// </summary>
        public static float AirUprightK = 1f;
        bool cInit;
        /// <summary>
        /// Bones looked up once: the c-prefixed ones by CalmInit for RunCalm, the i-prefixed ones
        /// on first use by EighthIdle.
        /// </summary>
        Transform cPel, cSp1, cTl, cTr, cHead, iPel, iSp, iSp1, iTl, iTr, iCl, iCr, iFl, iFr;
        Transform[] cFingers, cFingerChild;
        Quaternion[] cFingerRest;
        /// <summary>
        /// Running averages, in pivot space, of pelvis height and of pelvis, spine1 and head
        /// rotations; the cHave flags mark which of them hold a value yet.
        /// </summary>
        float cEmaH;
        Quaternion cEmaQ, cEmaQ1, cEmaHead;
        bool cHave, cHaveSp, cHaveHead;
        bool hiddenNow;
        /// <summary>
        /// Flat travel direction sampled at most every 0.15 s by DashPlant, together with the time
        /// it was taken.
        /// </summary>
        Vector3 dashHead;
        float dashHeadT;
        /// <summary>
        /// DashPlant starts no new plant before this time.
        /// </summary>
        float plantPoseUntil;
        /// <summary>
        /// Seal hand target offsets, forward and up, from the chest centre; PushApart spreads the
        /// reaching hands sideways.
        /// </summary>
        public static float SealFwd = 0.34f, SealUp = 0.02f;
        public static float PushReach = 0.97f, PushApart = 0.11f;
        public bool InHitStop => Time.time < hitStopUntil;
        /// <summary>
        /// Visuals whose placement PreCull reapplies right before each camera culls; entries are
        /// removed once they go stale.
        /// </summary>
        static readonly List<CharVisual> Pinned = new List<CharVisual>();
        bool pinned;
        Quaternion pinRot;
        Vector3 pinPos;
        int pinFrame;
        /// <summary>
        /// TameCape pulls each cape bone this fraction toward its idle rotation and then allows at
        /// most CapeMaxDeg degrees from it.
        /// </summary>
        public static float CapeBlend = 0.25f, CapeMaxDeg = 55f;
        /// <summary>
        /// Local rotation of each bone as built, before any clip is sampled; restIdx maps a bone to
        /// its slot in this array.
        /// </summary>
        Quaternion[] restRot;
        readonly Dictionary<Transform, int> restIdx = new Dictionary<Transform, int>();
        /// <summary>
        /// Indices into bones of every cape bone, with the matching local rotations sampled from
        /// the first frame of nut0.
        /// </summary>
        int[] capeIdx;
        Quaternion[] capeIdle;
        public static string FaceClip = "win10";
        public static bool CalmFace = false;
        public static float CornerDown = 0.0016f, UpperDown = 0.0008f;
        static readonly string[] Corners = { "lip_l04", "lip_r04" };
        static readonly string[] Uppers = { "lip_l03", "lip_r03" };
        /// <summary>
        /// Indices of the face bones under face03, with the local pose each had at the end of
        /// FaceClip.
        /// </summary>
        int[] faceIdx;
        Vector3[] facePos;
        Quaternion[] faceRot;
        /// <summary>
        /// Head-local direction that points from neck to head; headFwdLocal is the model's flat
        /// forward in head space, taken when the face is cached.
        /// </summary>
        Vector3 headUpLocal = Vector3.up;
        Vector3 headFwdLocal;
        /// <summary>
        /// Rates per second at which legWeight rises and falls; TailYield is the tail left to a
        /// committed gesture once the body moves.
        /// </summary>
        public static float LegsIn = 14f, LegsOut = 7f, TailYield = 0.14f;
        /// <summary>
        /// When on, bones flagged as legs follow the gesture only by leg weight, and the spine and
        /// thighs get the extra correction after the blend.
        /// </summary>
        public static bool AttackSpineFix = true;
        /// <summary>
        /// Tuning for KickExtras: degrees the head tips back, and how much of the shoulder tilt is
        /// leveled.
        /// </summary>
        public static float HeadBack = 8f, ArmOut = 0.45f, ArmBack = 0.3f, ArmDown = 0.45f, ShoulderLevel = 0.9f;

        /// <summary>
        /// Looks the remote motion up only when the cached one is missing or destroyed; Unity's
        /// object truth test covers both cases.
        /// </summary>
        MightGuyRemoteMotion Motion => motion ? motion : (motion = MightGuyRemoteMotion.For(body));
        public string Current => current;
        /// <summary>
        /// The second skin is offered only when the GW model is available.
        /// </summary>
        public static int[] SkinOrder => Media.HasModel("GW") ? new[] { 0, 1 } : new[] { 0 };

        public static bool IsKid(int skin) => false;
        public int ShownSkin => shownSkin >= 0 ? shownSkin : 0;
        public bool RideActive => false;
        /// <summary>
        /// Called every LateUpdate. It chooses a skin group, tracks the burnt state and the outfit,
        /// and hands all three to the rig each frame.
        /// </summary>
        private void FollowSkin()
        {
            int want = SkinOverride;
            if (want < 0)
            {
                // Display models and visuals without a body always count as the base form.
                var form = body && !isDisplay ? GuyGates.Form(body) : GuyForm.Base;
                // Eighth form gives group 8; Seventh form or an active SixthUntil window gives 7;
                // anything else gives 0.
                want = form == GuyForm.Eighth ? 8 : (form == GuyForm.Seventh || Time.time < SixthUntil ? 7 : 0);
            }
            if (firstFollow < 0f) firstFollow = Time.time;
            // Burnt is ignored while a skin override is set and on display models.
            bool burnt = SkinOverride < 0 && body && !isDisplay && GuyGates.Burnt(body);
            if (burnt != shownBurnt)
            {
                // Only a change into burnt after a skin has been shown, and more than 1.5 s after
                // the first follow, plays the burst and delays the swap. For example, burnt at
                // t=10 gives burnSwapAt 10.14, so the rig keeps the unburnt look until then.
                if (burnt && shownSkin >= 0 && body && Time.time - firstFollow > 1.5f) { GuyFx.BurnBurst(body); burnSwapAt = Time.time + BurnSwapDelay; }
                else burnSwapAt = 0f;
                shownBurnt = burnt;
                if (Plugin.Log != null) Plugin.Log.LogInfo(("MIGHTGUY_SKIN burnt=" + burnt + " group=" + want) + " display=" + isDisplay + " swapDelay=" + (burnSwapAt > 0f));
            }
            int outfit = Outfit();
            if (outfit != shownOutfit)
            {
                shownOutfit = outfit;
                if (Plugin.Log != null) Plugin.Log.LogInfo(("MIGHTGUY_SKIN outfit=" + outfit) + " display=" + isDisplay);
            }
            // Called every frame, so the delayed burnt look switches on as soon as Time.time
            // reaches burnSwapAt, with no further state change needed.
            if (Rig) Rigs.Wear(Rig, want, burnt && Time.time >= burnSwapAt, outfit);
            // shownSkin only feeds logging and ShownSkin; the rig already got the group above.
            if (want == shownSkin) return;
            shownSkin = want;
            if (Plugin.Log != null) Plugin.Log.LogInfo(("MIGHTGUY_SKIN show group=" + want + " burnt=" + burnt) + " display=" + isDisplay);
        }
        /// <summary>
        /// Reads the skin controller's index, and for a live body falls back to the body's skin
        /// index. Only index 1 with the GW model present gives outfit 1; every other index gives 0.
        /// </summary>
        private int Outfit()
        {
            int i = -1;
            if (!(bool)msc) msc = GetComponent<ModelSkinController>();
            if ((bool)msc) i = msc.currentSkinIndex;
            if (i < 0 && (bool)body && !isDisplay) i = (int)body.skinIndex;
            return i == 1 && Media.HasModel("GW") ? 1 : 0;
        }

        // -------- public surface ----------
        public static CharVisual Find(CharacterBody b)
        {
            // Returns null when the body, its model locator or its model transform is missing, or
            // when that model transform carries no CharVisual.
            return b && b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponent<CharVisual>() : null;
        }

        /// <summary>
        /// Looks up a bone by suffix, building the bone list on first use; the first exact name
        /// match in hierarchy order wins.
        /// </summary>
        public Transform Bone(string suffix)
        {
            // A cached miss is stored as null and fails this check, so a bone that is absent is
            // searched for again on every call.
            if (boneCache.TryGetValue(suffix, out var c) && c) return c;
            if (bones == null) bones = Rig.GetComponentsInChildren<Transform>(true);
            string name = Prefix + suffix;
            Transform best = null;
            foreach (var t in bones) if (t.name == name) { best = t; break; }
            boneCache[suffix] = best;
            return best;
        }

        public Transform Mouth => Bone("mouth");
        public Transform HandR => Bone("r hand");

        void InitRig()
        {
            Anim = Rig.GetComponent<Animation>();
            // bones must be rebuilt before the rest pose, flags and caches below, since all of
            // them are indexed by it; clearing boneCache keeps Bone from handing back bones of a
            // previous rig.
            bones = Rig.GetComponentsInChildren<Transform>(true);
            boneCache.Clear();

            // Build-time rest pose: what the prefab looks like with no animation.
            restRot = bones.Select(b => b.localRotation).ToArray();
            restIdx.Clear();
            for (int i = 0; i < bones.Length; i++) restIdx[bones[i]] = i;

            Transform spine = Bone("spine"), tl0 = Bone("l thigh"), tr0 = Bone("r thigh");
            // IsChildOf is true for the bone itself, so spine and both thighs carry their own
            // flags.
            upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
            legs = bones.Select(t => (tl0 && t.IsChildOf(tl0)) || (tr0 && t.IsChildOf(tr0))).ToArray();
            cachePos = new Vector3[bones.Length];
            cacheRot = new Quaternion[bones.Length];
            current = null;
            Action = null;
            air = AirSt.None;
            // Points the model's child locator names at the rig's bones so other code finds hands,
            // head and feet on the new rig.
            RemapChildLocator(gameObject);
            // Clearing these makes RunCalm look its bones up again and resample the run mean on
            // the new rig.
            cInit = false; cSeeded = false;
            CacheCapeIdle();
            CacheFace();
            // CacheCapeIdle and CacheFace sample clips onto the rig, so the starting clip is
            // chosen only after both have run.
            if (isDisplay || !body) StartLobby();
            else PlayLoop("nut0", 1f);
        }

        // -------- factory ----------
        public static CharVisual Build(GameObject model, bool display)
        {
            // Removes every renderer already on the model before the pivot exists, so only
            // renderers created under the pivot afterwards can draw.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
            // Animators are disabled rather than removed, so they no longer move the hierarchy.
            foreach (var a in model.GetComponentsInChildren<Animator>(true)) a.enabled = false;

            var v = model.AddComponent<CharVisual>();
            v.isDisplay = display;
            v.Presentation = new GameObject("MightGuy presentation pivot").transform;
            v.Presentation.SetParent(model.transform, false);
            // The rig hangs under the pivot, so moving or turning Presentation carries the whole
            // rig with it.
            var riggedObject = Rigs.Instantiate(v.Presentation);
            riggedObject.SetActive(true);
            v.Rig = riggedObject.transform;

            // InitRig needs Rig assigned, which is why it runs only after the rig exists.
            v.InitRig();

            // Display models get two point lights parented to bones, so the lights follow the
            // lobby animation.
            if (display)
            {
                var head = v.Bone("head");
                if (head)
                {
                    var hl = new GameObject("MightGuy lobby face light");
                    hl.transform.SetParent(head, false);
                    // The face light sits 0.55 units along the model's forward from the head,
                    // slightly raised.
                    hl.transform.position = head.position + model.transform.forward * 0.55f + Vector3.up * 0.08f;
                    var light = hl.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.range = 1.3f;
                    light.intensity = 0.9f;
                    light.color = new Color(1f, 0.93f, 0.88f);
                    light.shadows = LightShadows.None;
                }
                // Uses spine1 when present, otherwise spine.
                var spine = v.Bone("spine1") ?? v.Bone("spine");
                if (spine)
                {
                    var sl = new GameObject("MightGuy lobby body fill");
                    sl.transform.SetParent(spine, false);
                    sl.transform.position = spine.position + model.transform.forward * 1.1f + Vector3.up * 0.1f;
                    var fl = sl.AddComponent<Light>();
                    fl.type = LightType.Point; fl.range = 3.2f; fl.intensity = 1.1f;
                    fl.color = new Color(0.95f, 1f, 0.95f); fl.shadows = LightShadows.None;
                }
            }

            var mdl = model.GetComponent<CharacterModel>();
            if (mdl)
            {
                // Collects the renderers under the pivot. MeshRenderers whose names start with the
                // kunai prefix are left out; skinned renderers are kept whatever their name.
                var infos = v.Presentation.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is MeshRenderer) || !r.name.StartsWith("MightGuy kunai")).Select(r => new CharacterModel.RendererInfo
                    {
                        renderer = r, defaultMaterial = r.sharedMaterial,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false
                    }).ToList();
                // The base renderer infos and every skin built below share the same renderer list.
                mdl.baseRendererInfos = infos.ToArray();

                SkinDef[] skins;
                // A display model reuses the body's skins when the body was built first; otherwise
                // it builds its own skins and does not store them.
                if (display && SharedSkins != null) skins = SharedSkins;
                else
                {
                var list = new List<SkinDef>();
                // One SkinDef per index in SkinOrder, with its id, token and icon taken from the
                // matching slots of the static arrays.
                foreach (int i in SkinOrder)
                {
                    var sk = ScriptableObject.CreateInstance<SkinDef>();
                    sk.name = SkinIds[i];
                    sk.nameToken = SkinTokens[i];
                    sk.icon = Media.Icon(SkinIcons[i]);
                    sk.rootObject = model;
                    sk.baseSkins = Array.Empty<SkinDef>();
                    sk.rendererInfos = infos.ToArray();
                    sk.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                    sk.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                    sk.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                    sk.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                    // Through reflection, if the game assembly has RoR2.SkinDefParams with a
                    // static FromSkinDef, its result is stored in the skin's skinDefParams field;
                    // when either is missing this step is skipped.
                    var pt = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
                    var from = pt?.GetMethod("FromSkinDef", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (from != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(sk, from.Invoke(null, new object[] { sk }));
                    list.Add(sk);
                }
                skins = list.ToArray();
                // Only body builds publish their skins for later display builds to share.
                if (!display) SharedSkins = skins;
                }
                var msc = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
                msc.skins = skins;
            }
            // Runs the mapping again on the same model; pairs already mapped get the same bones,
            // and names already added are not added twice.
            v.RemapChildLocator(model);

            // Body models get a panel focus 0.95 units up and a camera placed back, up and to the
            // side, kept between 2 and 6 units from the focus.
            if (!display)
            {
                var mpp = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
                var focus = new GameObject("MightGuyPanelFocus").transform;
                focus.SetParent(model.transform, false);
                focus.localPosition = new Vector3(0f, 0.95f, 0f);

                var cam = new GameObject("MightGuyPanelCamera").transform;
                cam.SetParent(model.transform, false);
                cam.localPosition = new Vector3(-1.1f, 1.2f, 3.8f);

                mpp.focusPointTransform = focus;
                mpp.cameraPositionTransform = cam;
                mpp.minDistance = 2f;
                mpp.maxDistance = 6f;
                mpp.modelRotation = Quaternion.identity;
            }

            return v;
        }
        /// <summary>
        /// Copies the shape of the stock Commando item display rule set into a new set whose groups
        /// have no rules, then assigns it to every CharacterModel under the plugin's body and
        /// display prefabs. Any exception is logged as a warning, and the rest is skipped.
        /// </summary>
        public static void InstallRules()
        {
            try
            {
                // Returns early, before any set is created, when the Commando model has no rule
                // set.
                var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                var stock = commando ? commando.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet : null;
                if (!(bool)stock) return;
                var t = typeof(ItemDisplayRuleSet);
                const System.Reflection.BindingFlags BF = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                NoRules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                NoRules.name = "idrsItachiNone";
                // Each runtime group array is read by field name through reflection; a missing
                // field is skipped, and an array that exists gets a copy of the same length with
                // empty rule groups.
                foreach (var f in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
                {
                    var fi = t.GetField(f, BF);
                    if (fi == null) continue;
                    if (fi.GetValue(stock) is DisplayRuleGroup[] g)
                    {
                        var a = new DisplayRuleGroup[g.Length];
                        for (int i = 0; i < g.Length; i++) a[i] = new DisplayRuleGroup { rules = Array.Empty<ItemDisplayRule>() };
                        fi.SetValue(NoRules, a);
                    }
                }
                foreach (var m in new[] { Plugin.Body, Plugin.Display })
                {
                    if (!m) continue;
                    foreach (var cm in m.GetComponentsInChildren<CharacterModel>(true)) cm.itemDisplayRuleSet = NoRules;
                }
                Plugin.Log.LogInfo("MIGHTGUY_ITEMS no-display rule set installed");
            }
            catch (Exception e) { Plugin.Log.LogWarning(("MIGHTGUY_ITEMS " + e.Message)); }
        }

        /// <summary>
        /// Repoints child locator entries at rig bones by suffix, then appends any mapped name the
        /// locator lacked. Several names share a bone; for example, HandR, MuzzleRight and GunR all
        /// resolve to r hand.
        /// </summary>
        void RemapChildLocator(GameObject model)
        {
            var cl = model.GetComponent<ChildLocator>();
            if (!cl) return;
            var map = new Dictionary<string, string>
            {
                { "Head", "head" }, { "Chest", "spine1" }, { "Pelvis", "pelvis" },
                { "HandR", "r hand" }, { "HandL", "l hand" },
                { "MuzzleRight", "r hand" }, { "MuzzleLeft", "l hand" },
                { "Stomach", "spine" }, { "FootR", "r foot" }, { "FootL", "l foot" },
                { "ThighR", "r thigh" }, { "ThighL", "l thigh" },
                { "UpperArmR", "r upperarm" }, { "UpperArmL", "l upperarm" },
                { "LowerArmR", "r forearm" }, { "LowerArmL", "l forearm" },
                { "CalfR", "r calf" }, { "CalfL", "l calf" },
                { "GunR", "r hand" }, { "GunL", "l hand" },
                { "Neck", "neck" }, { "Base", "trall" }, { "LeftJet", "spine1" }
            };
            var pairs = cl.transformPairs;
            // With no pairs array nothing is repointed or added.
            if (pairs == null) return;
            // An entry whose bone is not found keeps its old transform.
            for (int i = 0; i < pairs.Length; i++)
                if (map.TryGetValue(pairs[i].name, out var path))
                {
                    var t = Bone(path);
                    if (t) pairs[i].transform = t;
                }
            // Names are appended only when their bone exists on this rig.
            var list = pairs.ToList();
            foreach (var kv in map)
                if (!list.Any(p => p.name == kv.Key))
                {
                    var t = Bone(kv.Value);
                    if (t) list.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = t });
                }
            cl.transformPairs = list.ToArray();
        }

        // -------- Unity lifecycle ----------
        void Start()
        {
            // The body is taken from the CharacterModel here, so a model without one runs as a
            // lobby visual.
            var mdl = GetComponent<CharacterModel>();
            body = mdl ? mdl.body : null;
            InitRig();
            FollowSkin();
            if (body && !isDisplay) GuyFx.Prewarm();
            // The static flag hooks PreCull only once for all instances.
            if (!CharVisual.preCullHooked) { CharVisual.preCullHooked = true; Camera.onPreCull += CharVisual.PreCull; }
        }

        void StartLobby()
        {
            // The intro pose is used when the clip exists; otherwise the lobby idle loops at speed
            // 1.
            if (Anim[LobbyIntro]) LobbyPose(LobbyIntro); else PlayLoop(LobbyIdle, 1f);
        }

        // ---- air postures: jump-start -> up1 -> (up2 on second jump) -> dow0 fall -> lan0 land ----
        public string AirPhase => air.ToString();

        /// <summary>
        /// Returns true when the air or landing logic owns the clip this frame, which makes
        /// LateUpdate skip ground locomotion. groundedBefore gives the edges: leaving is the first
        /// airborne frame and landed is the first grounded one.
        /// </summary>
        bool AirStep(bool ground, Vector3 vel, float flat, bool jumpEdge)
        {
            float vy = vel.y;
            bool leaving = ground == false && groundedBefore;
            bool landed = ground == true && !groundedBefore;
            groundedBefore = ground;

            // Without jmp0 the whole air posture system is off, and ground locomotion keeps
            // running while airborne.
            var jmp = Anim["jmp0"];
            if (!jmp) return false;

            if (!ground)
            {
                airMin = Mathf.Min(airMin, vy);
                // reconcile the air state against the clip actually playing
                if ((air == AirSt.Up && current != "jmp0") || (air == AirSt.Up2 && current != "jmp1") || (air == AirSt.Fall && current != FallClip))
                    air = AirSt.None;
                // The takeoff time is set before the jump test below reads it.
                if (leaving) takeoffAt = Time.time;
                // A jump edge counts only once more than 0.15 s have passed since leaving the
                // ground. A fast rise also counts, when vy is above CrestVy+2 and either the
                // ground was just left or vy rose by more than 4 since last frame. For example, vy
                // going from 1 to 9 counts as a jump.
                bool jumped = (jumpEdge && Time.time - takeoffAt > 0.15f) || (vy > CrestVy + 2f && (leaving || vy - prevVy > 4f));
                // A jump while a posture is already running, and not on the takeoff frame, plays
                // the second lift on jmp1 when that clip exists.
                if (jumped && air != AirSt.None && !leaving && Anim["jmp1"] != null)
                {
                    StartUp(Anim["jmp1"], Up2StartF, Up2EndF, Up2Time, AirSt.Up2);
                }
                else if (jumped || (air == AirSt.None && vy > CrestVy + 2f))
                {
                    StartUp(jmp, UpStartF, UpEndF, UpTime, AirSt.Up);
                }
                else if (air == AirSt.None)
                {
                    // Leaving the ground without a jump, as when walking off a ledge, goes
                    // straight into the fall loop.
                    StartFall(WalkOffBlend);
                }
                else if (air == AirSt.Up || air == AirSt.Up2)
                {
                    var s = Anim[current];
                    // End frame in seconds: with the defaults, Up ends at 21/30 = 0.7 s into the
                    // clip, and the fall starts within 0.02 s of it.
                    float end = (air == AirSt.Up ? UpEndF : Up2EndF) / 30f;
                    if (s != null && s.time >= end - 0.02f) StartFall(FallBlend);                       // finished the lift
                    else if (vy < -CrestVy && s != null)                                                 // slow knockback launch: vy goes negative mid-lift
                    {
                        // A downward vy only ends the lift once the clip has passed a few frames
                        // beyond its start: with the defaults, (3+6)/30 = 0.3 s for Up and
                        // (6+5)/30 ≈ 0.37 s for Up2.
                        var start = (air == AirSt.Up ? UpStartF + 6f : Up2StartF + 5f) / 30f;
                        if (s.time > start) StartFall(FallBlend);
                    }
                }
                // prevVy is updated on both airborne and grounded frames, so the rise test always
                // compares consecutive frames.
                prevVy = vy;
                return true;
            }
            prevVy = vy;

            // The land clip plays only after a real posture, when the lowest airborne vy fell
            // below HardLandVy; with the default -1000 the fall must have exceeded that speed.
            if (landed && air != AirSt.None && airMin < HardLandVy && Anim[LandClip] != null)
            {
                var s = Anim[LandClip];
                s.wrapMode = WrapMode.ClampForever; s.speed = 1f;
                Anim.CrossFade(LandClip, 0.08f); s.time = 0f; current = LandClip;
                // A moving landing holds for 0.1 s and a still one for 0.3 s; UprightAir keeps
                // running for 0.35 s more.
                landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.3f);
                settleUntil = landUntil + 0.35f;
            }
            // Every grounded frame resets the state and airMin, so the next airtime starts clean.
            if (landed || ground) { air = AirSt.None; airMin = 0f; }
            if (Time.time < landUntil && current == LandClip)
            {
                // Starting to move during a long hold cuts what remains of it to 0.1 s.
                if (flat > 1.5f && landUntil - Time.time > 0.1f) landUntil = Time.time + 0.1f;
                return true;
            }
            return false;
        }

        void StartUp(AnimationState s, float f0, float f1, float time, AirSt st)
        {
            s.wrapMode = WrapMode.ClampForever;
            // Chooses the speed so frames f0 to f1 take time seconds: with Up defaults,
            // (21-3)/30/0.42 ≈ 1.43.
            s.speed = (f1 - f0) / 30f / time;
            Anim.CrossFade(s.name, 0.08f);
            s.time = f0 / 30f;
            current = s.name; air = st;
        }

        /// <summary>
        /// Loops the fall clip and counts each entry in FallEntries; it does nothing when the clip
        /// is missing.
        /// </summary>
        void StartFall(float blend)
        {
            var s = Anim[FallClip];
            if (s == null) return;
            s.wrapMode = WrapMode.Loop; s.speed = 1f;
            Anim.CrossFade(FallClip, blend);
            current = FallClip; air = AirSt.Fall; FallEntries++;
        }

        void PlayLoop(string clip, float speed)
        {
            var s = Anim[clip];
            if (s == null) return;
            // The speed is set on every call, even for the clip already playing, so the tempo
            // follows velocity each frame; the cross-fade only happens on a change of clip.
            s.speed = speed;
            if (current == clip) return;
            Anim.CrossFade(clip, clip == "nut0" ? 0.2f : 0.14f);
            current = clip;
        }

        /// <summary>
        /// Plays an action clip from startF to endF over duration seconds, clamped at its end. The
        /// Action set here suppresses gestures until it expires or is ended.
        /// </summary>
        public void PlayAction(ActionPlay a)
        {
            var s = Anim[a.clip];
            // A missing clip leaves the previous Action and clip in place.
            if (s == null) { Plugin.Log.LogWarning("MIGHTGUY_VISUAL missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            s.wrapMode = WrapMode.ClampForever;
            s.time = a.startF / 30f;
            // Duration is floored at 0.01 s; for example, frames 3 to 7 over 0.09 s give
            // (4/30)/0.09 ≈ 1.48.
            s.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            Anim.CrossFade(a.clip, 0.08f);
            current = a.clip;
            // The start time is set again after CrossFade, the same way StartUp orders it.
            Anim[a.clip].time = a.startF / 30f;
        }

        /// <summary>
        /// Ends only the given action instance, so a stale caller cannot end a newer one.
        /// </summary>
        public void EndAction(ActionPlay a)
        {
            if (Action != a) return;
            Action = null;
            // Clearing current makes the next PlayLoop cross-fade in even when it picks the clip
            // that was playing before.
            current = null;
        }

        /// <summary>
        /// When a gesture is replaced while the previous one was applied, the bone pose is
        /// snapshotted so ApplyGesture can fade out of it; otherwise the new gesture fades in by
        /// its own fadeIn.
        /// </summary>
        public void PlayGesture(Gesture g, float crossFade = 0.1f)
        {
            // Snapshot the current pose so a replaced gesture blends out over crossFade.
            if (Gest != null && gestApplied && bones != null)
            {
                if (snapPos == null || snapPos.Length != bones.Length)
                {
                    snapPos = new Vector3[bones.Length];
                    snapRot = new Quaternion[bones.Length];
                }
                for (int i = 0; i < bones.Length; i++)
                {
                    snapPos[i] = bones[i].localPosition;
                    snapRot[i] = bones[i].localRotation;
                }
                snapFrom = Time.time;
                snapLen = crossFade;
                // The snapshot blend already supplies the transition, so the new gesture starts at
                // full gate.
                g.fadeIn = 0f;
            }
            // Starting the clock after the snapshot makes the blend and the gesture share the same
            // start time.
            g.started = Time.time;
            Gest = g;
        }

        // Shortens the gesture so it fades out over fade.
        public void EndGesture(Gesture g, float fade = 0.12f)
        {
            if (Gest != g) return;
            // Never lengthens the gesture: with duration 1 and Age 0.5, a fade of 0.12 gives 0.62,
            // and calling it again later cannot push the end past that.
            g.duration = Mathf.Min(g.duration, g.Age + fade);
            g.fadeOut = fade;
        }

        // Non-looping poses (lobby intro/idle) hold their last frame, then hand back to lobby idle.
        public void LobbyPose(string clip)
        {
            var s = Anim[clip];
            if (s == null) return;
            s.wrapMode = WrapMode.ClampForever;
            s.speed = 1f;
            Anim.CrossFade(clip, 0.1f);
            s.time = 0f;
            current = clip;
            // Used by LateUpdate and ApplyFace as the moment the pose has played out.
            lobbyPoseUntil = Time.time + s.length;
        }

        // -------- motion gates ----------
        public bool Grounded
        {
            // Without a body, or without remote motion, falls back to the character motor's flag,
            // and gives false when there is no body.
            get
            {
                if (!body || !Motion) return body && body.characterMotor && body.characterMotor.isGrounded;
                return Motion.Grounded;
            }
        }

        /// <summary>
        /// Runs the per-frame pipeline in order: skin, pivot placement, clip choice, then the
        /// procedural passes. Each pass writes bone transforms that the next one reads.
        /// </summary>
        void LateUpdate()
        {
            // Called before the Dying test, so it still runs for a dying visual.
            Rigs.CheckRamp();
            if (Dying) return;
            // Rebuilds the rig caches when they are missing.
            if (cachePos == null || bones == null) InitRig();
            FollowSkin();

            if (isDisplay || !body)
            {
                // clamp an intro that has played out so the object we spin sits still
                if (current == LobbyIntro && Time.time > lobbyPoseUntil)
                {
                    var intro = Anim[LobbyIntro];
                    if (intro && intro.speed != 0f) { intro.time = intro.length; intro.speed = 0f; intro.weight = 1f; }
                }
                else if (current != LobbyIntro && current != LobbyIdle && Time.time > lobbyPoseUntil) PlayLoop(LobbyIdle, 1f);
                // Display models always face the lobby yaw, whatever the earlier placement was.
                if (isDisplay && Presentation) Presentation.localRotation = Quaternion.Euler(0f, LobbyYaw, 0f);
                ApplyFace();
                return;
            }
            // After this, the Dying test stops every later LateUpdate early; this class never
            // clears it.
            if (!body.healthComponent.alive) { Dying = true; return; }

            Quaternion move, run;
            yawNow = Mathf.MoveTowardsAngle(yawNow, Action != null ? Action.yaw : 0f, Time.deltaTime * 900f);
            move = body.characterDirection ? Util.QuaternionSafeLookRotation(body.characterDirection.forward) : body.gameObject.transform.rotation;
            // Movement facing plus the action's yaw about world up.
            run = move * Quaternion.AngleAxis(yawNow, Vector3.up);
            if (!wall) wall = body.GetComponent<WallRun>();
            bool wallActive = wall && wall.ViewRunning;
            wallBlend = Mathf.MoveTowards(wallBlend, wallActive ? 1f : 0f, Time.deltaTime * 8f);
            if (wallActive)
            {
                wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
                var n = wall.ViewNormal;
                var corePos = body.corePosition;
                // The distance is smoothed with rate 20; at 60 fps each frame closes about 28% of
                // the gap.
                float dist = Vector3.Dot(corePos - wall.ViewContact, n);
                wallDist = wallDistKnown
                    ? Mathf.Lerp(wallDist, dist, 1f - Mathf.Exp(-Time.deltaTime * 20f))
                    : dist;
                wallDistKnown = true;
                // Puts the pivot 0.06 units off the wall surface along its normal, behind the core
                // by the smoothed distance; a core 0.5 from the wall puts the pivot 0.06 from it.
                wallPos = corePos - n * wallDist + n * 0.06f;
            }
            else wallDistKnown = false;
            var want = wallActive ? wallRot : run;
            // Seeded once from the pivot's current rotation, so the first frame does not swing in
            // from identity.
            if (!presRotSet) { presRot = Presentation.rotation; presRotSet = true; }
            // The exponential factor keeps the turn rate the same at any frame rate.
            presRot = Quaternion.Slerp(presRot, want, 1f - Mathf.Exp(-Time.deltaTime * (wallActive ? 18 : 20)));
            Presentation.rotation = presRot;
            // pivot offset relative to the model parent
            var mp = body.modelLocator ? body.modelLocator.modelParentTransform : null;
            // The pivot stands at the foot position, shifted by the model's offset from its
            // parent.
            Presentation.position = mp ? transform.position + (body.footPosition - mp.position) : body.footPosition;
            if (wallBlend > 0f)
            {
                // eased handoff between the two placements
                var t = Presentation.position;
                // Smoothstep of the blend: 0.25 gives about 0.156 and 0.5 gives 0.5.
                float w0 = wallBlend * wallBlend * (3f - 2f * wallBlend);
                Presentation.position = Vector3.Lerp(t, wallPos, w0);
            }

            if (Cling)
            {
                // face the wall, body pressed in to the contact point
                Vector3 n = ClingNormal.sqrMagnitude > 0.01f ? ClingNormal.normalized : Vector3.up;
                Vector3 fwd = Vector3.ProjectOnPlane(ClingFwd, n);
                // With no usable forward, world forward projected onto the wall plane is used.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(Vector3.forward, n);
                var tgt = Quaternion.LookRotation(fwd.normalized, n);
                presRot = Quaternion.Slerp(presRot, tgt, 1f - Mathf.Exp(-Time.deltaTime * 30f));
                Presentation.rotation = presRot;
                // The pivot sits 0.02 units off the cling point along the normal.
                Presentation.position = ClingPoint + n * 0.02f;
            }

            // The spin goes on after presRot is stored, so it is not fed back into next frame's
            // smoothing.
            if (SpinDeg != 0f) Presentation.rotation = Presentation.rotation * Quaternion.AngleAxis(SpinDeg, Vector3.up);

            bool aiming = Time.time < PoseAimUntil && PoseAim.sqrMagnitude > 0.01f;
            // The aim weight rises at 14 per second and falls at 6.
            poseAimW = Mathf.MoveTowards(poseAimW, aiming ? 1f : 0f, Time.deltaTime * (aiming ? 14f : 6f));
            if (poseAimW > 0.001f)
            {
                Vector3 cur = Presentation.forward;
                cur.y = 0f;
                // keep the last aim through the fade-out so it unwinds instead of snapping
                if (aiming) lastPoseAim = PoseAim.normalized;
                if (cur.sqrMagnitude > 0.0001f)
                {
                    cur.Normalize();
                    Vector3 rotFrom = cur;
                    var pel = Bone("pelvis");
                    if (pel)
                    {
                        Vector3 bodyFwd = Vector3.zero;
                        var lf = Bone("l foot");
                        var rf = Bone("r foot");
                        if (lf && rf)
                        {
                            var here = pel.position;
                            // Uses whichever foot is farther along the facing direction, measured
                            // from the pelvis.
                            var foot = Vector3.Dot(lf.position - here, cur) > Vector3.Dot(rf.position - here, cur) ? lf : rf;
                            bodyFwd = foot.position - here;
                        }
                        // feet give the body's direction without touching the bones; only trust them toward the facing
                        if (bodyFwd.sqrMagnitude > 0.04f && Vector3.Dot(bodyFwd.normalized, cur) > 0.35f)
                            rotFrom = bodyFwd.normalized;
                    }
                    // turn the body toward the aim direction about its core
                    var q = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(rotFrom, lastPoseAim), poseAimW);
                    // Turning the position about the core as well keeps the core in place while
                    // the body turns.
                    var pivot = body.corePosition;
                    Presentation.rotation = q * Presentation.rotation;
                    Presentation.position = pivot + q * (Presentation.position - pivot);
                }
            }

            // Scaling toward zero, instead of disabling, keeps the hierarchy active and still
            // animating.
            bool hide = Time.time < HideUntil;
            if (hide != hiddenNow)
            {
                // The size is saved only when hiding starts, so it is never replaced by the
                // shrunken size.
                if (!hiddenNow) presScale = Presentation.localScale;
                hiddenNow = hide;
                Presentation.localScale = hide ? presScale * 0.001f : presScale;
            }

            bool justJumped = false;
            var remote = Motion;
            // A changed serial gives one jump edge this frame.
            if (remote && remote.JumpSerial != seenJumpSerial) { seenJumpSerial = remote.JumpSerial; justJumped = true; }
            // Actions without holdEnd expire by age; holdEnd ones stay until EndAction.
            if (Action != null && !Action.holdEnd && Action.Age >= Action.duration) Action = null;
            if (Action == null)
            {
                var mo = Motion;
                var vel = mo ? mo.Velocity : Vector3.zero;
                float flat = new Vector2(vel.x, vel.z).magnitude;
                bool grounded = Grounded;
                // The Eighth-form idle is used only when its clip exists.
                string idleClip = (GuyGates.Form(body) == GuyForm.Eighth && Anim["awsnut0"])
                    ? "awsnut0" : "nut0";

                // Run tempo is flat/RunRef, times EighthTempo in Eighth form. For example, flat 8
                // in Eighth gives 8/6.8×1.12 ≈ 1.32, inside 0.7 to 1.96. Between 1 and WalkBelow,
                // walk plays at flat/WalkRef clamped to 1..3.2, so flat 1.5 gives 3. Below 1, idle
                // plays.
                string runClip = "run1";
                if (wallActive)
                {
                    // On the wall, standing idles and running plays run1 at the speed along the
                    // wall, clamped to 0.6..1.7.
                    if (wall.ViewStanding) PlayLoop(idleClip, 1f);
                    else PlayLoop(runClip,
                        Mathf.Clamp(Vector3.ProjectOnPlane(vel, wall.ViewNormal).magnitude / RunRef, 0.6f, 1.7f));
                }
                else
                {
                    // Dashing or a tuck window in the air holds the tuck. Clearing the air state
                    // and marking the body airborne lets AirStep see a clean landing edge later.
                    if ((DashRun || Time.time < AirTuckUntil) && !Grounded && Anim["jmp1"]) { groundedBefore = false; air = AirSt.None; TuckPose(); }
                    else if (!AirStep(grounded, vel, flat, justJumped))
                    {
                        // Dash running above 2 units per second watches for sharp turns first; a
                        // plant started by DashPlant becomes the Action and skips the run loop
                        // this frame.
                        if (DashRun && flat > 2f)
                        {
                            DashPlant(vel, flat);
                            if (Action == null) PlayLoop(runClip, Mathf.Clamp(flat / RunRef, 1f, DashRunMax));
                        }
                        else if (flat > WalkBelow)
                            PlayLoop(runClip, Mathf.Clamp(flat / RunRef * (GuyGates.Form(body) == GuyForm.Eighth ? EighthTempo : 1f), RunMin, RunMax * (GuyGates.Form(body) == GuyForm.Eighth ? EighthTempo : 1f)));
                        else if (flat > 1f && Anim["wlk"]) PlayLoop("wlk", Mathf.Clamp(flat / WalkRef, 1f, WalkMax));
                        else PlayLoop(idleClip, 1f);
                    }
                }
            }
            else
            {
                // Hit stop freezes the action clip.
                var s = Anim[Action.clip];
                if (s)
                {
                    // Recomputes the clip's own speed every frame, so playback resumes at the
                    // right rate when hit stop ends.
                    float native = (Action.endF - Action.startF) / 30f / Mathf.Max(0.01f, Action.duration);
                    s.speed = Time.time < hitStopUntil ? 0f : native;
                }
            }
            // Run calming scales with run1's blend weight, so it fades in and out with the
            // cross-fade.
            if (Action == null && current == "run1" && Anim["run1"]) RunCalm(Anim["run1"].weight, GuyGates.Form(body) == GuyForm.Eighth);
            // The Eighth idle fix runs while its clip has any weight, off the wall and not
            // clinging.
            if (Action == null && !wallActive && !Cling && Anim["awsnut0"] && Anim["awsnut0"].weight > 0.01f) EighthIdle(Anim["awsnut0"].weight);
            // The gesture is sampled after the locomotion fixes, and its blend uses the fixed pose
            // as the base it weights against.
            ApplyGesture();
            // Kick statistics are logged once, on the first frame the kick weight is back at 0.
            if (KickW > 0f) ApplyKick(KickW); else if (kickN > 0) LogKick();
            // Leveling applies in the air, during the landing clip and for the settle window after
            // it, but never over an action or a gesture.
            if (Action == null && !gestApplied && !wallActive && !Cling && (!Grounded || current == LandClip || Time.time < settleUntil)) UprightAir();
            // Under an action or gesture the cape is pulled toward its idle rotation.
            if (Action != null || gestApplied) TameCape();
            if (gestApplied && Gest != null && Gest.capeFlare != 0f) FlareCape(Gest);
            // Arms run near the end, so the seal or reach wins over the clip and gesture arm
            // poses.
            ApplyArms();
            ApplyFace();
            // The aura gets the form and whether the SixthUntil window is active.
            GuyFx.AuraTick(this, GuyGates.Form(body), Time.time < SixthUntil);
        }

        bool cSeeded;
        float cSeedH;
        Quaternion cSeedQ, cSeedQ1, cSeedHead;
        /// <summary>
        /// Finger bones are every bone whose name contains " finger"; their rest rotations come
        /// from the build-time pose when it is known, else from the current local rotation.
        /// </summary>
        void CalmInit()
        {
            cInit = true;
            cPel = Bone("pelvis");
            cSp1 = Bone("spine1");
            cTl = Bone("l thigh");
            cTr = Bone("r thigh");
            cHead = Bone("head");
            cFingers = bones.Where(b => b.name.Contains(" finger")).ToArray();
            cFingerRest = new Quaternion[cFingers.Length];
            for (int i = 0; i < cFingers.Length; i++) cFingerRest[i] = restRot != null && restIdx.TryGetValue(cFingers[i], out var ri) ? restRot[ri] : cFingers[i].localRotation;
        }
        /// <summary>
        /// Approximate mean built by incremental slerp: the i-th rotation gets weight 1/(i+1), so
        /// the second weighs 1/2 and the third 1/3. Rotations in the opposite hemisphere are
        /// negated first. The list must not be empty.
        /// </summary>
        static Quaternion QMean(List<Quaternion> qs)
        {
            var m = qs[0];
            for (int i = 1; i < qs.Count; i++)
                m = Quaternion.Slerp(m, Quaternion.Dot(m, qs[i]) < 0f ? new Quaternion(-qs[i].x, -qs[i].y, -qs[i].z, -qs[i].w) : qs[i], 1f / (i + 1));
            return m;
        }
        /// <summary>
        /// Samples run1 at 12 even times, averages pelvis height and pelvis, spine1 and head
        /// rotations in pivot space, and then restores the bones, so RunCalm can start its averages
        /// at the run's mean.
        /// </summary>
        void SeedRunMean()
        {
            cSeeded = true;
            var clip = Anim ? Anim.GetClip("run1") : null;
            // The failure path leaves cSeeded false; when the clip is missing it also clears the
            // static RunSeed, which turns seeding off for every instance.
            if (!clip || !cPel || !Presentation) { cSeeded = false; RunSeed = RunSeed && clip; return; }
            const int N = 12;
            var p0 = new Vector3[bones.Length];
            var r0 = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++) { p0[i] = bones[i].localPosition; r0[i] = bones[i].localRotation; }
            var rp0 = Rig.localPosition;
            var rr0 = Rig.localRotation;
            var pelis = new List<Quaternion>();
            var sp1is = new List<Quaternion>();
            var heads = new List<Quaternion>();
            float hAcc = 0f;
            for (int i = 0; i < N; i++)
            {
                // Sampling may move the rig root, so its local position and rotation are put back
                // before the bones are measured.
                clip.SampleAnimation(Rig.gameObject, clip.length * i / N);
                Rig.localPosition = rp0;
                Rig.localRotation = rr0;
                // Dividing inside the loop makes hAcc the mean height after the 12 samples.
                hAcc += Presentation.InverseTransformPoint(cPel.position).y / N;
                pelis.Add(Quaternion.Inverse(Presentation.rotation) * cPel.rotation);
                if (cSp1) sp1is.Add(Quaternion.Inverse(Presentation.rotation) * cSp1.rotation);
                if (cHead) heads.Add(Quaternion.Inverse(Presentation.rotation) * cHead.rotation);
            }
            cSeedH = hAcc;
            cSeedQ = QMean(pelis);
            cSeedQ1 = sp1is.Count > 0 ? QMean(sp1is) : Quaternion.identity;
            cSeedHead = heads.Count > 0 ? QMean(heads) : Quaternion.identity;
            // bones includes Rig, so this restores the rig root along with every bone.
            for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = p0[i]; bones[i].localRotation = r0[i]; }
        }
        // Eighth-form idle: lowers the pelvis onto the feet and plants them with leg IK.
        void EighthIdle(float w)
        {
            // Needs every leg bone; a missing pelvis, thigh, calf or foot skips the whole pass.
            if (!IdleFix || !Presentation) return;
            if (!iPel)
            {
                iPel = Bone("pelvis"); iSp = Bone("spine"); iSp1 = Bone("spine1");
                iTl = Bone("l thigh"); iTr = Bone("r thigh"); iCl = Bone("l calf"); iCr = Bone("r calf");
                iFl = Bone("l foot"); iFr = Bone("r foot");
            }
            if (!iPel || !iFl || !iFr || !iTl || !iTr || !iCl || !iCr) return;

            var up = Presentation.up;
            var center = Presentation.position;
            // Yaw and lean are scaled by the idle clip's weight w, like every change in this pass.
            if (IdleYaw != 0f) iPel.rotation = Quaternion.AngleAxis(IdleYaw * w, up) * iPel.rotation;
            if (iSp1 && (IdleRoll != 0f || IdlePitch != 0f))
            {
                var lean = Quaternion.AngleAxis(IdleRoll * w, Presentation.forward) * Quaternion.AngleAxis(IdlePitch * w, Presentation.right);
                // Saving and restoring the thighs' world rotations keeps the spine lean from
                // carrying the legs along when they hang below spine1.
                var kl = iTl.rotation; var kr = iTr.rotation;
                iSp1.rotation = lean * iSp1.rotation;
                iTl.rotation = kl; iTr.rotation = kr;
            }

            float dL = Vector3.Dot(iFl.position - center, up);
            float dR = Vector3.Dot(iFr.position - center, up);
            var target = new Vector3[2];
            var pole = new Vector3[2];
            float support = 0f;
            for (int i = 0; i < 2; i++)
            {
                var th = i == 0 ? iTl : iTr; var ca = i == 0 ? iCl : iCr; var fo = i == 0 ? iFl : iFr;
                // Each foot target starts at the pelvis offset by the foot's horizontal offset,
                // scaled by IdleSpread to narrow the stance.
                var slot = Vector3.ProjectOnPlane(fo.position - iPel.position, up) * IdleSpread;
                var est = iPel.position + slot;
                // Moves the estimate to the pivot's height plus IdleFootY.
                est += up * (Vector3.Dot(center - est, up) + IdleFootY);
                pole[i] = up;
                // Casts from 0.7 above the estimate down 1.5 units against world geometry. Only
                // surfaces whose normal is within about 53° of up are used, and their normal
                // becomes the sole's up.
                if (IdleGroundIK && Physics.Raycast(est + up * 0.7f, -up, out var hit, 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Vector3.Dot(hit.normal, up) > 0.6f)
                {
                    // Dividing by the normal's up part keeps the sole's clearance on a slope: a
                    // dot of 0.8 lifts the foot by 0.075/0.8 ≈ 0.094.
                    est = hit.point + up * (IdleFootY / Mathf.Max(0.6f, Vector3.Dot(hit.normal, up)));
                    pole[i] = hit.normal;
                }
                target[i] = est;
                // Usable reach is IdleReach of the thigh-to-calf-to-foot chain.
                float reach = ((ca.position - th.position).magnitude + (fo.position - ca.position).magnitude) * IdleReach;
                float lateral = Vector3.ProjectOnPlane(est - th.position, up).magnitude;
                float vertical = Vector3.Dot(th.position - est, up);
                // needed is the vertical reach left after the horizontal offset; the excess height
                // left over is how much the pelvis must come down for that leg, and the larger of
                // the two legs wins.
                float needed = Mathf.Sqrt(Mathf.Max(0f, reach * reach - lateral * lateral));
                support = Mathf.Max(support, vertical - needed);
            }
            // The drop is the lowest foot's height above the pivot less IdleFootY, or the support
            // need if larger, clamped to 0..IdleDropMax. For example, feet at 0.2 and 0.3 with
            // support 0.05 give 0.125.
            float drop = Mathf.Clamp(Mathf.Max(Mathf.Min(dL, dR) - IdleFootY, support), 0f, IdleDropMax) * w;
            iPel.position -= up * drop;

            for (int i = 0; i < 2; i++)
            {
                var th = i == 0 ? iTl : iTr; var ca = i == 0 ? iCl : iCr; var fo = i == 0 ? iFl : iFr;
                var footBasis = fo.rotation;
                // The pole sits half a unit forward of the calf, so the knees bend forward.
                var anchor = ca.position + Presentation.forward * 0.5f;
                TwoBone(th, ca, fo, target[i], anchor, w);
                // The foot's world rotation from before the IK is put back, so the calf's new
                // rotation does not carry it.
                fo.rotation = footBasis;
                var toe = Bone((i == 0 ? "l" : "r") + " toe0");
                if (toe)
                {
                    Vector3 soleUp = IdleSoleFix ? pole[i] : up;
                    Vector3 cur = toe.position - fo.position;
                    // Tilts the heel-to-toe line by IdleSolePitch out of the sole plane; the
                    // default -25 points it 25 degrees toward the surface.
                    Vector3 baseLevel = Vector3.ProjectOnPlane(cur, soleUp);
                    if (baseLevel.sqrMagnitude > 1e-5f)
                    {
                        float tilt = IdleSoleFix ? IdleSolePitch : 0f;
                        Vector3 desired = baseLevel.normalized * Mathf.Cos(tilt * Mathf.Deg2Rad) + soleUp * Mathf.Sin(tilt * Mathf.Deg2Rad);
                        desired *= cur.magnitude;
                        fo.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(cur, desired), w) * fo.rotation;
                        // Then levels the toe's first child against the same plane at
                        // IdleToePitch.
                        if (IdleSoleFix && IdleToeFix && toe.childCount > 0)
                        {
                            var tip = toe.GetChild(0);
                            Vector3 toeCur = tip.position - toe.position;
                            Vector3 level = Vector3.ProjectOnPlane(toeCur, soleUp);
                            if (level.sqrMagnitude > 1e-6f)
                            {
                                Vector3 toeDesired = level.normalized * Mathf.Cos(IdleToePitch * Mathf.Deg2Rad) + soleUp * Mathf.Sin(IdleToePitch * Mathf.Deg2Rad);
                                toeDesired *= toeCur.magnitude;
                                toe.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(toeCur, toeDesired), w) * toe.rotation;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Straightens the KickSide leg toward KickDir and leans the spine away by KickLean. Near
        /// full weight it also collects pitch statistics for LogKick.
        /// </summary>
        void ApplyKick(float w)
        {
            var th = Bone(KickSide + " thigh"); var ca = Bone(KickSide + " calf"); var fo = Bone(KickSide + " foot");
            if (!th || !ca || !fo || !Presentation) return;
            float leg = (ca.position - th.position).magnitude + (fo.position - ca.position).magnitude;
            // The target lies along the direction in pivot space at KickReach of the full leg
            // length, so the leg ends almost straight.
            var target = th.position + Presentation.TransformDirection(new Vector3(KickDir.x, KickY, KickDir.z).normalized) * leg * KickReach;
            // The pole sits 0.6 above the calf, so the knee bends upward.
            TwoBone(th, ca, fo, target, ca.position + Presentation.up * 0.6f, w);
            var sp = Bone("spine1");
            if (sp && KickLean != 0f)
            {
                var il = Bone("l thigh"); var ir = Bone("r thigh");
                var kl = il ? il.rotation : Quaternion.identity; var kr = ir ? ir.rotation : Quaternion.identity;
                // Net angle is sign(KickDir.x)×KickLean×w about forward; with the default negative
                // x that is -18 degrees at full weight. Thighs are restored after it.
                sp.rotation = Quaternion.AngleAxis(-Mathf.Sign(KickDir.x) * -KickLean * w, Presentation.forward) * sp.rotation;
                if (il) il.rotation = kl; if (ir) ir.rotation = kr;
            }
            if (w > 0.95f)
            {
                // Pitch in degrees above horizontal for the thigh, the shin and the whole leg,
                // from the arcsine of each normalized segment's y.
                float hip = Mathf.Asin(Mathf.Clamp((ca.position - th.position).normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                float shin = Mathf.Asin(Mathf.Clamp((fo.position - ca.position).normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                float whole = Mathf.Asin(Mathf.Clamp((fo.position - th.position).normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                kickN++; kickT += hip; kickS += shin; kickL += whole;
                kickMin = Mathf.Min(kickMin, whole); kickMax = Mathf.Max(kickMax, whole);
            }
        }
        void LogKick()
        {
            if (kickN > 0) Plugin.Log.LogInfo("MIGHTGUY_KICK pitch(deg above horizontal) thigh=" + (kickT / kickN).ToString("0.0") +
                                              " shin=" + (kickS / kickN).ToString("0.0") + " leg=" + (kickL / kickN).ToString("0.0") +
                                              " min=" + kickMin.ToString("0.0") + " max=" + kickMax.ToString("0.0") +
                                              " frames=" + kickN + " KickDir=" + new Vector3(KickDir.x, KickY, KickDir.z).ToString("0.00"));
            kickN = 0;
            // Resets the sums and the sentinels, so the next kick starts fresh even when nothing
            // was logged.
            kickT = kickS = kickL = 0f; kickMin = 999f; kickMax = -999f;
        }
        /// <summary>
        /// Damps the run's up-down bounce and sway by blending the pelvis, spine1 and head toward
        /// slow running averages, scaled by run weight w. It then straightens the fingers and tucks
        /// the upper arms. A weight of 0.01 or less clears the averages, so the next run starts
        /// over.
        /// </summary>
        void RunCalm(float w, bool eighthForm = false)
        {
            if (!cInit) CalmInit();
            if (!cPel || !Presentation || w <= 0.01f)
            {
                cHave = false;
                cHaveHead = false;
                return;
            }
            // Average rate per frame; at 60 fps and CalmRate 2.5 it is about 0.041.
            float a = 1f - Mathf.Exp(-Time.deltaTime * CalmRate);
            var il = cTl ? cTl.rotation : Quaternion.identity;
            var ir = cTr ? cTr.rotation : Quaternion.identity;

            var h = Presentation.InverseTransformPoint(cPel.position);
            var q = Quaternion.Inverse(Presentation.rotation) * cPel.rotation;
            if (RunSeed && !cSeeded) SeedRunMean();
            // While run1 is still blending in, the averages are frozen at the seeded mean.
            if (RunSeed && cSeeded && w < 0.98f) a = 0f;
            // The first frame starts from the seed when there is one, else from the current pose.
            if (!cHave) { cEmaH = RunSeed && cSeeded ? cSeedH : h.y; cEmaQ = RunSeed && cSeeded ? cSeedQ : q; cHave = true; cHaveSp = false; }
            cEmaH += (h.y - cEmaH) * a;
            cEmaQ = Quaternion.Slerp(cEmaQ, q, a);
            // Keeps BounceKeep of the height swing: pelvis at 1.05 with a mean of 1.0 and w 1 is
            // lowered by 0.05×0.7 = 0.035.
            cPel.position -= Presentation.up * ((h.y - cEmaH) * (1f - BounceKeep) * w);
            // runq keeps WagKeep of the deviation from the mean rotation.
            var runq = Quaternion.Slerp(cEmaQ, q, WagKeep);
            cPel.rotation = Presentation.rotation * Quaternion.Slerp(q, runq, w);
            if (cSp1)
            {
                var q1 = Quaternion.Inverse(Presentation.rotation) * cSp1.rotation;
                if (!cHaveSp) { cEmaQ1 = RunSeed && cSeeded ? cSeedQ1 : q1; cHaveSp = true; }
                cEmaQ1 = Quaternion.Slerp(cEmaQ1, q1, a);
                var ws1 = Quaternion.Slerp(cEmaQ1, q1, WagKeep);
                cSp1.rotation = Presentation.rotation * Quaternion.Slerp(q1, ws1, w);
            }
            // Eighth form also pitches spine1 forward by EighthLean about the pivot's right.
            if (eighthForm && cSp1) cSp1.rotation = Quaternion.AngleAxis(EighthLean * w, Presentation.right) * cSp1.rotation;
            if (cTl) cTl.rotation = il;
            if (cTr) cTr.rotation = ir;

            // Each finger's first child with " finger" in its name is found once and reused.
            if (cFingerChild == null)
            {
                cFingerChild = new Transform[cFingers.Length];
                for (int i = 0; i < cFingers.Length; i++)
                    if (cFingers[i]) foreach (Transform ch in cFingers[i]) if (ch.name.Contains(" finger")) { cFingerChild[i] = ch; break; }
            }
            for (int i = 0; i < cFingers.Length; i++)
            {
                var t = cFingers[i];
                var c = cFingerChild[i];
                if (!t || !c || !t.parent) continue;
                var def = t.position - t.parent.position;
                var now = c.position - t.position;
                if (def.sqrMagnitude < 1e-8f || now.sqrMagnitude < 1e-8f) continue;
                // twist lines the finger's segment up with the parent-to-finger line; hyper adds
                // FingerHyper degrees more about the same axis, bending the finger slightly back
                // past straight.
                var twist = Quaternion.FromToRotation(now, def);
                var axis = Vector3.Cross(now, def);
                // the first knuckle follows at half strength
                float kg = t.name.Contains("finger0") ? 0.5f : 1f;
                var hyper = axis.sqrMagnitude > 1e-10f ? Quaternion.AngleAxis(FingerHyper, axis.normalized) : Quaternion.identity;
                // With FingerRelax at 1 and full weight, the finger takes the whole correction.
                t.rotation = Quaternion.Slerp(Quaternion.identity, hyper * twist, FingerRelax * w * kg) * t.rotation;
            }

            foreach (var s in ArmSides)
            {
                var ua = Bone(s + " upperarm"); var fa = Bone(s + " forearm");
                if (!ua || !fa) continue;
                var dir = fa.position - ua.position;
                if (dir.sqrMagnitude < 1e-6f) continue;
                var local = Presentation.InverseTransformDirection(dir.normalized);
                // Scales the upper-arm direction in pivot space: for example, (0.5,-0.5,0.7)
                // becomes (0.31,-1.0,0.595) before normalizing, moving the arm in, down and
                // shorter in its swing.
                var target = new Vector3(local.x * RunArmIn, local.y - RunArmDown, local.z * RunArmSwing).normalized;
                var from = Presentation.TransformDirection(local);
                var to = Presentation.TransformDirection(target);
                ua.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(from, to), w) * ua.rotation;
            }

            if (cHead)
            {
                var hq = Quaternion.Inverse(Presentation.rotation) * cHead.rotation;
                // The head has its own rate and keeps HeadKeep of its deviation from the mean.
                float a2 = 1f - Mathf.Exp(-Time.deltaTime * HeadRate);
                if (RunSeed && cSeeded && w < 0.98f) a2 = 0f;
                if (!cHaveHead) { cEmaHead = RunSeed && cSeeded ? cSeedHead : hq; cHaveHead = true; }
                cEmaHead = Quaternion.Slerp(cEmaHead, hq, a2);
                var ws = Quaternion.Slerp(cEmaHead, hq, HeadKeep);
                cHead.rotation = Presentation.rotation * Quaternion.Slerp(hq, ws, w);
            }
        }

        // ---- special postures ----
        void TuckPose()
        {
            // The caller checks that jmp1 exists before calling.
            var s = Anim["jmp1"];
            // Restarts only when another clip is playing or jmp1 is moving, so a held tuck is not
            // cross-faded every frame.
            if (current != "jmp1" || s.speed != 0f)
            {
                s.wrapMode = WrapMode.ClampForever;
                Anim.CrossFade("jmp1", 0.08f);
                s.time = TuckFrame / 30f;
                s.speed = 0f;
                current = "jmp1";
            }
        }

        /// <summary>
        /// Plays a short plant when the dash direction turns by more than 100 degrees between
        /// samples taken at least 0.15 s apart.
        /// </summary>
        void DashPlant(Vector3 vel, float flat)
        {
            var vdir = new Vector3(vel.x, 0f, vel.z) / Mathf.Max(0.01f, flat);
            // With a heading stored and less than 0.15 s since it was taken, the new direction is
            // ignored and the old heading kept.
            if (dashHead.sqrMagnitude >= 0.5f && Time.time - dashHeadT <= 0.15f) return;
            // The 0.25 s cooldown from Plant keeps one reversal from triggering back-to-back
            // plants.
            if (dashHead.sqrMagnitude > 0.5f && Vector3.Angle(dashHead, vdir) > 100f && Time.time > plantPoseUntil) Plant();
            dashHead = vdir;
            dashHeadT = Time.time;
        }

        /// <summary>
        /// Sets the cooldown and plays land frames 3 to 7 in 0.09 s as a non-holding action, which
        /// expires by age.
        /// </summary>
        void Plant()
        {
            plantPoseUntil = Time.time + 0.25f;
            PlayAction(new ActionPlay
            {
                clip = LandClip, startF = 3f, endF = 7f, duration = 0.09f, holdEnd = false
            });
        }

        /// <summary>
        /// Only extends: if hit stop runs until 5.2 and a 0.1 s stop arrives at 5.0, the end stays
        /// 5.2.
        /// </summary>
        public void HitStop(float s) { hitStopUntil = Mathf.Max(hitStopUntil, Time.time + s); }

        // ---- airborne posture: level the spine and shoulders ----
        void UprightAir()
        {
            // Runs only when the spine, spine1, neck and head all exist.
            if (AirUprightK <= 0f || !Presentation) return;
            var sp = Bone("spine"); var sp1 = Bone("spine1"); var nk = Bone("neck"); var hd = Bone("head");
            var il = Bone("l thigh"); var ir = Bone("r thigh");
            if (!sp || !sp1 || !nk || !hd) return;
            var F = Presentation.forward;
            var U = Presentation.up;
            var kl = il ? il.rotation : Quaternion.identity;
            var kr = ir ? ir.rotation : Quaternion.identity;
            // Up crossed with forward gives the pivot's right, which is the level direction for
            // the bone pairs.
            var R = Vector3.Cross(U, F);
            // Turns a bone about forward so its line to tip points up in the frontal plane; tilts
            // of more than 60 degrees are left alone.
            void Level(Transform t, Vector3 tip)
            {
                var d = Vector3.ProjectOnPlane(tip - t.position, F);
                if (d.sqrMagnitude < 1e-6f) return;
                float ang = Vector3.SignedAngle(d, U, F);
                if (Mathf.Abs(ang) > 60f) return;
                t.rotation = Quaternion.AngleAxis(ang * AirUprightK, F) * t.rotation;
            }
            // Turns t about forward so the line from a to b lies along right, clamped to ±70
            // degrees.
            void LevelPair(Transform t, Transform a, Transform b)
            {
                if (!t || !a || !b) return;
                var d = Vector3.ProjectOnPlane(b.position - a.position, F);
                if (d.sqrMagnitude < 1e-6f) return;
                float ang = Vector3.SignedAngle(d, R, F);
                t.rotation = Quaternion.AngleAxis(Mathf.Clamp(ang, -70f, 70f) * AirUprightK, F) * t.rotation;
            }
            var plv = Bone("pelvis");
            // Levels the hips first, then each spine joint from the bottom up, so every correction
            // starts from the one below it.
            if (plv && plv != sp && il && ir) LevelPair(plv, il, ir);
            Level(sp, sp1.position);
            LevelPair(sp1, Bone("l upperarm"), Bone("r upperarm"));
            Level(sp1, hd.position);
            // The thighs keep the world rotations they had before the spine was turned.
            if (il) il.rotation = kl;
            if (ir) ir.rotation = kr;
        }

        /// <summary>
        /// Poses both arms with two-bone IK when ArmMode is set and ArmW is above 0.001, then turns
        /// each hand so a finger points along a chosen direction.
        /// </summary>
        void ApplyArms()
        {
            if (ArmMode == 0 || ArmW <= 0.001f) return;
            var sp1 = Bone("spine1"); var neck = Bone("neck");
            if (!sp1 || !neck || !Presentation) return;
            var fwd = Presentation.forward;
            // Uses flat pivot forward, or the model's forward when the pivot faces straight up or
            // down.
            fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : transform.forward;
            var up = Vector3.up;
            var side = Vector3.Cross(up, fwd);
            // Chest centre halfway between spine1 and neck, used as the seal anchor.
            var centre = (sp1.position + neck.position) * 0.5f;
            foreach (var s in ArmSides)
            {
                var ua = Bone(s + " upperarm"); var fa = Bone(s + " forearm"); var hand = Bone(s + " hand");
                if (!ua || !fa || !hand) continue;
                // +1 for the right side and -1 for the left, to mirror the side offsets.
                float sign = s == "r" ? 1f : -1f;
                Vector3 fingDir;
                if (ArmMode == 1)                                  // Seal: hands at sternum, upper arms alongside
                {
                    // Each hand goes 0.035 toward its own side of the sternum point, so the hands
                    // meet without overlapping.
                    var sealTarget = centre + fwd * SealFwd + up * SealUp + side * sign * 0.035f;
                    // The elbow pole is out to the side, down and slightly back, so the elbows
                    // hang alongside the body.
                    var elbow = ua.position + side * sign * 0.5f - up * 0.45f - fwd * 0.1f;
                    TwoBone(ua, fa, hand, sealTarget, elbow, ArmW);
                    fingDir = up;
                }
                else                                               // Reach dash: point forward, arm nearly straight
                {
                    var d = ArmAim.sqrMagnitude > 0.01f ? ArmAim.normalized : fwd;
                    float chain = (fa.position - ua.position).magnitude + (hand.position - fa.position).magnitude;
                    // PushApart spreads the hands sideways before the aim is normalized.
                    Vector3 tgt = d * 1f - side * sign * PushApart;
                    tgt = tgt.normalized;
                    // Aiming at 1.1 times the chain length makes TwoBone clamp it to just under
                    // full reach, so the arm ends straight.
                    TwoBone(ua, fa, hand, ua.position + tgt * chain * 1.1f, ua.position + side * sign * 0.3f - up * 0.6f, ArmW);
                    fingDir = Vector3.ProjectOnPlane(up, d).normalized;
                }
                // Uses a finger2 child, or a finger1 child when there is none, and turns the hand
                // at 80% of ArmW.
                var finger = FirstChild(hand, " finger2") ?? FirstChild(hand, " finger1");
                if (finger && fingDir.sqrMagnitude > 0.01f)
                {
                    var c = finger.position - hand.position;
                    if (c.sqrMagnitude > 1e-6f)
                        hand.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(c, fingDir), ArmW * 0.8f) * hand.rotation;
                }
            }
        }
        /// <summary>
        /// Searches direct children only and returns the first whose name contains the text.
        /// </summary>
        static Transform FirstChild(Transform t, string contains)
        {
            foreach (Transform c in t) if (c.name.Contains(contains)) return c;
            return null;
        }

        /// <summary>
        /// Two-bone IK by the law of cosines, blended by w. For l1 = l2 = 0.5 and d = 0.6: cosA =
        /// 0.36/0.6 = 0.6 and sinA = 0.8, so the knee lies 0.3 along the target line and 0.4 toward
        /// the pole.
        /// </summary>
        static void TwoBone(Transform th, Transform ca, Transform fo, Vector3 target, Vector3 pole, float w)
        {
            float l1 = (ca.position - th.position).magnitude;
            float l2 = (fo.position - ca.position).magnitude;
            var toT = target - th.position;
            // The 0.001 margins keep d strictly inside the reachable range, so cosA stays away
            // from ±1.
            float d = Mathf.Clamp(toT.magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
            var dir = toT.normalized;
            var bend = Vector3.ProjectOnPlane(pole - th.position, dir);
            // With the pole on the target line, the joint bends toward world down.
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(Vector3.down, dir);
            bend.Normalize();
            float cosA = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
            float sinA = Mathf.Sqrt(1f - cosA * cosA);
            var kneePos = th.position + dir * l1 * cosA + bend * l1 * sinA;
            var dA = Quaternion.FromToRotation(ca.position - th.position, kneePos - th.position);
            th.rotation = Quaternion.Slerp(Quaternion.identity, dA, w) * th.rotation;
            // Computed after the upper bone has turned, since that turn moves ca; the lower bone
            // then aims at the point d along the target line.
            var dB = Quaternion.FromToRotation(fo.position - ca.position, th.position + dir * d - ca.position);
            ca.rotation = Quaternion.Slerp(Quaternion.identity, dB, w) * ca.rotation;
        }

        /// <summary>
        /// Arrival type 1 on the ground plays the landing clip from 0.1 s at 1.4 speed and holds it
        /// for 0.12 s.
        /// </summary>
        public void Arrival(int ground)
        {
            if (ground == 1 && Grounded && Anim[LandClip])
            {
                var s = Anim[LandClip];
                s.wrapMode = WrapMode.ClampForever; s.speed = 1.4f;
                Anim.CrossFade(LandClip, 0.06f); s.time = 0.1f; current = LandClip;
                landUntil = Time.time + 0.12f;
                air = AirSt.None;
            }
        }

        // -------- one-joint cape idle: nut0-sampled local rotations per cape bone ----------
        void CacheCapeIdle()
        {
            // Cape bones are those whose names contain "cape bone".
            var found = new List<int>();
            for (int i = 0; i < bones.Length; i++) if (bones[i].name.Contains("cape bone")) found.Add(i);
            capeIdx = found.ToArray();
            capeIdle = new Quaternion[capeIdx.Length];
            var clip = Anim ? Anim.GetClip("nut0") : null;
            var before = capeIdx.Select(i => bones[i].localRotation).ToArray();
            if (clip)
            {
                var rp = Rig.localPosition;
                var rrq = Rig.localRotation;
                // Samples the first frame of nut0 with the rig root pinned. Only the cape
                // rotations are written back below; the other bones keep the sampled pose.
                clip.SampleAnimation(Rig.gameObject, 0f);
                Rig.localPosition = rp;
                Rig.localRotation = rrq;
            }
            for (int k = 0; k < capeIdx.Length; k++)
            {
                capeIdle[k] = bones[capeIdx[k]].localRotation;
                bones[capeIdx[k]].localRotation = before[k];
            }
        }
        static bool preCullHooked;
        /// <summary>
        /// Goes backwards so RemoveAt does not skip entries. Destroyed visuals are dropped, and the
        /// rest have their pin forced back onto the pivot right before culling.
        /// </summary>
        static void PreCull(Camera c)
        {
            // Re-apply pinned placements just before the camera culls; stale pins are dropped.
            for (int i = Pinned.Count - 1; i >= 0; i--)
            {
                var v = Pinned[i];
                if (!v || !v.Presentation) { Pinned.RemoveAt(i); continue; }
                // A pin is kept only in the frame it was set while a ride is active; RideActive
                // returns false, so any entry reaching this test is unpinned and removed.
                if (!v.RideActive || v.pinFrame != Time.frameCount) { v.pinned = false; Pinned.RemoveAt(i); continue; }
                if (v.Presentation.rotation != v.pinRot || v.Presentation.position != v.pinPos)
                    v.Presentation.SetPositionAndRotation(v.pinPos, v.pinRot);
            }
        }
        void TameCape()
        {
            if (capeIdx == null || CapeBlend <= 0f) return;
            for (int k = 0; k < capeIdx.Length; k++)
            {
                var b = bones[capeIdx[k]];
                // Pulls CapeBlend toward idle and then caps the distance from idle at CapeMaxDeg:
                // a bone 100 degrees off moves to 75, then is capped at 55.
                var raw = Quaternion.Slerp(b.localRotation, capeIdle[k], CapeBlend);
                b.localRotation = Quaternion.RotateTowards(capeIdle[k], raw, CapeMaxDeg);
            }
        }

        // ---- gesture extras: level the shoulders and lift the head, eased with the pose ----
        void KickExtras(Gesture g, float k)
        {
            // Uses the model's flat forward, or world forward when it is near vertical.
            var flatF = transform.forward;
            flatF.y = 0f;
            flatF = flatF.sqrMagnitude > 0.01f ? flatF.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, flatF);
            var sp1 = Bone("spine1");
            var armL = Bone("l upperarm");
            var armR = Bone("r upperarm");
            // Levels the shoulders by turning spine1 about forward so the left-to-right upper-arm
            // line meets horizontal, scaled by ShoulderLevel and k.
            if (g.headUp > 0f && ShoulderLevel > 0f && sp1 && armL && armR)
            {
                var flat = Vector3.ProjectOnPlane(armR.position - armL.position, flatF);
                if (flat.sqrMagnitude > 1e-4f)
                    sp1.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(flat, right, flatF) * ShoulderLevel * k, flatF) * sp1.rotation;
            }
            var neck = Bone("neck");
            var head = Bone("head");
            if (g.headUp > 0f && neck && head)
            {
                // The wanted head-up direction is world up tipped back by HeadBack degrees about
                // right.
                var targetUp = Quaternion.AngleAxis(-HeadBack, right) * Vector3.up;
                var now = head.TransformDirection(headUpLocal);
                neck.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(now, targetUp), g.headUp * k) * neck.rotation;
                // turn the head back toward the body's facing
                if (headFwdLocal.sqrMagnitude > 0.5f)
                {
                    // Turns the head about its own up so its forward, as cached in CacheFace,
                    // points back along the body's facing.
                    var axis = head.TransformDirection(headUpLocal);
                    var now2 = Vector3.ProjectOnPlane(head.TransformDirection(headFwdLocal), axis);
                    var want = Vector3.ProjectOnPlane(flatF, axis);
                    if (now2.sqrMagnitude > 1e-4f && want.sqrMagnitude > 1e-4f)
                        head.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(now2, want, axis) * g.headUp * k, axis) * head.rotation;
                }
            }
        }

        void FlareCape(Gesture g)
        {
            if (capeIdx == null || g.capeFlare == 0f) return;
            // Ramps in over fadeIn+0.08 s and out over fadeOut, then scales by leg weight; for
            // example, Age 0.04 with fadeIn 0 gives 0.5 on the way in.
            float k = Mathf.Clamp01(g.Age / Mathf.Max(0.01f, g.fadeIn + 0.08f)) * Mathf.Clamp01((g.duration - g.Age) / Mathf.Max(0.01f, g.fadeOut));
            k *= legWeight;
            if (k <= 0.001f) return;
            var pel = Bone("pelvis");
            if (!pel) return;
            var fwd = transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            foreach (int x in capeIdx)
            {
                var b = bones[x];
                if (b.parent && b.parent.name.Contains("cape bone")) continue;   // drive the root, chain follows
                // skip roots level with or in front of the pelvis
                if (Vector3.Dot(b.position - pel.position, fwd) > -0.02f) continue;
                // Each root behind the pelvis turns by capeFlare×k degrees about right, and its
                // chain follows.
                b.rotation = Quaternion.AngleAxis(g.capeFlare * k, right) * b.rotation;
            }
        }

        /// <summary>
        /// Falls back to the body core, then to one unit above the model.
        /// </summary>
        public Vector3 Chest() { var t = Bone("spine1"); return t ? t.position : (body ? body.corePosition : transform.position + Vector3.up); }

        // ---- calm face: pose sampled from the end of FaceClip ----
        void CacheFace()
        {
            // The head's up and forward are cached in its own space from the neck direction and
            // the model's flat forward, for KickExtras and ApplyFace.
            var head = Bone("head");
            var nk = Bone("neck");
            if (head && nk) { headUpLocal = head.InverseTransformDirection((head.position - nk.position).normalized); var fw = transform.forward; fw.y = 0f; if (fw.sqrMagnitude > 0.01f) headFwdLocal = head.InverseTransformDirection(fw.normalized); }
            var root = Bone("face03");
            var clip = Anim ? Anim.GetClip(FaceClip) : null;
            if (!root || !clip) return;
            var sub = new List<int>();
            // Face bones are everything below face03, face03 itself excluded.
            for (int i = 0; i < bones.Length; i++) if (bones[i] != root && bones[i].IsChildOf(root)) sub.Add(i);
            faceIdx = sub.ToArray();
            var p0 = Rig.localPosition; var r0 = Rig.localRotation;
            var savedRot = bones.Select(t => t.localRotation).ToArray();
            var savedPos = bones.Select(t => t.localPosition).ToArray();
            // Samples the last frame of FaceClip and then restores all bones and the rig, so only
            // the cached arrays keep that pose.
            clip.SampleAnimation(Rig.gameObject, clip.length);
            facePos = faceIdx.Select(i => bones[i].localPosition).ToArray();
            faceRot = faceIdx.Select(i => bones[i].localRotation).ToArray();
            for (int i = 0; i < bones.Length; i++) { bones[i].localRotation = savedRot[i]; bones[i].localPosition = savedPos[i]; }
            Rig.localPosition = p0; Rig.localRotation = r0;
        }

        void ApplyFace()
        {
            // Off unless the static CalmFace is set and the face cache was built.
            if (!CalmFace || faceIdx == null) return;
            // While the lobby intro is still playing, its own face shows.
            if (current == LobbyIntro && Time.time <= lobbyPoseUntil) return;
            // hold the cached face pose, then pull the mouth corners down
            for (int i = 0; i < faceIdx.Length; i++)
            {
                var b = bones[faceIdx[i]];
                b.localPosition = facePos[i];
                b.localRotation = faceRot[i];
            }
            var head = Bone("head");
            if (!head) return;
            var axis = head.TransformDirection(headUpLocal);
            foreach (var n in Corners)
            {
                var c = Bone(n);
                if (!c) continue;
                // Corners move CornerDown and the upper lip UpperDown world units down along the
                // head's up axis.
                c.position -= axis * CornerDown;
            }
            foreach (var n in Uppers)
            {
                var c = Bone(n);
                if (!c) continue;
                c.position -= axis * UpperDown;
            }
        }

        /// <summary>
        /// Samples the gesture clip over the current pose and blends it bone by bone: upper-body
        /// bones by the fade gate, the rest also by leg weight. It then applies the spine and hip
        /// corrections, yaw and lean, and the snapshot fade-out.
        /// </summary>
        void ApplyGesture()
        {
            // Cleared first, so any early return leaves the gesture marked as not applied.
            gestApplied = false;
            var g = Gest;
            if (g == null || Action != null) return;   // Action owns the pose
            float age = g.Age;
            // An expired or clipless gesture is dropped here.
            if (age >= g.duration) { Gest = null; return; }
            var clip = Anim.GetClip(g.clip);
            if (!clip) { Gest = null; return; }
            bool grounded = Grounded;
            // Flat speed squared; 4 means 2 units per second.
            float speedSq = body && Motion ? new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude : 0f;
            // A committed gesture past its strike and hold gets only TailYield seconds left once
            // the body moves faster than 2 units per second, fading out over them.
            if (g.commit && age > g.Play && speedSq > 4f && g.duration - age > TailYield) { g.duration = age + TailYield; g.fadeOut = TailYield; }
            // Fade-in times fade-out: fadeIn 0.1 at age 0.05 gives 0.5, and duration 1 with
            // fadeOut 0.2 at age 0.9 gives 0.5.
            float gate = Mathf.Clamp01(age / Mathf.Max(0.0001f, g.fadeIn)) * Mathf.Clamp01((g.duration - age) / g.fadeOut);
            bool stand = grounded && speedSq < 1.2f;
            // Legs follow when committed on the ground, when standing still with
            // fullBodyWhenStill, or inside the legsFrom to legsUntil window.
            bool wantLegs = !RideActive && (g.commit && grounded || g.fullBodyWhenStill && stand || (age >= g.legsFrom && age < g.legsUntil));
            // legWeight reaches 1 in about 0.07 s and falls to 0 in about 0.14 s.
            legWeight = Mathf.MoveTowards(legWeight, wantLegs ? 1f : 0f, Time.deltaTime * (wantLegs ? LegsIn : LegsOut));
            // Caches the pose the gesture blends against before the clip overwrites the bones.
            for (int i = 0; i < bones.Length; i++) { cachePos[i] = bones[i].localPosition; cacheRot[i] = bones[i].localRotation; }
            var sp0 = Bone("spine");
            var hpl = Bone("l thigh");
            var hpr = Bone("r thigh");
            bool haveHips = sp0 && hpl && hpr;
            var hipL0 = haveHips ? hpl.position : Vector3.zero;
            var hipR0 = haveHips ? hpr.position : Vector3.zero;
            var hipLR = haveHips ? hpl.rotation : Quaternion.identity;
            var hipRR = haveHips ? hpr.rotation : Quaternion.identity;
            var rigP = Rig.localPosition;
            var rigR = Rig.localRotation;
            // Frame is turned into seconds at 30 per second; the rig root is reset because
            // sampling may move it.
            clip.SampleAnimation(Rig.gameObject, g.Frame / 30f);
            Rig.localPosition = rigP;
            Rig.localRotation = rigR;
            // The clip's spine rotation relative to the rig, kept for the spine fix below.
            var rel = haveHips ? Quaternion.Inverse(Rig.rotation) * sp0.rotation : Quaternion.identity;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == Rig) continue;
                // With gate 1 and legWeight 0, upper bones keep the clip pose, while the legs and
                // the bones above the spine return to the locomotion pose.
                float wi = (upper[i] && (!AttackSpineFix || !legs[i])) ? gate : gate * legWeight;
                // A weight of about 1 leaves the sampled clip value as it is.
                if (wi >= 0.999f) continue;
                bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, wi);
                bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, wi);
            }
            if (haveHips && AttackSpineFix)
            {
                // Where the hips stay on locomotion, the spine still takes the clip's rig-relative
                // rotation, so the upper body faces as the clip does.
                float ws = gate * (1f - legWeight);
                if (ws > 0.001f) sp0.rotation = Quaternion.Slerp(sp0.rotation, Rig.rotation * rel, ws);
                float wl = legWeight;                                 // hips follow the clip only by the leg weight
                // The thighs' world placement moves from the pre-gesture values only by leg
                // weight, so spine changes do not swing the legs.
                hpl.SetPositionAndRotation(Vector3.Lerp(hipL0, hpl.position, wl), Quaternion.Slerp(hipLR, hpl.rotation, wl));
                hpr.SetPositionAndRotation(Vector3.Lerp(hipR0, hpr.position, wl), Quaternion.Slerp(hipRR, hpr.rotation, wl));
            }
            if ((g.yawDeg != 0f || g.leanDeg != 0f) && gate * legWeight > 0.001f)
            {
                float gk = gate * legWeight;
                var pelG = Bone("pelvis");
                var spG = Bone("spine");
                var fwdG = transform.forward;
                fwdG.y = 0f;
                fwdG = fwdG.sqrMagnitude > 0.01f ? fwdG.normalized : Vector3.forward;
                var rightG = Vector3.Cross(Vector3.up, fwdG);
                // Pelvis yaw is about world up at its own position; the spine lean axis is right,
                // turned by the same yaw.
                if (pelG && g.yawDeg != 0f) pelG.RotateAround(pelG.position, Vector3.up, g.yawDeg * gk);
                if (spG && g.leanDeg != 0f) spG.rotation = Quaternion.AngleAxis(-g.leanDeg * gk, Quaternion.AngleAxis(g.yawDeg * gk, Vector3.up) * rightG) * spG.rotation;
            }
            if (g.uprightDeg != 0f && gate * legWeight > 0.001f)
            {
                var sp1G = Bone("spine1");
                if (sp1G)
                {
                    var fwdU = transform.forward;
                    fwdU.y = 0f;
                    fwdU = fwdU.sqrMagnitude > 0.01f ? fwdU.normalized : Vector3.forward;
                    // uprightDeg pitches spine1 about the flat right axis, scaled by gate and leg
                    // weight.
                    sp1G.rotation = Quaternion.AngleAxis(g.uprightDeg * gate * legWeight, Vector3.Cross(Vector3.up, fwdU)) * sp1G.rotation;
                }
            }
            // KickExtras runs when headUp or guardL is set and the scaled weight is above 0.001.
            if (g.headUp > 0f || g.guardL > 0f)
            {
                float gk = gate * legWeight;
                if (gk > 0.001f) KickExtras(g, gk);
            }
            if (RideActive && haveHips)
            {
                hpl.SetPositionAndRotation(hipL0, hipLR);
                hpr.SetPositionAndRotation(hipR0, hipRR);
            }
            // This cross-fades out of the snapshot PlayGesture took, using an inverted smoothstep
            // over snapLen. While snapLen is 0 snapT is 1 and the blend is skipped.
            float snapT = snapLen > 0f ? (Time.time - snapFrom) / snapLen : 1f;
            if (snapT < 1f && snapPos != null && snapPos.Length == bones.Length)
            {
                // Inverted smoothstep: snapT 0.25 gives about 0.84 and 0.5 gives 0.5, so the
                // snapshot fades out smoothly.
                float inv = 1f - snapT * snapT * (3f - 2f * snapT);
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == Rig) continue;
                    if (RideActive && (!upper[i] || legs[i])) continue;
                    bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, snapPos[i], inv);
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, snapRot[i], inv);
                }
            }
            // Set only after a full pass, so PlayGesture snapshots and LateUpdate passes only see
            // a gesture that actually posed the bones.
            gestApplied = true;
        }
    }

    /// <summary>
    /// One full-body action: clip plays from startF to endF (frames at 30 per second) over
    /// duration seconds. It expires at duration unless holdEnd keeps its last frame.
    /// </summary>
    public sealed class ActionPlay
    {
        public string clip;
        /// <summary>
        /// Frames are clip frames at 30 per second; PlayAction floors duration at 0.01 s.
        /// </summary>
        public float startF, endF, duration;
        public bool holdEnd;
        /// <summary>Degrees of pivot yaw the action turns the model by.</summary>
        public float yaw;
        /// <summary>
        /// Set by PlayAction; Age and expiry are measured from it.
        /// </summary>
        public float started;
        public float Age => Time.time - started;
    }

    /// <summary>
    /// An overlay clip on top of locomotion. It plays startF to endF over playSeconds, reaching
    /// hitF at hitFrac of it, holds endF for holdSeconds, then plays on to tailF over
    /// tailSeconds. Pause freezes its clock for a hit-stop.
    /// </summary>
    public sealed class Gesture
    {
        public string clip;
        public float startF, endF, hitF, tailF;
        /// <summary>
        /// hitFrac is the fraction of playSeconds at which hitF is reached; values at or outside
        /// 0..1 give a straight startF to endF play.
        /// </summary>
        public float hitFrac, playSeconds, holdSeconds, tailSeconds;
        /// <summary>
        /// duration ends the gesture, and fadeIn and fadeOut shape ApplyGesture's gate; EndGesture
        /// and TailYield can shorten duration.
        /// </summary>
        public float duration, fadeIn, fadeOut;
        public bool fullBodyWhenStill, commit;
        /// <summary>
        /// legsFrom and legsUntil bound, by Age, the window in which the legs follow the clip.
        /// </summary>
        public float yawDeg, legsFrom, legsUntil;
        public float leanDeg, uprightDeg, headUp, guardL, capeFlare;
        public float started;
        /// <summary>
        /// paused is the total paused time, including any part still to come, and pauseEnd is when
        /// the latest pause runs out.
        /// </summary>
        float paused, pauseEnd;

        /// <summary>Seconds since started, less the time spent paused.</summary>
        public float Age
        {
            get
            {
                float now = Time.time;
                // The unexpired part of the pause is added back, so Age stands still until
                // pauseEnd. Started 0 and paused 0.2 at t=1: at t=1.1 Age is 1.1-0.2+0.1 = 1.0,
                // and at t=1.3 it is 1.1.
                return now - started - paused + Mathf.Max(0f, pauseEnd - now);
            }
        }

        /// <summary>The end of the strike and its hold; only the tail is left after it.</summary>
        public float Play => playSeconds + holdSeconds;

        /// <summary>
        /// Maps Age to a clip frame: strike to hitF and then endF, a hold on endF, then the tail to
        /// tailF.
        /// </summary>
        public float Frame
        {
            get
            {
                float a = Age;
                if (a < playSeconds)
                {
                    // Example: start 0, hit 10, end 20, hitFrac 0.25, playSeconds 0.4; at age
                    // 0.05, u = 0.125, which is halfway to the hit, so frame 5.
                    float u = a / playSeconds;
                    if (hitFrac <= 0f || hitFrac >= 1f) return Mathf.Lerp(startF, endF, u);
                    return u < hitFrac ? Mathf.Lerp(startF, hitF, u / hitFrac)
                        : Mathf.Lerp(hitF, endF, (u - hitFrac) / (1f - hitFrac));
                }
                a -= Play;
                // During the hold, or with no tail, the frame stays at endF.
                if (a <= 0f || tailSeconds <= 0f) return endF;
                return Mathf.Lerp(endF, tailF, a / tailSeconds);
            }
        }

        /// <summary>Holds the clock for seconds; overlapping pauses join.</summary>
        public void Pause(float seconds)
        {
            float now = Time.time;
            // Only the part beyond the current pause is added. A 0.2 s pause at t=1, then a 0.3 s
            // pause at t=1.1, ends at 1.4 and adds 0.2, so 0.4 s are paused in total.
            float from = Mathf.Max(pauseEnd, now), end = Mathf.Max(pauseEnd, now + seconds);
            paused += end - from;
            pauseEnd = end;
        }
    }
}
