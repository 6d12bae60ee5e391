using System;
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    // turns the local player's camera toward a direction, smoothstepped over `seconds` (at least 0.05s); zero or less cuts.
    public sealed class GuyCamTurn : MonoBehaviour
    {
        /// <summary>
        /// A cut is reapplied every frame for this long after it starts.
        /// </summary>
        public static float CutHold = 0.08f;
        private static System.Reflection.MethodInfo getData;
        private static System.Reflection.MethodInfo setLook;
        /// <summary>
        /// Static. After one reflection failure, every later Turn returns at once.
        /// </summary>
        private static bool failed;

        private CameraRigController rig;
        private Vector3 from, to;
        private float t0, dur;

        public static void Turn(CharacterBody b, Vector3 lookDir, float seconds)
        {
            // Only the authoritative body acts, and, if it has a master, only when that master is
            // player-controlled.
            if (failed || !b || !b.hasEffectiveAuthority || (b.master && !b.master.playerCharacterMasterController)) { return; }

            CameraRigController rig = null;
            foreach (CameraRigController r in CameraRigController.readOnlyInstancesList)
            {
                // Needs a rig that follows this body and has a local viewer.
                if (r && r.targetBody == b && r.localUserViewer != null) { rig = r; break; }
            }
            if (!rig || !rig.sceneCam) { return; }

            // One component per body. A new Turn restarts from the current camera forward and
            // replaces any turn in progress.
            GuyCamTurn g = b.GetComponent<GuyCamTurn>() ?? b.gameObject.AddComponent<GuyCamTurn>();
            g.rig = rig;
            g.from = rig.sceneCam.transform.forward;
            g.to = lookDir.normalized;
            g.t0 = Time.time;
            // For example, 0.02 becomes 0.05, while 0 or -1 becomes a cut.
            g.dur = seconds <= 0f ? 0f : Mathf.Max(0.05f, seconds);
            g.enabled = true;
        }

        // private; reached by reflection. the methods are looked up once, setLook again for a new data type.
        private static object Data(CameraRigController rig)
        {
            try
            {
                RoR2.CameraModes.CameraModeBase m = rig.cameraMode;
                if (m == null) { return null; }
                if (getData == null)
                {
                    getData = typeof(RoR2.CameraModes.CameraModeBase).GetMethod("DebugGetInstanceData",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);
                }
                object d = getData != null ? getData.Invoke(m, new object[] { rig }) : null;
                if (d == null) { return null; }
                // setLook is taken from the data object's type and reused while later ones share
                // that type.
                if (setLook == null || !setLook.DeclaringType.IsInstanceOfType(d))
                {
                    setLook = d.GetType().GetMethod("SetPitchYawFromLookVector",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);
                }
                return setLook != null ? d : null;
            }
            catch (Exception e) { failed = true; Plugin.Log.LogWarning("MIGHTGUY_CAMTURN off: " + e.Message); return null; }
        }

        private void LateUpdate()
        {
            if (!rig) { enabled = false; return; }
            float u = dur <= 0f ? 1f : Mathf.Clamp01((Time.time - t0) / dur);
            // Smoothstep: u = 0.25 gives 0.15625, u = 0.5 gives 0.5, and u = 1 gives 1.
            float eased = u * u * (3f - 2f * u);
            // Fetched every frame. A null ends the turn.
            object d = Data(rig);
            if (d == null) { enabled = false; return; }
            Vector3 look = Vector3.Slerp(from, to, eased);
            try { setLook.Invoke(d, new object[] { look }); }
            catch (Exception ex) { failed = true; Plugin.Log.LogWarning("MIGHTGUY_CAMTURN off: " + ex.Message); enabled = false; return; }
            // a cut can be restated by the old heading; one frame of the cut is not enough, so stay a beat.
            if (u >= 1f) { if (dur <= 0f && Time.time - t0 <= CutHold) { return; } enabled = false; }
        }
    }
}
