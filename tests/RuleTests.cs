/*
 * Combines direct calls to Chains with host runs that count state changes and skill stock lines in
 * the log.
 */
using System.Text.RegularExpressions;
using MightGuyMod;
using Xunit;

/// <summary>The rules the jobs rest on: chain choice, skill stock, cooldown and priority refusals.</summary>
public class RuleTests
{
    [Fact]
    public void ChainFollowsFormAndGroundAndAirChainsAreTheOddOnes()
    {
        Assert.Equal(Chain.BaseGround, Chains.Pick(GuyForm.Base, true));
        Assert.Equal(Chain.BaseAir, Chains.Pick(GuyForm.Base, false));
        Assert.Equal(Chain.SeventhGround, Chains.Pick(GuyForm.Seventh, true));
        Assert.Equal(Chain.EighthAir, Chains.Pick(GuyForm.Eighth, false));
        Assert.True(Chains.Air(Chain.SeventhAir));
        Assert.False(Chains.Air(Chain.EighthGround));
    }

    [Fact]
    public void GateSkillsArriveFullWhileTheBaseSkillIsSpent()
    {
        // After the flicker the base shift reads 0/1; once x opens the Seventh, shift7 appears at
        // 1/1.
        string o = HostRun.Run("spawn Lemurian 0 1 12\nwait 0.5\npress shift\nwait 1\nstatus\npress x\nwait 1\nstatus\n");
        var shifts = Regex.Matches(o, @"SKILL shift=(\S+) stock=(\d/\d)");
        Assert.Equal("MightGuy_shift 0/1", shifts[0].Groups[1].Value + " " + shifts[0].Groups[2].Value);
        Assert.Equal("MightGuy_shift7 1/1", shifts[1].Groups[1].Value + " " + shifts[1].Groups[2].Value);
    }

    [Fact]
    public void ASpentSkillIsRefusedUntilItRecharges()
    {
        // Presses at 0.2 s, 2.2 s and 5.2 s: only the middle one falls inside the cooldown started
        // by the first.
        string o = HostRun.Run("spawn Lemurian 0 1 10\nwait 0.2\npress m2\nwait 2\npress m2\nwait 1\nstatus\nwait 2\npress m2\nwait 0.2\n");
        // Three presses: the one inside the 4 s cooldown is refused.
        Assert.Equal(2, Regex.Matches(o, "STATE Body -> DynamicEntry").Count);
    }

    [Fact]
    public void ACommittedStateRefusesLowerPriorityInterrupts()
    {
        // The lotus starts at 0.5 s, a flicker is pressed 0.3 s later and another 2 s after that.
        string o = HostRun.Run("spawn Lemurian 0 1 4\nwait 0.5\npress r\nwait 0.3\npress shift\nwait 2\npress shift\nwait 0.3\n");
        // Split cuts the log at each flicker press echo: before the first, between the two, and
        // after the second.
        var presses = o.Split("> press shift");
        Assert.Contains("STATE Body -> PrimaryLotus", presses[0]);
        Assert.DoesNotContain("BodyFlicker", presses[1]);
        Assert.Contains("STATE Body -> BodyFlicker", presses[2]);
    }
}
