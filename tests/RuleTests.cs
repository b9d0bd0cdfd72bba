/*
 * Checks the rules that the features rest on, mostly as pure calls on TrialPolicy, TrialReplay,
 * TrialPacket and two TrialNet entry points, using made-up clock values. Policy tests pass times
 * as plain doubles, so every number in a deadline or hold time can be traced by hand. The replay
 * and packet tests cover what the network layer refuses. The last two tests build a world with
 * Start and check the moon course's ground rules and how far away, and past what, a switch press
 * still counts.
 */
using CrewTrials;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The rules the features rest on: the policy's order, timers and bounds, replay protection, packet checks, the moon course's ground and the switch reach.</summary>
public class RuleTests : World
{
    [Fact]
    public void Policy_OrderIsBlueRedYellow_WrongPressesResetAndCost_PressesAreThrottled()
    {
        var policy = new TrialPolicy();
        // Begin(now 0, one participant, 100 s) sets the deadline to 100.
        Assert.True(policy.Begin(0, 1, 100));
        Assert.True(policy.Press(2, 1));
        // A second press only 0.1 s after the first is ignored without cost: progress and deadline
        // stay unchanged.
        Assert.False(policy.Press(1, 1.1));
        Assert.Equal((1, 100d), (policy.SequenceProgress, policy.Deadline));
        Assert.False(policy.Press(1, 2));
        // Code 1 after blue is wrong: progress falls back to 0 and the deadline drops by 5 to 95.
        Assert.Equal((0, 95d), (policy.SequenceProgress, policy.Deadline));
        // Code 3 is no part of the order and is refused by the policy.
        Assert.False(policy.Press(3, 3));
        // The full order 2, 0, 1 (blue, red, yellow) moves to Plates, where presses are refused.
        Assert.True(policy.Press(2, 4) && policy.Press(0, 5) && policy.Press(1, 6));
        Assert.Equal(TrialPhase.Plates, policy.Phase);
        Assert.False(policy.Press(2, 7));
        policy = new TrialPolicy(); policy.Begin(0, 1, 30);
        Assert.False(policy.Press(0, 28));
        // At t 28 with a deadline of 30, the penalty would give 25, but the deadline is held at
        // the current time, 28.
        Assert.Equal(28d, policy.Deadline);
    }

    [Fact]
    public void Policy_PlatesAndExitNeedUnbrokenTime_TicksCountAtMostAQuarterSecond()
    {
        var policy = new TrialPolicy(); policy.Begin(0, 2, 100);
        policy.Press(2, 1); policy.Press(0, 2); policy.Press(1, 3);
        double now = 3;
        // Ticks in 0.25 s steps until the given time has passed; the 1e-9 margin keeps rounding
        // from adding an extra tick.
        void Hold(double seconds, bool plates, bool exit) { for (double end = now + seconds; now < end - 1e-9;) policy.Tick(now += .25, plates, exit, false); }
        policy.Tick(now += 10, true, false, false);
        // A tick arriving 10 s after the last one counts as only 0.25 s of holding.
        Assert.Equal((TrialPhase.Plates, .25), (policy.Phase, policy.HeldSeconds));
        // Held time reaches 0.25 + 4.5 = 4.75, then one tick off the plates resets it, so another
        // 4.75 s still falls short of 5.
        Hold(4.5, true, false); Hold(.25, false, false); Hold(4.75, true, false);
        Assert.Equal(TrialPhase.Plates, policy.Phase);
        Hold(.25, true, false);
        Assert.Equal(TrialPhase.Exit, policy.Phase);
        // The exit needs 3 s without a break: 2.75 s is not enough, and 3 s wins.
        Hold(2.75, false, true);
        Assert.Equal(TrialPhase.Exit, policy.Phase);
        Hold(.25, false, true);
        Assert.Equal(TrialPhase.Won, policy.Phase);
    }

    [Fact]
    public void Policy_FailsAtTheDeadlineOrWhenSomeoneIsLost_BeginAndAdmissionKeepTheirBounds()
    {
        var policy = new TrialPolicy(); policy.Begin(0, 1, 30);
        // Begin is refused while a trial is running.
        Assert.False(policy.Begin(0, 1, 30));
        policy.Tick(29.9, false, false, false);
        Assert.Equal(TrialPhase.Sequence, policy.Phase);
        // The deadline of 30 itself fails the trial, while 29.9 does not.
        policy.Tick(30, false, false, false);
        Assert.Equal(TrialPhase.Failed, policy.Phase);
        // Abort does not overwrite a finished result.
        policy.Abort();
        Assert.Equal(TrialPhase.Failed, policy.Phase);
        policy = new TrialPolicy(); policy.Begin(0, 1, 30); policy.Tick(1, false, false, true);
        Assert.Equal(TrialPhase.Failed, policy.Phase);
        // Bounds on Begin: participants 1 to 16, duration 30 to 900 s, and a finite time; each row
        // breaks exactly one of them.
        foreach (var (participants, duration, now) in new[] { (0, 30d, 0d), (17, 30d, 0d), (1, 29d, 0d), (1, 901d, 0d), (1, 30d, double.NaN) })
            Assert.False(new TrialPolicy().Begin(now, participants, duration));
        // With 16 participants and a distance of 3, both limits are still admitted.
        Assert.True(TrialPolicy.Admission(true, true, true, true, false, true, false, 16, 3, true));
        // Each row breaks one condition: busy, not landed, already active, 0 or 17 people, a
        // distance of 3.01, or a NaN distance.
        foreach (var (busy, landed, active, count, distance) in new[] { (true, true, false, 1, 1d), (false, false, false, 1, 1d), (false, true, true, 1, 1d), (false, true, false, 0, 1d), (false, true, false, 17, 1d), (false, true, false, 1, 3.01), (false, true, false, 1, double.NaN) })
            Assert.False(TrialPolicy.Admission(true, true, true, true, busy, landed, active, count, distance, true));
    }

    [Fact]
    public void Replay_TakesEachEpochOnceAndEachSourceInOrder()
    {
        var replay = new TrialReplay();
        // Nothing is admitted before the first Reset.
        Assert.False(replay.Admit(1, 1, 129, 0));
        Assert.True(replay.Reset(2, 5));
        // Reset(epoch 2, sequence 5) only admits sequences above 5.
        Assert.False(replay.Admit(2, 5, 129, 0));
        // Sequence 7 after 8 is taken because the last argument differs, so ordering is kept per
        // sender, not across the epoch.
        Assert.True(replay.Admit(2, 6, 129, 0) && replay.Admit(2, 8, 130, 1) && replay.Admit(2, 7, 130, 2));
        Assert.False(replay.Admit(2, 6, 129, 0));
        Assert.False(replay.Admit(2, 7, 130, 1));
        Assert.False(replay.Admit(3, 9, 129, 0));
        Assert.False(replay.Reset(1, 50));
        // A reset must name an older epoch or not reuse a sequence already seen: 8 is refused, 9
        // is accepted, and after that 9 is not admitted again.
        Assert.False(replay.Reset(2, 8));
        Assert.True(replay.Reset(2, 9));
        Assert.False(replay.Admit(2, 9, 131, 0));
        // A newer epoch is accepted even with a low sequence.
        Assert.True(replay.Reset(3, 1));
    }

    [Fact]
    public void Packet_EveryKindRoundTrips_MalformedOnesAreRefused()
    {
        var good = new TrialPacket { Epoch = 3, Sequence = 7, Slot = 16, Code = 1, A = 2, B = 3, Source = ulong.MaxValue, Position = new Vector3(9000, 500, -9000), Vector = new Vector3(1, 2, 3) };
        TrialPacket Trip(TrialPacket p) => TrialPacket.Read(new FastBufferReader(p.Write(), Allocator.Temp));
        // Every member of TrialMessage must survive Write followed by Read unchanged, with extreme
        // values such as slot 16 and the maximum ulong source.
        foreach (TrialMessage kind in Enum.GetValues<TrialMessage>()) Assert.Equal(good with { Kind = kind }, Trip(good with { Kind = kind }));
        good.Kind = TrialMessage.State;
        // Kinds 0, 4, 127 and 136 cannot be read, and since every member round-trips, none of them
        // is a member.
        foreach (var bad in new[] { good with { Kind = 0 }, good with { Kind = (TrialMessage)4 }, good with { Kind = (TrialMessage)127 }, good with { Kind = (TrialMessage)136 },
            good with { Position = new Vector3(float.NaN, 0, 0) }, good with { Vector = new Vector3(0, float.NegativeInfinity, 0) }, good with { Position = new Vector3(0, 0, 100000) },
            good with { Slot = 256 }, good with { Slot = -2 }, good with { Epoch = -1 }, good with { Sequence = 0 } })
            Assert.Throws<ArgumentException>(() => Trip(bad));
    }

    [Fact]
    public void MoonLayout_RefusesTheShipMissingGroundObstaclesAndSteps()
    {
        Start();
        var player = Player(0);
        // A player still flagged as in the ship cannot lay a course.
        Assert.False(TrialNet.MoonLayout(player, out _));
        player.isInElevator = player.isInHangarShipRoom = false;
        player.transform.position = new Vector3(0, 0, 20);
        Assert.True(TrialNet.MoonLayout(player, out Vector3 origin));
        // Standing at z 20, the origin lies 3 m ahead at z 23.
        Assert.Equal(new Vector3(0, 0, 23), origin);
        GameObject Block(Vector3 at, Vector3 size) { var block = GameObject.CreatePrimitive(PrimitiveType.Cube); block.transform.position = at; block.transform.localScale = size; return block; }
        // A 1 m block at z 31, inside the course area, is refused as an obstacle.
        var rock = Block(new Vector3(2.5f, .5f, 31), Vector3.one);
        Assert.False(TrialNet.MoonLayout(player, out _));
        Object.Destroy(rock);
        // The player is lifted onto a 0.5 m high slab, which ends inside the course area, and the
        // step in the ground is refused.
        Block(new Vector3(0, .25f, 24), new Vector3(10, .5f, 12));
        player.transform.position = new Vector3(0, .5f, 20);
        Assert.False(TrialNet.MoonLayout(player, out _));
        // The lobby ground is 400 m wide around the origin and ends at z 200, so at z 250 there is
        // no ground to lay a course on.
        player.transform.position = new Vector3(0, 0, 250);
        Assert.False(TrialNet.MoonLayout(player, out _));
    }

    [Fact]
    public void Press_CountsOnlyWithinReachAndWithAClearLine()
    {
        Start(); Begin(0); Engine.Run(.5f);
        Vector3 blue = Arena.Switches[2].position;
        void Try(Vector3 offset) { Player(0).transform.position = new Vector3(blue.x, 0, blue.z) + offset; TrialNet.RequestSwitch(Player(0), 2); Engine.Run(.3f); }
        // From 2.5 m away the press does not count; from 2 m it does.
        Try(new Vector3(0, 0, -2.5f));
        Assert.Equal("0 / 3", Net.ProgressText);
        // A 0.2 m wall placed between player and switch blocks the press until it is destroyed.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.transform.position = blue + new Vector3(0, -.2f, -1); wall.transform.localScale = new Vector3(2, 2, .2f);
        Try(new Vector3(0, 0, -2));
        Assert.Equal("0 / 3", Net.ProgressText);
        Object.Destroy(wall);
        Try(new Vector3(0, 0, -2));
        Assert.Equal("1 / 3", Net.ProgressText);
    }
}
