using MightGuyMod;
using UnityEngine;
using Xunit;

public class GestureTests
{
    [Fact]
    public void StrikeFramePassesStartHitEndAndTailAndPauseHoldsIt()
    {
        Time.time = 100f;
        var g = new Gesture
        {
            clip = "cmb00", startF = 0f, endF = 10f, hitF = 5f, hitFrac = 0.25f, tailF = 22f,
            playSeconds = 0.4f, holdSeconds = 0.1f, tailSeconds = 0.2f, duration = 0.8f, started = 100f
        };
        Assert.Equal(0f, g.Frame, 3);
        Time.time = 100.1f;                      // a quarter of the play: the hit frame
        Assert.Equal(5f, g.Frame, 3);
        g.Pause(0.05f);
        Time.time = 100.14f;                     // inside the pause the clock stands
        Assert.Equal(5f, g.Frame, 3);
        Time.time = 100.45f;                     // 0.4 s of play age: the end frame
        Assert.Equal(10f, g.Frame, 3);
        Time.time = 100.5f;                      // inside the hold
        Assert.Equal(10f, g.Frame, 3);
        Time.time = 100.65f;                     // half the tail: halfway to tailF
        Assert.Equal(16f, g.Frame, 3);
    }
}
