using UnityEngine;
using WesleysEnemies;
using Xunit;

namespace GallaZo.Tests;

public class DroidTests
{
    [Fact]
    public void StaysPassiveUntilTheLastExtractionPointOpens()
    {
        Assert.Contains(World.All, l => l.Contains("Lost Droid passive ready: "));
        World.Level();
        int mark = World.Mark();
        var droid = Droid(new Vector3(0f, 0f, 8f));
        // In real time too, so the sound for spotting it is made by the time it turns.
        World.Frames(12f, 4f);
        Assert.Single(World.Since(mark), l => l.Contains("lost droid: calmed down instead of transforming"));
        Assert.False(droid.Transformed);
        Assert.Equal(LostDroid.State.Wander, droid.CurrentState);
        // While calm it is no threat, though it stands in plain sight.
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("spotted"));

        // The second of three points is counted done while it still extracts; once it has
        // finished, the last is open.
        var round = RoundDirector.instance;
        round.extractionPointsCompleted = 2;
        round.extractionPointCurrent.currentState = ExtractionPoint.State.ExtractionActive;
        World.Frames(1f);
        Assert.False(World.Logged(mark, "last extraction point opened"));
        round.extractionPointCurrent.currentState = ExtractionPoint.State.Complete;
        Assert.True(World.UntilLogged(mark, "lost droid: last extraction point opened; droids may turn now", 2f));
        // Calmed at 10 s with its count set back to half, it turns at 15 s.
        Assert.True(World.Until(() => droid.Transformed, 4f));
        Assert.True(World.UntilLogged(mark, "spotted close", 5f));
        Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
            s => s.isPlaying && s.clip != null && s.clip.name is "sytevel bowed" or "sytevel tremolo");

        // A new round forgets it all.
        World.Level();
        mark = World.Mark();
        droid = Droid(new Vector3(0f, 0f, 8f));
        World.Frames(12f);
        Assert.True(World.Logged(mark, "lost droid: calmed down instead of transforming"));
        Assert.False(droid.Transformed);
    }

    [Fact]
    public void HurtingItTurnsIt()
    {
        World.Level();
        var droid = Droid(new Vector3(0f, 0f, 8f));
        World.Frames(1f);
        int mark = World.Mark();
        droid.GetComponent<Enemy>().Health.healthCurrent -= 10;
        World.Frames(0.1f);
        Assert.True(World.Logged(mark, "lost droid: hurt, turning"));
        Assert.True(droid.Transformed);
    }

    [Fact]
    public void AClientLetsItTransform()
    {
        World.Level(teammates: 1);
        GameManager.instance.isHost = false;
        try
        {
            int mark = World.Mark();
            var droid = Droid(new Vector3(0f, 0f, 8f));
            World.Frames(11f);
            Assert.True(droid.Transformed);
            Assert.DoesNotContain(World.Since(mark), l => l.Contains("lost droid"));
        }
        finally { GameManager.instance.isHost = true; }
    }

    static LostDroid Droid(Vector3 at) =>
        EnemyDirector.instance.Spawn("Lost Droid", at).Enemy.gameObject.AddComponent<LostDroid>();
}
