/*
 * Builds Might Guy's puppets from model data supplied by Media. Bones become a Transform
 * hierarchy, each dumped mesh becomes a SkinnedMeshRenderer on those bones, and each dumped clip
 * becomes a legacy Animation clip. Each family is built once into a hidden template that survives
 * scene loads, and every rig is a clone of it. Skins are sibling groups under the root, and Wear
 * switches which group is active. Materials are cached by texture name and shared by all clones,
 * so the static tuning fields reach live rigs through CheckRamp and ApplyTint. Dithered and clone
 * copies of materials, clay creatures and inverted-hull face outlines are built on the same
 * pieces.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using EntityStates;

namespace MightGuyMod
{
    /// <summary>
    /// Attach-only puppets for Might Guy, built from dumped model data: bones, skinned meshes,
    /// materials and legacy animation clips, with each earned skin as its own mesh group on the same bones.
    /// </summary>
    public static class Rigs
    {
        /// <summary>
        /// Model name passed to Media.Model for the star, and the templates key and groups key for
        /// its base meshes.
        /// </summary>
        public const string Family = "G2";
        public const string CasualModel = "Casual";

        /// <summary>
        /// Holds hidden templates: the star under Family, and clay creatures under "C_" plus their
        /// family.
        /// </summary>
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by texture name, with "" for a null texture. The same Material objects sit on
        /// every clone, so editing one here changes every live rig at once.
        /// </summary>
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public static float SeventhRim = 1.7f;      // the flush: red edge light at grazing angles
        public static float SeventhRimPower = 2.2f; // the rim's width (higher = thinner edge)
        public static float Ramp = 1f;              // the look's _RampInfo; below 0 = use the shader's own value
        public static float DefaultRamp = -9f;      // the shader's own value, -9 = unread
        /// <summary>
        /// CheckRamp compares Ramp against this and skips the ramp pass when they match. The
        /// starting -1 differs from Ramp's default of 1, so the first call always pushes.
        /// </summary>
        static float appliedRamp = -1f;      // last _RampInfo pushed to materials, so the per-frame check is cheap
        static float appliedHairEm = -1f;    // last values pushed to the flame tuft's materials
        static float appliedHairRamp = -1f;

        /// <summary>
        /// Starting colour for every non-eye, non-flame material that Mat creates. Materials
        /// already cached only change through ApplyTint.
        /// </summary>
        public static Color Tint = new Color(1.0f, 0.9f, 0.82f);

        /// <summary>
        /// Maps each source material to its clone copy. If a copy has been destroyed, the next
        /// request rebuilds it.
        /// </summary>
        static readonly Dictionary<Material, Material> cloneMats = new Dictionary<Material, Material>();
        /// <summary>
        /// These clone values are read only when CloneMat first makes a copy, so later edits do not
        /// reach cached copies.
        /// </summary>
        public static Color CloneTint = new Color(0.9f, 0.9f, 0.97f);
        public static float CloneRim = 1.4f;
        public static float CloneRimPower = 3.2f;
        public static Color RimColor = new Color(0.62f, 0.68f, 0.86f);
        /// <summary>
        /// Built lazily from RimColor by RimRamp. A later change to RimColor does not rebuild it.
        /// </summary>
        static Texture2D rimRamp;
        static readonly Dictionary<Material, Material> ditherMats = new Dictionary<Material, Material>();
        /// <summary>
        /// Holds the dithered copies themselves, so DitherMat hands a copy back unchanged instead
        /// of copying a copy.
        /// </summary>
        static readonly HashSet<Material> ditherSet = new HashSet<Material>();
        static Texture2D flushRamp;
        /// <summary>
        /// Read only in Mat when a flame card's material is first created.
        /// </summary>
        public static float HairCutoff = 0.45f;
        public static float HairEmission = 0f;
        public static float HairRamp = -1f;              // ramp pixel for the hair, -1 = inherit whatever the body uses
        public static Color HairColor = new Color(0.7529412f, 0.15686275f, 0.10980392f);
        /// <summary>
        /// Swapped onto the eighth skin's hair card in Make, and only when the template is first
        /// built.
        /// </summary>
        public static string HairTexture = "Storm_5guvfire_p3.png"; // "" = keep the model's own card
        public static bool EighthNormalHair = false;
        /// <summary>
        /// Starts at the default colour, which differs from HairColor, so the first CheckRamp call
        /// always pushes the hair values.
        /// </summary>
        static Color appliedHairColor;

        // The eyes' pupils get their own scale, applied to the eye cards' UVs around the iris centre.
        public static float PupilScale = 0.86f;
        public static readonly Vector2 IrisCentre = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Meant to be polled: each part does work only when its inputs have changed since the last
        /// push. The hair pass and the ramp pass are independent, so a hair edit is applied even
        /// when Ramp is unchanged.
        /// </summary>
        public static void CheckRamp()
        {
            if (HairEmission != appliedHairEm || HairRamp != appliedHairRamp || HairColor != appliedHairColor)
            {
                appliedHairEm = HairEmission; appliedHairRamp = HairRamp; appliedHairColor = HairColor;
                // Only cached materials whose texture key is a flame card get HairColor, emission
                // power and, when set, HairRamp.
                foreach (var kv in materials)
                    if (kv.Value && IsFlameCard(kv.Key))
                    {
                        kv.Value.color = HairColor;
                        if (kv.Value.HasProperty("_EmPower")) kv.Value.SetFloat("_EmPower", HairEmission);
                        if (HairRamp >= 0f && kv.Value.HasProperty("_RampInfo")) kv.Value.SetFloat("_RampInfo", HairRamp);
                    }
            }
            if (Ramp == appliedRamp) return;
            appliedRamp = Ramp;
            // Picks the ramp: Ramp if it is 0 or more, otherwise the shader default once Mat has
            // read it, otherwise 0. For example, Ramp -1 with DefaultRamp still -9 gives 0, and
            // with DefaultRamp 0.3 it gives 0.3.
            float v = Ramp >= 0f ? Ramp : (DefaultRamp > -1f ? DefaultRamp : 0f);
            foreach (var kv in materials)
                if (kv.Value && kv.Value.HasProperty("_RampInfo"))
                    kv.Value.SetFloat("_RampInfo", (IsFlameCard(kv.Key) && HairRamp >= 0f) ? HairRamp : v);
            // Dithered copies were made from the cached materials, so they get the same ramp
            // value.
            foreach (var kv in ditherMats)
                if (kv.Value && kv.Value.HasProperty("_RampInfo")) kv.Value.SetFloat("_RampInfo", v);
            Plugin.Log.LogInfo("MIGHTGUY_LOOK _RampInfo=" + v);
        }

        /// <summary>
        /// Stores the colour for materials made later and recolours the cached ones. Eye keys and
        /// flame cards are left alone, matching the white and HairColor that Mat gives them.
        /// </summary>
        public static void ApplyTint(Color c)
        {
            Tint = c;
            foreach (var kv in materials)
                if (kv.Value && !kv.Key.Contains("eye") && !IsFlameCard(kv.Key))
                    kv.Value.color = c;
        }

        /// <summary>
        /// A 64x4 clamped gradient from black to RimColor, eased by t squared. For example, column
        /// 32 gives t of about 0.508 and a weight of about 0.26, so the middle of the ramp is still
        /// dim.
        /// </summary>
        static Texture2D RimRamp
        {
            get
            {
                if (rimRamp) return rimRamp;
                var r = rimRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[64 * 4];
                for (int y = 0; y < 4; y++) for (int x = 0; x < 64; x++)
                {
                    float t = x / 63f;
                    px[y * 64 + x] = Color.Lerp(Color.black, RimColor, t * t);
                }
                r.SetPixels(px); r.Apply();
                return r;
            }
        }

        /// <summary>
        /// Makes a dithered, faded, cooler copy with a fresnel rim, one per source material. A null
        /// source comes back as is.
        /// </summary>
        public static Material CloneMat(Material src)
        {
            if (!src) return src;
            if (cloneMats.TryGetValue(src, out var m) && m) return m;
            m = new Material(src);
            m.EnableKeyword("DITHER"); if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f);
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1f);
            // Eye materials are recognised here by the main texture's name, not by the cache key.
            // They keep their colour.
            if (src.mainTexture == null || !src.mainTexture.name.Contains("eye"))
                m.color = new Color(src.color.r * CloneTint.r, src.color.g * CloneTint.g, src.color.b * CloneTint.b, 1f);
            // The rim needs both CloneRim above 0 and a shader with _FresnelBoost. A white mask
            // lets the rim cover the whole surface.
            if (CloneRim > 0f && m.HasProperty("_FresnelBoost"))
            {
                m.EnableKeyword("FRESNEL_EMISSION");
                if (m.HasProperty("_FEON")) m.SetFloat("_FEON", 1f);
                if (m.HasProperty("_FresnelRamp")) m.SetTexture("_FresnelRamp", RimRamp);
                if (m.HasProperty("_FresnelPower")) m.SetFloat("_FresnelPower", CloneRimPower);
                m.SetFloat("_FresnelBoost", CloneRim);
                if (m.HasProperty("_FresnelMask")) m.SetTexture("_FresnelMask", Texture2D.whiteTexture);
            }
            return cloneMats[src] = m;
        }

        /// <summary>
        /// Same dithering and fade as CloneMat but without tint or rim. The results are also listed
        /// in ditherMats so CheckRamp keeps their ramp in step.
        /// </summary>
        public static Material DitherMat(Material src)
        {
            if (!src || ditherSet.Contains(src)) return src;
            if (ditherMats.TryGetValue(src, out var m) && m) return m;
            m = new Material(src);
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f);
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1f);
            ditherSet.Add(m);
            return ditherMats[src] = m;
        }

        /// <summary>skin 0 = G2, 7 = G7, 8 = G8; B = burnt, W = outfit.</summary>
        static readonly string[] GroupNames = { "Skin0", "Skin7", "Skin8", "Skin0B", "Skin7B", "Skin8B", "SkinW", "SkinW7" };
        /// <summary>Shows the group for the equipped skin, falling back to the unburnt group and then to Skin0.</summary>
        public static void Wear(Transform rig, int skin, bool burnt = false, int outfit = 0)
        {
            if (!rig) return;
            // Any skin number other than 7 or 8 uses the base group.
            int src = skin == 8 ? 8 : skin == 7 ? 7 : 0;
            // Falls back step by step. For example, skin 7 burnt looks for Skin7B, then Skin7,
            // then Skin0.
            string want = "Skin" + src + (burnt ? "B" : "");
            if (!rig.Find(want)) want = "Skin" + src;
            if (!rig.Find(want)) want = "Skin0";
            // the outfit swap: worn only unburnt and not with the 8th skin
            if (outfit == 1 && !burnt && src != 8)
            {
                string w = src == 7 ? "SkinW7" : "SkinW";
                if (rig.Find(w)) want = w;
            }
            // Exactly one named group ends up active. SetActive is called only when a group's
            // state actually changes.
            foreach (var n in GroupNames)
            {
                var t = rig.Find(n);
                if (t && t.gameObject.activeSelf != (n == want)) t.gameObject.SetActive(n == want);
            }
        }
        /// <summary>Burnt body group: the host's meshes except the _body_ ones, plus the burnt model's. A null ragTexture
        /// keeps the burnt model's own rag.</summary>
        static void BuildBurnt(GameObject root, Transform[] bones, string name, IEnumerable<MeshData> hostMeshes, string bodyTexture, string ragTexture = null)
        {
            // Without the burnt model there is no burnt group, and Wear falls back to the unburnt
            // one.
            if (!Media.HasModel("GB")) return;
            var group = new GameObject(name); group.transform.SetParent(root.transform, false);
            // The host's non-body meshes are built a second time into this group, so the burnt
            // group can show on its own while the host group is hidden.
            foreach (var m in hostMeshes) if (m.name == null || !m.name.Contains("_body_")) BuildMesh(m, group.transform, bones, root.transform);
            foreach (var m in Media.Model("GB").meshes)
                BuildMesh(new MeshData { name = m.name + "_" + name, texture = m.texture != null && m.texture.Contains("5guvbody2_0") ? bodyTexture : m.texture != null && m.texture.Contains("5guvrag2_0") && ragTexture != null ? ragTexture : m.texture,
                    color = m.color, v = m.v, n = m.n, uv = m.uv, bw = m.bw, bi = m.bi, tri = m.tri }, group.transform, bones, root.transform);
            // Starts hidden. Wear is what shows it.
            group.SetActive(false);
        }

        /// <summary>
        /// Matches by substring, and a null texture is never a flame card. The same test picks the
        /// hair treatment in Mat, CheckRamp and ApplyTint.
        /// </summary>
        static bool IsFlameCard(string texture) => texture != null && (texture.Contains("5guvfire") || texture.Contains("5guvbrow") || texture.Contains("hairwhite"));

        public static GameObject Instantiate(Transform parent)
        {
            // The first call builds the template. It is deactivated and kept across scene loads,
            // so later calls only clone it.
            if (!templates.TryGetValue(Family, out var t))
            {
                t = Make(Family); t.SetActive(false);
                Object.DontDestroyOnLoad(t);
                templates[Family] = t;
            }
            // The clone keeps the template's inactive state. Unlike Creature, nothing here
            // activates it.
            var rig = Object.Instantiate(t, parent, false);
            rig.name = "MightGuyRig_" + Family;
            return rig;
        }

        static Material clay;
        public static Color ClayColor = new Color(0.86f, 0.82f, 0.72f);

        /// <summary>Muted flat material: one clay texture in ClayColor, low specular and smoothness,
        /// and _RampInfo zero.</summary>
        public static Material Clay
        {
            get
            {
                // Built once from ClayColor. Changing ClayColor afterwards does not affect the
                // cached material.
                if (clay) return clay;
                clay = MakeClay(ClayColor);
                return clay;
            }
        }

        /// <summary>a warmer step of the same clay</summary>
        static Material clayWarm;
        public static Material ClayWarm { get { if (!clayWarm) clayWarm = MakeClay(new Color(0.90f, 0.80f, 0.62f)); return clayWarm; } }

        static Material MakeClay(Color c)
        {
            // Uses the game's deferred shader, and Unity's Standard shader if that is not found.
            // Every property below is set only if the chosen shader has it.
            var m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.color = c;
            // Culling off draws both sides of each face.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.08f);
            if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", 3f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.10f);
            m.mainTexture = ClayTex;
            if (m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", 0f);
            return m;
        }

        static Texture2D clayTex;

        /// <summary>Clay's surface: near-white with a soft low-frequency grain and no dark pixels.
        /// Three seeded random grids (4/16/64 cells), smoothly interpolated and weighted,
        /// tileable at the edges.</summary>
        static Texture2D ClayTex
        {
            get
            {
                if (clayTex) return clayTex;
                var t = clayTex = new Texture2D(256, 256, TextureFormat.RGBA32, mipChain: true)
                    { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                var px = new Color[256 * 256];
                // A fixed seed gives the same grain on every run.
                var rng = new System.Random(23);
                // Fills an (n+1) by (n+1) grid with random values, then copies the first row and
                // column onto the last ones so the noise wraps and the texture tiles.
                float[,] Grid(int n) { var g = new float[n + 1, n + 1]; for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) g[i, j] = (float)rng.NextDouble(); for (int i = 0; i <= n; i++) { g[i, n] = g[i, 0]; g[n, i] = g[0, i]; } return g; }
                // Samples one grid at (u, v) by blending the four corners of the cell, eased with
                // SmoothStep. The cell index is capped at n-1 so i+1 stays inside the grid.
                float S(float[,] g, int n, float u, float v)
                {
                    float fu = u * n, fv = v * n;
                    int i = Mathf.Min(n - 1, (int)fu), j = Mathf.Min(n - 1, (int)fv);
                    float tu = Mathf.SmoothStep(0f, 1f, fu - i), tv = Mathf.SmoothStep(0f, 1f, fv - j);
                    return Mathf.Lerp(Mathf.Lerp(g[i, j], g[i + 1, j], tu), Mathf.Lerp(g[i, j + 1], g[i + 1, j + 1], tu), tv);
                }
                var g0 = Grid(4); var g1 = Grid(16); var g2 = Grid(64);
                for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f, v = y / 256f;
                    // The weights add up to 1, so a stays in 0..1 and w in 0.8..1. For example, a
                    // of 0.5 gives w 0.9 and the colour (0.9, 0.891, 0.873), slightly warm.
                    float a = S(g0, 4, u, v) * 0.5f + S(g1, 16, u, v) * 0.3f + S(g2, 64, u, v) * 0.2f;
                    float w = 0.8f + 0.2f * a;
                    px[y * 256 + x] = new Color(w, w * 0.99f, w * 0.97f);
                }
                // Apply(true) also builds the mip chain that the trilinear filter uses.
                t.SetPixels(px); t.Apply(true);
                return t;
            }
        }

        /// <summary>
        /// A creature model skinned and built the same way as the star, with every renderer in clay;
        /// its clips are built when the model has any.
        /// </summary>
        public static GameObject Creature(string family, Transform parent, float scale)
        {
            // Returns null when the family has no model. Everything else is cached under "C_" plus
            // the family.
            if (!Media.HasModel(family)) return null;
            if (!templates.TryGetValue("C_" + family, out var t))
            {
                var data = Media.Model(family);
                t = new GameObject("MightGuyClay_" + family);
                var anim = t.AddComponent<Animation>();
                anim.cullingType = AnimationCullingType.AlwaysAnimate;
                var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
                // Bones are built the same way as in Make: parent index -1 hangs the bone on the
                // root, and the rest pose is taken from the data.
                for (int i = 0; i < bones.Length; i++) { var b = data.bones[i]; bones[i].SetParent(b.parent < 0 ? t.transform : bones[b.parent], false); bones[i].localPosition = V(b.rest.p); bones[i].localRotation = Q(b.rest.q); bones[i].localScale = V(b.rest.s); }
                foreach (var m in data.meshes) BuildMesh(m, t.transform, bones, t.transform);
                // BuildMesh still assigns and caches the texture material. This line replaces it
                // with clay on every renderer and turns shadow casting on.
                foreach (var s in t.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { s.sharedMaterial = Clay; s.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; }
                if (data.clips != null && data.clips.Length > 0) BuildClips(data, anim, bones);
                t.SetActive(false);
                Object.DontDestroyOnLoad(t);
                templates["C_" + family] = t;
            }
            var rig = Object.Instantiate(t, parent, false);
            rig.name = "MightGuyClay_" + family;
            // Uniform scale on the clone only. The template stays at 1.
            rig.transform.localScale = Vector3.one * scale;
            // Templates are stored inactive, so the clone is activated here.
            rig.SetActive(true);
            return rig;
        }

        static GameObject Make(string family)
        {
            var data = Media.Model(family);
            var root = new GameObject("MightGuyRig_" + family);
            var anim = root.AddComponent<Animation>();
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            // All transforms are created before any is parented, so a bone may list a parent whose
            // index comes after its own.
            var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                var b = data.bones[i];
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p);
                bones[i].localRotation = Q(b.rest.q);
                bones[i].localScale = V(b.rest.s);
            }
            // The base skin group, left active. The other groups are built hidden.
            var skin = new GameObject("Skin0");
            skin.transform.SetParent(root.transform, false);
            foreach (var m in data.meshes) BuildMesh(m, skin.transform, bones, root.transform);
            // Earned skins: each model is dumped into the same bone space, so it is built onto the same bones.
            var groups = new Dictionary<string, List<MeshData>>() { [Family] = data.meshes.ToList() };
            // Each id becomes the group name without its first letter, for example "G7" to "Skin7"
            // and "GW7" to "SkinW7", matching GroupNames.
            foreach (var (id, model) in new[] { ("G7", "G7"), ("G8", "G8"), ("GW", "GW"), ("GW7", "GW7") })
                if (Media.HasModel(model))
                {
                    var group = new GameObject("Skin" + id.Substring(1)); group.transform.SetParent(root.transform, false);
                    // the G8's hair card is either swapped for HairTexture or replaced by the base model's hair
                    var modelMeshes = new List<MeshData>();
                    foreach (var m in Media.Model(model).meshes)
                    {
                        var md = m;
                        // Applies only to the eighth skin's hair card, and reads EighthNormalHair
                        // and HairTexture once, while the template is built.
                        if (model == "G8" && md.name != null && md.name.Contains("kami01"))
                        {
                            if (EighthNormalHair) continue;
                            // The card gets HairTexture only when it is set, the card is a flame
                            // texture and Media can load the replacement. Otherwise it keeps its
                            // own texture.
                            if (!string.IsNullOrEmpty(HairTexture) && m.texture != null && m.texture.Contains("5guvfire")
                                && Media.Texture(HairTexture))
                                md = new MeshData { name = m.name, texture = HairTexture, color = m.color, v = m.v, n = m.n, uv = m.uv,
                                    bw = m.bw, bi = m.bi, tri = m.tri };
                        }
                        modelMeshes.Add(md);
                    }
                    // Under EighthNormalHair the base model's "_kami_" meshes take the place of
                    // the skipped card.
                    if (model == "G8" && EighthNormalHair)
                        foreach (var m in data.meshes) if (m.name != null && m.name.Contains("_kami_")) modelMeshes.Add(m);
                    foreach (var m in modelMeshes) BuildMesh(m, group.transform, bones, root.transform);
                    groups[id] = modelMeshes;
                    group.SetActive(false);
                }
            // The base burnt group always tries to build, and the seventh and eighth burnt groups
            // only when their unburnt skins exist. The eighth passes no rag texture, so it keeps
            // the burnt model's own rag.
            BuildBurnt(root, bones, "Skin0B", groups[Family], "Storm_5guvbody2_base.png", "Storm_5guvrag2_g2.png");
            if (groups.ContainsKey("G7")) BuildBurnt(root, bones, "Skin7B", groups["G7"], "Storm_5guvbody2_sev.png", "Storm_5guvrag2_g2.png");
            if (groups.ContainsKey("G8")) BuildBurnt(root, bones, "Skin8B", groups["G8"], "Storm_5guvbody2_0.png");
            BuildClips(data, anim, bones);
            // Runs after every group exists, so outlines are added to the face meshes of hidden
            // skins as well.
            HullOutline.Add(root, "_kao_0", HullOutline.FaceWidth);
            HullOutline.Add(root, "_kao_1", HullOutline.FaceWidth);
            return root;
        }

        static void BuildClips(ModelData data, Animation anim, Transform[] bones)
        {
            // Builds each bone's path from the root, for example "hips/spine/chest". Top bones are
            // direct children of the root that holds the Animation, so these paths resolve against
            // it.
            var paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string path = data.bones[i].name;
                for (int p = data.bones[i].parent; p >= 0; p = data.bones[p].parent) path = data.bones[p].name + "/" + path;
                paths[i] = path;
            }
            foreach (var c in data.clips)
            {
                // The clip named "dow0" loops whatever its own flag says. Other non-looping clips
                // hold their last frame.
                bool loop = c.loop || c.name == "dow0";
                var clip = new AnimationClip { legacy = true, frameRate = 30f, wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever };
                // Frames are spaced evenly over the duration. For example, 31 frames over 1 s give
                // a step of 1/30. A single frame falls back to 1/30.
                float step = c.frames.Length > 1 ? c.duration / (c.frames.Length - 1) : 1f / 30f;
                for (int ji = 0; ji < bones.Length; ji++)
                    for (int comp = 0; comp < 10; comp++)
                    {
                        var kf = new Keyframe[c.frames.Length];
                        bool constant = true; float first = 0f;
                        for (int fi = 0; fi < kf.Length; fi++)
                        {
                            var p = c.frames[fi].bones[ji];
                            // Each bone pose in a frame supplies p, q and s arrays with at least
                            // 3, 4 and 3 values.
                            float v = comp < 3 ? p.p[comp] : comp < 7 ? p.q[comp - 3] : p.s[comp - 7];
                            kf[fi] = new Keyframe(fi * step, v);
                            if (fi == 0) first = v; else if (v != first) constant = false;
                        }
                        // A curve that never changes is cut to two keys at 0 and at the duration.
                        // Curves with one or two keys are kept as they are.
                        if (constant && kf.Length > 2) kf = new[] { kf[0], new Keyframe(c.duration, first) };
                        for (int fi = 0; fi < kf.Length; fi++)
                        {
                            // Tangents are straight-line slopes to the neighbouring keys, so the
                            // curve interpolates linearly. For example, values 0 and 0.3 one step
                            // of 1/30 apart give slope 9. The 1e-4 floor avoids dividing by a zero
                            // gap, and the open ends get 0.
                            kf[fi].inTangent = fi > 0 ? (kf[fi].value - kf[fi - 1].value) / Mathf.Max(1e-4f, kf[fi].time - kf[fi - 1].time) : 0f;
                            kf[fi].outTangent = fi + 1 < kf.Length ? (kf[fi + 1].value - kf[fi].value) / Mathf.Max(1e-4f, kf[fi + 1].time - kf[fi].time) : 0f;
                        }
                        string prop = comp < 3 ? "localPosition." + "xyz"[comp] : comp < 7 ? "localRotation." + "xyzw"[comp - 3] : "localScale." + "xyz"[comp - 7];
                        clip.SetCurve(paths[ji], typeof(Transform), prop, new AnimationCurve(kf));
                    }
                // Flips quaternion key signs where needed so rotations take the short way between
                // keys.
                clip.EnsureQuaternionContinuity();
                anim.AddClip(clip, c.name);
            }
        }

        /// <summary>
        /// Unpacks the data's float arrays. Q expects x, y, z, w order.
        /// </summary>
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        /// <summary>Materials cached by texture name.</summary>
        public static Material Mat(string texture)
        {
            // Null and empty texture names share one cache entry under "".
            string key = texture ?? "";
            if (materials.TryGetValue(key, out var m)) return m;
            m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            // eye cards stay white
            bool eye = texture != null && texture.Contains("eye");
            m.color = eye ? Color.white : Tint;
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);   // armour meshes aren't closed volumes
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", eye ? 0.2f : 0.06f);
            var tex = Media.Texture(texture);
            if (tex) m.mainTexture = tex;
            // The first material whose shader has _RampInfo records the shader default, once.
            // CheckRamp falls back to it when Ramp is below 0.
            if (DefaultRamp < -1f && m.HasProperty("_RampInfo")) { DefaultRamp = m.GetFloat("_RampInfo"); Plugin.Log.LogInfo("MIGHTGUY_LOOK shader default _RampInfo=" + DefaultRamp + " using " + Ramp); }
            if (Ramp >= 0f && m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", Ramp);
            bool sevFlush = texture != null && texture.Contains("5guvbody2_sev");
            // Flush rim materials are "2guv" textures and the seventh skin's body texture. Eye
            // cards never get the rim.
            bool flushed = (texture != null && texture.Contains("2guv")) || sevFlush;
            if (flushed && !eye && m.HasProperty("_FresnelBoost"))
                // a red ring at grazing angles, limited by the body's flush mask
                {
                    m.EnableKeyword("FRESNEL_EMISSION");
                    if (m.HasProperty("_FEON")) m.SetFloat("_FEON", 1f);
                    if (m.HasProperty("_FresnelRamp")) m.SetTexture("_FresnelRamp", FlushRamp);
                    if (m.HasProperty("_FresnelPower")) m.SetFloat("_FresnelPower", SeventhRimPower);
                    m.SetFloat("_FresnelBoost", SeventhRim);
                    if (m.HasProperty("_FresnelMask"))
                    {
                        // The seventh skin's body uses a skin mask and the others use the flush
                        // mask. If the mask cannot be loaded, a black texture goes in instead.
                        var mask = Media.Texture(sevFlush ? "Storm_5guvbody2_skinmask.png" : "Storm_2guvbody_flushmask.png");
                        m.SetTexture("_FresnelMask", mask ? mask : Texture2D.blackTexture);
                    }
                }
            // Flame cards override the tint with HairColor and are drawn as alpha cutouts at
            // HairCutoff, with emission and no specular.
            if (IsFlameCard(texture))
            {
                m.color = HairColor;
                if (m.HasProperty("_EnableCutout")) m.SetFloat("_EnableCutout", 1f);
                m.EnableKeyword("CUTOUT");
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", HairCutoff);
                // _EmPower is written only when the shader also has _EmColor.
                if (m.HasProperty("_EmColor")) { m.SetColor("_EmColor", HairColor); m.SetFloat("_EmPower", HairEmission); }
                if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0f);
                if (HairRamp >= 0f && m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", HairRamp);
            }
            // Every later call with this texture returns this same material, including calls from
            // other rigs.
            return materials[key] = m;
        }

        /// <summary>64x4 red ramp for _FresnelRamp: black at the cold end, warm red at the hot end.</summary>
        static Texture2D FlushRamp
        {
            get
            {
                // Same shape as RimRamp but ending in a fixed warm red. Built once.
                if (flushRamp) return flushRamp;
                var r = flushRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[64 * 4];
                for (int y = 0; y < 4; y++) for (int x = 0; x < 64; x++)
                {
                    float t = x / 63f;
                    px[y * 64 + x] = Color.Lerp(Color.black, new Color(1f, 0.42f, 0.32f), t * t);
                }
                r.SetPixels(px); r.Apply();
                return r;
            }
        }

        /// <summary>One mesh of a dumped model as an unskinned mesh, with its material.</summary>
        public static Mesh PropMesh(string model, int index, out Material mat)
        {
            var data = Media.Model(model);
            // Out-of-range indices are clamped. For example, index 9 on a four-mesh model gives
            // mesh 3, and -1 gives mesh 0.
            var md = data.meshes[Mathf.Clamp(index, 0, data.meshes.Length - 1)];
            // Positions and normals are flat arrays of 3 floats per vertex, and UVs of 2.
            int n = md.v.Length / 3;
            var m = new Mesh { name = "MightGuy_" + md.name };
            var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector3(md.v[i * 3], md.v[i * 3 + 1], md.v[i * 3 + 2]);
                nm[i] = new Vector3(md.n[i * 3], md.n[i * 3 + 1], md.n[i * 3 + 2]);
                uv[i] = new Vector2(md.uv[i * 2], md.uv[i * 2 + 1]);
            }
            // There are no bone weights, so the mesh stays static. It shares Mat's cached
            // material.
            m.vertices = v; m.normals = nm; m.uv = uv; m.triangles = md.tri;
            m.RecalculateBounds();
            mat = Mat(md.texture);
            return m;
        }

        static void BuildMesh(MeshData d, Transform parent, Transform[] bones, Transform root)
        {
            var go = new GameObject(d.name);
            go.transform.SetParent(parent, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            // The 32-bit index format is set before the triangles are assigned, so meshes over
            // 65535 vertices still index correctly.
            var mesh = new Mesh { name = "MightGuy_" + d.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            int n = d.v.Length / 3;
            var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n]; var w = new BoneWeight[n];
            bool eyeCard = d.name != null && (d.name.Contains("eye_l_") || d.name.Contains("eye_r_"));
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector3(d.v[i * 3], d.v[i * 3 + 1], d.v[i * 3 + 2]);
                nm[i] = new Vector3(d.n[i * 3], d.n[i * 3 + 1], d.n[i * 3 + 2]);
                uv[i] = new Vector2(d.uv[i * 2], d.uv[i * 2 + 1]);
                if (eyeCard && PupilScale != 1f)
                    uv[i] = IrisCentre + (uv[i] - IrisCentre) * PupilScale;
                // Four bone indices and weights per vertex. Each index points into the bones array
                // passed in.
                w[i] = new BoneWeight
                {
                    boneIndex0 = d.bi[i * 4], boneIndex1 = d.bi[i * 4 + 1], boneIndex2 = d.bi[i * 4 + 2], boneIndex3 = d.bi[i * 4 + 3],
                    weight0 = d.bw[i * 4], weight1 = d.bw[i * 4 + 1], weight2 = d.bw[i * 4 + 2], weight3 = d.bw[i * 4 + 3],
                };
            }
            mesh.vertices = v; mesh.normals = nm; mesh.uv = uv; mesh.triangles = d.tri; mesh.boneWeights = w;
            // bind poses taken from the bones' rest transforms relative to the root
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            // All meshes share the same bone array, which is what lets skin groups swap on one
            // skeleton.
            smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0];
            smr.updateWhenOffscreen = true;
            // A fixed 6 m box centred 1 m above the root.
            smr.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);
            // Materials come from the shared texture cache.
            smr.sharedMaterial = Mat(d.texture);
        }
    }

    /// <summary>
    /// Inverted-hull outlines. For each skinned mesh under a rig whose name holds the given part, a
    /// copy pushed out along its normals with its faces turned inward is drawn black on the same
    /// bones, so only a thin rim shows around the part. Each is named "&lt;name&gt;_outline" (the
    /// ghosts skip those) and sits beside its mesh, so it comes and goes with its skin group.
    /// </summary>
    public static class HullOutline
    {
        /// <summary>Outline width (m) of the face meshes.</summary>
        public static float FaceWidth = 0.004f;
        /// <summary>
        /// Built once by Mat and shared by every outline.
        /// </summary>
        static Material mat;

        public static void Add(GameObject root, string meshNameContains, float width)
        {
            // With an empty match string nothing is outlined and nothing is logged.
            if (!root || string.IsNullOrEmpty(meshNameContains)) return;
            int added = 0;
            // Inactive skin groups count too. The list is taken before any outline is made, so an
            // outline is never outlined again.
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!smr || !smr.sharedMesh || smr.name == null || !smr.name.Contains(meshNameContains) || smr.name.EndsWith("_outline")) continue;
                // A part that already has its outline gets no second one.
                var parent = smr.transform.parent;
                if (parent && parent.Find(smr.name + "_outline")) continue;
                // A bad mesh costs only its own outline, never the rig.
                try { if (Build(smr, width)) added++; }
                catch (System.Exception e) { Plugin.Log.LogWarning("MIGHTGUY_OUTLINE " + smr.name + " " + e.Message); }
            }
            // Logs how many outlines this call built.
            Plugin.Log.LogInfo("MIGHTGUY_OUTLINE " + meshNameContains + " added=" + added + " width=" + width);
        }

        static bool Build(SkinnedMeshRenderer smr, float width)
        {
            var src = smr.sharedMesh;
            var v = src.vertices; var n = src.normals; var t = src.triangles;
            // A mesh with no vertices or no full triangle gets no outline, and the call returns
            // false.
            if (v == null || v.Length == 0 || t == null || t.Length < 3) return false;
            // Without a normal per vertex the hull keeps the mesh's size; facing inward, it stays
            // unseen.
            bool haveNormals = n != null && n.Length == v.Length;
            var pushed = new Vector3[v.Length];
            // Each vertex moves out along its normal. For example, (0, 1, 0) with normal (0, 0, 1)
            // at width 0.004 becomes (0, 1, 0.004).
            for (int i = 0; i < v.Length; i++) pushed[i] = haveNormals ? v[i] + n[i] * width : v[i];
            // Swapping the last two indices of each triangle turns its face inward. A stray index
            // past the last whole triangle is dropped.
            var tri = new int[t.Length - t.Length % 3];
            for (int i = 0; i < tri.Length; i += 3) { tri[i] = t[i]; tri[i + 1] = t[i + 2]; tri[i + 2] = t[i + 1]; }
            // The index format is set before the triangles are assigned, as in BuildMesh.
            var mesh = new Mesh { name = src.name + "_outline", indexFormat = src.indexFormat };
            mesh.vertices = pushed; mesh.triangles = tri;
            // Reuses the source's skin weights and bind poses, so the hull deforms with the same
            // bones as its part.
            mesh.boneWeights = src.boneWeights; mesh.bindposes = src.bindposes;
            mesh.RecalculateBounds();
            var go = new GameObject(smr.name + "_outline");
            // Placed as a sibling with the same local transform, so it lives in the same skin
            // group as its part.
            go.transform.SetParent(smr.transform.parent, false);
            go.transform.localPosition = smr.transform.localPosition;
            go.transform.localRotation = smr.transform.localRotation;
            go.transform.localScale = smr.transform.localScale;
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = mesh; r.bones = smr.bones; r.rootBone = smr.rootBone;
            r.updateWhenOffscreen = smr.updateWhenOffscreen; r.localBounds = smr.localBounds;
            r.sharedMaterial = Mat;
            // The hull neither casts nor receives shadows, so it adds no dark shapes beyond its
            // rim.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return true;
        }

        /// <summary>
        /// Flat black in the rig's shader, shared by every outline.
        /// </summary>
        static Material Mat
        {
            get
            {
                if (mat) return mat;
                mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                mat.color = Color.black;
                // 2 culls back faces. The hull's faces point inward, so only its rim around the
                // part is left.
                if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 2);
                // No specular, so the rim stays flat black.
                if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0f);
                return mat;
            }
        }
    }
}
