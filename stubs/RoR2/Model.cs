// Stand-in for the game's RoR2 and EntityStates: Model. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>A body's model: its renderers and item display rules (rendering data only).</summary>
    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos;
        public ItemDisplayRuleSet itemDisplayRuleSet;

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    /// <summary>Named transforms of a model.</summary>
    public class ChildLocator : MonoBehaviour
    {
        public NameTransformPair[] transformPairs;

        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }
    [Serializable]
    public struct ItemDisplayRule
    {
    }
    /// <summary>
    /// Per-item display rules. There are no items here, so the runtime groups (which the plug-in
    /// reaches by reflection) are empty.
    /// </summary>
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public DisplayRuleGroup[] runtimeItemRuleGroups = Array.Empty<DisplayRuleGroup>();
        public DisplayRuleGroup[] runtimeEquipmentRuleGroups = Array.Empty<DisplayRuleGroup>();
        public DisplayRuleGroup[] runtimeKeyItemRuleGroups = Array.Empty<DisplayRuleGroup>();
    }

    /// <summary>Where a body's model is: modelTransform, under modelParentTransform.</summary>
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelParentTransform;
        [SerializeField] Transform _modelTransform;
        public Transform modelTransform
        {
            get => _modelTransform;
            set => _modelTransform = value;
        }
    }

    /// <summary>How the character select panel frames the model (data only).</summary>
    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform;
        public Transform cameraPositionTransform;
        public Quaternion modelRotation;
        public float minDistance;
        public float maxDistance;
    }

    /// <summary>The model's skins; a body's model wears its body's skinIndex from the start.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex = -1;

        void Start()
        {
            var model = GetComponent<CharacterModel>();
            if (!model || !model.body) return;
            // Looks only: a failure is reported and the body goes on.
            Engine.Guard(() => ApplySkin((int)model.body.skinIndex), "RoR2", "ModelSkinController");
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    /// <summary>
    /// A skin: renderer materials, object activations and mesh swaps for a model. Its references
    /// point into rootObject's hierarchy; applied to another model (a copy of it), each is found
    /// there by its path under rootObject.
    /// </summary>
    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins;
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }
        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }
        [Serializable]
        public struct MinionSkinReplacement
        {
        }
        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        /// <summary>Base skins first, then this one's renderer infos, activations and meshes.</summary>
        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            if (baseSkins != null)
                foreach (var b in baseSkins)
                    if (b && b != this) b.Apply(modelObject);

            var characterModel = modelObject.GetComponent<CharacterModel>();
            if (rendererInfos != null && rendererInfos.Length > 0)
            {
                var infos = new List<CharacterModel.RendererInfo>();
                foreach (var info in rendererInfos)
                {
                    var r = Resolve<Renderer>(info.renderer ? info.renderer.transform : null, modelObject);
                    if (!r) continue;
                    var copy = info;
                    copy.renderer = r;
                    r.sharedMaterial = info.defaultMaterial;
                    r.shadowCastingMode = info.defaultShadowCastingMode;
                    infos.Add(copy);
                }
                if (characterModel) characterModel.baseRendererInfos = infos.ToArray();
            }
            if (gameObjectActivations != null)
                foreach (var a in gameObjectActivations)
                {
                    var t = ResolveTransform(a.gameObject ? a.gameObject.transform : null, modelObject);
                    if (t) t.gameObject.SetActive(a.shouldActivate);
                }
            if (meshReplacements != null)
                foreach (var m in meshReplacements)
                {
                    var t = ResolveTransform(m.renderer ? m.renderer.transform : null, modelObject);
                    if (!t) continue;
                    var skinned = t.GetComponent<SkinnedMeshRenderer>();
                    if (skinned) { skinned.sharedMesh = m.mesh; continue; }
                    var filter = t.GetComponent<MeshFilter>();
                    if (filter) filter.sharedMesh = m.mesh;
                }
        }

        T Resolve<T>(Transform t, GameObject modelObject) where T : Component
        {
            var found = ResolveTransform(t, modelObject);
            return found ? found.GetComponent<T>() : null;
        }

        /// <summary>
        /// t itself when it lies under modelObject, else the transform at t's path under
        /// rootObject found under modelObject (null when there is none).
        /// </summary>
        Transform ResolveTransform(Transform t, GameObject modelObject)
        {
            if (!t) return null;
            var model = modelObject.transform;
            if (t.IsChildOf(model)) return t;
            if (!rootObject || !t.IsChildOf(rootObject.transform)) return null;
            var root = rootObject.transform;
            string path = null;
            for (var p = t; p != root; p = p.parent) path = path == null ? p.name : p.name + "/" + path;
            return path == null ? model : model.Find(path);
        }
    }

    public enum SkinIndex
    {
    }
}
