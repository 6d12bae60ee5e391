/*
 * Registers a playable survivor and supplies two visual or audio helpers for it. Awake binds
 * config first, because Build reads the Tuning values, and loads media before Build, which uses
 * its icons. Then Awake installs hooks and HUD pieces, builds the body, display and master prefabs
 * and the SurvivorDef, and registers a content provider. When the content manager collects
 * providers, that provider copies the static prefabs and lists into one ContentPack. PrismFx draws
 * a pooled, camera-aware tube effect along a segment. MightGuySelectionVoice plays a selection
 * voice line whenever a local player's body, voice language or skin type changes in the lobby.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace MightGuyMod
{
    /// <summary>
    /// These attributes make BepInEx load the listed plugins before this one, and require every
    /// player in a networked game to run the same version of this mod.
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.sound")]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
    [BepInPlugin(Id, "MightGuy", Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plugin GUID, the provider identifier and the content pack identifier.
        /// </summary>
        public const string Id = "henry.MightGuy";
        public const string Version = "0.8.3";
        /// <summary>
        /// Instance and Log are assigned at the start of Awake, and other classes log through Log,
        /// for example the selection voice.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// Build assigns these, and the content provider reads them when the content pack loads.
        /// </summary>
        public static GameObject Body, Display, Master;
        public static SurvivorDef Survivor;
        /// <summary>
        /// The provider copies these lists to arrays when the pack loads, so only entries added
        /// before then are registered.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();
        /// <summary>
        /// Entity state types are registered through the content pack so the state catalog knows
        /// them; MightGuyMain and MightGuyDeath are assigned in Build as the body's main and death
        /// states.
        /// </summary>
        public static readonly System.Type[] StateTypes =
        {
            typeof(MightGuyMain), typeof(MightGuyDeath),
            typeof(GuyStrike),
            typeof(HeavenlyDash), typeof(DynamicEntry), typeof(EntryImpact), typeof(EntryLand),
            typeof(LeafHurricane), typeof(GateOpen), typeof(GateClose), typeof(DashBrake), typeof(GuyAirStep), typeof(PrimaryLotus),
            typeof(Asakujaku), typeof(Hirudora),
            typeof(SekizoPunch), typeof(NightGuy), typeof(NightGuyImpact),
            typeof(BodyFlicker), typeof(FlickerCling), typeof(EighthCharge)
        };

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Tuning.Bind(Config);
            Styles.Bind(Config);
            Media.Load();
            Snd.Init();
            Inputs.Install();
            WallRun.Install();
            GuyGates.InstallHud();
            gameObject.AddComponent<MightGuySelectionVoice>();
            GuyHoldHud.Install();
            Build();
            // The callback hands a fresh Provider to the content manager whenever it collects
            // providers.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            RecalculateStatsAPI.GetStatCoefficients += ComboSlow.Hook;
            RecalculateStatsAPI.GetStatCoefficients += GuyGates.StatHook;
            GlobalEventManager.onClientDamageNotified += Lines.OnDamageNotified;
            Logger.LogInfo("MIGHTGUY_BUILD " + Version + " path=" + Info.Location);
            // onLoad runs after the catalogs are built, so the log line below can resolve the body
            // and survivor indices.
            RoR2Application.onLoad += CharVisual.InstallRules;
            RoR2Application.onLoad += MangaHit.EnsureMats;
            RoR2Application.onLoad += () => Logger.LogInfo("MIGHTGUY_READY body=" +
                BodyCatalog.FindBodyIndex(Body) + " skills=" + Skills.Count +
                " survivor=" + SurvivorCatalog.FindSurvivorIndex("MightGuy") +
                " skins=" + (CharVisual.SharedSkins != null ? CharVisual.SharedSkins.Length : 0));
        }

        /// <summary>
        /// Registers the display strings; Build and the SurvivorDef refer to these keys.
        /// </summary>
        static void Tokens()
        {
            LanguageAPI.Add("MIGHTGUY_NAME", "Might Guy");
            LanguageAPI.Add("MIGHTGUY_SUBTITLE", "The Sublime Green Beast of Konoha");
            LanguageAPI.Add("MIGHTGUY_DESCRIPTION",
                "Might Guy is pure taijutsu: he crosses the field in a flash, kicks anything out of the sky and opens the Eight Inner Gates when the fight demands it." +
                "<color=#CCD3E0>" +
                "\n\n< ! > Severe Leaf Hurricane (Shift) flickers him right behind an enemy: press M2 at once for the three-spin kick. Flicker at a wall or the ground to land on it, then M2 to kick off into the spin." +
                "\n\n< ! > Press X to open the Seventh Gate. Inside it, hold X until the ring around the crosshair fills to open the Eighth, once per stage. A gate ends only through its finisher or when its time runs out; then X rests for 23 seconds. Asakujaku (C) needs an open gate." +
                "\n\n< ! > Hirudora ends the Seventh Gate with a huge lane clear. Night Guy ends the Eighth Gate and leaves him burnt out for a moment." +
                "</color>");
            LanguageAPI.Add("MIGHTGUY_OUTRO", "..and so he left, his flames of youth burning brighter than ever.");
            LanguageAPI.Add("MIGHTGUY_FAIL", "..and so he fell, with his flames of youth still burning.");
            LanguageAPI.Add("MIGHTGUY_SKIN_DEFAULT", "Jonin");
            LanguageAPI.Add("MIGHTGUY_SKIN_WAR", "Fourth Great Ninja War");
        }

        /// <summary>
        /// Clones the Commando body and overrides its stats, states and components, then builds the
        /// display, the survivor definition and an AI master around that body.
        /// </summary>
        static void Build()
        {
            Tokens();
            Fx.Prepare();
            GuyFx.Prepare();
            MangaHit.Prepare();
            GuyBuffs.Build();
            Body = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),
                "MightGuyBody");
            var cb = Body.GetComponent<CharacterBody>();
            cb.baseNameToken = "MIGHTGUY_NAME"; cb.subtitleNameToken = "MIGHTGUY_SUBTITLE";
            // Level gains are derived from the base values; with BaseHealth at 100, each level
            // adds 30 max health, and with BaseDamage at 12, each level adds 2.4 damage.
            cb.baseMaxHealth = Tuning.BaseHealth.Value; cb.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            cb.baseDamage = Tuning.BaseDamage.Value; cb.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            cb.baseArmor = Tuning.BaseArmor.Value; cb.baseRegen = 1.2f; cb.levelRegen = 0.24f;
            cb.baseMoveSpeed = Tuning.MoveSpeed.Value; cb.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
            cb.baseAcceleration = Tuning.Acceleration.Value; cb.baseJumpPower = Tuning.JumpPower.Value;
            // Clamped so that a config value of 0 or below still leaves one jump.
            cb.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
            cb.bodyColor = new Color(0.18f, 0.55f, 0.28f);
            cb.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;

            // Base state goes to Main
            foreach (var s in Body.GetComponents<EntityStateMachine>())
                if (s.customName == "Body") s.mainStateType = new SerializableEntityStateType(typeof(MightGuyMain));
            // The death state replaces the cloned Commando death, so MightGuyDeath must also
            // appear in StateTypes.
            Body.GetComponent<CharacterDeathBehavior>().deathState =
                new SerializableEntityStateType(typeof(MightGuyDeath));

            // These components are added to the prefab, so every spawned copy of the body carries
            // them.
            Body.AddComponent<WallRun>();
            Body.AddComponent<MightGuyRemoteMotion>();
            Body.AddComponent<GuyGates>();
            Body.AddComponent<GuyBodyGuard>();
            // Called with false for the body model here, and with true for the display model
            // below.
            CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);

            SkillSetup.Build(Body);

            // The false argument skips network registration for this clone; the display appears
            // only on the character select screen.
            Display = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"),
                "MightGuyDisplay", false);
            var model = Display.GetComponentInChildren<CharacterModel>(true);
            CharVisual.Build(model ? model.gameObject : Display, true);
            // Disabling each animator and dropping its controller keeps the cloned display from
            // playing the base animations.
            foreach (var animator in Display.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
                animator.runtimeAnimatorController = null;
            }
            // Sound components are matched by type name and removed so the display plays none of
            // the base prefab's sounds; the null check skips components whose script cannot load.
            foreach (var component in Display.GetComponentsInChildren<Component>(true))
            {
                if (!component)
                    continue;
                string name = component.GetType().Name;
                if (name == "AkEvent" || name == "AkAmbient" || name == "PlaySoundOnEvent")
                    UnityEngine.Object.DestroyImmediate(component);
            }

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "MightGuySurvivor";
            // "MightGuy" is the name that the onLoad log uses to look up the survivor index.
            Survivor.cachedName = "MightGuy";
            Survivor.bodyPrefab = Body;
            Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "MIGHTGUY_NAME";
            Survivor.descriptionToken = "MIGHTGUY_DESCRIPTION";
            Survivor.outroFlavorToken = "MIGHTGUY_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "MIGHTGUY_FAIL";
            Survivor.primaryColor = cb.bodyColor;
            Survivor.desiredSortPosition = 115f;

            // The cloned monster master points at this body, so AI-driven copies spawn as this
            // survivor.
            Master = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"),
                "MightGuyMonsterMaster");
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
        }

        /// <summary>
        /// Collects all static content into a single ContentPack at load time and copies it into
        /// the game's output.
        /// </summary>
        sealed class Provider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();
            public string identifier { get { return Id; } }
            public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // The identifier setter is not public, so it is invoked through reflection.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true)
                    .Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Plugin.Body });
                pack.survivorDefs.Add(new[] { Plugin.Survivor });
                pack.masterPrefabs.Add(new[] { Plugin.Master });
                pack.skillDefs.Add(Plugin.Skills.ToArray());
                pack.skillFamilies.Add(Plugin.Families.ToArray());
                pack.networkedObjectPrefabs.Add(Plugin.NetworkPrefabs.ToArray());
                pack.projectilePrefabs.Add(Plugin.Projectiles.ToArray());
                pack.buffDefs.Add(Plugin.Buffs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes);
                // All the work happens synchronously, so progress is reported as complete at once.
                args.ReportProgress(1f); yield break;
            }
            public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // Copies everything gathered above into the pack that the content manager keeps.
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f); yield break;
            }
            public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            { args.ReportProgress(1f); yield break; }
        }
    }

    // Sekizo volume: a pooled tube mesh that snaps open along the punch path, then fades out.
    // Shell and core share one mesh; the core is the same tube scaled down.
    public sealed class PrismFx : MonoBehaviour
    {
        /// <summary>
        /// Instances are reused once deactivated; when none is free and more than 10 already exist,
        /// Play draws nothing, so the pool holds at most 11.
        /// </summary>
        static readonly List<PrismFx> pool = new List<PrismFx>();
        /// <summary>
        /// S is the number of segments around the tube and L the number of rings along it, giving
        /// (12+1)*(20+1) = 273 vertices; the extra column repeats the seam so the UVs can run from
        /// 0 to 1.
        /// </summary>
        const int S = 20, L = 12;
        public static float Life = 0.55f, RimPow = 2.6f, ShellAlpha = 0.6f, CoreAlpha = 0.3f;
        static Material shellMat, coreMat;
        static Texture2D flow;
        /// <summary>
        /// Unit-space topology is built once, and every instance's mesh shares it.
        /// </summary>
        static Vector3[] baseV, baseN;
        static Vector2[] baseUV;
        static int[] tris;
        Mesh mesh;
        Color[] cols;
        MeshRenderer shell, core;
        MaterialPropertyBlock mpb;
        Vector3 o, dir;
        float len, width, born;
        int rings;

        // Tube radius along its length: rises from 0.28 to full, with a slight ripple and a taper at the nose.
        static float Profile(float z)
        {
            // Smoothstep over the first 28% of the length; for example, z = 0.14 gives t = 0.5, a
            // radius near 0.64 times a ripple of about 1.08, so about 0.69. At z = 1 the taper
            // leaves about 0.72.
            float t = Mathf.Clamp01(z / 0.28f);
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(0.28f, 1f, t) * (1f + 0.08f * Mathf.Sin(z * 9f))
                * (1f - 0.3f * Mathf.Clamp01((z - 0.82f) / 0.18f));
        }

        static void BuildTopology()
        {
            // The topology is built once; later calls return at once.
            if (baseV != null) return;
            int vc = (L + 1) * (S + 1);
            baseV = new Vector3[vc]; baseN = new Vector3[vc]; baseUV = new Vector2[vc];
            var t = new List<int>();
            for (int l = 0; l <= L; l++)
                for (int s = 0; s <= S; s++)
                {
                    float a = s / (float)S * Mathf.PI * 2f;
                    float z = l / (float)L;
                    float r = Profile(z);
                    int i = l * (S + 1) + s;
                    // Vertices lie in unit space, with radius taken from Profile and z running
                    // from 0 to 1; each instance stretches them through its transform scale.
                    baseV[i] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);
                    // Normals are purely radial and ignore the profile's slope; they feed only the
                    // rim term in Update.
                    baseN[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    baseUV[i] = new Vector2(s / (float)S, z);
                }
            for (int l = 0; l < L; l++)
                for (int s = 0; s < S; s++)
                {
                    // Each quad between ring l and ring l+1 becomes two triangles; b is the
                    // matching vertex one ring further along.
                    int a = l * (S + 1) + s, b = a + S + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            tris = t.ToArray();
        }
        /// <summary>
        /// Builds, once, a streaked alpha texture with a fixed seed, so it looks the same on every
        /// run; Repeat wrap lets the scrolling offset tile without a seam.
        /// </summary>
        static Texture2D Flow()
        {
            if (flow) return flow;
            const int width = 64, height = 128;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            flow = tex;
            var px = new Color[width * height];
            var rng = new System.Random(9);
            float[] ph = new float[width];
            // Each column gets a brightness between 0.45 and 1.
            for (int s = 0; s < width; s++) ph[s] = 0.45f + 0.55f * (float)rng.NextDouble();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float v = y / (float)height;
                    // Three sine periods run along v. Alpha has a floor of 0.35: a column with
                    // brightness 1 at the sine's peak reaches 1, and one with 0.45 at the trough
                    // gets 0.35 + 0.65 * 0.18, about 0.47.
                    float band = ph[x] * (0.7f + 0.3f * Mathf.Sin(v * Mathf.PI * 2f * 3f + x * 0.9f));
                    px[y * width + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.35f + 0.65f * band));
                }
            }
            flow.SetPixels(px);
            // Apply(true) also regenerates the mipmaps.
            flow.Apply(true);
            return flow;
        }
        /// <summary>
        /// Culling is off so the inner and outer faces of the tube both draw, and the vertex colour
        /// and alpha switches let the per-vertex alpha from Update show through.
        /// </summary>
        static Material Mat(int queue)
        {
            var mat = Fx.Additive(Flow());
            mat.renderQueue = queue;
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("VERTEXCOLOR");
            mat.EnableKeyword("VERTEXALPHA");
            if (mat.HasProperty("_VertexColorOn")) mat.SetFloat("_VertexColorOn", 1f);
            if (mat.HasProperty("_VertexAlphaOn")) mat.SetFloat("_VertexAlphaOn", 1f);
            return mat;
        }

        public static void Play(Vector3 o, Vector3 dir, float len, float width)
        {
            if (!shellMat)
            {
                // Queue 3011 makes the core draw after the shell.
                shellMat = Mat(3010);
                coreMat = Mat(3011);
                BuildTopology();
            }
            PrismFx inst = null;
            foreach (var p in pool) if (p && !p.gameObject.activeSelf) { inst = p; break; }
            if (!inst)
            {
                if (pool.Count > 10) return;
                var go = new GameObject("MightGuySekizoVolume");
                UnityEngine.Object.DontDestroyOnLoad(go);
                inst = go.AddComponent<PrismFx>(); inst.mpb = new MaterialPropertyBlock();
                inst.mesh = new Mesh { name = "MightGuySekizoTube" };
                inst.mesh.vertices = baseV; inst.mesh.normals = baseN; inst.mesh.uv = baseUV;
                inst.mesh.triangles = tris;
                // The bounds are fixed in unit space, covering the radius up to 1.2 and z from 0
                // to 1 with a margin, because only the colours change each frame; the transform
                // scale stretches the bounds with the mesh.
                inst.mesh.bounds = new Bounds(new Vector3(0f, 0f, 0.5f), new Vector3(2.4f, 2.4f, 1.2f));
                inst.cols = new Color[baseV.Length];
                inst.mesh.colors = inst.cols;
                // Shell and core share one mesh and one colour array, so the alpha computed
                // against the shell also applies to the core.
                inst.shell = Part(go.transform, inst.mesh, shellMat);
                inst.core = Part(go.transform, inst.mesh, coreMat);
                pool.Add(inst);
            }
            // Resets the timing and ring count so a reused instance starts over.
            inst.o = o; inst.dir = dir.normalized; inst.len = len; inst.width = width;
            inst.born = Time.time; inst.rings = 0;
            inst.gameObject.SetActive(true);
            // A different up vector is used when the direction is nearly vertical, since
            // LookRotation degenerates when the up vector is parallel to the forward one.
            inst.transform.SetPositionAndRotation(o, Quaternion.LookRotation(inst.dir,
                Mathf.Abs(inst.dir.y) > 0.95f ? Vector3.forward : Vector3.up));
            // The opening punch: a white ring at the snap-in origin, then the extend.
            QuadAnim.Play(GuyFx.RingMat, o + inst.dir * 0.4f, o + inst.dir * 1.2f,
                Vector3.one * width * 0.4f, Vector3.one * width * 1.3f,
                Quaternion.LookRotation(inst.dir), false, new Color(0.9f, 0.97f, 1f, 0.55f), 0.18f);
            // Runs one step at once so the first frame already shows the t = 0 state.
            inst.Update();
        }
        static MeshRenderer Part(Transform parent, Mesh m, Material mat)
        {
            var go = new GameObject("tube");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        void Update()
        {
            float t = Time.time - born, p = t / Life;
            // Deactivating at the end of Life returns the instance to the pool.
            if (p >= 1f) { gameObject.SetActive(false); return; }
            float snap = Mathf.Clamp01(t / 0.08f);          // snapped: near-instant open
            // Ease-out extension; at t = 0.04 s, snap is 0.5 and the tube is 0.75 of its length,
            // and from 0.08 s on it is full length.
            float lenN = len * (1f - (1f - snap) * (1f - snap));
            // Opacity holds for 45% of Life, then falls linearly to 0; with Life at 0.55 s the
            // fade starts after about 0.25 s.
            float fade = p < 0.45f ? 1f : 1f - (p - 0.45f) / 0.55f;
            float swell = 1f + p * 0.35f;
            // The radius grows up to 1.35 times by the end; with width 2 it starts at 1.1.
            float rScale = width * 0.55f * swell;
            shell.transform.localScale = new Vector3(rScale, rScale, lenN);
            core.transform.localScale = new Vector3(rScale * 0.32f, rScale * 0.32f, lenN);

            // Closing direction in the body's frame.
            var cam = Fx.Cam();
            var closeL = Vector3.forward;
            float beamD = 1f;
            if (cam)
            {
                var cp = cam.transform.position;
                var mid = o + dir * lenN * 0.5f;
                // The camera direction is expressed in the tube's local frame, so its z part
                // measures how closely the view runs along the axis.
                closeL = Quaternion.Inverse(transform.rotation) * (cp - mid).normalized;
                // Fades the tube when the camera is near or inside it; with rScale 1, distances up
                // to 1.1 give 0 and distances of 2.6 or more give 1.
                beamD = Mathf.Clamp01((DistToSeg(cp, o, o + dir * lenN) - rScale * 1.1f) / (rScale * 1.5f));
            }
            var brightC = new Color(0.82f, 0.93f, 1f);      // cool white wash
            var shellToWorld = shell.transform.localToWorldMatrix;
            var rotation = transform.rotation;
            // Without a camera, the eye is placed 10 units behind the origin.
            var eye = cam ? cam.transform.position : o - dir * 10f;

            // From here on, p holds how closely the view runs along the axis: 0 when seen from the
            // side, 1 when looking down the tube. It no longer holds the age.
            p = Mathf.Abs(closeL.z);
            for (int l = 0; l <= L; l++)
            {
                float z = l / (float)L;
                // The first factor fades the near end in over a length that grows from 6% to 30%
                // as the view aligns with the axis. The third hides rings beyond the reveal front:
                // with snap 0.5, z = 0.5 stays fully visible and z = 0.6 clamps to 0.
                float freshN = Mathf.Clamp01(z / Mathf.Lerp(0.06f, 0.3f, p))
                    * Mathf.Clamp01((1f - z) / 0.2f)         // extinction into the distant end
                    * Mathf.Clamp01((snap * 1.05f - z) / 0.06f + 1f);   // not yet struck: still invisible
                for (int s = 0; s <= S; s++)
                {
                    int vi = l * (S + 1) + s;
                    var w = rotation * baseN[vi];             // surface normal, world
                    var to = (eye - shellToWorld.MultiplyPoint3x4(baseV[vi])).normalized;
                    float facing = Mathf.Abs(Vector3.Dot(w, to));
                    // Facing is 1 where the surface faces the eye, which gives no rim, and near 0
                    // at the silhouette; RimPow narrows the bright edge.
                    float rim = Mathf.Pow(1f - facing, RimPow);
                    // A 0.04 floor keeps faces toward the camera faintly visible, and the whole
                    // tube dims to 35% when viewed straight down its axis.
                    float a = (0.04f + 0.96f * rim) * freshN
                        * Mathf.Lerp(1f, 0.35f, p * p);
                    cols[vi] = new Color(brightC.r, brightC.g, brightC.b, a);
                }
            }
            mesh.colors = cols;
            // Axial scroll is relative to the segment's own length.
            mpb.SetVector("_MainTex_ST", new Vector4(1f, Mathf.Max(1f, lenN / 6f), 0f, -t * 5f));
            // The block is reused: it is applied with the shell tint, then the tint is changed and
            // the block applied again for the core.
            mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, ShellAlpha * fade * beamD));
            shell.SetPropertyBlock(mpb);
            mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, CoreAlpha * fade * beamD));
            core.SetPropertyBlock(mpb);

            // Pass-through rings.
            while (rings < 3 && t >= rings * 0.05f)
            {
                float dist = Mathf.Min(lenN, len * (rings + 1) / 3.5f);
                var at = o + dir * dist;
                rings++;
                QuadAnim.Play(GuyFx.RingMat, at, at + dir * 2f,
                    Vector3.one * 1.1f * rScale, Vector3.one * 1.7f * rScale,
                    Quaternion.LookRotation(dir), false,
                    new Color(0.85f, 0.95f, 1f, 0.2f), 0.22f);
            }
        }

        /// <summary>
        /// Distance from p to the closest point on segment ab; the projection is clamped to the
        /// segment, and a zero-length segment is guarded against division by zero.
        /// </summary>
        static float DistToSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float d = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (a + ab * d - p).magnitude;
        }
    }
    /// <summary>
    /// Polls the lobby every 0.1 s and plays a selection line when a local player's combination of
    /// body, voice language and skin type changes; leaving the lobby clears everything and stops
    /// playback.
    /// </summary>
    public sealed class MightGuySelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Holds the last key seen for each user, so a line plays only on a change.
        /// </summary>
        readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        GameObject emitter;
        uint playing;
        float nextPoll;
        public static int Plays;
        public static string LastEvent;

        void Update()
        {
            // Outside the lobby, the stored choices are cleared so the line plays again on the
            // next visit.
            if (!PreGameController.instance)
            {
                if (choices.Count > 0) choices.Clear();
                Stop();
                return;
            }
            // Uses unscaled time, so the polling ignores time scale.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;
            var body = BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.isLocalPlayer) continue;
                var preferredBody = user.bodyIndexPreference;
                // Japanese and skin 0 are the defaults when there is no profile or another body is
                // selected.
                var language = VoiceLoadout.Lang.Japanese;
                int skin = 0;
                try
                {
                    var profile = user.localUser != null ? user.localUser.userProfile : null;
                    if (profile != null && preferredBody == body)
                    {
                        language = VoiceLoadout.Get(profile.loadout, preferredBody);
                        skin = (int)profile.loadout.bodyLoadoutManager.GetSkinIndex(preferredBody);
                    }
                }
                catch { }
                var skins = CharVisual.SkinOrder;
                // The skin index is bounds-checked; an out-of-range index passes 0 to IsKid.
                bool kid = CharVisual.IsKid(skin >= 0 && skin < skins.Length ? skins[skin] : 0);
                // Packs the body, language and kid flag into one number; for example, body 40,
                // language 1 and kid gives (80 + 1) * 2 + 1 = 163.
                int key = ((int)preferredBody * 2 + (int)language) * 2 + (kid ? 1 : 0);
                if (choices.TryGetValue(user, out int old) && old == key) continue;
                choices[user] = key;
                // Any change stops the current line, even when the player switches to another
                // body, which then plays nothing.
                Stop();
                if (preferredBody != body) continue;
                string ev = "Play_MightGuy_" + (language == VoiceLoadout.Lang.English ? "VE_" : "V_") +
                    (kid ? "SelectKid" : "Select");
                LastEvent = ev;
                var camera = Camera.main;
                emitter = new GameObject("MightGuy selection voice");
                // The emitter sits one unit in front of the camera.
                if (camera) emitter.transform.position = camera.transform.position + camera.transform.forward;
                emitter.AddComponent<AkGameObj>();
                playing = AkSoundEngine.PostEvent(ev, emitter);
                Plays++;
                // The emitter is destroyed after 4 seconds even if Stop never runs.
                Destroy(emitter, 4f);
                Plugin.Log.LogInfo("MIGHTGUY_SELECT_VOICE lang=" + language + " kid=" + kid +
                    " event=" + ev + " id=" + playing + " plays=" + Plays);
            }
        }

        /// <summary>
        /// Stops the posted sound with an 80 ms fade and discards the emitter shortly after; it is
        /// safe to call when nothing is playing.
        /// </summary>
        void Stop()
        {
            if (playing != 0)
                AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0;
            if (emitter)
                Destroy(emitter, 0.1f);
            emitter = null;
        }

        void OnDestroy()
        {
            Stop();
        }
    }
}
