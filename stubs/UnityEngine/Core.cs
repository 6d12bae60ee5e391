// Stand-in for Unity (UnityEngine): Core. Plain own code written from the plug-in's calls.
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
    public class Behaviour : Component
    {
        public bool enabled { get; set; }
    }
    public class Component : Object
    {
        public T GetComponent<T>() => throw new System.NotImplementedException();
        public T GetComponentInParent<T>() => throw new System.NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => throw new System.NotImplementedException();
        public T[] GetComponentsInChildren<T>() => throw new System.NotImplementedException();
        public GameObject gameObject { get; set; }
        public Transform transform { get; set; }
    }
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class SerializeField : System.Attribute
    {
    }
    public class DefaultExecutionOrder : System.Attribute
    {
        public DefaultExecutionOrder(int order) { }
    }
    public class GameObject : Object
    {
        public GameObject(string name) { }
        public GameObject(string name, params Type[] components) { }
        public T AddComponent<T>() where T : Component => throw new System.NotImplementedException();
        public T GetComponent<T>() => throw new System.NotImplementedException();
        public T GetComponentInChildren<T>(bool includeInactive) => throw new System.NotImplementedException();
        public T[] GetComponents<T>() => throw new System.NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => throw new System.NotImplementedException();
        public void SetActive(bool value) => throw new System.NotImplementedException();
        public bool activeSelf { get; set; }
        public int layer { get; set; }
        public Transform transform { get; set; }
    }
    public class MonoBehaviour : Behaviour
    {
    }
    public class Object
    {
        public static void Destroy(Object obj) => throw new System.NotImplementedException();
        public static void Destroy(Object obj, float t) => throw new System.NotImplementedException();
        public static void DestroyImmediate(Object obj) => throw new System.NotImplementedException();
        public static void DontDestroyOnLoad(Object target) => throw new System.NotImplementedException();
        public int GetInstanceID() => throw new System.NotImplementedException();
        public static T Instantiate<T>(T original) where T : Object => throw new System.NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => throw new System.NotImplementedException();
        public string name { get; set; }
        public static bool operator ==(Object x, Object y) => throw new System.NotImplementedException();
        public static implicit operator bool(Object exists) => throw new System.NotImplementedException();
        public static bool operator !=(Object x, Object y) => throw new System.NotImplementedException();
    }
    public class RectTransform : Transform
    {
        public Vector2 anchorMax { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 offsetMin { get; set; }
    }
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => throw new System.NotImplementedException();
    }
    /// <summary>Stand-in only: the engine loop and prefab assets the host and the stand-in drive.</summary>
    public static class Engine
    {
        /// <summary>One frame: a fixed step (FixedUpdate), then Start, Update, LateUpdate, then destroys.</summary>
        public static void Step() => throw new System.NotImplementedException();
        /// <summary>A new dormant prefab asset root: nothing under it wakes or updates.</summary>
        public static GameObject Prefab(string name) => throw new System.NotImplementedException();
        /// <summary>A copy of original's hierarchy, as a dormant prefab asset or as a live scene object.</summary>
        public static GameObject Clone(GameObject original, bool asPrefab) => throw new System.NotImplementedException();
    }
    public class Time
    {
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; }
        public static float fixedTime { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }
    public class TrackedReference
    {
        public static bool operator ==(TrackedReference x, TrackedReference y) => throw new System.NotImplementedException();
        public static implicit operator bool(TrackedReference exists) => throw new System.NotImplementedException();
        public static bool operator !=(TrackedReference x, TrackedReference y) => throw new System.NotImplementedException();
    }
    public class Transform : Component
    {
        public Transform Find(string n) => throw new System.NotImplementedException();
        public Transform GetChild(int index) => throw new System.NotImplementedException();
        public IEnumerator GetEnumerator() => throw new System.NotImplementedException();
        public Vector3 InverseTransformDirection(Vector3 direction) => throw new System.NotImplementedException();
        public Vector3 InverseTransformPoint(Vector3 position) => throw new System.NotImplementedException();
        public bool IsChildOf(Transform parent) => throw new System.NotImplementedException();
        public void RotateAround(Vector3 point, Vector3 axis, float angle) => throw new System.NotImplementedException();
        public void SetParent(Transform parent, bool worldPositionStays) => throw new System.NotImplementedException();
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => throw new System.NotImplementedException();
        public Vector3 TransformDirection(Vector3 direction) => throw new System.NotImplementedException();
        public Vector3 TransformPoint(Vector3 position) => throw new System.NotImplementedException();
        public int childCount { get; set; }
        public Vector3 forward { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; }
        public Matrix4x4 localToWorldMatrix { get; set; }
        public Vector3 lossyScale { get; set; }
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
        public Vector3 right { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 up { get; set; }
        public Matrix4x4 worldToLocalMatrix { get; set; }
    }
}
