/*
 * Checks the screen effects that follow a close monster. Each rise in tension logs one of four
 * effects, and the post-processing and camera values must show that effect for a whole breath.
 * Everything must return to rest once the monster goes behind the player. A second test checks
 * that two rises in a row never pick the same effect. The Huntsman is moved between the Close and
 * Behind points to raise and drop tension.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class ScreenTests
{
    static readonly Vector3 Close = new(0f, 0f, 8f), Behind = new(0f, 0f, -15f);

    [Fact]
    public void AClosePresenceChangesThePictureUntilTensionFalls()
    {
        World.Level();
        var monster = EnemyDirector.instance.Spawn("Huntsman", Behind);
        var pp = PostProcessing.Instance;
        var pc = PlayerController.instance;
        var seen = new HashSet<string>();
        // Up to 40 rises are tried, stopping once all four effects have been seen.
        for (int rise = 0; rise < 40 && seen.Count < 4; rise++)
        {
            int mark = World.Mark();
            monster.transform.position = Close;
            Assert.True(World.UntilLogged(mark, "screen: ", 5f));
            // The effect is the text after "screen: " in the last such line, for example "grain".
            string effect = World.Since(mark).Last(l => l.Contains("screen: ")).Split("screen: ")[1];
            seen.Add(effect);
            // The heartbeat's knock needs a heartbeat: running from it until out of breath.
            if (effect.EndsWith("heartbeat"))
            {
                // Sprinting with only 4 energy runs the player out of breath, which must bring a
                // heartbeat log line within 35 s.
                pc.sprinting = true;
                pc.EnergyCurrent = 4f;
                Assert.True(World.UntilLogged(mark, "heartbeat: ", 35f));
            }

            // Once tension has settled, every frame of one breath (3.3 s) shows the effect.
            World.Frames(1f);
            // Each start value sits beyond its range so the first frame replaces it; the lens
            // values start at 0, so each only records distortion on its own side of zero.
            float saturation = -100f, lensLow = 0f, lensHigh = 0f, grain = 100f, shake = 100f;
            // 100 frames at 30 a second is 3.33 s, one breath.
            for (int i = 0; i < 100; i++)
            {
                World.Frames(1 / 30f);
                saturation = Mathf.Max(saturation, pp.Saturation);
                lensLow = Mathf.Min(lensLow, pp.LensDistortion);
                lensHigh = Mathf.Max(lensHigh, pp.LensDistortion);
                grain = Mathf.Min(grain, pp.GrainIntensity);
                shake = Mathf.Min(shake, CameraNoise.Instance.Strength);
            }
            switch (effect)
            {
                case "picture breathes": Assert.True(lensLow < -2f && lensHigh > 2f); break;
                case "grain": Assert.True(grain > 0.4f && shake > 0.25f); break;
                case "colour drains": Assert.InRange(saturation, -15f, -5f); Assert.Equal(0f, lensHigh); break;
                // The default case is the heartbeat effect, which both drains colour and bends the
                // lens.
                default: Assert.InRange(saturation, -15f, -5f); Assert.True(lensHigh > 2f); break;
            }

            // It goes behind the player; once tension falls nothing is renewed and all lapses.
            pc.sprinting = false;
            pc.EnergyCurrent = pc.EnergyStart;
            monster.transform.position = Behind;
            World.Frames(4f);
            // At rest, saturation and lens distortion are 0, grain is 0.3 and camera noise is 0.2,
            // compared exactly after 4 s.
            Assert.Equal((0f, 0f, 0.3f, 0.2f), (pp.Saturation, pp.LensDistortion, pp.GrainIntensity, CameraNoise.Instance.Strength));
        }
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void TwoRisesInARowPickTwoDifferentEffects()
    {
        World.Level(seed: 5);
        int mark = World.Mark();
        var monster = EnemyDirector.instance.Spawn("Huntsman", Behind);
        for (int i = 0; i < 6; i++)
        {
            monster.transform.position = Close;
            World.Frames(3f);
            monster.transform.position = Behind;
            World.Frames(4f);
        }
        var picks = World.Since(mark).Where(l => l.Contains("screen: ")).ToArray();
        // With seed 5 fixed, each of the six cycles must log exactly one pick, and no two
        // neighbouring picks may match.
        Assert.Equal(6, picks.Length);
        for (int i = 1; i < picks.Length; i++) Assert.NotEqual(picks[i - 1], picks[i]);
    }
}
