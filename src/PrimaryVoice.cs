using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // Kunai lines are sampled from the strike string, not authored once.
    public static class PrimaryVoice
    {
        // per-character plan: which step of the current string speaks
        private sealed class Plan { public float last = -999f; public int target = -1; }
        /// <summary>
        /// Keyed by body instance id, one plan per character.
        /// </summary>
        private static readonly Dictionary<int, Plan> plans = new Dictionary<int, Plan>();

        // At most one swing of a string speaks; the step is rolled when the
        // combo begins so a single string never talks nonstop.
        public static void Swing(CharacterBody body, int stage, int finisher, string key, float length)
        {
            if (!body) return;
            var id = body.GetInstanceID();
            if (!plans.TryGetValue(id, out var s)) plans[id] = s = new Plan();
            if (stage == 0)
            {
                // With the configured chance, the speaking step is the opener or the finisher at
                // even odds. Otherwise it is -1, and no step in this string speaks.
                s.target = Random.value < Tuning.PrimaryVoiceChance.Value
                    ? Random.value < 0.5f ? 0 : finisher : -1;
                Combat.Trace?.Invoke("PRIMARYVOICE string start plan=" + s.target);
            }
            if (s.target != stage) return;
            // Cleared before the cooldown check, so a skipped step does not retry later in the
            // same string.
            s.target = -1;
            var age = Time.time - s.last;
            if (age < Tuning.PrimaryVoiceCooldown.Value)
            {
                Combat.Trace?.Invoke("PRIMARYVOICE cooldown skip age=" + age.ToString("0.0"));
                return;
            }
            var posted = Snd.Voice(body, key, length);
            if (posted)
            {
                // The cooldown restarts only when the voice actually posted. A line blocked by
                // priority leaves the next string free to try.
                s.last = Time.time;
                Combat.Trace?.Invoke("PRIMARYVOICE played " + key + " stage=" + stage);
            }
        }
    }
}
