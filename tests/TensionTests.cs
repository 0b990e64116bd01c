using System.Linq;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class TensionTests
{
    [Fact]
    public void AMonsterComingInIsSpottedFarOffThenClosesIn()
    {
        World.Level();
        // A moment to look round while the worker makes the level's first sounds.
        World.Frames(1f, 2f);
        int mark = World.Mark();
        var monster = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 19f));
        Assert.True(World.UntilLogged(mark, "spotted far off at 16 m: ", 20f));
        World.Frames(0.5f);
        var kind = World.Since(mark).First(l => l.Contains("spotted far off")).Split(": ")[^1].Split(' ')[0];
        Assert.Contains(kind, new[] { "contrabass", "bowed-low" });
        var voice = Playing("sytevel " + kind);
        Assert.Same(AudioManager.instance.MusicMasterGroup, voice.outputAudioMixerGroup);
        // Level 0.56 for 16 m, times Tension Volume and the score's gain of 0.7.
        Assert.Equal(0.557f * 0.6f * 0.7f, voice.volume, 2);

        // It walks in, a metre a second.
        for (float z = 19f; z > 10f; z -= 0.1f)
        {
            monster.transform.position = new Vector3(0f, 0f, z);
            World.Frames(0.1f, 0.04f);
        }
        Assert.True(World.UntilLogged(mark, "closing in from 16 to 9 m: ", 20f));
        var line = World.Since(mark).Last(l => l.Contains("closing in from"));
        Assert.Contains(World.Since(mark), l => l.EndsWith("fading out for closing in"));
        Assert.NotNull(Playing("sytevel " + line.Split(": ")[^1].Split(' ')[0]));
    }

    [Fact]
    public void NothingForAMonsterBehindAWallOrSilencedByName()
    {
        World.Level();
        int mark = World.Mark();
        // From the parlour's corner the wall beside the hall's doorway hides the one in the hall;
        // the Mimic in plain view is silent by default.
        PlayerAvatar.instance.transform.position = new Vector3(4f, 0f, 4f);
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 14f));
        EnemyDirector.instance.Spawn("Mimic", new Vector3(2f, 0f, 8f));
        World.Frames(5f, 2f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("spotted"));

        // In view of both, each silenced: by the object's name, pieces trimmed, any case.
        Plugin.SilentFor.Value = " mimic ,, enemy - HUNTSMAN ,";
        PlayerAvatar.instance.transform.position = new Vector3(0f, 0f, 4f);
        World.Frames(5f, 2f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("spotted"));

        // Back to the default, the Huntsman 10 m off is spotted, the Mimic 5 m off still is not.
        Plugin.SilentFor.Value = Plugin.SilentFor.DefaultValue;
        Assert.True(World.UntilLogged(mark, "spotted at 10 m: ", 10f));
    }

    static AudioSource Playing(string clip) =>
        Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).SingleOrDefault(s => s.isPlaying && s.clip != null && s.clip.name == clip);
}
