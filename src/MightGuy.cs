using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using System;
using System.Runtime.CompilerServices;
using R2API;
using TMPro;

namespace MightGuyMod;

public static class GuyBuffs
{
    public static BuffDef Seventh, Eighth, Burnout; // timed gate bufs
    public static BuffDef EighthUsed;  // hidden lockout after an 8th gate use
    public static BuffDef Burnt;       // hidden lockout after burning out

    private static BuffDef Make(string name, Color c, bool stack, bool debuff, string icon, bool hidden = false)
    {
        var b = ScriptableObject.CreateInstance<BuffDef>();
        b.name = "MightGuy" + name;
        b.buffColor = c; b.canStack = stack; b.isDebuff = debuff; b.isHidden = hidden; b.isCooldown = false;
        b.iconSprite = Media.Icon(icon);
        Plugin.Buffs.Add(b);
        return b;
    }

    public static void Build()
    {
        // x7 / x8: stacking gate bufs with dedicated sprites.
        Seventh = Make("Seventh", Color.white, true, false, "x7");
        Eighth = Make("Eighth", Color.white, true, false, "x8");
        // Each call to Build adds another copy of this hook and creates another set of buffs.
        On.RoR2.UI.BuffIcon.UpdateIcon += (orig, icon) =>
        {
            // Runs after the original, so the text set here replaces the default stack text.
            orig(icon);
            // The casts make destroyed icons and labels compare as null under Unity's equality.
            if ((UnityEngine.Object)icon != null && (UnityEngine.Object)icon.stackCount != null)
            {
                if (icon.buffDef == Seventh || icon.buffDef == Eighth)
                {
                    icon.stackCount.enabled = true;
                    // stack count shown in seconds
                    icon.stackCount.SetText(icon.buffCount + "s");
                }
            }
        };
        // Burnout gets a gray sprite.
        Burnout = Make("Burnout", new Color(0.6f, 0.6f, 0.6f), false, true, "buff_burnout");
        // hidden lockout bufs share one sprite
        EighthUsed = Make("EighthUsed", new Color(0.5f, 0.2f, 0.2f), false, false, "buff_lockout", hidden: true);
        Burnt = Make("Burnt", new Color(0.4f, 0.15f, 0.1f), false, false, "buff_lockout", hidden: true);
    }
}

/// <summary>Per-body gate state, stored as a component on the body.</summary>
public sealed class GuyStageMemory : MonoBehaviour
{
    /// <summary>
    /// -1 means no stage has been recorded yet.
    /// </summary>
    public int eighthStage = -1;    // stage of the last 8th gate use
    public int burntStage = -1;     // stage of the last burnout
}
