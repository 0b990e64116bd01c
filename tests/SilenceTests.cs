/*
 * Checks what breaks a long silence and what answers the player's own noise. After 220 s of quiet,
 * standing still brings a phantom, a false alarm or one of the level's own sounds, sometimes
 * followed by a phantom. A hard knock of a held object is answered by a monster's sound at a
 * distance, while cart knocks and weak breaks get no answer. A fast turn can put a tick behind the
 * player. Holding sets up the level, the held clock and a monster, and Playing matches clip names
 * by regular expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class SilenceTests
{
    [Fact]
    public void ALongSilenceIsBrokenByAPhantomAFalseAlarmOrItsOwnSound()
    {
        World.Level(seed: 4);
        var me = PlayerAvatar.instance.transform;
        var seen = new HashSet<string>();
        for (int i = 0; i < 30 && seen.Count < 4; i++)
        {
            // Each round first waits 220 s so that the silence is long enough to be broken.
            World.Frames(220f);
            World.Frames(0.5f, 0.5f);
            var before = Sources();
            int mark = World.Mark();
            // A step aside, then standing still for 8 s.
            me.position += Vector3.right * (i % 2 == 0 ? 1f : -1f);
            World.Frames(7.5f);
            Assert.True(World.UntilLogged(mark, "break the silence (stood still)", 3f));
            // Exactly one break line may follow the mark, and its ending selects which outcome is
            // checked.
            string line = Assert.Single(World.Since(mark), l => l.Contains("break the silence"));
            if (line.EndsWith(": a phantom"))
            {
                seen.Add("phantom");
                Assert.Contains(World.Since(mark), l => Regex.IsMatch(l, "phantom (door|knock|flicker): "));
                // before holds every source present before the break, so Except keeps only sources
                // created for the phantom.
                Assert.NotEmpty(Playing("door|impact|lamp flicker").Except(before));
            }
            else if (line.Contains("(false alarm): build"))
            {
                seen.Add("false alarm");
                Assert.NotEmpty(Playing("^sytevel build$"));
                Assert.True(World.UntilLogged(mark, "false alarm: cut to silence, nothing more for ", 10f));
                World.Frames(0.2f);
                Assert.True(AmbienceLoop.instance.source.volume < 0.1f && LevelMusic.instance.Interrupted);
                // The seconds come from the last logged line; for example, "nothing more for 27 s"
                // gives 27, which must lie between 20 and 35.
                Assert.InRange(int.Parse(Regex.Match(World.Since(mark).Last(), @"for (\d+) s").Groups[1].Value), 20, 35);
            }
            else
            {
                seen.Add("own");
                // The word between "): " and " (" names the clip: a line ending "): ticks ("
                // requires a playing "sytevel ticks", and the anchors allow only that exact name.
                Assert.NotEmpty(Playing("^sytevel " + Regex.Match(line, @"\): (\S+) \(").Groups[1].Value + "$"));
            }
            World.Frames(10f);
            var after = World.Since(mark);
            int follow = Array.FindIndex(after, l => l.Contains("follow-up to the last moment:"));
            // A follow-up is optional; when one is logged, the very next line must be a phantom.
            if (follow < 0) continue;
            seen.Add("follow-up");
            Assert.Contains("] phantom ", after[follow + 1]);
        }
        // All four of phantom, false alarm, own sound and follow-up must turn up within 30 rounds.
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void AKnockOfWhatYouHoldIsAnsweredByOneOfTheLevelsMonsters()
    {
        var clock = Holding();
        int mark = World.Mark();
        // Knocks up to six times, waiting 9 s after each knock that gets no answer line.
        for (int i = 0; i < 6 && !World.Logged(mark, "something will answer"); i++)
        {
            clock.ImpactHeavyRPC(clock.transform.position);
            World.Frames(0.2f);
            if (!World.Logged(mark, "something will answer")) World.Frames(9f);
        }
        Assert.Contains(World.Since(mark), l => l.Contains("your own noise (a hard knock): something will answer in "));
        Assert.True(World.UntilLogged(mark, "phantom answer: Huntsman ", 7f));
        var answer = Assert.Single(Playing("^Huntsman (notice|breathe)$"));
        // The answer must be heard between 15 and 26 m from Dread.Eye.
        Assert.InRange(Vector3.Distance(answer.transform.position, Dread.Eye), 15f, 26f);
    }

    [Fact]
    public void ACartsKnockAndALightBreakGiveNoAnswer()
    {
        var clock = Holding();
        var cart = new GameObject("Cart");
        cart.transform.SetParent(LevelGenerator.Instance.transform);
        cart.AddComponent<PhysGrabObject>();
        var knock = cart.AddComponent<PhysGrabObjectImpactDetector>();
        knock.isCart = true;
        PlayerAvatar.instance.physGrabber.Grab(knock.physGrabObject);
        int mark = World.Mark();
        // A knock from a cart object, and a knock of the clock while inCart is set, must both go
        // unlogged.
        knock.ImpactHeavyRPC(cart.transform.position);
        // The clock, last held, now rides in the cart.
        clock.inCart = true;
        clock.ImpactHeavyRPC(clock.transform.position);
        World.Frames(0.5f);
        clock.inCart = false;
        clock.BreakRPC(10f, clock.transform.position, clock.breakLevelLight);
        World.Frames(0.5f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("your own noise"));
        // The break at 10 with the clock's own breakLevelLight logs nothing, while one at 100 with
        // breakLevelLight + 2 is logged as something broke.
        clock.BreakRPC(100f, clock.transform.position, clock.breakLevelLight + 2);
        World.Frames(0.5f);
        Assert.Contains(World.Since(mark), l => l.Contains("your own noise (something broke)"));
    }

    [Fact]
    public void TurningRoundSometimesTicksBehindYou()
    {
        World.Level(seed: 4);
        var me = PlayerAvatar.instance.transform;
        World.Frames(61f);
        int mark = World.Mark();
        float yaw = 0f;
        var from = me.forward;
        for (int i = 0; i < 8 && !World.Logged(mark, "a faint tick"); i++)
        {
            // from keeps the facing before each turn; yaw keeps growing across tries, so each turn
            // starts where the last one ended.
            from = me.forward;
            // Round by 180 degrees in 0.6 s.
            for (int step = 0; step < 18; step++)
            {
                me.rotation = Quaternion.Euler(0f, yaw += 10f, 0f);
                World.Frames(1 / 30f);
            }
            World.Frames(2f);
            // Without a tick, 21 s more pass before the next turn.
            if (!World.Logged(mark, "a faint tick")) World.Frames(21f);
        }
        Assert.Contains(World.Since(mark), l => l.Contains("turned round: a faint tick behind you (1 this level)"));
        var tick = Assert.Single(Sources(), s => s.name == "GallaZo Tick" && s.isPlaying);
        var behind = tick.transform.position + Vector3.up * 0.3f - Dread.Eye;
        Assert.InRange(behind.magnitude, 2f, 3.5f);
        // The tick's position, raised 0.3 m and measured from Dread.Eye, must lie 2 to 3.5 m away
        // and within 1 degree of the facing before the turn, which after the half turn is behind
        // the player.
        Assert.True(Vector3.Angle(behind, from) < 1f);
    }

    // The player holds the clock, past the first 20 s of a level; a monster is in the truck behind.
    static PhysGrabObjectImpactDetector Holding()
    {
        World.Level(seed: 2);
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, -15f));
        var clock = ValuableDirector.instance.valuableList.First(v => v.name == "Clock").GetComponent<PhysGrabObjectImpactDetector>();
        PlayerAvatar.instance.physGrabber.Grab(clock.physGrabObject);
        // The 21 s wait takes the level past its first 20 s before the clock is returned.
        World.Frames(21f);
        return clock;
    }

    internal static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    internal static AudioSource[] Sources() => All<AudioSource>();

    /// <summary>
    /// Clip names are matched as regular expressions, so "door|impact|lamp flicker" matches any
    /// name containing one of them, while ^ and $ require the whole name.
    /// </summary>
    internal static AudioSource[] Playing(string clip) =>
        Sources().Where(s => s.isPlaying && s.clip != null && Regex.IsMatch(s.clip.name, clip)).ToArray();
}
