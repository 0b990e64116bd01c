using System.Linq;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class TeamTests
{
    [Fact]
    public void DeathDeadFriendStrayingAndLastAlive()
    {
        World.Level(teammates: 2);
        var player = PlayerAvatar.instance;
        PlayerAvatar first = GameDirector.instance.PlayerList[1], second = GameDirector.instance.PlayerList[2];

        // A long quiet spell, so the silence may later be broken; real time lets the sounds be made.
        World.Frames(230f, 8f);

        // The first walks ahead into the parlour and falls there, in the player's view.
        first.transform.position = new Vector3(1.5f, 0f, 8f);
        int mark = World.Mark();
        first.Down();
        World.Frames(1.8f, 0.5f);
        Assert.False(World.Logged(mark, "a teammate died"));
        Assert.True(World.UntilLogged(mark, "a teammate died: ", 5f));
        Assert.NotNull(Playing("sytevel music-box-died", "sytevel bowed-fall", "sytevel rumble"));
        Assert.True(World.UntilLogged(mark, "saw a dead teammate: glass", 10f));
        Assert.NotNull(Playing("sytevel glass"));

        // A moment out of play is no new level: the death is not told again.
        mark = World.Mark();
        player.isDisabled = true;
        World.Frames(1f);
        player.isDisabled = false;
        World.Frames(10f, 1f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("a teammate died") || l.Contains("saw a dead teammate"));

        // Once it is quiet again the last one standing walks off. With no phantoms the break is a
        // sound of its own.
        Plugin.PhantomSounds.Value = Plugin.PhantomFigures.Value = Plugin.LightFlicker.Value = false;
        World.Frames(25f, 3f);
        mark = World.Mark();
        second.transform.position = new Vector3(0f, 0f, 28f);
        Assert.True(World.UntilLogged(mark, "break the silence (strayed from the team)", 2f));
        Assert.NotNull(Playing("sytevel contrabass", "sytevel bowed-low", "sytevel deep", "sytevel build"));

        mark = World.Mark();
        second.Down();
        Assert.True(World.UntilLogged(mark, "last one alive: a broken music-box tune", 5f));
        Assert.Contains(World.Since(mark), l => l.Contains("last one alive: the low note begins"));
        Assert.NotNull(Playing("sytevel music box"));
        World.Frames(6f, 2f);
        var alone = Playing("sytevel alone");
        Assert.True(alone.volume > 0.05f);

        // The drone drops away while the Loom hunts, and halves while hiding from a monster in sight.
        float full = alone.volume;
        var loom = EnemyDirector.instance.Spawn("Loom", new Vector3(0f, 0f, 20f));
        var shadow = loom.GetComponentInChildren<EnemyShadow>();
        shadow.playerTarget = player;
        shadow.currentState = EnemyShadow.State.DuringLoop;
        World.Frames(4f);
        Assert.False(alone.isPlaying);
        loom.Spawned = false;
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 15f));
        World.Frames(9f);
        PlayerController.instance.Crouching = true;
        World.Frames(3f);
        Assert.InRange(alone.volume, full * 0.45f, full * 0.55f);
        PlayerController.instance.Crouching = false;

        second.Revive();
        Assert.True(World.UntilLogged(mark, "last one alive: the low note ends", 5f));
        World.Frames(4f);
        Assert.False(alone.isPlaying);
    }

    [Fact]
    public void ARevivedTeammateIsNoDeadFriend()
    {
        World.Level(teammates: 1);
        var mate = GameDirector.instance.PlayerList[1];
        mate.transform.position = new Vector3(1.5f, 0f, 8f);
        int mark = World.Mark();
        mate.Down();
        World.Frames(4f, 3f);
        mate.Revive();
        World.Frames(1f);
        mate.Down();
        // The six seconds count again from the second fall (real time lets the glass be made).
        World.Frames(5f, 3f);
        Assert.False(World.Logged(mark, "saw a dead teammate"));
        Assert.True(World.UntilLogged(mark, "saw a dead teammate", 5f));
    }

    [Fact]
    public void AlonePlayerIsNeverLastAlive()
    {
        World.Level();
        int mark = World.Mark();
        World.Frames(5f, 1f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("last one alive"));
        Assert.Null(Playing("sytevel alone"));
    }

    static AudioSource Playing(params string[] clips) =>
        Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.isPlaying && s.clip != null && clips.Contains(s.clip.name));
}
