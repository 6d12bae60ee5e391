/*
 * Plays a 0.9-second burst: Begin builds a flash quad and two ring quads sharing one material and
 * fires steam puffs and sparks once; LateUpdate then rescales and retints the quads from Age.
 */
using UnityEngine;
using RoR2;

namespace MightGuyMod
{
    // A burst: camera-facing flash, two expanding additive rings, steam puffs and sparks, in the form colour.
    public sealed class BurstFx : FxBase
    {
        GameObject flash, ring, ring2; Material fm, rm; Color c;
        protected override void Begin()
        {
            life = 0.9f; c = GuyFx.FormColor(data.genericFloat);
            flash = Fx.Quad(transform, null, "flash"); fm = Fx.Additive(Fx.Soft); flash.GetComponent<Renderer>().sharedMaterial = fm;
            rm = Fx.Additive(Fx.Ring);
            // Turned to lie flat; ring2 faces the camera instead.
            ring = Fx.Quad(transform, rm, "ring"); ring.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ring2 = Fx.Quad(transform, rm, "ring2");
            for (int i = 0; i < 24; i++)
            {
                var off = Random.onUnitSphere;
                GuyFx.SteamPuff(data.origin + off, off * 8f * data.scale, 2f * data.scale, 0.7f,
                    new Color(c.r, c.g, c.b, 0.6f));
            }
            GuyFx.Sparks(data.origin, Vector3.up, 30, 20f * data.scale, c);
        }
        void LateUpdate()
        {
            // Skips frames until Begin has built the quads.
            if (!flash) return;
            var cam = Fx.Cam();
            if (cam) { flash.transform.rotation = cam.transform.rotation; ring2.transform.rotation = cam.transform.rotation; }
            // flashP falls from 1 to 0 over 0.25 s and ringP rises from 0 to 1 over 0.7 s, so at
            // Age 0.35 flashP is 0 and ringP is 0.5.
            float flashP = Mathf.Clamp01(1f - Age / 0.25f), ringP = Mathf.Clamp01(Age / 0.7f);
            float near = cam ? QuadAnim.NearFade(cam.transform.position, data.origin, data.scale * 4f) : 1f;
            flash.transform.localScale = Vector3.one * data.scale * 4f * (0.5f + 0.5f * flashP);
            fm.SetColor("_TintColor", new Color(Mathf.Lerp(c.r, 1f, 0.5f), Mathf.Lerp(c.g, 1f, 0.5f), Mathf.Lerp(c.b, 1f, 0.5f),
                flashP * near));
            // The square root front-loads growth: at ringP 0.25 the ring spans 6.5 × scale, over
            // half its final 11.
            ring.transform.localScale = Vector3.one * data.scale * (2f + 9f * Mathf.Sqrt(ringP));
            ring2.transform.localScale = Vector3.one * data.scale * (1.5f + 6f * Mathf.Sqrt(ringP));
            // Both rings share rm, so they fade together, and nearness dims them to no less than
            // 35%.
            rm.SetColor("_TintColor", new Color(c.r, c.g, c.b, (1f - ringP) * 0.9f * Mathf.Lerp(0.35f, 1f, near)));
        }
    }
}
