/*
 * Picks and plays this character's voice lines: each skill or gate entry point voices the next
 * line of its pool through Say, and kills are voiced through Chatter. Hits dealt by the
 * character's body put the victim on a pending list. A Runner, created on first use, checks that
 * list each frame until the victim dies or its half-second window ends. Static dictionaries keyed
 * by body instance ID hold timestamps and turn counters that limit how often lines repeat, and
 * kill rolls are seeded from the victim's netId.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    // Voice lines.
    public static class Lines
    {
        public struct Line
        {
            public string key;
            /// <summary>
            /// Length handed to Snd.Voice alongside the key.
            /// </summary>
            public float len;
            public Line(string k, float l) { key = k; len = l; }
        }

        private static readonly Line[] EntryL = { new Line("Entry", 1.7f) };
        private static readonly Line[] HurricaneL = { new Line("Hurricane", 1.0f) };
        private static readonly Line[] LotusL = { new Line("Lotus", 1.0f) };
        private static readonly Line[] AsakujakuL = { new Line("Asakujaku", 1.5f) };
        /// <summary>
        /// Two-line pools alternate: the first Hirudora call plays Hirudora, the second Hirudora2,
        /// the third Hirudora again.
        /// </summary>
        private static readonly Line[] HirudoraL = { new Line("Hirudora", 2.4f), new Line("Hirudora2", 1.6f) };
        private static readonly Line[] SekizoL = { new Line("Sekizo", 1.4f), new Line("Sekizo2", 2.2f) };
        private static readonly Line[] NightGuyL = { new Line("NightGuy", 2.4f) };
        private static readonly Line[] Gate7L = { new Line("Gate7", 2.6f), new Line("Gate7b", 2.4f) };
        private static readonly Line[] Gate8L = { new Line("Gate8", 2.6f), new Line("Gate8b", 3.3f) };
        private static readonly Line[] ReadyL = { new Line("Ready", 2.3f) };

        public static readonly Line[] Kill = { new Line("Youth", 1.5f), new Line("HotBlood", 1.4f), new Line("Showtime", 1.6f), new Line("LotusDone", 1.1f) };
        public static readonly Line[] KillEighth = { new Line("Peak", 2.8f), new Line("Youth", 1.5f) };
        public static readonly Line[] BossKill = { new Line("Friendship", 2.4f), new Line("Grow", 3.7f) };

        /// <summary>
        /// Time of the last voiced line per body instance ID, written by both Say and Chatter, so
        /// any voiced line holds off kill chatter for the chatter gap.
        /// </summary>
        private static readonly Dictionary<int, float> lastChatter = new Dictionary<int, float>();
        /// <summary>
        /// Time of the last voiced line per pool-and-body key, read only by Say's poolGap check.
        /// </summary>
        private static readonly Dictionary<string, float> lastPool = new Dictionary<string, float>();
        /// <summary>
        /// Next index per pool-and-body key; it only grows and is reduced modulo the pool length
        /// when read.
        /// </summary>
        private static readonly Dictionary<string, int> turn = new Dictionary<string, int>();

        public static float ChatterGap = 10f;
        /// <summary>
        /// Thresholds compared against a roll: with KillChance 0.10 a roll of 0.07 voices a kill
        /// and a roll of 0.10 does not, since Chatter rejects roll &gt;= chance.
        /// </summary>
        public static float EliteKillChance = 0.55f;
        public static float KillChance = 0.10f;

        private static Runner runner;

        // One line per pool per body, cycling.
        private static Line Next(CharacterBody b, string pool, Line[] lines)
        {
            string key = pool + b.GetInstanceID();
            // A missing key leaves i at 0, so each pool starts at its first line; the counter
            // advances whether or not the line is then voiced.
            int i; turn.TryGetValue(key, out i); turn[key] = i + 1;
            return lines[i % lines.Length];
        }

        public static bool Say(CharacterBody b, string pool, Line[] lines, int prio = 1, float poolGap = 0f)
        {
            if (!b) return false;
            string key = pool + b.GetInstanceID();
            float t;
            // A pool with a gap stays silent, without advancing its turn, while its last voiced
            // line is younger than poolGap; Entry called 3 s after the last voiced Entry returns
            // false.
            if (poolGap > 0f && lastPool.TryGetValue(key, out t) && Time.time - t < poolGap) return false;
            Line line = Next(b, pool, lines);
            bool ok = Snd.Voice(b, line.key, line.len, false, prio, Tuning.Verbose.Value);
            // Timestamps move only when Snd.Voice reports success, so a refused line does not
            // start any gap.
            if (ok) { lastChatter[b.GetInstanceID()] = Time.time; lastPool[key] = Time.time; }
            return ok;
        }

        // Returns true only if something actually voiced - callers set flags from it.
        public static bool Chatter(CharacterBody b, string pool, Line[] lines, float chance, float roll, float gap)
        {
            if (!b || roll >= chance) return false;
            int id = b.GetInstanceID();
            float t;
            // The gap is per body rather than per pool, so a kill line is also held back by a
            // recent skill line voiced through Say.
            if (lastChatter.TryGetValue(id, out t) && Time.time - t < gap) return false;
            Line line = Next(b, pool, lines);
            bool ok = Snd.Voice(b, line.key, line.len, false, 1, Tuning.Verbose.Value);
            if (ok) lastChatter[id] = Time.time;
            return ok;
        }

        // Deterministic roll in [0,1): the same on every client (a monster's netId
        // is the same everywhere).
        public static float Roll(uint a, uint b = 0)
        {
            uint x = a * 2654435761u ^ (b + 0x9E3779B9u) * 2246822519u;
            x = (x ^ (x >> 15)) * 2246822519u;
            // Taking the mixed value modulo 10000 and dividing by 10000 gives a value from 0 to
            // 0.9999 in steps of 0.0001.
            return (x ^ (x >> 13)) % 10000 / 10000f;
        }

        // ------------------------------------------------------------------ API

        public static void Entry(CharacterBody b) { Say(b, "entry", EntryL, 1, 5f); }
        public static void Hurricane(CharacterBody b) { Say(b, "hurricane", HurricaneL, 1, 4f); }
        public static void Lotus(CharacterBody b) { Say(b, "lotus", LotusL, 2); }
        public static void Asakujaku(CharacterBody b) { Say(b, "asakujaku", AsakujakuL, 2); }
        public static void Hirudora(CharacterBody b) { Say(b, "hirudora", HirudoraL, 3); }
        public static void Sekizo(CharacterBody b) { Say(b, "sekizo", SekizoL, 2, 2f); }
        public static void NightGuy(CharacterBody b) { Say(b, "nightguy", NightGuyL, 3); }

        // Falls back to a plain Kai when the gate line is not voiced.
        public static void GateCall(CharacterBody b, GuyForm to)
        {
            // Each gate form has its own pool key, the word gate plus the form's number, so Gate7
            // and Gate8 lines cycle independently.
            if (!Say(b, "gate" + (int)to, to == GuyForm.Eighth ? Gate8L : Gate7L, 3))
                Snd.Voice(b, "Kai", 0.8f, false, 3, false);
        }

        public static void Ready(CharacterBody b) { Say(b, "ready", ReadyL, 1, 25f); }

        /* ----------------------------------------------------- miscellaneous */

        // One per hit dealt by this character's body.
        public static void OnDamageNotified(DamageDealtMessage m)
        {
            if (m == null || !m.attacker || !m.victim || !Plugin.Body) return;
            CharacterBody attacker = m.attacker.GetComponent<CharacterBody>();
            // Only hits whose attacker has the body index of Plugin.Body are tracked; hits from
            // any other attacker are ignored.
            if (!attacker || attacker.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body)) return;

            HealthComponent hc = m.victim.GetComponent<HealthComponent>();
            if (!hc || !hc.body) return;
            // Only the first hit queues the victim; later hits neither replace the attacker nor
            // extend the half-second window.
            foreach (Pending p in pending) if (p.hc == hc) return;     // already have this thing
            // A victim without a NetworkIdentity gets seed 0.
            NetworkIdentity id = m.victim.GetComponent<NetworkIdentity>();
            pending.Add(new Pending
            {
                who  = attacker,
                hc   = hc,
                until = Time.time + 0.5f,
                seed = id ? id.netId.Value : 0
            });

            // The runner is made on the first tracked hit and kept across scene loads, so its
            // Update keeps draining the list.
            if (!runner)
            {
                GameObject go = new GameObject("MightGuyLines");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
        }

        // ----------------------------------------------------- kill chatter

        // A damaged victim is watched for half a second after the hit; a death
        // seen in that time counts as the attacker's kill.
        private class Pending
        {
            public CharacterBody who;
            public HealthComponent hc;
            public float until;
            public uint seed;
        }
        private static readonly List<Pending> pending = new List<Pending>();

        private class Runner : MonoBehaviour
        {
            void Update()
            {
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    Pending p = pending[i];
                    if (!p.hc || !p.who) { pending.RemoveAt(i); continue; }          // scene went away
                    if (!p.hc.alive)
                    {
                        pending.RemoveAt(i);
                        CharacterBody v = p.hc.body;
                        // Bosses and champions pass chance 1 with roll 0, so only the 3-second
                        // per-body gap can stop the line; other kills roll against the elite or
                        // normal chance and use KillEighth while the attacker is in the Eighth
                        // form.
                        if (v && (v.isChampion || v.isBoss))
                            Chatter(p.who, "bosskill", BossKill, 1f, 0f, 3f);
                        else
                        Chatter(p.who, "kill", GuyGates.Form(p.who) == GuyForm.Eighth ? KillEighth : Kill,
                                v && v.isElite ? EliteKillChance : KillChance, Roll(p.seed, 17),
                                ChatterGap);
                    }
                    else if (Time.time > p.until)
                        pending.RemoveAt(i);                               // not killed in time
                }
            }
        }
    }
}
