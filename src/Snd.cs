using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod
{
    public static class Snd
    {
        public static void Init()
        {
            var path = Path.Combine(Media.Assets, "Audio", "Itachi.bnk");
            if (File.Exists(path)) SoundAPI.SoundBanks.Add(File.ReadAllBytes(path));
            else Plugin.Log.LogWarning("ITACHI_AUDIO bank missing");
        }

        // "Attack_The_Sound" to "Play_Itachi_S_Attack_The_Sound".
        public static uint LastVoiceId;
        public static uint Sfx(string key, GameObject at)
        {
            // add the prefix only when the key doesn't already have it
            // (voice keys go through Voice(), which adds "V_", or "VE_" for English)
            if (key != null && !key.StartsWith("S_"))
                key = "S_" + key;
            // With no GameObject nothing is posted, and the id is 0.
            var id = at ? AkSoundEngine.PostEvent("Play_Itachi_" + key, at) : 0u;
            Combat.Trace?.Invoke("SFX Play_Itachi_" + key + " playingId=" + id +
                " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            return id;
        }

        // "Shinranzen" to "Play_Itachi_V_Shinranzen" — the voice lines are
        // also in an English set behind a separate event name, and the
        // character's voice loadout decides which one plays.
        // A voiceline is dropped while the character has a line of equal or
        // higher priority still playing; a higher-priority line interrupts
        // a lower one.
        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false, int prio = -1, bool log = false)
        {
            if (!body) return false;
            var id = body.GetInstanceID();
            if (prio < 0) prio = grunt ? 0 : 1;
            var now = Time.time;
            if (!speaking.TryGetValue(id, out var s)) speaking[id] = s = new Speaking { until = -1f };
            // Busy is judged from the length the caller passes, not from the audio itself. A line
            // of equal priority waits out that window.
            if (now < s.until && prio <= s.prio)
            {
                if (log) Plugin.Log.LogInfo("ITACHI_VOICE skip " + key + " busy prio=" + s.prio + " t=" + now.ToString("0.00"));
                return false;
            }
            // Grunts are thinned at random only after the priority check passes, so a dropped
            // grunt never claims the slot.
            if (grunt && Random.value > 0.55f) return false;
            // A previous line is stopped only while its window is still open.
            if (now < s.until && s.id != 0)
                // the interrupted line is faded out briefly, not cut off
                AkSoundEngine.StopPlayingID(s.id, 80);
            var lang = VoiceLoadout.Get(body);
            bool eng = lang == VoiceLoadout.Lang.English;
            var ev = "Play_Itachi_" + (eng ? "VE_" : "V_") + key;
            var pid = AkSoundEngine.PostEvent(ev, body.gameObject, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, (AkCallbackManager.EventCallback)null, null);
            // The slot is claimed for length seconds whether or not the post returned an id.
            s.until = now + length;
            s.prio = prio;
            s.id = pid;
            LastVoiceId = pid;
            Combat.Trace?.Invoke("VOICE " + (eng ? "VE_" : "V_") + key + " playingId=" + pid +
                " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            if (log)
            {
                Plugin.Log.LogInfo("ITACHI_VOICE post " + ev + " id=" + pid + " t=" + now.ToString("0.00"));
                // report whether the line is proven audible, not just
                // accepted by Wwise
                VoiceProbe.Watch(body, ev, pid);
            }
            return pid != 0;
        }

        // is this playing id producing audio right now. Not playing and
        // not yet started both read as false.
        public static bool Playing(uint id, out int ms)
        {
            ms = 0;
            // A play position of 0 reads as not started, so only ms > 0 counts as audible.
            return id != 0 && AkSoundEngine.GetSourcePlayPosition(id, out ms, true) == AKRESULT.AK_Success && ms > 0;
        }

        // one line at a time per body; a more important line interrupts
        private sealed class Speaking { public float until; public int prio; public uint id; }
        /// <summary>
        /// Keyed by body instance id.
        /// </summary>
        private static readonly Dictionary<int, Speaking> speaking = new Dictionary<int, Speaking>();
    }

    // Reports whether a line really produced audio. PostEvent accepts an
    // event no loaded bank contains, so a line can "post" while silence
    // plays underneath.
    public sealed class VoiceProbe : MonoBehaviour
    {
        public float ShowerReadyAt;
        private sealed class WatchedLine { public string ev; public uint id; public float postT; }
        private readonly List<WatchedLine> watch = new List<WatchedLine>();
        private uint showerPending;
        private float showerPendingUntil, showerLen;

        public static VoiceProbe For(CharacterBody b)
        {
            if (!b) return null;
            return b.GetComponent<VoiceProbe>() ?? b.gameObject.AddComponent<VoiceProbe>();
        }
        public static void Watch(CharacterBody b, string ev, uint id)
        {
            var p = For(b);
            if (p && id != 0) p.watch.Add(new WatchedLine { ev = ev, id = id, postT = Time.time });
        }
        // the shower gate arms only once the line's audio is proven to have
        // started — so it runs from when the line really began, and a line
        // Wwise accepted but no bank contains can't strand him
        public static float GateSeconds = 15f;
        /// <summary>
        /// Blocked both while waiting to hear the shower line and until the gate time passes.
        /// </summary>
        public bool ShowerBlocked => showerPending != 0 || Time.time < ShowerReadyAt;
        public void ObserveShower(uint id, float len)
        {
            if (id == 0) return;
            // keep watching until the line is actually heard — Wwise
            // accepting the post only means it was queued
            showerPending = id;
            // The line has 1 s to become audible. If it doesn't, the pending id clears without
            // arming the gate.
            showerPendingUntil = Time.time + 1f;
            showerLen = len;
        }
        private void Update()
        {
            if (showerPending != 0)
            {
                if (Snd.Playing(showerPending, out var ms))
                {
                    // Gate runs from when the audio began: now minus the play position, plus line
                    // length, plus GateSeconds. Heard at t = 10 with 200 ms played and length 4
                    // gives 10 − 0.2 + 4 + 15 = 28.8.
                    ShowerReadyAt = Time.time - ms / 1000f + showerLen + GateSeconds;
                    Plugin.Log.LogInfo("ITACHI_VOICE shower audible id=" + showerPending + " gateUntil=" + ShowerReadyAt.ToString("0.00") + " t=" + Time.time.ToString("0.00"));
                    showerPending = 0;
                }
                else if (Time.time > showerPendingUntil) showerPending = 0;
            }
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (var i = watch.Count - 1; i >= 0; i--)
            {
                var w = watch[i];
                if (Snd.Playing(w.id, out var ms))
                {
                    Plugin.Log.LogInfo("ITACHI_VOICE audible " + w.ev + " id=" + w.id + " posMs=" + ms + " t=" + Time.time.ToString("0.00"));
                    watch.RemoveAt(i);
                }
                // never started: the event id isn't in any loaded bank
                else if (Time.time - w.postT > 1.5f)
                {
                    Plugin.Log.LogInfo("ITACHI_VOICE NOT_PLAYING " + w.ev + " id=" + w.id);
                    watch.RemoveAt(i);
                }
            }
        }
    }
}
