using UnityEngine;

namespace MightGuyMod
{
    // Pressure release: hands the blast to GuyFx.PressureBlast and throws sparks along its direction,
    // in the form colour.
    public sealed class PressureWaveFx : FxBase
    {
        Material m; Vector3 dir;
        float len; Color c;
        readonly System.Collections.Generic.List<GameObject> rings = new System.Collections.Generic.List<GameObject>();

        protected override void Begin()
        {
            // genericFloat picks the form colour.
            life = 0.40f; c = GuyFx.FormColor(data.genericFloat);
            // The length is floored at 0.5 so the division never hits zero. Below that, dir is
            // shorter than a unit vector.
            var delta = data.start - data.origin; len = Mathf.Max(0.5f, delta.magnitude);
            dir = delta / len;
            GuyFx.PressureBlast(data.origin, data.start, data.scale, data.genericFloat);
            GuyFx.Sparks(data.origin, dir, 10, 24f * data.scale, c);
        }
        void LateUpdate() { }
    }
}
