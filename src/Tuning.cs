/*
 * Holds the mod's BepInEx settings in static ConfigEntry fields. They cover body stats, every
 * skill, the passive, voice lines, wall running and debug. Bind has to run with the plugin's
 * ConfigFile before any field is read, because the fields stay null until then. Bind registers all
 * the entries and then runs Migrate030 and Migrate031 in that order. Together they move entries
 * still at a former default to the current defaults. DefaultsVersion, stored in the file itself,
 * records which migrations have already run, so each one changes a given file at most once.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ItachiMod
{
    public static class Tuning
    {
        /// <summary>
        /// Holds 0 in a new or older file, 30 after Migrate030 and 31 after Migrate031.
        /// </summary>
        public static ConfigEntry<int> DefaultsVersion;
        public static ConfigEntry<bool> Verbose;

        /// <summary>
        /// Both wall-run entries are bound with AcceptableValueRange, so BepInEx clamps file values
        /// into those ranges.
        /// </summary>
        public static ConfigEntry<float> WallSpeed, WallMinimumAngle;

        public static ConfigEntry<float> BaseHealth, BaseArmor, BaseDamage;
        public static ConfigEntry<float> MoveSpeed, SprintMultiplier, Acceleration, JumpPower, AirControl;
        public static ConfigEntry<int> JumpCount;

        public static ConfigEntry<float> PrimaryVoiceChance, PrimaryVoiceCooldown;
        public static ConfigEntry<float> M1Hit1, M1Hit2, M1Hit3, M1Hit4, M1Proc, M1Speed, M1MoveFraction, M1Reach;
        public static ConfigEntry<float> M2FlameDamage, M2ShurikenDamage, M2Proc, M2Cooldown, M2Range;
        public static ConfigEntry<int> M2Flames, M2Charges;
        public static ConfigEntry<float> TskStab, TskFinalStab, TskBreak, TskStabProc, TskCooldown;
        public static ConfigEntry<float> EphRange, EphCone, EphWindow, EphDamage, EphProc, EphCooldown;
        public static ConfigEntry<int> EphMaxVictims;
        public static ConfigEntry<float> AmaRange, AmaIgnite, AmaBurn, AmaDuration, AmaBossDuration, AmaBurnProc;
        public static ConfigEntry<float> AmaPatchDamage, AmaPatchSeconds, AmaPatchRadius, AmaCooldown;
        public static ConfigEntry<float> DeceiveBonus, DeceiveSeconds;
        public static ConfigEntry<float> CloneRange, CloneLife, CloneCooldown, CloneRadius, CloneDamage, CloneProc, CloneForce, CloneTaunt;

        // 0.3.0 changed eight defaults. Entries still at the old default are moved to the new defaults once;
        // any other value is kept.
        static void Migrate030(ConfigFile c)
        {
            // This entry is bound here and not in Bind's main list, so the migrations must run
            // before DefaultsVersion is used. A new file starts at 0.
            DefaultsVersion = c.Bind("Debug", "Defaults version", 0, "Internal: last mod version whose new default values were applied to this file (leave as is).");
            // Files already at 30 or more skip this whole step.
            if (DefaultsVersion.Value >= 30) return;
            int moved = 0;
            // Counts a move only when the stored value matches the old default to within 0.0001.
            // Any value the user changed, even slightly, is left alone.
            void Move(ConfigEntry<float> e, float oldDefault)
            {
                if (e == null || Mathf.Abs(e.Value - oldDefault) >= 0.0001f) return;
                // DefaultValue is the default given in Bind, stored as object, hence the cast. For
                // example, M2Cooldown at 3 becomes 5.
                e.Value = (float)e.DefaultValue;
                moved++;
            }
            // On a brand new file every value already equals its current default. None match these
            // old defaults, so moved stays 0 and only the version changes.
            Move(M2Cooldown, 3f);
            Move(EphRange, 30f);
            // TskStab goes from 1.5 to 1.875, and TskFinalStab and TskBreak follow the same rule
            // with their own old values.
            Move(TskStab, 1.5f);
            Move(TskFinalStab, 4.5f);
            Move(TskBreak, 6.5f);
            Move(AmaIgnite, 3.5f);
            // AmaBurn at 1.5 goes straight to the current default of 0.75, so a file on version 0
            // never passes through 1.875.
            Move(AmaBurn, 1.5f);
            Move(AmaPatchDamage, 1f);
            // Writing 30 only after the moves means a later start skips Migrate030 entirely.
            DefaultsVersion.Value = 30;
            Plugin.Log.LogInfo("ITACHI_CONFIG 0.3.0 defaults applied to " + moved + " untouched entries");
        }

        // 0.3.1: the Amaterasu burn a lot lower, but burning until the target dies.
        static void Migrate031()
        {
            // For a file at version 30, this is the only migration that still changes values.
            if (DefaultsVersion.Value >= 31) return;
            int moved = 0;
            // A file still at the former AmaBurn default of 1.875 drops to 0.75. A value of 2, for
            // example, is kept.
            if (AmaBurn != null && Mathf.Abs(AmaBurn.Value - 1.875f) < 0.0001f) { AmaBurn.Value = (float)AmaBurn.DefaultValue; moved++; }
            DefaultsVersion.Value = 31;
            Plugin.Log.LogInfo("ITACHI_CONFIG 0.3.1 defaults applied to " + moved + " untouched entries");
        }

        /// <summary>
        /// Bind calls must come before the migrations, because Move and Migrate031 read these
        /// entries' values and defaults.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            BaseHealth = c.Bind("Body", "Base health", 115f, "Base max health (+30% per level like vanilla). Agile, not a tank.");
            BaseArmor = c.Bind("Body", "Base armor", 5f, "Base armor.");
            BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
            MoveSpeed = c.Bind("Body", "Move speed", 7.3f, "Base move speed (m/s). Vanilla survivors 7.");
            SprintMultiplier = c.Bind("Body", "Sprint multiplier", 1.45f, "Sprint speed multiplier. Vanilla 1.45.");
            Acceleration = c.Bind("Body", "Acceleration", 80f, "Ground acceleration. Vanilla 80.");
            JumpPower = c.Bind("Body", "Jump power", 16f, "Jump power. Vanilla 15-16.");
            JumpCount = c.Bind("Body", "Jump count", 2, "Jumps (2 = one air jump).");
            AirControl = c.Bind("Body", "Air control", 0.4f, "Air control (0-1). Commando 0.25.");

            M1Hit1 = c.Bind("M1 Uchiha Execution", "Hit 1 damage", 2.2f, "Kunai Slash coefficient (220%).");
            M1Hit2 = c.Bind("M1 Uchiha Execution", "Hit 2 damage", 2.4f, "Turning Kick coefficient (240%).");
            M1Hit3 = c.Bind("M1 Uchiha Execution", "Hit 3 damage", 2.6f, "Shadow Feint coefficient (260%, the crow clone's strike).");
            M1Hit4 = c.Bind("M1 Uchiha Execution", "Hit 4 damage", 4.2f, "Crossing Execution coefficient (420%, Itachi + clone; one damage event).");
            M1Proc = c.Bind("M1 Uchiha Execution", "Proc coefficient", 1f, "Proc coefficient of every M1 hit.");
            M1Speed = c.Bind("M1 Uchiha Execution", "Speed scale", 1f, "Multiplier on every M1 strike duration (lower = faster). Attack speed still applies.");
            // The range 0.05 to 1 is enforced by BepInEx clamping. For example, 0 becomes 0.05 and
            // 1.5 becomes 1.
            M1MoveFraction = c.Bind("M1 Uchiha Execution", "Move speed while attacking (fraction of normal)", 0.8f,
                new ConfigDescription("Move speed while an M1 strike plants him, as a fraction of normal move speed. Moving without queuing the next strike lifts it.", new AcceptableValueRange<float>(0.05f, 1f)));
            M1Reach = c.Bind("M1 Uchiha Execution", "Reach", 3.4f, "Melee reach (m) from his chest along the aim, for hits 1, 2 and 4. Hit 3 (the clone) reaches further.");

            M2Flames = c.Bind("M2 Phoenix Flower", "Flames", 6, "Flames per cast (each hides one shuriken).");
            M2FlameDamage = c.Bind("M2 Phoenix Flower", "Flame damage", 1.2f, "Coefficient per flame (120%).");
            M2ShurikenDamage = c.Bind("M2 Phoenix Flower", "Shuriken damage", 0.6f, "Coefficient per hidden shuriken (60%), dealt when the shuriken itself strikes.");
            M2Proc = c.Bind("M2 Phoenix Flower", "Proc coefficient", 0.6f, "Proc coefficient per flame and per shuriken.");
            M2Charges = c.Bind("M2 Phoenix Flower", "Charges", 1, "Stored casts (Backup Magazine adds more).");
            M2Cooldown = c.Bind("M2 Phoenix Flower", "Recharge", 5f, "Seconds per charge (0.3.0: 3 -> 5).");
            M2Range = c.Bind("M2 Phoenix Flower", "Range", 60f, "Maximum flight distance (m) of the flames and shuriken.");

            // TsukuyomiServer.FixedUpdate reads this value for each single thrust, and
            // TskFinalStab and TskBreak for the last two timeline events.
            TskStab = c.Bind("C Tsukuyomi", "Thrust damage", 1.875f, "Coefficient of each of the six single sword thrusts (187.5%; 0.3.0 +25%).");
            TskFinalStab = c.Bind("C Tsukuyomi", "Final thrust damage", 5.625f, "Coefficient of the joint final thrust (562.5%, one damage event; 0.3.0 +25%).");
            TskBreak = c.Bind("C Tsukuyomi", "Collapse damage", 8.125f, "Coefficient of the psychic damage when the nightmare breaks (812.5%; 0.3.0 +25%).");
            // Applies only to the single thrusts, because FixedUpdate passes 1 for the final
            // thrust and the collapse.
            TskStabProc = c.Bind("C Tsukuyomi", "Thrust proc coefficient", 0.5f, "Proc coefficient of each single thrust (the final thrust and the collapse use 1).");
            TskCooldown = c.Bind("C Tsukuyomi", "Recharge", 20f, "Cooldown in seconds.");

            CloneRange = c.Bind("Shift Explosive Crow Clone", "Placement range", 72f, "How far from Itachi (m) the clone can be placed.");
            CloneLife = c.Bind("Shift Explosive Crow Clone", "Clone lifetime", 8f, "Seconds the clone stands before it detonates on its own.");
            CloneCooldown = c.Bind("Shift Explosive Crow Clone", "Recharge", 16f, "Cooldown in seconds, running from the placement.");
            CloneRadius = c.Bind("Shift Explosive Crow Clone", "Explosion radius", 14f, "Explosion radius (m).");
            CloneDamage = c.Bind("Shift Explosive Crow Clone", "Explosion damage", 8f, "Explosion coefficient (800%), one damage event per enemy.");
            CloneProc = c.Bind("Shift Explosive Crow Clone", "Explosion proc coefficient", 1f, "Proc coefficient of the explosion.");
            CloneForce = c.Bind("Shift Explosive Crow Clone", "Explosion force", 3000f, "Knockback force of the explosion.");
            CloneTaunt = c.Bind("Shift Explosive Crow Clone", "Attention radius", 25f, "Enemies within this distance (m) of the clone turn their attention to it. 0 = off.");

            EphRange = c.Bind("X Ephemeral", "Range", 60f, "Enemies within this distance (m) that are looking toward Itachi can be caught.");
            EphCone = c.Bind("X Ephemeral", "Gaze tolerance", 75f, "How far (degrees) an enemy's facing may be off Itachi and still count as watching him (forgiving cone).");
            // This is an int entry, unlike the other Ephemeral settings.
            EphMaxVictims = c.Bind("X Ephemeral", "Max victims", 24, "Most enemies one cast deceives (performance cap; nearest first).");
            EphWindow = c.Bind("X Ephemeral", "Deception window", 2.4f, "Seconds the false Itachis hold the victims' attention before they break into crows.");
            EphDamage = c.Bind("X Ephemeral", "Shuriken damage", 4.5f, "Total shuriken coefficient per victim (450%), split over the shuriken that strike it.");
            EphProc = c.Bind("X Ephemeral", "Shuriken proc coefficient", 0.5f, "Proc coefficient of each shuriken.");
            EphCooldown = c.Bind("X Ephemeral", "Recharge", 12f, "Cooldown in seconds.");

            AmaRange = c.Bind("R Amaterasu", "Range", 60f, "How far (m) his gaze reaches.");
            AmaIgnite = c.Bind("R Amaterasu", "Ignition damage", 4.375f, "Coefficient of the ignition (437.5%; 0.3.0 +25%).");
            // This default is the target of Migrate030's AmaBurn move and of Migrate031's move.
            AmaBurn = c.Bind("R Amaterasu", "Burn damage per second", 0.75f, "Burn coefficient per second (75%/s; 0.3.1: lower, but the burn lasts until the target dies); ticks twice a second. Recasting refreshes the burn, it never stacks.");
            AmaDuration = c.Bind("R Amaterasu", "Burn duration (non-boss)", 0f, "Seconds the black flames burn on a normal enemy or elite. 0 = until the target dies (0.3.1 default; was 6 s).");
            AmaBossDuration = c.Bind("R Amaterasu", "Burn duration on bosses", 30f, "Seconds the black flames burn on a boss (champion or teleporter boss, Mithrix and the like).");
            AmaBurnProc = c.Bind("R Amaterasu", "Burn proc coefficient", 0.2f, "Proc coefficient of each burn tick (the ignition uses 1).");
            AmaPatchDamage = c.Bind("R Amaterasu", "Residual fire damage per second", 1.25f, "Coefficient per second (125%/s; 0.3.0 +25%) to enemies standing in the black fire left where a burning enemy died (or where he looked at the ground).");
            AmaPatchSeconds = c.Bind("R Amaterasu", "Residual fire duration", 4f, "Seconds the residual black fire stays.");
            AmaPatchRadius = c.Bind("R Amaterasu", "Residual fire radius", 3f, "Radius (m) of the residual black fire.");
            AmaCooldown = c.Bind("R Amaterasu", "Recharge", 28f, "Cooldown in seconds.");

            DeceiveBonus = c.Bind("Passive Master of Deception", "Bonus damage", 0.5f, "Extra damage (+50%) on the guaranteed critical strike of the first M1/M2 hit on a Deceived enemy.");
            // TsukuyomiServer applies this duration to a victim who survives the collapse.
            DeceiveSeconds = c.Bind("Passive Master of Deception", "Deceived duration", 4f, "Seconds an enemy stays Deceived (after the Ephemeral window, after Tsukuyomi, after turning on the crow clone).");

            PrimaryVoiceChance = c.Bind("Voice", "Primary voice chance per combo", 0.35f, "Chance (0-1) that one M1 combo string says one voice line.");
            PrimaryVoiceCooldown = c.Bind("Voice", "Primary voice cooldown", 8f, "Minimum seconds between two primary-attack voice lines (grunts included).");

            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f, new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.", new AcceptableValueRange<float>(2f, 25f)));
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f, new ConfigDescription("Most downward diagonal (degrees) that keeps him on the wall.", new AcceptableValueRange<float>(-30f, 0f)));

            // This is bound after every other entry but before the migrations, which log through
            // Plugin.Log regardless of this setting.
            Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines for troubleshooting.");

            // Migrate030 must come first because it binds DefaultsVersion. Migrate031 reads that
            // field and would find it null if it ran first.
            Migrate030(c);
            Migrate031();
        }
    }
}
