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
        None = 0,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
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
