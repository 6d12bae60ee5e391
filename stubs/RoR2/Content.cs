// Stand-in for the game's RoR2 and EntityStates: Content. Plain own code written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Skills;
using EntityStates;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1,
    }
    /// <summary>An effect prefab as the effect catalog holds it.</summary>
    public class EffectDef
    {
        public EffectDef(GameObject prefab) { this.prefab = prefab; }

        public GameObject prefab { get; set; }
    }

    public enum BodyIndex
    {
        None = -1,
    }
    /// <summary>The body prefabs of the loaded content, indexed in load order.</summary>
    public static class BodyCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly Dictionary<string, BodyIndex> byName = new Dictionary<string, BodyIndex>();

        internal static void SetBodyPrefabs(IEnumerable<GameObject> bodies)
        {
            prefabs.Clear();
            byName.Clear();
            foreach (var b in bodies)
            {
                if (!b || byName.ContainsKey(b.name)) continue;
                byName[b.name] = (BodyIndex)prefabs.Count;
                prefabs.Add(b);
            }
        }

        /// <summary>The index of a body prefab, or of a live copy of one (named "prefab(Clone)").</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int i = prefabs.IndexOf(bodyObject);
            if (i >= 0) return (BodyIndex)i;
            return FindBodyIndex(bodyObject.name);
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            if (bodyName == null) return BodyIndex.None;
            if (bodyName.EndsWith("(Clone)")) bodyName = bodyName.Substring(0, bodyName.Length - "(Clone)".Length);
            return byName.TryGetValue(bodyName, out var i) ? i : BodyIndex.None;
        }
    }

    /// <summary>The buff defs of the loaded content; each def's buffIndex is its place here.</summary>
    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();

        public static int buffCount => defs.Count;

        internal static void SetBuffDefs(IEnumerable<BuffDef> buffDefs)
        {
            foreach (var d in defs) if (d) d.buffIndex = BuffIndex.None;
            defs.Clear();
            foreach (var d in buffDefs)
            {
                if (!d || defs.Contains(d)) continue;
                d.buffIndex = (BuffIndex)defs.Count;
                defs.Add(d);
            }
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < defs.Count ? defs[i] : null;
        }
    }

    public enum SurvivorIndex
    {
        None = -1,
    }
    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new List<SurvivorDef>();

        internal static void SetSurvivorDefs(IEnumerable<SurvivorDef> survivorDefs)
        {
            defs.Clear();
            foreach (var d in survivorDefs) if (d && !defs.Contains(d)) defs.Add(d);
        }

        /// <summary>By the def's cachedName.</summary>
        public static SurvivorIndex FindSurvivorIndex(string survivorName)
        {
            for (int i = 0; i < defs.Count; i++)
                if (defs[i].cachedName == survivorName) return (SurvivorIndex)i;
            return SurvivorIndex.None;
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex)
        {
            int i = (int)survivorIndex;
            return i >= 0 && i < defs.Count ? defs[i] : null;
        }
    }

    /// <summary>The effect prefabs EffectManager may spawn; an effect's index is its def's place here.</summary>
    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();

        internal static void SetEffectDefs(IEnumerable<EffectDef> effectDefs)
        {
            defs.Clear();
            foreach (var d in effectDefs)
                if (d != null && d.prefab && !defs.Contains(d)) defs.Add(d);
        }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (!effectPrefab) return EffectIndex.Invalid;
            for (int i = 0; i < defs.Count; i++)
                if (defs[i].prefab == effectPrefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
    }

    /// <summary>Set on an effect's instance before its components wake: the spawn's data.</summary>
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color;
        public Vector3 start;
        public float genericFloat;
        public uint genericUInt;
        GameObject networkedObject;

        /// <summary>
        /// The object itself is held here, while the game keeps the object's network instance id
        /// and looks the object up again when the reference is resolved.
        /// </summary>
        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }
    public static class EffectManager
    {
        /// <summary>Stand-in only: each spawned effect, for the host to print.</summary>
        public static event Action<GameObject> Spawned;

        /// <summary>
        /// A live copy of a registered effect prefab at effectData's origin and rotation; its
        /// EffectComponent holds a copy of effectData before anything on it wakes. Prefabs missing
        /// from the effect catalog are refused with a warning, as in the game. One process holds
        /// everybody, so transmit changes nothing.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            if (EffectCatalog.FindEffectIndexFromPrefab(effectPrefab) == EffectIndex.Invalid)
            {
                Console.WriteLine("[Warning:RoR2] EffectManager.SpawnEffect: " + effectPrefab.name + " is not a registered effect");
                return;
            }
            Engine.Spawn(effectPrefab, effectData.origin, effectData.rotation, go =>
            {
                var ec = go.GetComponent<EffectComponent>();
                if (ec) ec.effectData = effectData.Clone();
            });
            Spawned?.Invoke(effectPrefab);
        }
    }

    /// <summary>
    /// The game's resources the plug-in clones, built in code as dormant prefab assets and cached.
    /// </summary>
    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (path == null) return null;
            if (!cache.TryGetValue(path, out var obj) || !obj)
            {
                obj = Build(path);
                if (obj) cache[path] = obj;
            }
            return obj as T;
        }

        static Object Build(string path)
        {
            switch (path)
            {
                case "Prefabs/CharacterBodies/CommandoBody": return StockPrefabs.CommandoBody();
                case "Prefabs/CharacterDisplays/CommandoDisplay": return StockPrefabs.CommandoDisplay();
                case "Prefabs/CharacterMasters/MercMonsterMaster": return StockPrefabs.MercMonsterMaster();
                // Only these three paths are built, and every other path gives null in this stub,
                // unlike the game, which loads any of its legacy resource paths from its own
                // assets.
                default: return null;
            }
        }
    }

    /// <summary>Builds the game's stock prefabs (the pieces the plug-in reads of them).</summary>
    static class StockPrefabs
    {
        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // Parented first, so its components are added under the dormant prefab and stay asleep.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static GameObject CommandoBody()
        {
            var root = Engine.Prefab("CommandoBody");
            root.layer = LayerIndex.playerBody.intVal;

            var body = root.AddComponent<CharacterBody>();
            body.baseMaxHealth = 100f; body.levelMaxHealth = 20f;
            body.baseRegen = 1f; body.levelRegen = 0.1f;
            body.baseDamage = 10f; body.levelDamage = 2f;
            body.baseArmor = 0f; body.baseAttackSpeed = 1f; body.baseCrit = 0f;
            body.baseMoveSpeed = 6f; body.sprintingSpeedMultiplier = 1.5f;
            body.baseAcceleration = 60f; body.baseJumpPower = 14f; body.baseJumpCount = 1;
            body.hullClassification = HullClassification.Human;

            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.center = Vector3.zero; capsule.radius = 0.5f; capsule.height = 1.8f; capsule.direction = 1;

            var motor = root.AddComponent<CharacterMotor>();
            motor.mass = 100f; motor.airControl = 0.25f;
            var kcc = root.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            kcc.Capsule = capsule;
            // Bodies stand on the world and on each other, as the game's layer matrix has it.
            kcc.CollidableLayers = LayerIndex.world.mask | LayerIndex.playerBody.mask | LayerIndex.enemyBody.mask;

            var direction = root.AddComponent<CharacterDirection>();
            root.AddComponent<InputBankTest>();
            var health = root.AddComponent<HealthComponent>();
            health.body = body;
            root.AddComponent<TeamComponent>();
            root.AddComponent<NetworkIdentity>();

            var skills = root.AddComponent<SkillLocator>();
            skills.primary = root.AddComponent<GenericSkill>();
            skills.secondary = root.AddComponent<GenericSkill>();
            skills.utility = root.AddComponent<GenericSkill>();
            skills.special = root.AddComponent<GenericSkill>();

            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            root.AddComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));

            var modelBase = Child(root, "ModelBase");
            var model = Child(modelBase, "Model");
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            var childLocator = model.AddComponent<ChildLocator>();
            model.AddComponent<Animator>();

            var hurtBoxObject = Child(model, "HurtBox");
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.center = Vector3.zero; hurtCapsule.radius = 0.5f; hurtCapsule.height = 1.8f; hurtCapsule.direction = 1;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.collider = hurtCapsule;
            hurtBox.isBullseye = true;

            childLocator.transformPairs = Array.Empty<ChildLocator.NameTransformPair>();

            var locator = root.AddComponent<ModelLocator>();
            locator.modelParentTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            direction.targetTransform = modelBase.transform;
            return root;
        }

        public static GameObject CommandoDisplay()
        {
            var root = Engine.Prefab("CommandoDisplay");
            var model = Child(root, "Model");
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            model.AddComponent<Animator>();
            return root;
        }

        public static GameObject MercMonsterMaster()
        {
            var root = Engine.Prefab("MercMonsterMaster");
            root.AddComponent<CharacterMaster>();
            root.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            return root;
        }
    }

    public static class RoR2Application
    {
        /// <summary>Invoked once content has loaded (ContentManager.LoadContent).</summary>
        public static Action onLoad;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string cachedName;
        public string descriptionToken;
        public float desiredSortPosition;
        public string displayNameToken;
        public GameObject displayPrefab;
        public string mainEndingEscapeFailureFlavorToken;
        public string outroFlavorToken;
        public Color primaryColor;
    }

    public class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
}
namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> loaded = new List<ContentPack>();
        /// <summary>The game's own pack and each provider's, as of the last LoadContent.</summary>
        public static ReadOnlyCollection<ContentPack> allLoadedContentPacks => loaded.AsReadOnly();

        /// <summary>
        /// Stand-in only: the game's own pack, then every collected provider's three steps run to
        /// the end (a provider that throws is reported and left out), the catalogs filled from the
        /// packs, then RoR2Application.onLoad.
        /// </summary>
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            Engine.GuardEach(collectContentPackProviders, c => c(p => { if (p != null) providers.Add(p); }),
                "RoR2", "content load (collectContentPackProviders)");

            var alive = new List<IContentPackProvider>();
            foreach (var p in providers)
                if (Guard(p.identifier, () => RunToEnd(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs())))) alive.Add(p);

            loaded.Clear();
            loaded.Add(GamePack());
            var generated = new List<IContentPackProvider>();
            foreach (var p in alive)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                if (!Guard(p.identifier, () => RunToEnd(p.GenerateContentPackAsync(args)))) continue;
                if (args.output.identifier == null) args.output.identifier = p.identifier;
                loaded.Add(args.output);
                generated.Add(p);
            }
            foreach (var p in generated)
                Guard(p.identifier, () => RunToEnd(p.FinalizeAsync(new FinalizeAsyncArgs())));

            var bodies = new List<GameObject>();
            var buffs = new List<BuffDef>();
            var survivors = new List<SurvivorDef>();
            var effects = new List<EffectDef>();
            foreach (var pack in loaded)
            {
                bodies.AddRange(pack.bodyPrefabs);
                buffs.AddRange(pack.buffDefs);
                survivors.AddRange(pack.survivorDefs);
                effects.AddRange(pack.effectDefs);
            }
            BodyCatalog.SetBodyPrefabs(bodies);
            BuffCatalog.SetBuffDefs(buffs);
            SurvivorCatalog.SetSurvivorDefs(survivors);
            EffectCatalog.SetEffectDefs(effects);

            Engine.GuardEach(RoR2Application.onLoad, a => a(), "RoR2", "content load (RoR2Application.onLoad)");
        }

        /// <summary>The game's own content: the stock body and master, and its buffs.</summary>
        static ContentPack GamePack()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.bodyPrefabs.Add(new[] { LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody") });
            pack.masterPrefabs.Add(new[] { LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster") });
            pack.buffDefs.Add(new[] { RoR2Content.Buffs.Nullified });
            pack.entityStateTypes.Add(new[] { typeof(GenericCharacterMain), typeof(GenericCharacterDeath), typeof(Idle) });
            return pack;
        }

        static bool Guard(string who, Action step) => Engine.Guard(step, "RoR2", "content load (" + who + ")");

        /// <summary>Steps a coroutine, and any coroutine it yields, to its end.</summary>
        static void RunToEnd(IEnumerator routine)
        {
            if (routine == null) return;
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) RunToEnd(inner);
        }
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        /// <summary>dest gets src's identifier and a copy of each of its collections.</summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            NamedAssetCollection<GameObject>.Copy(src.bodyPrefabs, dest.bodyPrefabs);
            NamedAssetCollection<GameObject>.Copy(src.masterPrefabs, dest.masterPrefabs);
            NamedAssetCollection<GameObject>.Copy(src.projectilePrefabs, dest.projectilePrefabs);
            NamedAssetCollection<GameObject>.Copy(src.networkedObjectPrefabs, dest.networkedObjectPrefabs);
            NamedAssetCollection<SkillDef>.Copy(src.skillDefs, dest.skillDefs);
            NamedAssetCollection<SkillFamily>.Copy(src.skillFamilies, dest.skillFamilies);
            NamedAssetCollection<SurvivorDef>.Copy(src.survivorDefs, dest.survivorDefs);
            NamedAssetCollection<BuffDef>.Copy(src.buffDefs, dest.buffDefs);
            NamedAssetCollection<EffectDef>.Copy(src.effectDefs, dest.effectDefs);
            NamedAssetCollection<Type>.Copy(src.entityStateTypes, dest.entityStateTypes);
        }
    }

    /// <summary>A pack's list of one kind of asset.</summary>
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        readonly List<TAsset> assets = new List<TAsset>();

        public int Length => assets.Count;

        /// <summary>A missing asset is an error, as in the game.</summary>
        public void Add(TAsset[] newAssets)
        {
            if (newAssets == null) throw new ArgumentNullException(nameof(newAssets));
            foreach (var a in newAssets)
                if (a == null || (a is Object o && !o)) throw new ArgumentException("NamedAssetCollection<" + typeof(TAsset).Name + ">: a null asset");
            assets.AddRange(newAssets);
        }

        public static void Copy(NamedAssetCollection<TAsset> src, NamedAssetCollection<TAsset> dest)
        {
            if (ReferenceEquals(src, dest)) return;
            dest.assets.Clear();
            dest.assets.AddRange(src.assets);
        }

        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }
    public class GetContentPackAsyncArgs
    {
        public ContentPack output;
        public float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }
    public class FinalizeAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
}
