using BepInEx.Configuration;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ItachiMod
{
    public static class Tsk
    {


        // The boss classifier.
        public static bool IsBoss(CharacterBody b) { return b && b.isChampion; }

        // ---------- SCHEDULE (seconds). Every name on screen is tuned here. ----------
        public static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        // Motion-tuning knobs
        public static float Cast = 0.50f;     // the cast state
        public static float TForm = 0.22f;     // the dome starts forming; the drone starts
        public static float TFormed = 0.95f;     // the dome is fully formed
        public static float TNeg = 0.34f;     // the victim turns negative; the eye fades
        public static float TCross = 0.40f;     // the cross starts rising from the floor
        public static float TCrossUp = 1.00f;     // the cross is up; the ropes show
        public static float TApp = 0.95f;     // the first apparition appears
        public static float AppStagger = 0.16f;     // per-apparition arrival stagger
        public static float AppForm = 0.38f;     // each apparition fades in as crows converge on it
        /// <summary>
        /// Stab times rise steadily, with gaps shrinking from 0.36 s to 0.25 s, so the stabs speed
        /// up.
        /// </summary>
        public static float[] Stabs = { 1.80f, 2.16f, 2.50f, 2.81f, 3.09f, 3.34f }; // natural growing cadence
        /// <summary>
        /// The final stab, collapse and end times continue the ascending order after the last entry
        /// in Stabs.
        /// </summary>
        public static float TFinalStab = 3.95f;
        public static float TCollapse = 4.25f;      // the nightmare breaks
        public static float TEnd = 4.75f;

        /// <summary>
        /// Antic, Thrust, Hold and Retract are seconds; Draw is how far the blade draws back.
        /// </summary>
        public static float Antic = 0.20f,
                            Thrust = 0.08f,     // a shallow almost-straight jab
                            Hold = 0.16f,
                            Retract = 0.20f,
                            Draw = 0.36f;
        public static float Range = 64f, Cone = 13f, HoldExtra = 0.12f;
        public static float BackNeg = 1.0f;
        public static float BackTintR = 0.42f, BackTintG = 0.012f, BackTintB = 0.020f;
        public static float DomeGain = 0.50f;   // the dome's tint brightness
        public static float DomeAlpha = 0.62f;
        public static float InsideCaster = 0.60f, InsideOther = 0.35f;  // dome alpha with the camera inside: caster's view, others'
        public static float HaloAlpha = 0.80f;
        public static float InvertGain = 1.0f, NegK = 1.0f, NegGain = 0.85f,
                            NegBright = 1.00f, NegMid = 0.86f, NegDark = 0.42f, NegGamma = 1.4f;
        public static float MistAlpha = 0.46f, MistTop = 1.15f,    // mist layer alpha and top height
                            StreakAlpha = 0.85f;
        public static float FlashK = 1.0f, FlashTime = 0.06f,
                            DrainR = 0.80f, DrainG = 0.05f, DrainB = 0.04f, DrainK = 1.0f, GrayBoost = 1.25f, FillLight = 1.30f;
        public static bool FormFlash = false;
        public static float MoonSize = 0.43f, MoonBack = 0.70f, MoonUp = 0.50f,
                            MoonGain = 0.62f, MoonGlow = 0.32f, LightIntensity = 0f, LightRange = 1.7f;
        public static float AppTintR = 0.92f, AppTintG = 0.86f, AppTintB = 0.92f,
                            EyeGlow = 2.20f,
                            BladeGlow = 0.75f,
                            AppMaxScale = 1.70f,
                            FloorGain = 0.50f, CrossGray = 0.45f;
        public static float Jolt = 2.4f, LiftMax = 1.6f;
        public static float[] Angles = { 38f, -38f, 102f, -102f };
        /// <summary>
        /// Six entries, like Stabs, and every value lies in 0–3, the index range of the four-entry
        /// Angles and Heights.
        /// </summary>
        public static int[] Order = { 0, 3, 1, 2, 0, 3 };
        public static float[] Heights = { 0.10f, -0.14f, 0.02f, -0.04f }; // small vertical step only
        public static bool VertexAlpha = true;
        public static int NegSquares = 2;   // concentric squares per body
    }
}
