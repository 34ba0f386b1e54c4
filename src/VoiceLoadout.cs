using System;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ItachiMod
{
    // The voice language as a loadout-only slot on the body: its family holds a Japanese and an
    // English variant, and nothing ever activates it.
    public static class VoiceLoadout
    {
        // The values are relied on: 0 and 1 are packed into the select-voice key.
        public enum Lang { Japanese = 0, English = 1 }

        // Index of the voice slot among the body's GenericSkills, as loadouts count them.
        static int slot = -1;

        public static void Register(GameObject body, string tokenPrefix, Sprite jpIcon, Sprite enIcon,
            Action<SkillFamily> addFamily, Action<SkillDef> addSkill)
        {
            GenericSkill s = body.AddComponent<GenericSkill>();
            s.skillName = tokenPrefix + "Voice";
            SkillFamily f = ScriptableObject.CreateInstance<SkillFamily>();
            f.name = tokenPrefix + "VoiceFamily";
            f.variants = new[] { Variant(tokenPrefix, "JP", "Japanese voice", jpIcon, addSkill), Variant(tokenPrefix, "EN", "English voice", enIcon, addSkill) };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, f);
            addFamily(f);
            slot = Array.IndexOf(body.GetComponents<GenericSkill>(), s);
        }

        static SkillFamily.Variant Variant(string prefix, string key, string title, Sprite icon, Action<SkillDef> addSkill)
        {
            SkillDef d = ScriptableObject.CreateInstance<SkillDef>();
            d.name = d.skillName = prefix + "_VOICE_" + key;
            d.skillNameToken = prefix + "_VOICE_" + key;
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = icon;
            d.activationState = new SerializableEntityStateType(typeof(Idle));
            d.activationStateMachineName = "Weapon";
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, "Voice lines in " + title.Split(' ')[0] + ".");
            addSkill(d);
            return new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false, null) };
        }

        /// <summary>The chosen language of that body in the loadout; Japanese when unset.</summary>
        public static Lang Get(Loadout loadout, BodyIndex body)
        {
            if (loadout == null || slot < 0) return Lang.Japanese;
            return loadout.bodyLoadoutManager.GetSkillVariant(body, slot) == 1 ? Lang.English : Lang.Japanese;
        }

        /// <summary>The language of a spawned body, from its master's loadout.</summary>
        public static Lang Get(CharacterBody body)
        {
            return body && body.master ? Get(body.master.loadout, body.bodyIndex) : Lang.Japanese;
        }
    }
}
