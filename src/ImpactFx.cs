/*
 * Points the impact look from start toward origin, using up when the two points nearly coincide,
 * and adds a short camera shake whose amplitude follows data.scale.
 */
using UnityEngine;
using RoR2;

namespace MightGuyMod
{
    public sealed class ImpactFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.5f;
            var n = data.origin - data.start;
            n = n.sqrMagnitude > 0.001f ? n.normalized : Vector3.up;
            GuyFx.ImpactLook(data.origin, n, data.scale, data.genericFloat);
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin,
                new Wave { amplitude = 1f * data.scale, frequency = 26f }, 0.22f, 30f, true);
        }
    }
}
