// Stand-in for Unity (UnityEngine): Render. Plain own code written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using RoR2.UI;
using EntityStates;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using KinematicCharacterController;
using Rewired;
using TMPro;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public static Camera.CameraCallback onPostRender;
        public static Camera.CameraCallback onPreCull;
        public delegate void CameraCallback(Camera cam);
    }
    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2,
    }
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => throw new System.NotImplementedException();
    }
    public class Light : Behaviour
    {
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
        public LightType type { get; set; }
    }
    public enum LightShadows
    {
        None = 0,
    }
    public enum LightType
    {
        Point = 2,
    }
    public class Material : Object
    {
        public Material(Shader shader) { }
        public Material(Material source) { }
        public void DisableKeyword(string keyword) => throw new System.NotImplementedException();
        public void EnableKeyword(string keyword) => throw new System.NotImplementedException();
        public float GetFloat(string name) => throw new System.NotImplementedException();
        public bool HasProperty(string name) => throw new System.NotImplementedException();
        public void SetColor(string name, Color value) => throw new System.NotImplementedException();
        public void SetFloat(string name, float value) => throw new System.NotImplementedException();
        public void SetInt(string name, int value) => throw new System.NotImplementedException();
        public void SetTexture(string name, Texture value) => throw new System.NotImplementedException();
        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
    }
    public class MaterialPropertyBlock
    {
        public MaterialPropertyBlock() { }
        public void SetColor(string name, Color value) => throw new System.NotImplementedException();
        public void SetVector(string name, Vector4 value) => throw new System.NotImplementedException();
    }
    public class Mesh : Object
    {
        public Mesh() { }
        public void Clear() => throw new System.NotImplementedException();
        public void MarkDynamic() => throw new System.NotImplementedException();
        public void RecalculateBounds() => throw new System.NotImplementedException();
        public void RecalculateNormals() => throw new System.NotImplementedException();
        public void SetColors(List<Color> inColors) => throw new System.NotImplementedException();
        public void SetTriangles(List<int> triangles, int submesh) => throw new System.NotImplementedException();
        public void SetUVs(int channel, List<Vector2> uvs) => throw new System.NotImplementedException();
        public void SetVertices(List<Vector3> inVertices) => throw new System.NotImplementedException();
        public Matrix4x4[] bindposes { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Bounds bounds { get; set; }
        public Color[] colors { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; }
        public int[] triangles { get; set; }
        public Vector2[] uv { get; set; }
        public Vector3[] vertices { get; set; }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public class MeshRenderer : Renderer
    {
    }
    public class ParticleSystem : Component
    {
        public void Emit(ParticleSystem.EmitParams emitParams, int count) => throw new System.NotImplementedException();
        public void Emit(int count) => throw new System.NotImplementedException();
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime { get; set; }
        public ParticleSystem.EmissionModule emission { get; set; }
        public ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; set; }
        public ParticleSystem.MainModule main { get; set; }
        public ParticleSystem.ShapeModule shape { get; set; }
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime { get; set; }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 velocity { get; set; }
        }
        public struct ColorOverLifetimeModule
        {
            public ParticleSystem.MinMaxGradient color { get; set; }
            public bool enabled { get; set; }
        }
        public struct EmissionModule
        {
            public bool enabled { get; set; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            public float dampen { get; set; }
            public ParticleSystem.MinMaxCurve drag { get; set; }
            public bool multiplyDragByParticleSize { get; set; }
            public bool multiplyDragByParticleVelocity { get; set; }
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve limit { get; set; }
        }
        public struct MainModule
        {
            public ParticleSystem.MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; }
            public ParticleSystem.MinMaxGradient startColor { get; set; }
            public ParticleSystem.MinMaxCurve startLifetime { get; set; }
            public ParticleSystem.MinMaxCurve startRotation { get; set; }
            public ParticleSystem.MinMaxCurve startSize { get; set; }
            public ParticleSystem.MinMaxCurve startSpeed { get; set; }
        }
        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public static implicit operator ParticleSystem.MinMaxCurve(float constant) => throw new System.NotImplementedException();
        }
        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) { }
            public static implicit operator ParticleSystem.MinMaxGradient(Color color) => default;
        }
        public struct ShapeModule
        {
            public float radius { get; set; }
            public Vector3 rotation { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
        }
        public struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve size { get; set; }
        }
    }
    public enum ParticleSystemRenderMode
    {
        Stretch = 1,
    }
    public class ParticleSystemRenderer : Renderer
    {
        public float lengthScale { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
    }
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Circle = 10,
    }
    public class Renderer : Component
    {
        public void GetPropertyBlock(MaterialPropertyBlock dest) => throw new System.NotImplementedException();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => throw new System.NotImplementedException();
        public bool enabled { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get; set; }
    }
    public class Shader : Object
    {
        public static Shader Find(string name) => throw new System.NotImplementedException();
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public void BakeMesh(Mesh mesh) => throw new System.NotImplementedException();
        public Transform[] bones { get; set; }
        public Bounds localBounds { get; set; }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => throw new System.NotImplementedException();
        public Texture2D texture { get; set; }
    }
    public class Texture : Object
    {
        public int anisoLevel { get; set; }
        public FilterMode filterMode { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public Texture2D(int width, int height) { }
        public void Apply(bool updateMipmaps) => throw new System.NotImplementedException();
        public void Apply() => throw new System.NotImplementedException();
        public Color[] GetPixels() => throw new System.NotImplementedException();
        public Color32[] GetPixels32() => throw new System.NotImplementedException();
        public void SetPixels(Color[] colors) => throw new System.NotImplementedException();
        public void SetPixels32(Color32[] colors, int miplevel) => throw new System.NotImplementedException();
        public static Texture2D blackTexture { get; set; }
        public TextureFormat format { get; set; }
        public int mipmapCount { get; set; }
        public static Texture2D whiteTexture { get; set; }
    }
    public enum TextureFormat
    {
        RGBA32 = 4,
    }
    public enum TextureWrapMode
    {
        Clamp = 1,
        Repeat = 0,
    }
}
namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1,
    }
    public enum CompareFunction
    {
        Always = 8,
    }
    public enum CullMode
    {
        Off = 0,
    }
    public enum IndexFormat
    {
        UInt32 = 1,
    }
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
