// Stand-in for the game's RoR2 and EntityStates: UI. Plain own code written from the plug-in's calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ExtraSkillSlots;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    /// <summary>One buff on the HUD: its sprite and, for a stacking buff, its count.</summary>
    public class BuffIcon : MonoBehaviour
    {
        public int buffCount;
        public BuffDef buffDef;
        public TextMeshProUGUI stackCount;
        public Image iconImage;

        /// <summary>Shows buffDef and buffCount, through the On.RoR2.UI.BuffIcon hook chain.</summary>
        public void UpdateIcon()
        {
            global::On.RoR2.UI.BuffIcon.Call(this, icon => icon.UpdateIconBody());
        }

        private void UpdateIconBody()
        {
            if (iconImage)
            {
                iconImage.sprite = buffDef ? buffDef.iconSprite : null;
                iconImage.color = buffDef ? buffDef.buffColor : Color.white;
            }
            if (!stackCount) return;
            bool stacks = buffDef && buffDef.canStack;
            stackCount.enabled = stacks;
            stackCount.SetText(stacks ? buffCount.ToString() : "");
        }
    }
    /// <summary>
    /// The player's HUD: a SkillIcon for each skill slot of the target body (primary, secondary,
    /// utility, special, extra first and second) and, each frame, a BuffIcon for each buff it has.
    /// </summary>
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        private static readonly string[] SkillIconNames =
            { "Skill1Root", "Skill2Root", "Skill3Root", "Skill4Root", "ExtraSkill1Root", "ExtraSkill2Root" };

        public static ReadOnlyCollection<HUD> readOnlyInstanceList { get; } = instances.AsReadOnly();
        public CharacterMaster targetMaster;

        private GameObject bodyObject;
        private readonly SkillIcon[] skillIcons = new SkillIcon[SkillIconNames.Length];
        private readonly List<BuffIcon> buffIcons = new List<BuffIcon>();
        private Transform buffDisplay;

        /// <summary>The body shown: the one set here, else the live body of targetMaster.</summary>
        public GameObject targetBodyObject
        {
            get
            {
                if (bodyObject) return bodyObject;
                var body = targetMaster ? targetMaster.GetBody() : null;
                return body ? body.gameObject : null;
            }
            set { bodyObject = value; }
        }

        private void Awake()
        {
            var skills = NewChild("SkillIcons", transform).transform;
            for (int i = 0; i < skillIcons.Length; i++)
                skillIcons[i] = NewChild(SkillIconNames[i], skills).AddComponent<SkillIcon>();
            buffDisplay = NewChild("BuffDisplay", transform).transform;
        }

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }

        private void Update()
        {
            var target = targetBodyObject;
            var body = target ? target.GetComponent<CharacterBody>() : null;
            var skills = body ? body.GetComponent<SkillLocator>() : null;
            var extra = body ? body.GetComponent<ExtraSkillLocator>() : null;
            GenericSkill[] slots =
            {
                skills ? skills.primary : null, skills ? skills.secondary : null,
                skills ? skills.utility : null, skills ? skills.special : null,
                extra ? extra.extraFirst : null, extra ? extra.extraSecond : null,
            };
            for (int i = 0; i < skillIcons.Length; i++)
                if (skillIcons[i]) skillIcons[i].targetSkill = slots[i];
            ShowBuffs(body);
        }

        // Shown: every buff of the catalog that is not hidden and that the body has.
        private void ShowBuffs(CharacterBody body)
        {
            int shown = 0;
            if (body)
            {
                for (int i = 0; i < BuffCatalog.buffCount; i++)
                {
                    var def = BuffCatalog.GetBuffDef((BuffIndex)i);
                    if (!def || def.isHidden) continue;
                    int count = body.GetBuffCount(def);
                    if (count <= 0) continue;
                    var icon = shown < buffIcons.Count ? buffIcons[shown] : NewBuffIcon();
                    if (!icon.gameObject.activeSelf) icon.gameObject.SetActive(true);
                    icon.buffDef = def;
                    icon.buffCount = count;
                    icon.UpdateIcon();
                    shown++;
                }
            }
            for (int i = shown; i < buffIcons.Count; i++)
            {
                buffIcons[i].buffDef = null;
                buffIcons[i].buffCount = 0;
                if (buffIcons[i].gameObject.activeSelf) buffIcons[i].gameObject.SetActive(false);
            }
        }

        private BuffIcon NewBuffIcon()
        {
            var go = NewChild("BuffIcon", buffDisplay);
            var icon = go.AddComponent<BuffIcon>();
            icon.iconImage = go.AddComponent<Image>();
            icon.stackCount = NewChild("StackCount", go.transform).AddComponent<TextMeshProUGUI>();
            buffIcons.Add(icon);
            return icon;
        }

        private static GameObject NewChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }
    }
    /// <summary>One skill slot on the HUD.</summary>
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
    }
}
