using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace MightGuyMod
{
    /// <summary>
    /// Static sound helpers. The voice lock is kept per body and keyed by the body's instance id.
    /// </summary>
    public static class Snd
    {
        static readonly Dictionary<int, Speaking> speaking = new Dictionary<int, Speaking>();
        private sealed class Speaking { public float until; public int prio; public uint id; }
        public static uint LastVoiceId; // playing id of the last request

        public static void Init()
        {
            string bank = Path.Combine(Media.Assets, "Audio", "MightGuy.bnk");
            if (File.Exists(bank)) { R2API.SoundAPI.SoundBanks.Add(File.ReadAllBytes(bank)); } else { Plugin.Log.LogWarning("MIGHTGUY_AUDIO bank missing"); }
        }

        // at: 3D source (hand/foot/fist); null = 2D
        public static uint Sfx(string key, GameObject at)
        {
            // The "S_" prefix is added only once. A null key stays null, so the event name becomes
            // just "Play_MightGuy_".
            if (key != null && !key.StartsWith("S_")) { key = "S_" + key; }
            // A null `at` posts nothing and returns 0.
            uint id = at ? AkSoundEngine.PostEvent("Play_MightGuy_" + key, at) : 0;
            Combat.Trace?.Invoke("SFX Play_MightGuy_" + key + " playingId=" + id + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            return id;
        }

        // plays at a world point instead of on an object.
        public static uint SfxAt(string key, Vector3 p)
        {
            GameObject g = new GameObject("MightGuySfx");
            g.transform.position = p;
            // The carrier object is destroyed 6 s after it is made.
            Object.Destroy(g, 6f);
            return Sfx(key, g);
        }

        // per-speaker voice lock. a higher prio cuts the line that is playing; an equal or lower one waits.
        // prio 1 = call, 0 = grunt.
        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false, int prio = -1, bool log = false)
        {
            if (!body) { return false; }
            int who = body.GetInstanceID();
            float now = Time.time;
            // A negative prio is derived from the grunt flag: grunt gives 0, anything else gives
            // 1.
            if (prio < 0) { prio = grunt ? 0 : 1; }
            // A new entry starts with until = -1, so a speaker's first request is never busy.
            if (!speaking.TryGetValue(who, out Speaking state)) { state = speaking[who] = new Speaking { until = -1f }; }
            // A blocked request returns false and is dropped; nothing queues it for later.
            if (now < state.until && prio <= state.prio) { if (log) { Plugin.Log.LogInfo("MIGHTGUY_VOICE skip " + key + " busy prio=" + state.prio + " t=" + now.ToString("0.00")); } return false; }
            // A grunt that got past the lock still plays only when the roll is at most 0.55, about
            // 55% of the time.
            if (grunt && UnityEngine.Random.value > 0.55f) { return false; }
            // Only a line still inside its length is stopped.
            if (now < state.until && state.id != 0) { AkSoundEngine.StopPlayingID(state.id, 80); } // 80ms fade
            bool english = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            string ev = "Play_MightGuy_" + (english ? "VE_" : "V_") + key;
            uint id = AkSoundEngine.PostEvent(ev, body.gameObject, 1048576u, null, null);
            // The lock is taken even when PostEvent returns 0, so a failed post still blocks equal
            // and lower prio for `length` seconds.
            state.until = now + length;
            state.prio = prio;
            state.id = id;
            LastVoiceId = id;
            Combat.Trace?.Invoke("VOICE " + (english ? "VE_" : "V_") + key + " playingId=" + id + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            if (log) { Plugin.Log.LogInfo("MIGHTGUY_VOICE post " + ev + " id=" + id + " t=" + now.ToString("0.00")); VoiceProbe.Watch(body, ev, id); }
            return id != 0;
        }

        /// <summary>
        /// This is true only for a nonzero id whose position query succeeds and is past 0 ms. A
        /// zero id leaves ms at 0.
        /// </summary>
        public static bool Playing(uint id, out int ms)
        {
            ms = 0;
            return id != 0 && AkSoundEngine.GetSourcePlayPosition(id, out ms, true) == AKRESULT.AK_Success && ms > 0;
        }
    }

    /// <summary>
    /// A per-body component that logs whether posted voice lines become audible, and that gates the
    /// shower line.
    /// </summary>
    public sealed class VoiceProbe : MonoBehaviour
    {
        private sealed class W { public string ev; public uint id; public float postT; }
        private readonly List<W> watch = new List<W>();

        public float ShowerReadyAt;
        private uint showerPending;
        private float showerPendingUntil;
        private float showerLen;

        public static float GateSeconds = 15f;

        /// <summary>
        /// Reuses the body's component or adds one. Returns null for a missing body.
        /// </summary>
        public static VoiceProbe For(CharacterBody b)
        {
            if (!b) { return null; }
            return b.GetComponent<VoiceProbe>() ?? b.gameObject.AddComponent<VoiceProbe>();
        }

        public static void Watch(CharacterBody b, string ev, uint id)
        {
            VoiceProbe p = For(b);
            if (p && id != 0) { p.watch.Add(new W { ev = ev, id = id, postT = Time.time }); }
        }

        /// <summary>
        /// The shower is blocked while an id waits for confirmation, and until ShowerReadyAt.
        /// </summary>
        public bool ShowerBlocked { get { return showerPending != 0 || Time.time < ShowerReadyAt; } }

        public void ObserveShower(uint id, float len)
        {
            // A zero id is ignored, so a failed post never blocks the shower.
            if (id == 0) { return; }
            showerPending = id;
            // The posted id gets 1 s to become audible; after that the pending state is dropped
            // without a gate.
            showerPendingUntil = Time.time + 1f;
            showerLen = len;
        }

        private void Update()
        {
            if (showerPending != 0)
            {
                int ms;
                if (Snd.Playing(showerPending, out ms))
                {
                    // Start time is worked back from the play position. For example, at t = 10
                    // with ms = 200, len = 3 and gate 15, the result is 9.8 + 3 + 15 = 27.8.
                    ShowerReadyAt = Time.time - ms / 1000f + showerLen + GateSeconds;
                    Plugin.Log.LogInfo("MIGHTGUY_VOICE shower audible id=" + showerPending + " gateUntil=" + ShowerReadyAt.ToString("0.00") + " t=" + Time.time.ToString("0.00"));
                    showerPending = 0;
                }
                else if (Time.time > showerPendingUntil) { showerPending = 0; } // never reported back.
            }

            // This walks backwards so RemoveAt leaves the unvisited indices valid.
            for (int i = watch.Count - 1; i >= 0; i--)
            {
                W w = watch[i];
                // Each watched id is logged once: when it is audible, or as not playing after 1.5
                // s.
                if (Snd.Playing(w.id, out int ms))
                {
                    Plugin.Log.LogInfo("MIGHTGUY_VOICE audible " + w.ev + " id=" + w.id + " posMs=" + ms + " t=" + Time.time.ToString("0.00"));
                    watch.RemoveAt(i);
                }
                else if (Time.time - w.postT > 1.5f)
                { Plugin.Log.LogInfo("MIGHTGUY_VOICE NOT_PLAYING " + w.ev + " id=" + w.id); watch.RemoveAt(i); }
            }
        }
    }

    /// <summary>
    /// The voice language as a loadout choice: a skill slot of its own on the body whose family
    /// holds a Japanese and an English variant. Nothing binds the slot to a key, so its skills
    /// never run; only the pick is read, by Snd for the lines and by the lobby voice.
    /// </summary>
    public static class VoiceLoadout
    {
        /// <summary>
        /// The numbers matter: the lobby voice packs the language into its key as 0 or 1, and the
        /// loadout stores the variant index.
        /// </summary>
        public enum Lang { Japanese = 0, English = 1 }

        /// <summary>
        /// skillName of the voice slot on the body.
        /// </summary>
        public const string SlotName = "MightGuyVoice";
        // The slot's index among the body prefab's GenericSkill components, which is how the
        // loadout numbers its slots; -1 until Register has run.
        private static int slot = -1;
        private static SkillDef english;

        public static void Register(GameObject body, string tokenPrefix, Sprite jpIcon, Sprite enIcon,
            System.Action<SkillFamily> addFamily, System.Action<SkillDef> addSkill)
        {
            var jp = Variant(tokenPrefix, "jp", "Japanese Voice", "Might Guy speaks his lines in Japanese.", jpIcon);
            var en = Variant(tokenPrefix, "en", "English Voice", "Might Guy speaks his lines in English.", enIcon);
            english = en;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "MightGuyFamilyVoice";
            // Variant 0, the default, is Japanese; the order is the Lang numbering.
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = jp, viewableNode = new ViewablesCatalog.Node(jp.skillName, false) },
                new SkillFamily.Variant { skillDef = en, viewableNode = new ViewablesCatalog.Node(en.skillName, false) }
            };
            var skill = body.AddComponent<GenericSkill>();
            skill.skillName = SlotName;
            // Written into the private field, as SkillSetup.Assign does for the other slots.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(skill, family);
            slot = System.Array.IndexOf(body.GetComponents<GenericSkill>(), skill);
            addSkill(jp);
            addSkill(en);
            addFamily(family);
        }

        static SkillDef Variant(string prefix, string key, string title, string description, Sprite icon)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            // Example: key "jp" gives MightGuy_voice_jp with the tokens MIGHTGUY_VOICE_JP and
            // MIGHTGUY_VOICE_JP_DESC.
            d.name = d.skillName = "MightGuy_voice_" + key;
            d.skillNameToken = prefix + "_VOICE_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = icon;
            // Never executed; Idle names a state that is always registered.
            d.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            d.activationStateMachineName = "Weapon";
            d.isCombatSkill = false;
            R2API.LanguageAPI.Add(d.skillNameToken, title);
            R2API.LanguageAPI.Add(d.skillDescriptionToken, description);
            return d;
        }

        /// <summary>
        /// The language picked in this body's loadout: once the loadout is applied, the voice
        /// slot holds the chosen variant. Japanese when there is no slot.
        /// </summary>
        public static Lang Get(CharacterBody body)
        {
            if (!body || !english) { return Lang.Japanese; }
            foreach (var s in body.gameObject.GetComponents<GenericSkill>())
            {
                if (s && s.skillName == SlotName) { return s.skillDef == english ? Lang.English : Lang.Japanese; }
            }
            return Lang.Japanese;
        }

        /// <summary>
        /// The language picked for this body in a profile's loadout (the lobby); variant 1 is
        /// English, anything else Japanese.
        /// </summary>
        public static Lang Get(Loadout loadout, BodyIndex body)
        {
            if (loadout == null || loadout.bodyLoadoutManager == null || slot < 0) { return Lang.Japanese; }
            return loadout.bodyLoadoutManager.GetSkillVariant(body, slot) == 1 ? Lang.English : Lang.Japanese;
        }
    }
}
