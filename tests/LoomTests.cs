/*
 * Drives a spawned Loom through positions and states and checks what it does to sound and light:
 * the drone's clip, volume, pitch and mixer group, the fall sound when it leaves, the dipping of
 * nearby prop lamps, and the log lines it writes. Each test starts a level, takes a log mark, and
 * asserts only on lines logged after that mark. Spawn, Drone, Low and Dips are shared helpers.
 * Drone must be called after a Loom exists, because it waits for the drone's clip to appear.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class LoomTests
{
    // GallaZo's two Loom sources: the drone, then the fall.
    static AudioSource[] Sources() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
        .Where(s => s.gameObject.name == "GallaZo Loom").ToArray();

    static EnemyShadow Spawn(Vector3 at, PlayerAvatar after)
    {
        // The EnemyShadow is found among the spawned object's children, and its target and state
        // are set directly so that each test decides whom the Loom is after.
        var shadow = EnemyDirector.instance.Spawn("Loom", at).GetComponentInChildren<EnemyShadow>();
        shadow.playerTarget = after;
        shadow.currentState = EnemyShadow.State.Regular;
        return shadow;
    }

    // The drone's clip is made on the worker, in real time.
    static AudioSource Drone()
    {
        var drone = Sources()[0];
        // Polls in 0.1 s steps for at most 100 steps, so the clip has about 10 s to be built
        // before the name check fails.
        for (int i = 0; i < 100 && drone.clip == null; i++) World.Frames(0.1f, 0.1f);
        Assert.Equal("sytevel loom", drone.clip.name);
        return drone;
    }

    /// <summary>
    /// A lamp counts as low once it falls below half its original intensity; for example, an
    /// original of 2 is low below 1.
    /// </summary>
    static bool Low(PropLight lamp) => lamp.lightComponent.intensity < 0.5f * lamp.originalIntensity;

    // How many times the lamp dipped in that time; the other lamp always with it.
    static int Dips(PropLight lamp, PropLight with, float seconds)
    {
        int dips = 0;
        // Steps at 30 frames a second and counts only the frames where the lamp goes from not low
        // to low, so a dip lasting several frames counts once; the second lamp must match the
        // first on every frame.
        for (float t = 0; t < seconds; t += 1 / 30f)
        {
            bool was = Low(lamp);
            World.Frames(1 / 30f);
            if (Low(lamp) && !was) dips++;
            Assert.Equal(Low(lamp), Low(with));
        }
        return dips;
    }

    [Fact]
    public void TheLoomHuntingYouDronesAndDipsTheLamps()
    {
        World.Level();
        int mark = World.Mark();
        var loom = Spawn(new Vector3(0f, 0f, -17f), PlayerAvatar.instance);
        Assert.True(World.UntilLogged(mark, "loom: hunting you from 20 m, the drone begins, lamps dip every 3.5 s", 1f));
        var drone = Drone();
        Assert.True(drone.isPlaying);
        Assert.Equal("Music", drone.outputAudioMixerGroup.name);
        // Far away, the drone starts quiet; the volume and pitch read after 2 more seconds become
        // the baseline that the nearer position must beat.
        Assert.True(drone.volume < 0.1f);
        World.Frames(2f);
        float far = drone.volume, farPitch = drone.pitch;

        // Nearer, still behind you: louder and higher, and the close lamps dip slowly.
        loom.transform.position = new Vector3(0f, 0f, -5f);
        World.Frames(1f);
        Assert.True(drone.volume > far + 0.05f);
        Assert.True(drone.pitch > farPitch + 0.01f);
        var lamps = LightManager.instance.propLights;
        PropLight behind = lamps[1], over = lamps[2], beyond = lamps[4];
        // At the 3.5 s pace from the far log line, 10 s would hold two or three dips, and the
        // range up to 6 leaves room for a quicker pace nearby; the lamp at index 4 must keep its
        // original intensity.
        Assert.InRange(Dips(behind, over, 10f), 2, 6);
        Assert.Equal(beyond.originalIntensity, beyond.lightComponent.intensity);

        // In sight they dip faster, never past MostFlashes, and no other tension sound starts.
        loom.transform.position = new Vector3(0f, 0f, 9f);
        // At least 7 dips in 10 s shows the faster pace; the cap allows MostFlashes for each of
        // the ten seconds, plus one.
        Assert.InRange(Dips(behind, behind, 10f), 7, 10 * Lights.MostFlashes + 1);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("spotted"));
    }

    [Fact]
    public void ALeavingLoomPlaysItsFallAndSilencesTheDrone()
    {
        World.Level();
        int mark = World.Mark();
        var loom = Spawn(new Vector3(0f, 0f, -8f), PlayerAvatar.instance);
        var drone = Drone();
        World.Frames(1f);
        Assert.True(drone.isPlaying);
        // Being stunned does not stop the drone: after the log line it keeps playing, at about 0.1
        // volume and a pitch under 0.95.
        loom.currentState = EnemyShadow.State.Stunned;
        Assert.True(World.UntilLogged(mark, "loom: stunned, its drone sags", 1f));
        World.Frames(2f, 1f);
        Assert.True(drone.isPlaying);
        Assert.InRange(drone.volume, 0.09f, 0.11f);
        Assert.True(drone.pitch < 0.95f);

        loom.currentState = EnemyShadow.State.Leaving;
        Assert.True(World.UntilLogged(mark, "loom: leaves, its drone falls away", 1f));
        // Index 1 of Sources is taken as the fall, after the drone at index 0; the drone must then
        // stop within 2 s.
        var fall = Sources()[1];
        Assert.True(fall.isPlaying);
        Assert.Equal("sytevel loom-end", fall.clip.name);
        Assert.True(World.Until(() => !drone.isPlaying, 2f));
    }

    [Fact]
    public void ALoomAfterSomeoneElseOutOfSightIsNotHeard()
    {
        World.Level(teammates: 1);
        int mark = World.Mark();
        // With one teammate, the Loom is aimed at PlayerList[1], so it is not after the local
        // player; while it is out of sight for 8 s it plays nothing, logs no loom line and leaves
        // the lamp at full intensity.
        var loom = Spawn(new Vector3(0f, 0f, -5f), GameDirector.instance.PlayerList[1]);
        var drone = Drone();
        World.Frames(8f);
        Assert.False(drone.isPlaying);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("loom:"));
        var lamp = LightManager.instance.propLights[1];
        Assert.Equal(lamp.originalIntensity, lamp.lightComponent.intensity);

        // In sight it is heard at half, and it is not hunting you.
        loom.transform.position = new Vector3(0f, 0f, 9f);
        Assert.True(World.UntilLogged(mark, "loom: in sight at 6 m, after someone else", 1f));
        World.Frames(2f);
        // Worked through: InverseLerp(3, 24, 6.03) is 3.03 / 21, about 0.144; Lerp from 0.3 to 1
        // at 0.856 gives about 0.899; times 0.5 × 0.6 × 0.7 × 0.8 = 0.168, that is about 0.151,
        // compared to two places.
        Assert.Equal(Mathf.Lerp(0.3f, 1f, 1 - Mathf.InverseLerp(3f, 24f, 6.03f)) * 0.5f * 0.6f * 0.7f * 0.8f, drone.volume, 2);
        Assert.Equal(lamp.originalIntensity, lamp.lightComponent.intensity);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("loom: hunting"));
    }
}
