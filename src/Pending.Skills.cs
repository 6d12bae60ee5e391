// PENDING: compile-only skeletons, replaced by the real classes (issues 7 and 8).
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
namespace MightGuyMod
{
    public static class VoiceLoadout
    {
        public enum Lang { Japanese = 0, English = 1 }
        public static void Register(GameObject body, string prefix, Sprite jp, Sprite en, Action<SkillFamily> addFamily, Action<SkillDef> addSkill) { }
        public static Lang Get(CharacterBody body) => Lang.Japanese;
        public static Lang Get(Loadout loadout, BodyIndex body) => Lang.Japanese;
    }
    public static class GuyHoldHud
    {
        public static Sprite XSprite;
        public static void Install() { }
        public static void Deny(CharacterBody b) { }
    }
    public sealed class Asakujaku : BaseSkillState { }
    public sealed class PrimaryLotus : BaseSkillState { }
}
