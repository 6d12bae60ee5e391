/*
 * Records press times in SekizoMemory, which SekizoPunch reads to pick its chain index. On the
 * authority it zeroes a partly used stock once the chain window passes without a press.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace MightGuyMod
{
    /// <summary>Punch stock that empties when the chain window runs out between presses.</summary>
    public sealed class SekizoSkillDef : SkillDef
    {
        public override void OnExecute(GenericSkill s)
        {
            var m = s.characterBody ? SekizoMemory.For(s.characterBody) : null;
            if (m)
            {
                // The previous press time is saved before the new one, so SekizoPunch compares
                // against the press before this one.
                m.prevPunch = m.lastPunch;
                m.lastPunch = Time.time;
            }
            base.OnExecute(s);
            Plugin.Log.LogInfo("MIGHTGUY_SEKIZO press stock=" + s.stock + "/" + s.maxStock);
        }

        public override void OnFixedUpdate(GenericSkill s, float dt)
        {
            base.OnFixedUpdate(s, dt);
            if (!s.characterBody || !s.characterBody.hasEffectiveAuthority) return;
            var m = SekizoMemory.For(s.characterBody);
            // A full or empty stock is left alone. With 2 of 3 left and no press within the
            // window, the stock drops to 0.
            if (s.stock > 0 && s.stock < s.maxStock && Time.time - m.lastPunch > Tuning.SekizoWindow.Value) s.stock = 0;
        }
    }

    /// <summary>Chain memory that outlives the state so the combo can continue across presses.</summary>
    public sealed class SekizoMemory : MonoBehaviour
    {
        public int count;
        public float lastPunch = -9f, prevPunch = -9f;

        /// <summary>
        /// The memory component is added to the body on first use and then reused.
        /// </summary>
        public static SekizoMemory For(CharacterBody b)
            => b.GetComponent<SekizoMemory>() ?? b.gameObject.AddComponent<SekizoMemory>();
    }
}
