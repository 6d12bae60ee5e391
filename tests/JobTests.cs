using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>One short run of the start per job of shared/jobs.md.</summary>
public class JobTests
{
    static float[] Hits(string output, string victim) => Regex.Matches(output, "^HIT " + victim + @" ([\d.]+) ", RegexOptions.Multiline)
        .Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void PluginLoadsAndRegistersItsContent()
    {
        string o = HostRun.Run("status\n");
        Assert.Contains("MIGHTGUY_MEDIA models=G2", o);
        Assert.Contains("MIGHTGUY_BUILD 0.8.3", o);
        Assert.Matches(@"MIGHTGUY_READY body=\d+ skills=1\d survivor=\d+ skins=", o);
        Assert.Contains("STATE Body=MightGuyMain", o);
    }

    [Fact]
    public void M1ComboHitsAndEndsInItsFinisher()
    {
        string o = HostRun.Run("spawn Lemurian 0 1 2.5\nwait 0.5\nhold m1\nwait 2.5\n");
        var hits = Hits(o, "Lemurian");
        Assert.Equal(25.92f, hits[0], 2);
        Assert.Contains(hits, h => System.Math.Abs(h - 49.68f) < 0.01f);
    }
}
