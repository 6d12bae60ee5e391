using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>
    /// Holds the grounded flag and velocity fed through ApplyLocal. Grounded starts true.
    /// </summary>
    public sealed class MightGuyRemoteMotion : MonoBehaviour
    {
        public bool Grounded { get; private set; } = true;
        public Vector3 Velocity;
        public int JumpSerial { get; private set; }

        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Returns the body's existing component or adds one; null for a missing body.
        /// </summary>
        public static MightGuyRemoteMotion For(CharacterBody b)
        {
            if (!b) return null;
            var m = b.GetComponent<MightGuyRemoteMotion>() ?? b.gameObject.AddComponent<MightGuyRemoteMotion>();
            return m;
        }

        public void ApplyLocal(bool grounded, Vector3 vel)
        {
            Grounded = grounded;
            Velocity = vel;
        }
    }
}
