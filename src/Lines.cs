using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    /// <summary>Itachi's reactive lines.
    /// Each speaker rotates through a pool in order, one line per call.</summary>
    public static class Lines
    {
        // ---------------- R E A C T I O N   L I N E S ----------------

        public static readonly Line[] Ephemeral =
        {
            new Line("EphUseless",    0.90f),
            new Line("EphEscape",     4.70f),
            new Line("EphFutile",     1.70f),
            new Line("EphSeeNothing", 2.50f)
        };

        /// <summary>
        /// Every pool must hold at least one line: Next takes the call count modulo the pool
        /// length, and an empty pool would divide by zero.
        /// </summary>
        public static readonly Line[] TsukuyomiEnd =
        {
            new Line("TskEnd1", 1.90f),
            new Line("TskEnd2", 3.10f)
        };

        public static readonly Line[] Swap = { new Line("Swap", 0.80f) };

        public static readonly Line[] Kill = { new Line("KillSlow", 1.10f), new Line("KillFool", 1.50f) };
        public static readonly Line[] BossKill = { new Line("KillBoss", 2.90f) };

        /// <summary>
        /// Seconds that must pass since a speaker's last voiced line before chatter can play again.
        /// </summary>
        public static float ChatterGap      = 14f;
        /// <summary>
        /// The chances are compared against Roll, which lies in [0, 1): 0.08 lets through about 8
        /// in 100 rolls, and 0 lets none through.
        /// </summary>
        public static float EliteKillChance = 0.50f;
        public static float KillChance      = 0.08f;
        public static float SwapChance      = 0.50f;

        public struct Line
        {
            /// <summary>
            /// The key and length are handed to Snd.Voice unchanged.
            /// </summary>
            public string key; public float len;
            public Line(string k, float l) { key = k; len = l; }
        }

        // ---------------- P L A Y ----------------

        // time of each speaker's last voiced line
        readonly static Dictionary<int, float> lastChatter = new Dictionary<int, float>();

        // per speaker and pool, how many lines were taken, so lines rotate rather than repeat
        readonly static Dictionary<string, int> turn = new Dictionary<string, int>();

        /// <summary>
        /// The counter key is the pool name followed by the instance id, for example "kill" and
        /// 12345 give "kill12345". The count advances even when the line is then not voiced, so a
        /// refused line is skipped on the next call. With Kill, calls 0, 1 and 2 give KillSlow,
        /// KillFool, KillSlow.
        /// </summary>
        static Line Next(CharacterBody b, string pool, Line[] lines)
        {
            string key = pool + b.GetInstanceID();
            turn.TryGetValue(key, out int i);
            turn[key] = i + 1;
            return lines[i % lines.Length];
        }

        /// <summary>plays the next line of the pool; remembers the time only if
        /// it was actually voiced</summary>
        public static bool Say(CharacterBody b, string pool, Line[] lines, int prio = 1)
        {
            // A missing body returns before Next, so its rotation does not advance.
            if (!b) return false;
            Line line = Next(b, pool, lines);
            // Say ignores chance and gap, but still stamps the time, so later chatter waits out
            // the gap.
            bool voice = Snd.Voice(b, line.key, line.len, false, prio, Tuning.Verbose.Value);
            if (voice) lastChatter[b.GetInstanceID()] = Time.time;
            return voice;
        }

        /// <summary>chatter; plays only if the roll is under the chance and the
        /// speaker's last line is at least a gap ago.</summary>
        public static bool Chatter(
            CharacterBody b, string pool, Line[] lines, float chance, float roll, float gap)
        {
            // The roll is checked before anything else. A chance of 1 with a roll of 0 always
            // passes, leaving only the gap check.
            if (!b || roll >= chance) return false;
            int key = b.GetInstanceID();
            // A speaker with no voiced line yet has no entry and passes.
            if (lastChatter.TryGetValue(key, out float t) && Time.time - t < gap)
                return false;

            // The line is taken only after both checks pass, so rejected chatter keeps its place
            // in the rotation.
            Line line = Next(b, pool, lines);
            bool voice = Snd.Voice(b, line.key, line.len, false, 1, Tuning.Verbose.Value);
            if (voice) lastChatter[key] = Time.time;
            return voice;
        }

        /// <summary>deterministic gambit roll; same on server and every client</summary>
        public static float Roll(uint a, uint b = 0)
        {
            // The uint products wrap modulo 2^32, so the same seeds give the same value on every
            // machine. The result is in steps of 0.0001 from 0 to 0.9999.
            uint h = a * 2654435761u ^ ((b + 0x9E3779B9u) * 2246822519u);
            uint mixed = (h ^ (h >> 15)) * 2246822519u;
            return ((mixed ^ (mixed >> 13)) % 10000u) / 10000f;
        }

        // --------------------------------------------------------------------
        // KILL LINES

        /// <summary>Itachi's own kill line, rolled once when the target dies</summary>
        public static void OnDamageNotified(DamageDealtMessage m)
        {
            // Only hits whose attacker has the body index found for Plugin.Body are considered.
            if (m == null || !m.attacker || !m.victim || !Plugin.Body) return;
            // one notification per hit; count each pooled victim only once
            var body = m.attacker.GetComponent<CharacterBody>();
            if (!body || body.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body)) return;
            var hc = m.victim.GetComponent<HealthComponent>();
            if (!hc || !hc.body) return;

            // This check lasts only while the entry is queued, so a victim that outlives the
            // half-second window can be queued again.
            foreach (var p in pending) if (p.hc == hc) return;

            // NetworkIdentity.netId exists on the client too; every machine rolls the same line.
            var identity = m.victim.GetComponent<NetworkIdentity>();
            // Victims without a NetworkIdentity all use seed 0 and so share one roll.
            var rollSeed = identity ? identity.netId.Value : 0;

            // the victim may not be dead yet when the hit is reported;
            // watch it for a short while
            pending.Add(new Pending
            {
                itachi = body, hc = hc, until = Time.time + 0.5f,
                seed = rollSeed
            });
            // One runner is made on the first queued hit and kept across scene loads. If Unity has
            // destroyed it, the check fails and a new one is made.
            if (!runner)
            {
                var go = new GameObject("ItachiLines");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
        }

        static Runner runner;
        readonly static List<Pending> pending = new List<Pending>();

        sealed class Pending
        {
            public CharacterBody itachi;
            public HealthComponent hc;
            public float until;
            public uint seed;
        }

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                // Walking backwards lets RemoveAt run without skipping the next entry.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var p = pending[i];
                    // If the victim or Itachi is gone, the entry is dropped without a line.
                    if (!p.hc || !p.itachi) { pending.RemoveAt(i); continue; }
                    // The entry is removed before the line plays, so one death voices at most
                    // once.
                    if (!p.hc.alive)
                    {
                        pending.RemoveAt(i);
                        var body = p.hc.body;
                        // Boss kills always pass the roll and wait only a 3-second gap. Other
                        // kills roll with the victim's seed salted by 17, against the elite or the
                        // normal chance.
                        if (body && (body.isChampion || body.isBoss))
                            Lines.Chatter(p.itachi, "bosskill", Lines.BossKill, 1f, 0f, 3f);
                        else
                            Lines.Chatter(p.itachi, "kill", Lines.Kill,
                                body && body.isElite ? Lines.EliteKillChance : Lines.KillChance,
                                Lines.Roll(p.seed, 17), Lines.ChatterGap);
                    }
                    else if (Time.time > p.until) pending.RemoveAt(i);
                }
            }
        }
    }
}
