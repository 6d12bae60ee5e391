using System;
using System.IO;
using System.Linq;
using MightGuyMod;
using Xunit;

public class PackTests
{
    // The placeholder pack ships beside the plug-in: every M1 strike's clip must reach its tail
    // frame, and the bones the ragdoll joins must exist, or the strikes and death lose their pose.
    [Fact]
    public void ShippedPackHoldsEveryStrikeClipAndTheRagdollBones()
    {
        var g = MightGuyPack.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "MightGuyModels.bin"))["G2"];
        foreach (var strike in Chains.All.SelectMany(row => row))
        {
            var clip = g.clips.FirstOrDefault(c => c.name == strike.clip);
            Assert.True(clip != null, strike.clip);
            Assert.True(clip.frames.Length > strike.tail, strike.clip);
            Assert.All(clip.frames, f => Assert.Equal(g.bones.Length, f.bones.Length));
        }
        foreach (var b in new[] { "pelvis", "spine1", "head", "l upperarm", "l forearm", "r upperarm", "r forearm", "l thigh", "l calf", "r thigh", "r calf" })
            Assert.Contains(g.bones, x => x.name == CharVisual.Prefix + b);
    }
}
