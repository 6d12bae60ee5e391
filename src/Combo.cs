/*
 * Strike holds the timing and motion data of one move. PrimaryVoice decides once per primary combo
 * string whether a voice line plays: at stage 0 it rolls PrimaryVoiceChance and then picks stage 0
 * or the finisher at even odds. At the planned stage the plan is spent, and the line plays through
 * Snd.Voice unless less than the cooldown has passed since the last line that played.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    public sealed class Strike
    {
        public string clip;
        public float s, hit, e, tail, hold;
        // where in the clip the remaining slams land
        public float[] extra;
        public float carry, lift;   // server velocity
        public bool fin, kick, heavy;
        public float yaw;
        public string fx = "punch";
        public float reachMul = 1f;
    }

    public static class PrimaryVoice
    {
        /// <summary>
        /// last starts at -999 so the first line passes the cooldown; target -1 means no plan.
        /// </summary>
        private sealed class St { public float last = -999f; public int target = -1; }
        private static readonly Dictionary<int, St> state = new Dictionary<int, St>();

        public static void Swing(CharacterBody body, int stage, int finisher, string key, float length)
        {
            if (!body) { return; }
            int who = body.GetInstanceID();
            if (!state.TryGetValue(who, out St s)) { state[who] = s = new St(); }
            if (stage == 0)
            {
                s.target = UnityEngine.Random.value < Tuning.PrimaryVoiceChance.Value ? (UnityEngine.Random.value < 0.5f ? 0 : finisher) : -1;
                Combat.Trace?.Invoke("PRIMARYVOICE string start plan=" + s.target);
            }
            // The plan is cleared before the cooldown test, so a skipped line is not tried again
            // later in the string.
            if (s.target != stage) { return; }
            s.target = -1;
            float age = Time.time - s.last;
            if (age < Tuning.PrimaryVoiceCooldown.Value) { Combat.Trace?.Invoke("PRIMARYVOICE cooldown skip age=" + age.ToString("0.0")); return; }
            if (Snd.Voice(body, key, length, false, prio: -1))
            {
                s.last = Time.time;
                Combat.Trace?.Invoke("PRIMARYVOICE played " + key + " stage=" + stage);
            }
        }
    }
}
