/*
 * Declares the six M1 chains and their strike tables, which GuyStrike reads by casting a Chain to
 * a row index of All and clamping its stage into that row. Each Strike gives a clip, its start,
 * hit, end and tail frames, and flags that GuyStrike uses for timing, motion, force and effects.
 * GuyStrike converts these frames to seconds at 30 per second. Pick chooses a row when a chain
 * starts over, and Air decides whether a strike floats the body and widens its hit search. The
 * enum order matters because GuyStrike compares chains with >= to tell the Seventh and Eighth
 * forms apart, so the ground and air pairs must stay grouped in this order.
 */
using UnityEngine;
namespace MightGuyMod
{
    /// <summary>The M1 chains, in the row order of Chains.All.</summary>
    public enum Chain { BaseGround, BaseAir, SeventhGround, SeventhAir, EighthGround, EighthAir }
    /// <summary>The fixed strike ordering of every M1 chain: clip, loop start, strike and end
    /// frames, tail, and the presentation flags of each strike.</summary>
    public static class Chains
    {
        /// <summary>Whether a chain is an aerial one, which performs its strikes falling.</summary>
        public static bool Air(Chain c) { return c == Chain.BaseAir || c == Chain.SeventhAir || c == Chain.EighthAir; }
        /// <summary>The chain to start with, for the form and the ground contact.</summary>
        public static Chain Pick(GuyForm f, bool grounded)
        {
            // Eighth is tested before Seventh, and any other form falls to the base chains; for
            // example, the Seventh form off the ground gives SeventhAir, which is row 3 of All.
            if (f == GuyForm.Eighth) return grounded ? Chain.EighthGround : Chain.EighthAir;
            if (f == GuyForm.Seventh) return grounded ? Chain.SeventhGround : Chain.SeventhAir;
            // The same ground contact that picks here also decides later whether a strike floats,
            // so a chain picked in the air stays aerial even after landing.
            return grounded ? Chain.BaseGround : Chain.BaseAir;
        }
        /// <summary>The declared strikes of each chain.</summary>
        public static readonly Strike[][] All = new Strike[6][]
        {
            new[] {
                new Strike{clip="cmb00", s=0,hit=5, e=10, tail=22},
                new Strike{clip="cmb01", s=0,hit=6, e=11, tail=22},
                new Strike{clip="cmb02", s=0,hit=6, e=12, tail=26, kick=true,fx="kick"},
                new Strike{clip="cmb04", s=0,hit=8, e=13, tail=24, carry=4},
                new Strike{clip="cmb06", s=0,hit=11,e=20, tail=38, hold=0.42f,fin=true,heavy=true,fx="backfist"}},
            new[] {
                new Strike{clip="cma00", s=0,hit=5, e=9,  tail=18},
                new Strike{clip="cma01", s=0,hit=7, e=11, tail=22, kick=true,fx="kick"},
                new Strike{clip="cma02", s=0,hit=6, e=10, tail=20},
                new Strike{clip="cma03", s=0,hit=14,e=20, tail=38,fin=true,kick=true,fx="spin", extra=new float[]{5}, reachMul=1.25f}},
            new[] {
                new Strike{clip="cmb12", s=0,hit=6, e=10, tail=12},
                new Strike{clip="cmb12", s=12,hit=19,e=22,tail=26},
                new Strike{clip="cmb14", s=0,hit=7, e=11, tail=24, kick=true,fx="kick", lift=6},
                new Strike{clip="cmb17", s=14,hit=27,e=29, tail=31, hold=0.26f,fin=true,kick=true,heavy=true,fx="heel"}},
            new[] {
                new Strike{clip="cmb15", s=0,hit=6, e=10, tail=16, kick=true,fx="kick"},
                new Strike{clip="cmb13", s=15,hit=24,e=28,tail=30, kick=true,fx="kick", lift=5},
                new Strike{clip="cmb13", s=30,hit=38,e=41,tail=55, fin=true,kick=true,heavy=true,fx="axe", reachMul=1.2f}},
            new[] {
                new Strike{clip="awsatk00", s=0,hit=4, e=8,  tail=16, yaw=12},
                new Strike{clip="awsatk01", s=0,hit=12,e=16, tail=30, kick=true,fx="kick", carry=9, extra=new float[]{8}, yaw=15},
                new Strike{clip="awsatk02", s=0,hit=10,e=14, tail=22, fx="pressure", yaw=30},
                new Strike{clip="awsatk03", s=0,hit=15,e=20, tail=42, hold=0.20f,fin=true,heavy=true,fx="airfist", extra=new float[]{5}, yaw=22}},
            new[] {
                new Strike{clip="awsata00", s=0,hit=4, e=8,  tail=14, yaw=15},
                new Strike{clip="awsata01", s=0,hit=5, e=9,  tail=18, kick=true,fx="kick", yaw=25},
                new Strike{clip="awsata02", s=0,hit=37,e=41, tail=52,fin=true,heavy=true,fx="flurry", extra=new float[]{4,12,16,20,24,28}, yaw=5}}
        };
    }
}
