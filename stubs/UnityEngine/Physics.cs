// Stand-in for Unity (UnityEngine): Physics. Plain own code written from the plug-in's calls.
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
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public int direction { get; set; }
        public float height { get; set; }
        public float radius { get; set; }
    }
    public class CharacterJoint : Joint
    {
        public bool enableProjection { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
    }
    public class Collider : Component
    {
        public Vector3 ClosestPoint(Vector3 position) => throw new System.NotImplementedException();
    }
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }
    public class Physics
    {
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance) => throw new System.NotImplementedException();
        public static void IgnoreCollision(Collider collider1, Collider collider2) => throw new System.NotImplementedException();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => throw new System.NotImplementedException();
        public static Vector3 gravity { get; set; }
    }
    public enum QueryTriggerInteraction
    {
        Collide = 2,
        Ignore = 1,
    }
    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 point { get; set; }
    }
    public class Rigidbody : Component
    {
        public float angularDrag { get; set; }
        public float drag { get; set; }
        public float mass { get; set; }
        public Vector3 velocity { get; set; }
    }
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
}
