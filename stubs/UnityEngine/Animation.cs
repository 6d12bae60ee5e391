// Stand-in for Unity (UnityEngine): Animation. Plain own code written from the plug-in's calls.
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
    public class Animation : Behaviour
    {
        public void AddClip(AnimationClip clip, string newName) => throw new System.NotImplementedException();
        public void CrossFade(string animation, float fadeLength) => throw new System.NotImplementedException();
        public AnimationClip GetClip(string name) => throw new System.NotImplementedException();
        public void Stop() => throw new System.NotImplementedException();
        public AnimationCullingType cullingType { get; set; }
        public AnimationState this[string name] => throw new System.NotImplementedException();
    }
    public class AnimationClip : Object
    {
        public AnimationClip() { }
        public void EnsureQuaternionContinuity() => throw new System.NotImplementedException();
        public void SampleAnimation(GameObject go, float time) => throw new System.NotImplementedException();
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) => throw new System.NotImplementedException();
        public float frameRate { get; set; }
        public bool legacy { get; set; }
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
    }
    public enum AnimationCullingType
    {
        AlwaysAnimate = 0,
    }
    public class AnimationState : TrackedReference
    {
        public float length { get; set; }
        public string name { get; set; }
        public float speed { get; set; }
        public float time { get; set; }
        public float weight { get; set; }
        public WrapMode wrapMode { get; set; }
    }
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
    public enum KeyCode
    {
        Alpha1 = 49,
        Alpha2 = 50,
        C = 99,
        None = 0,
        X = 120,
    }
    public class RuntimeAnimatorController : Object
    {
    }
    public enum WrapMode
    {
        ClampForever = 8,
        Loop = 2,
    }
}
