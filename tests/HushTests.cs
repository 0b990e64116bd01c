using System.Linq;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class HushTests
{
    // A level where the last level's sighting has long ended and the sounds have been made.
    static PlayerController Fresh()
    {
        World.Level();
        World.Frames(16f, 3f);
        return PlayerController.instance;
    }

    static AudioSource[] Sounds() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
        .Where(s => s.gameObject.name == "GallaZo Sound" && s.isPlaying).ToArray();

    // The beat plays one-shots, so it is the one playing with no clip of its own.
    static bool Beating() => Sounds().Any(s => s.clip == null);

    // How often the beats came apart in that time, and when the last one was heard.
    static (int gaps, float last) Listen(float seconds)
    {
        int gaps = 0;
        float last = 0f, end = Time.time + seconds;
        for (bool was = Beating(); Time.time < end; )
        {
            World.Frames(1 / 30f);
            bool now = Beating();
            if (now) last = Time.time;
            else if (was) gaps++;
            was = now;
        }
        return (gaps, last);
    }

    static EnemyParent Hide(int mark)
    {
        var monster = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 15f));
        Assert.True(World.UntilLogged(mark, "spotted far off at 12 m", 2f));
        PlayerController.instance.Crouching = true;
        Assert.True(World.UntilLogged(mark, "hiding: crouched with a monster in sight at 12 m, everything drops", 1f));
        return monster;
    }

    [Fact]
    public void RunningFromAMonsterOutOfBreathStartsAHeartbeat()
    {
        var pc = Fresh();
        var monster = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 18f));
        World.Frames(1.5f, 1f);
        int mark = World.Mark();
        pc.sprinting = true;
        pc.EnergyCurrent = 8f;
        Assert.True(World.UntilLogged(mark, "heartbeat: ran from a monster, stamina 20%", 1f));
        // Fast at first, the beats running into one another; it closes in and nothing else starts.
        monster.transform.position = new Vector3(0f, 0f, 9f);
        Assert.Equal(0, Listen(3f).gaps);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("closing in"));
        pc.sprinting = false;
        pc.EnergyCurrent = 40f;
        Assert.True(World.Until(() => !Beating(), 8f));

        int again = World.Mark();
        pc.sprinting = true;
        pc.EnergyCurrent = 8f;
        World.Frames(28f);
        Assert.False(World.Logged(again, "heartbeat:"));
        Assert.True(World.UntilLogged(again, "heartbeat:", 3f));
        // Left out of breath, it slows until the beats come apart, and stops after 18 to 28 s.
        float start = Time.time;
        var (gaps, last) = Listen(32f);
        Assert.True(gaps > 1);
        Assert.InRange(last - start, 18f, 28.7f);
    }

    [Fact]
    public void CrouchingWithAMonsterInSightHushesTheLevelUntilItHasGone()
    {
        Fresh();
        var ambience = AmbienceLoop.instance.source;
        var over = AmbienceLoopOverride.instance.source;
        var breakers = AmbienceBreakers.instance;
        int mark = World.Mark();
        var monster = Hide(mark);
        Assert.True(LevelMusic.instance.Interrupted);
        Assert.True(World.Logged(mark, "fading out for hiding"));
        World.Frames(1.5f, 1f);
        Assert.Empty(Sounds());
        Assert.Equal(0.5f * 0.12f, ambience.volume, 3);
        Assert.Equal(0.3f * 0.12f, over.volume, 3);
        breakers.PlaySoundRPC(Vector3.zero);
        Assert.Equal(0, breakers.plays);

        // It walks off; crouched on, the hush lifts 3 s after it has gone.
        monster.transform.position = new Vector3(0f, 0f, 40f);
        Assert.True(World.UntilLogged(mark, "hiding (it passed you by): ", 5f));
        string kind = World.Since(mark).Last(l => l.Contains("passed you by")).Split("): ")[1].Split(' ')[0];
        Assert.Contains(Sounds(), s => s.clip.name == "sytevel " + kind);
        World.Frames(4f);
        Assert.Equal(0.5f, ambience.volume);
        Assert.Equal(0.3f, over.volume);
        breakers.PlaySoundRPC(Vector3.zero);
        Assert.Equal(1, breakers.plays);
    }

    [Fact]
    public void TheLoomHuntingEndsHidingAtOnce()
    {
        Fresh();
        Hide(World.Mark());
        World.Frames(1.5f);
        var loom = EnemyDirector.instance.Spawn("Loom", new Vector3(0f, 0f, -8f)).GetComponentInChildren<EnemyShadow>();
        loom.playerTarget = PlayerAvatar.instance;
        loom.currentState = EnemyShadow.State.Regular;
        int hunt = World.Mark();
        Assert.True(World.UntilLogged(hunt, "loom: hunting you", 1f));
        Assert.True(World.UntilLogged(hunt, "hiding: over, the Loom is after you", 0.05f));
        // Still crouched with the monster in sight, but not hidden.
        World.Frames(2f);
        Assert.Equal(0.5f, AmbienceLoop.instance.source.volume);
    }

    [Fact]
    public void WithTensionOffNothingHides()
    {
        Fresh();
        Plugin.TensionOn.Value = false;
        int mark = World.Mark();
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 15f));
        PlayerController.instance.Crouching = true;
        World.Frames(3f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("hiding"));
        Assert.Equal(0.5f, AmbienceLoop.instance.source.volume);
        Assert.False(LevelMusic.instance.Interrupted);
        AmbienceBreakers.instance.PlaySoundRPC(Vector3.zero);
        Assert.Equal(1, AmbienceBreakers.instance.plays);
        World.Defaults();
    }
}
