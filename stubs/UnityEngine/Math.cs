// Stand-in for Unity (UnityEngine): Math. Plain own code written from the plug-in's calls.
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
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => throw new System.NotImplementedException();
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => throw new System.NotImplementedException();
    }
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { }
        public Vector3 center => default;
        public Vector3 extents => default;
    }
    public struct Color
    {
        public Color(float r, float g, float b, float a) { }
        public Color(float r, float g, float b) { }
        public static Color Lerp(Color a, Color b, float t) => throw new System.NotImplementedException();
        public float a;
        public float b;
        public static Color black => default;
        public float g;
        public float grayscale { get; set; }
        public static bool operator ==(Color lhs, Color rhs) => throw new System.NotImplementedException();
        public static bool operator !=(Color lhs, Color rhs) => throw new System.NotImplementedException();
        public static Color operator *(Color a, Color b) => throw new System.NotImplementedException();
        public float r;
        public static Color white => default;
    }
    public struct Color32
    {
        public Color32(byte r, byte g, byte b, byte a) { }
        public static implicit operator Color(Color32 c) => throw new System.NotImplementedException();
    }
    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }
    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }
    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }
    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float time { get; set; }
        public float value { get; set; }
    }
    public struct LayerMask
    {
        public static implicit operator int(LayerMask mask) => throw new System.NotImplementedException();
        public static implicit operator LayerMask(int intVal) => throw new System.NotImplementedException();
    }
    public static class Mathf
    {
        public const float PI = 3.1415927f, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        // Unity rounds halves to even, as Math.Round does by default.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float d = DeltaAngle(current, target);
            return -maxDelta < d && d < maxDelta ? target : MoveTowards(current, current + d, maxDelta);
        }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }
    public struct Matrix4x4
    {
        public Vector3 MultiplyPoint3x4(Vector3 point) => throw new System.NotImplementedException();
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => throw new System.NotImplementedException();
        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs) => throw new System.NotImplementedException();
    }
    public struct Quaternion
    {
        public Quaternion(float x, float y, float z, float w) { }
        public static Quaternion AngleAxis(float angle, Vector3 axis) => throw new System.NotImplementedException();
        public static float Dot(Quaternion a, Quaternion b) => throw new System.NotImplementedException();
        public static Quaternion Euler(float x, float y, float z) => throw new System.NotImplementedException();
        public static Quaternion Euler(Vector3 euler) => throw new System.NotImplementedException();
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) => throw new System.NotImplementedException();
        public static Quaternion Inverse(Quaternion rotation) => throw new System.NotImplementedException();
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => throw new System.NotImplementedException();
        public static Quaternion LookRotation(Vector3 forward) => throw new System.NotImplementedException();
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) => throw new System.NotImplementedException();
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => throw new System.NotImplementedException();
        public static Quaternion identity => default;
        public static bool operator ==(Quaternion lhs, Quaternion rhs) => throw new System.NotImplementedException();
        public static bool operator !=(Quaternion lhs, Quaternion rhs) => throw new System.NotImplementedException();
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => throw new System.NotImplementedException();
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => throw new System.NotImplementedException();
        public float w;
        public float x;
        public float y;
        public float z;
    }
    public class Random
    {
        public static float Range(float minInclusive, float maxInclusive) => throw new System.NotImplementedException();
        public static int Range(int minInclusive, int maxExclusive) => throw new System.NotImplementedException();
        public static Vector2 insideUnitCircle => default;
        public static Vector3 insideUnitSphere => default;
        public static Vector3 onUnitSphere => default;
        public static Quaternion rotation => default;
        public static float value => default;
    }
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { }
        public Vector3 GetPoint(float distance) => throw new System.NotImplementedException();
        public Vector3 direction => default;
        public Vector3 origin => default;
    }
    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }
    public struct Vector2
    {
        public Vector2(float x, float y) { }
        public float magnitude { get; set; }
        public Vector2 normalized => default;
        public static Vector2 one => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => throw new System.NotImplementedException();
        public static Vector2 operator /(Vector2 a, float d) => throw new System.NotImplementedException();
        public static Vector2 operator *(Vector2 a, float d) => throw new System.NotImplementedException();
        public static Vector2 operator -(Vector2 a, Vector2 b) => throw new System.NotImplementedException();
        public float sqrMagnitude { get; set; }
        public float x;
        public float y;
        public static Vector2 zero => default;
    }
    public struct Vector3
    {
        public Vector3(float x, float y, float z) { }
        public static float Angle(Vector3 from, Vector3 to) => throw new System.NotImplementedException();
        public static Vector3 Cross(Vector3 lhs, Vector3 rhs) => throw new System.NotImplementedException();
        public static float Dot(Vector3 lhs, Vector3 rhs) => throw new System.NotImplementedException();
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => throw new System.NotImplementedException();
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => throw new System.NotImplementedException();
        public void Normalize() => throw new System.NotImplementedException();
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => throw new System.NotImplementedException();
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta) => throw new System.NotImplementedException();
        public static Vector3 Scale(Vector3 a, Vector3 b) => throw new System.NotImplementedException();
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) => throw new System.NotImplementedException();
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) => throw new System.NotImplementedException();
        public string ToString(string format) => throw new System.NotImplementedException();
        public static Vector3 down => default;
        public static Vector3 forward => default;
        public float magnitude { get; set; }
        public Vector3 normalized => default;
        public static Vector3 one => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => throw new System.NotImplementedException();
        public static Vector3 operator /(Vector3 a, float d) => throw new System.NotImplementedException();
        public static bool operator ==(Vector3 lhs, Vector3 rhs) => throw new System.NotImplementedException();
        public static bool operator !=(Vector3 lhs, Vector3 rhs) => throw new System.NotImplementedException();
        public static Vector3 operator *(Vector3 a, float d) => throw new System.NotImplementedException();
        public static Vector3 operator *(float d, Vector3 a) => throw new System.NotImplementedException();
        public static Vector3 operator -(Vector3 a, Vector3 b) => throw new System.NotImplementedException();
        public static Vector3 operator -(Vector3 a) => throw new System.NotImplementedException();
        public static Vector3 right => default;
        public float sqrMagnitude { get; set; }
        public static Vector3 up => default;
        public float x;
        public float y;
        public float z;
        public static Vector3 zero => default;
    }
    public struct Vector4
    {
        public Vector4(float x, float y, float z, float w) { }
        public float w;
        public float x;
        public float y;
        public float z;
    }
}
