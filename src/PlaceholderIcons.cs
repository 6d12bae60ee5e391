using UnityEngine;

namespace MightGuyMod
{
    /// Programmatic 128x128 placeholder icon for an ability slot. A red ring on a
    /// dark field: plainly a stand-in, never mistaken for finished art.
    public static class PlaceholderIcons
    {
        public static Texture2D Make(string role)
        {
            const int n = 128;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres map onto -1..1 on each axis, so the 0.30 threshold fills a
                    // disc of radius about 0.55 of the half-width, near 35 pixels.
                    float dx = (x - (n - 1) * 0.5f) / ((n - 1) * 0.5f);
                    float dy = (y - (n - 1) * 0.5f) / ((n - 1) * 0.5f);
                    bool ring = dx * dx + dy * dy < 0.30f;
                    px[y * n + x] = ring ? new Color(0.90f, 0.15f, 0.12f) : new Color(0.12f, 0.05f, 0.05f);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            // Every call logs one warning naming the role.
            Plugin.Log.LogWarning("MIGHTGUY_ICON missing " + role + " (placeholder used)");
            return tex;
        }
    }
}
