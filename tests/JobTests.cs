/*
 * Each test writes a command script, runs it in a separate host process through HostRun, and
 * checks the printed log with string and regex matches; no plug-in type is called directly. The
 * scripts place enemies with spawn, drive input with press, hold, release, move and aim, pass time
 * with wait, and cut a run into segments with stage. The helpers below pull HIT damage, status
 * values and the text after a command's echo out of that log, so an assertion can be limited to
 * what was printed after a given command.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>One short run of the start per job of shared/jobs.md.</summary>
public class JobTests
{
    /// <summary>
    /// Opens the Seventh Gate with one x press, then lets two seconds pass so the commands that
    /// follow run inside the gate.
    /// </summary>
    const string Gate7 = "press x\nwait 2\n";
    /// <summary>
    /// Holding x for 2.5 s while the Seventh is open is what the tests expect to reach the Eighth
    /// ('X hold -&gt; Eighth charge'); the release is followed by 1.2 s before the next command.
    /// </summary>
    const string Gate8 = Gate7 + "hold x\nwait 2.5\nrelease x\nwait 1.2\n";

    /// <summary>
    /// Invariant culture, so the log's '.' decimals parse the same under any locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Damage numbers of every HIT line for one victim, in log order; the array is empty when that
    /// victim was never hit.
    /// </summary>
    static float[] Hits(string output, string victim) =>
        Regex.Matches(output, "^HIT " + victim + @" ([\d.]+) ", RegexOptions.Multiline).Select(m => Num(m.Groups[1].Value)).ToArray();

    /// <summary>A value of the last status line that carries it (e.g. "hp", "form", "move").</summary>
    static string Last(string output, string prefix, string key) =>
        Regex.Matches(output, "^" + prefix + ".* " + key + @"=(\S+)", RegexOptions.Multiline).Last().Groups[1].Value;

    /// <summary>
    /// Text from the last echo of the command ('&gt; ' plus the command) to the end, so a repeated
    /// command selects its final run; if the echo is absent, LastIndexOf gives -1 and Substring
    /// throws, failing the test.
    /// </summary>
    static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command, StringComparison.Ordinal));

    [Fact]
    public void PluginLoadsAndRegistersItsContent()
    {
        // A bare status run is enough to check the load-time lines: media, build, ready counts and
        // the registered content totals.
        string o = HostRun.Run("status\n");
        Assert.Contains("MIGHTGUY_MEDIA models=G2", o);
        Assert.Contains("MIGHTGUY_BUILD 0.8.3", o);
        Assert.Matches(@"MIGHTGUY_READY body=\d+ skills=1\d survivor=\d+ skins=", o);
        Assert.Contains("STATE Body=MightGuyMain", o);
        Assert.Contains("CONTENT henry.MightGuy bodies=1 masters=1 survivors=1 buffs=5 skills=14 families=7 effects=4 states=21", o);
    }

    [Fact]
    public void ConfigIsWrittenThenReadBackAndMigratedOnce()
    {
        // One config is shared by both runs: the first creates and migrates it, the second reads
        // the edited copy.
        string config = HostRun.NewConfig();
        string first = HostRun.Run("status\n", config);
        Assert.Contains("MIGHTGUY_CONFIG balance schema 0 -> 1", first);
        Assert.Contains("MIGHTGUY_STYLE", first);
        string text = File.ReadAllText(config);
        Assert.Contains("Strike damage = 2.16", text);
        Assert.Contains("HirudoraStyle = Pass08", text);
        // An edited value is used; one out of its range is clamped.
        File.WriteAllText(config, text.Replace("Strike damage = 2.16", "Strike damage = 3").Replace("Speed at base movement = 9", "Speed at base movement = 40"));
        string second = HostRun.Run("spawn Lemurian 0 1 2.5\nwait 0.5\nhold m1\nwait 0.6\n", config);
        // The migration is logged only on the first run; by the second run the file is already at
        // schema 1.
        Assert.DoesNotContain("MIGHTGUY_CONFIG balance schema", second);
        // The first hit scales with the Strike coefficient: the default run in the next test
        // expects 25.92 = 2.16 × 12, and here 3 × 12 = 36.
        Assert.Equal(36f, Hits(second, "Lemurian")[0], 2);
        // 40 is outside the wall-run speed range and is read back clamped to 25.
        Assert.Contains("MIGHTGUY_WALLRUN speed=25", second);
    }

    [Fact]
    public void M1ComboHitsSlowsHimOnTheGroundHangsInTheAirAndEndsInItsFinisher()
    {
        // The first part holds m1 on the ground against a Lemurian at z 2.5; after stage a second
        // Lemurian is placed higher and the combo starts 0.3 s after a jump.
        string o = HostRun.Run("spawn Lemurian 0 1 2.5\nwait 0.5\nhold m1\nwait 0.8\nstatus\nwait 1.7\nrelease m1\n" +
            "stage\nspawn Lemurian 0 2.5 2.5\npress jump\nwait 0.3\nhold m1\nwait 1.1\nstatus\n");
        var hits = Hits(o, "Lemurian");
        Assert.Equal(25.92f, hits[0], 2);
        // Some later hit must be 49.68, the finisher's damage.
        Assert.Contains(hits, h => Math.Abs(h - 49.68f) < 0.01f);
        // Only the first STATUS line is read, taken 0.8 s into the ground combo; his move speed
        // there must be below 7.5.
        Assert.True(Num(Regex.Match(o, @"STATUS .* move=([\d.]+)").Groups[1].Value) < 7.5f);
        // air is the log after the last stage, the jumping run; after 1.1 s of m1 he must still be
        // off the ground with y above 5.
        var air = After(o, "stage");
        Assert.Contains("grounded=False", air);
        Assert.True(Num(Regex.Match(air, @"STATUS .* pos=\([-\d.]+,([-\d.]+),").Groups[1].Value) > 5f);
    }

    [Fact]
    public void DynamicEntryKicksLaunchesReboundsAndLandsOnAMiss()
    {
        // Four segments: kick a Lemurian at z 10, kick a heavy Golem at the same spot, kick while
        // aimed backwards at nothing, and run toward a wall for 2.4 s before kicking.
        string o = HostRun.Run("spawn Lemurian 0 1 10\nwait 0.2\npress m2\nwait 0.5\nstatus\n" +
            "stage\nspawn Golem 0 1 10 heavy\nwait 0.2\npress m2\nwait 0.6\nstatus\n" +
            "stage\naim 180 0\npress m2\nwait 0.45\nstatus\nwait 1\nstatus\n" +
            "stage\naim 0 0\nmove 0 1\nwait 2.4\nmove 0 0\npress m2\nwait 1.5\nstatus\n");
        Assert.Equal(72f, Hits(o, "Lemurian")[0], 2);
        // The kick spends the single m2 stock.
        Assert.Contains("SKILL m2=MightGuy_m2 stock=0/1", o);
        // The first ENEMY Lemurian line must show a vertical speed above 5, the launch.
        Assert.True(Num(Regex.Match(o, @"ENEMY Lemurian .* vel=\([-\d.]+,([-\d.]+),").Groups[1].Value) > 5f);
        Assert.Equal(72f, Hits(o, "Golem")[0], 2);
        var golemRun = After(o, "spawn Golem");
        // After hitting the heavy Golem at z 10 he ends below z 8, thrown back toward where he
        // started.
        Assert.True(Num(Regex.Match(golemRun, @"STATUS .* pos=\([-\d.]+,[-\d.]+,([-\d.]+)\)").Groups[1].Value) < 8f);
        // With nothing in front the kick ends in EntryLand.
        Assert.Contains("STATE Body -> EntryLand", After(o, "aim 180"));
        var wall = After(o, "aim 0 0");
        Assert.Contains("STATE Body -> EntryImpact", wall);
        // Running into the wall ends in EntryImpact, with z between 26 and 29.5.
        Assert.InRange(Num(Regex.Match(wall, @"STATUS .* pos=\([-\d.]+,[-\d.]+,([-\d.]+)\)").Groups[1].Value), 26f, 29.5f);
    }

    [Fact]
    public void BodyFlickerTeleportsBehindTheEnemyAndClingsToAWall()
    {
        // First flicker toward a Lemurian at z 12; after stage a second one aimed 45° up.
        string o = HostRun.Run("spawn Lemurian 0 1 12\nwait 0.5\npress shift\nwait 0.3\nstatus\nstage\naim 0 45\npress shift\nwait 0.5\n");
        Assert.Matches(@"MIGHTGUY_FLICKER .*target=Lemurian", o);
        // Ending past z 12 means he arrived behind the enemy, and no HIT line shows the flicker
        // itself deals no damage.
        Assert.True(Num(Regex.Match(o, @"STATUS .* pos=\([-\d.]+,[-\d.]+,([-\d.]+)\)").Groups[1].Value) > 12f);
        Assert.Empty(Hits(o, "Lemurian"));
        // 0.3 s after the press the shift stock is spent and its cooldown reads 2.x seconds.
        Assert.Matches(@"SKILL shift=MightGuy_shift stock=0/1 cooldown=2\.\d", o);
        Assert.Contains("STATE Body -> FlickerCling", After(o, "stage"));
    }

    [Fact]
    public void LeafHurricaneFollowsTheFlickerWithoutSpendingM2()
    {
        // m2 pressed 0.3 s after the flicker becomes the hurricane: exactly three 22-damage hits
        // while the m2 stock stays at 1/1.
        string o = HostRun.Run("spawn Lemurian 0 1 12\nwait 0.5\npress shift\nwait 0.3\npress m2\nwait 1.5\nstatus\n");
        Assert.Equal(3, Hits(o, "Lemurian").Count(h => Math.Abs(h - 22f) < 0.01f));
        Assert.Contains("SKILL m2=MightGuy_m2 stock=1/1", o);
    }

    [Fact]
    public void SeventhGateOpensSwapsSkillsAndEndsOnTime()
    {
        // The final wait 51 plus the 2 s inside Gate7 carries the gate past its 52 s length.
        string o = HostRun.Run("spawn Lemurian 0 1 4\n" + Gate7 + "status\nwait 51\nstatus\n");
        Assert.Contains("MIGHTGUY_GATE open SEVENTH 52s", o);
        Assert.NotEmpty(Hits(o, "Lemurian"));
        Assert.Contains("MIGHTGUY_FORM owner form=Seventh", o);
        // This picks the status printed 2 s after opening: the buff timer reads 5x seconds, damage
        // is 15 and both gate skills are swapped in.
        var open = After(o, "wait 2");
        Assert.Contains("form=Seventh", open);
        Assert.Matches(@"buffs=\[MightGuySeventh:5\d\]", open);
        Assert.Contains("damage=15", open);
        Assert.Contains("SKILL shift=MightGuy_shift7", open);
        Assert.Contains("SKILL r=MightGuy_r7", open);
        Assert.Contains("MIGHTGUY_GATE end SEVENTH (expired)", o);
        // On expiry the gate logs a 23 s rest, and the x skill then shows 0/1 stock.
        Assert.Contains("MIGHTGUY_GATE rest 23s", o);
        Assert.Contains("SKILL x=MightGuy_x stock=0/1", After(o, "wait 51"));
    }

    [Fact]
    public void EighthGateOpensOncePerStage()
    {
        // Eighth once (36 s), then 37 s to let it expire and 23 s more, then the Seventh again and
        // a 1 s x hold that must be refused; after stage the same Gate8 script opens the Eighth
        // again.
        string o = HostRun.Run("spawn Lemurian 0 1 4\n" + Gate8 + "wait 37\nwait 23\n" + Gate7 + "hold x\nwait 1\nrelease x\nstage\n" + Gate8);
        Assert.Contains("MIGHTGUY_GATE X hold -> Eighth charge", o);
        Assert.Contains("MIGHTGUY_GATE open EIGHTH 36s (once this stage)", o);
        Assert.Contains("MIGHTGUY_BURN clothes burnt (eighth 12s left)", o);
        Assert.Contains("MIGHTGUY_GATE end EIGHTH (expired)", o);
        Assert.Contains("MIGHTGUY_GATE X hold denied (Eighth spent this stage)", o);
        Assert.Contains("MIGHTGUY_GATE open EIGHTH", After(o, "stage"));
    }

    [Fact]
    public void HirudoraClearsTheLaneAndEndsTheSeventh()
    {
        // The Lemurian at z 8 stands in the lane: one 96 hit, one lane hit and one blast hit are
        // expected, and the form is back to Base afterwards.
        string o = HostRun.Run("spawn Lemurian 0 1 8\n" + Gate7 + "press r\nwait 4\nstatus\n");
        Assert.Contains(Hits(o, "Lemurian"), h => Math.Abs(h - 96f) < 0.01f);
        Assert.Matches(@"MIGHTGUY_HIRUDORA end=\w+ travelled=[\d.]+ laneHits=1 blastHits=1", o);
        Assert.Contains("MIGHTGUY_GATE end SEVENTH (Hirudora)", o);
        Assert.Equal("Base", Last(o, "STATUS", "form"));
    }

    [Fact]
    public void NightGuyKicksTheHeavyTargetAndBurnsHimOut()
    {
        // The heavy Golem stands behind the Lemurian; the run must end with the Eighth closed by
        // the kick and MightGuyBurnout on the last status.
        string o = HostRun.Run("spawn Lemurian 0 1 8\nspawn Golem 0 1 16 heavy\n" + Gate8 + "press r\nwait 5\nstatus\n");
        Assert.Contains(Hits(o, "Lemurian"), h => Math.Abs(h - 192f) < 0.01f);
        Assert.Contains("MIGHTGUY_NIGHTGUY blast kick=True", o);
        Assert.Contains("MIGHTGUY_GATE end EIGHTH (Night Guy kick) burnout=True", o);
        Assert.Contains("MightGuyBurnout", Last(o, "STATUS", "buffs"));
    }

    [Fact]
    public void SekizoSpendsAStockPerPressAndEmptiesWhenIdle()
    {
        // Each press in the Eighth spends one of five stocks; after 4 s without presses the stock
        // reads 0/5, and the last hit is 172.8.
        string o = HostRun.Run("spawn Lemurian 0 1 8\n" + Gate8 + "press c\nwait 0.6\npress c\nwait 0.6\nstatus\nwait 4\nstatus\n");
        Assert.Contains("MIGHTGUY_SEKIZO press stock=4/5", o);
        Assert.Contains("MIGHTGUY_SEKIZO press stock=3/5", o);
        Assert.Equal(172.8f, Hits(o, "Lemurian").Last(), 2);
        Assert.Contains("SKILL c=MightGuy_c8 stock=0/5", After(o, "wait 4"));
    }

    [Fact]
    public void AsakujakuBurstsInTheAimedConeOnlyInsideTheGate()
    {
        // The first c press happens in base form and must produce no burst; the Beetle at x 8
        // stands outside the cone aimed down z.
        string o = HostRun.Run("spawn Lemurian 0 1 8\nspawn Beetle 8 1 8\npress c\nwait 1\nstatus\n" + Gate7 + "press c\nwait 3\n");
        // The log before the first '> press x' is the base-form part.
        var baseForm = o.Substring(0, o.IndexOf("> press x", StringComparison.Ordinal));
        Assert.Contains("STATE Body=MightGuyMain", baseForm);
        Assert.DoesNotContain("MIGHTGUY_ASAKUJAKU", baseForm);
        // The backreference \1 forces bursts, the burst total and hits to be the same number.
        Assert.Matches(@"MIGHTGUY_ASAKUJAKU bursts=(\d+)/\1 hits=\1", o);
        Assert.True(Hits(o, "Lemurian").Count(h => Math.Abs(h - 13.2f) < 0.01f) > 10);
        Assert.Empty(Hits(o, "Beetle"));
    }

    [Fact]
    public void PrimaryLotusDrivesALightEnemyDownAndDropsOnABoss()
    {
        // A Lemurian first, then after stage a boss Titan, each met by one lotus.
        string o = HostRun.Run("spawn Lemurian 0 1 4\nwait 0.5\npress r\nwait 3\nstage\nspawn Titan 0 1 5 boss\nwait 0.5\npress r\nwait 4\n");
        var lemurian = Hits(o, "Lemurian");
        // The light enemy takes 16.8 on the opening hit and 168 on the slam; the boss below takes
        // the same 168.
        Assert.Equal(16.8f, lemurian[0], 2);
        Assert.Equal(168f, lemurian[1], 2);
        Assert.Contains("MIGHTGUY_LOTUS slam heavy=False target=Lemurian hit=True", o);
        Assert.Contains("MIGHTGUY_LOTUS slam heavy=True target=Titan hit=True", o);
        Assert.Equal(168f, Hits(o, "Titan")[0], 2);
    }

    [Fact]
    public void WallRunCarriesHimAlongTheWallUntilHeJumpsOff()
    {
        // He runs forward 3.8 s to reach a wall, turns 90° and jumps onto it; the first two STATUS
        // lines are 0.5 s apart along the wall.
        string o = HostRun.Run("move 0 1\nwait 3.8\naim 90 0\npress jump\nwait 0.8\nstatus\nwait 0.5\nstatus\npress jump\nwait 0.3\nstatus\n");
        Assert.Contains("MIGHTGUY_WALLRUN hold", o);
        var run = Regex.Matches(o, @"^STATUS .* pos=\(([-\d.]+),([-\d.]+),", RegexOptions.Multiline);
        // Over 0.5 s x grows by 4.5, i.e. 9 units per second, the default 'Speed at base
        // movement', while y stays level to one decimal.
        Assert.Equal(4.5f, Num(run[1].Groups[1].Value) - Num(run[0].Groups[1].Value), 1);
        Assert.Equal(Num(run[0].Groups[2].Value), Num(run[1].Groups[2].Value), 1);
        Assert.Contains("MIGHTGUY_WALLRUN let go (jump)", o);
    }

    [Fact]
    public void DeathPlaysItsVoiceAndRagdoll()
    {
        // 500 damage kills him.
        string o = HostRun.Run("hurt 500\nwait 0.5\nstatus\n");
        Assert.Contains("SOUND Play_MightGuy_V_Death", o);
        Assert.Contains("MIGHTGUY_RAGDOLL spawned", o);
        Assert.Contains("STATE Body=MightGuyDeath", o);
    }

    [Fact]
    public void SkillsAndABossKillAreVoiced()
    {
        // m1 is held for 25 s against a boss Titan, then the Eighth is opened; the voice lines are
        // checked only after each command's echo.
        string o = HostRun.Run("spawn Titan 0 1 2.5 boss\nwait 0.5\npress m2\nwait 1\nhold m1\nwait 25\nrelease m1\n" + Gate8);
        Assert.Contains("SOUND Play_MightGuy_V_Entry", o);
        Assert.Matches("SOUND Play_MightGuy_V_(Friendship|Grow)", After(o, "hold m1"));
        Assert.Matches("SOUND Play_MightGuy_V_(Gate8|Gate8b|Kai)", After(o, "hold x"));
    }

    [Fact]
    public void VoiceLanguageFollowsTheLoadout()
    {
        // After voice en the kick uses VE_ events; after voice jp the same kick uses V_ events.
        string o = HostRun.Run("voice en\nstage\nspawn Lemurian 0 1 10\npress m2\nwait 1\nvoice jp\nstage\nspawn Lemurian 0 1 10\npress m2\nwait 1\n");
        Assert.Contains("SOUND Play_MightGuy_VE_Entry", o);
        Assert.Contains("SOUND Play_MightGuy_V_Entry", After(o, "voice jp"));
    }

    [Fact]
    public void CharacterSelectGreetsInTheChosenLanguage()
    {
        string o = HostRun.Run("lobby 1\nvoice en\nlobby 1\n");
        // Japanese is the language before any voice command.
        Assert.Contains("MIGHTGUY_SELECT_VOICE lang=Japanese kid=False event=Play_MightGuy_V_Select", o);
        Assert.Contains("MIGHTGUY_SELECT_VOICE lang=English kid=False event=Play_MightGuy_VE_Select", o);
    }

    [Fact]
    public void ExtraSkillKeysAreAssignedOnceAndRestoredPerProfile()
    {
        // Shared config: the first run assigns X and C and saves them under the host profile; the
        // second run restores them, and an x press still opens the Seventh.
        string config = HostRun.NewConfig();
        string first = HostRun.Run("bind\n", config);
        Assert.Contains("MIGHTGUY_KEYS action 100 -> X (first launch default)", first);
        Assert.Contains("MIGHTGUY_KEYS action 101 -> C (first launch default)", first);
        Assert.Contains("Profile host = X,C", File.ReadAllText(config));
        string second = HostRun.Run("bind\n" + Gate7 + "status\n", config);
        Assert.Contains("restoring this profile's own choice", second);
        Assert.Contains("MIGHTGUY_GATE open SEVENTH", second);
    }

    [Fact]
    public void HudShowsTheGateRingBuffTimeHoldRingAndDenyCue()
    {
        // The hold ring is read 0.7 s into an x hold and must be 0.3 to 0.8 full; that 2.7 s hold
        // opens the Eighth, and after 60 s of waiting a new hold in the same stage is denied with
        // its cue.
        string o = HostRun.Run(Gate7 + "status\nhold x\nwait 0.7\nstatus\nwait 2\nrelease x\nwait 37\nwait 23\n" + Gate7 + "hold x\nwait 0.5\nstatus\n");
        Assert.Contains("HUD MightGuyGateRing fill=", o);
        Assert.Matches(@"HUD buff MightGuySeventh text=5\ds", o);
        float hold = Num(Regex.Match(o, @"HUD MightGuyHoldRing fill=([\d.]+)").Groups[1].Value);
        Assert.InRange(hold, 0.3f, 0.8f);
        Assert.Contains("MIGHTGUY_HUD hold denied cue", o);
        Assert.Contains("HUD MightGuyHoldDenied", o);
    }

    [Fact]
    public void ModelIsBuiltAndSkinsFollowTheForm()
    {
        // Two runs: lobby then Seventh, and Eighth with a 25 s wait, a skin change and stage.
        string o = HostRun.Run("lobby 1\nstatus\n" + Gate7 + "status\n");
        string eighth = HostRun.Run(Gate8 + "status\nwait 25\nstatus\nskin 1\nstage\nstatus\n");
        string[] Worn(string output) => Regex.Matches(output, @"^STATUS .* skin=(\S+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        Assert.Matches("MIGHTGUY_OUTLINE _kao_0 added=[1-9]", o);
        Assert.Contains("MIGHTGUY_SKIN show group=0 burnt=False display=True", o);
        Assert.Equal(new[] { "Skin0", "Skin7" }, Worn(o));
        // The Eighth wears Skin8, then Skin8B once the clothes burn 12 s before its 36 s end, then
        // SkinW after skin 1 and stage.
        Assert.Equal(new[] { "Skin8", "Skin8B", "SkinW" }, Worn(eighth));
        Assert.DoesNotContain("missing clip", o);
    }

    [Fact]
    public void HitsShowTheMangaPanelAndPlayHitSounds()
    {
        string o = HostRun.Run("spawn Lemurian 0 1 2.5\nwait 0.5\nhold m1\nwait 2.5\n");
        // Every hit shows one manga panel, so the EFFECT count equals the HIT count.
        Assert.Equal(Hits(o, "Lemurian").Length, Regex.Matches(o, "EFFECT MightGuyMangaHit").Count);
        Assert.Matches("SOUND Play_MightGuy_S_MHit\\d", o);
        Assert.Contains("SOUND Play_MightGuy_S_MFin", o);
    }

    [Fact]
    public void PassivesTurnTheCameraSlideOffBodiesAndSpareAFall()
    {
        // Three segments: a flicker behind a Lemurian, a flicker aimed 80° down, and a flicker at
        // a Lemurian only 3.5 away.
        string o = HostRun.Run("spawn Lemurian 0 1 12\nwait 0.5\npress shift\nwait 1\nstatus\n" +
            "stage\naim 0 -80\npress shift\nwait 3\nstatus\n" +
            "stage\nspawn Lemurian 0 1 3.5\npress shift\nwait 1.4\nstatus\nwait 1\nstatus\n");
        Assert.Contains("CAMERA yaw=180", o);
        // Element 1 is the log between the first and second stage, the downward flicker, which
        // must end grounded at full 140/140 health.
        var fall = o.Split("> stage")[1];
        Assert.Contains("grounded=True", fall);
        Assert.Equal("140/140", Last(fall, "STATUS", "hp"));
        var z = Regex.Matches(After(o, "stage"), @"^STATUS .* pos=\([-\d.]+,[-\d.]+,([-\d.]+)\)", RegexOptions.Multiline);
        // In the last segment the second status must show z past 4.2, beyond the Lemurian at 3.5.
        Assert.True(Num(z[1].Groups[1].Value) > 4.2f);
    }
}
