// PENDING: compile-only skeletons, replaced by the real classes (issues 5 and 6).
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
namespace MightGuyMod
{
    public sealed class WallRun : MonoBehaviour
    {
        public bool ViewRunning, ViewStanding; public Vector3 ViewTravel, ViewNormal, ViewContact;
        public static void Install() { }
        public bool OwnsJump() => false;
        public void DetachForTeleport() { }
    }
    public static class HullOutline
    {
        public static float FaceWidth = 0.004f;
        public static void Add(GameObject root, string meshNameContains, float width) { }
    }
    public sealed class HirudoraLook : MonoBehaviour
    {
        public static Material HeadMat, TailMat; public static float MaskIn3D;
        public static HirudoraLook Make(Transform parent, Vector3 dir, float radius) => null;
        public static void WarmRender() { }
        public void Collapse(Vector3 point) { }
    }
    public sealed class NightGuyLook : MonoBehaviour
    {
        public static NightGuyLook Make(CharacterBody b) => null;
        public void Charge(Vector3 dir) { }
        public void Release() { }
    }
    public static class TigerBodyFx { public static bool Fur3D; }
}
