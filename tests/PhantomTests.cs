using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class PhantomTests
{
    static readonly Regex Trick = new(@"\] phantom (figure|sound|door|knock|flicker): (?!seen|left)");

    [Fact]
    public void ABreakOfTheSilencePlaysOneTrickNeverTheSameKindTwiceInARow()
    {
        World.Level(seed: 5);
        // Far off in the yard: never in sight, and not near where a figure could stand.
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 55f));
        // With tension sounds off a break that calls no phantom plays nothing; standing still again retries.
        Plugin.TensionOn.Value = false;
        var me = PlayerAvatar.instance.transform;
        int start = World.Mark();
        var seen = new HashSet<string>();
        for (int i = 0; i < 120 && seen.Count < 5; i++)
        {
            me.position += Vector3.right * (i % 2 == 0 ? 1f : -1f);
            World.Frames(7.5f);
            if (!Next(1.5f, out string trick, out var made)) continue;
            seen.Add(Check(trick, made));
            // A follow-up may come a few seconds later.
            if (Next(9f, out trick, out made)) Check(trick, made);
            World.Frames(220f);
        }
        Assert.Equal(5, seen.Count);
        // Steps, footsteps, breath and notice; never the attack.
        Assert.Contains(World.Since(start), l => l.Contains("phantom sounds: 4 to choose from in this level"));
        var kinds = World.Since(start).Where(l => Trick.IsMatch(l)).Select(l => Trick.Match(l).Groups[1].Value).ToArray();
        for (int i = 1; i < kinds.Length; i++) Assert.NotEqual(kinds[i - 1], kinds[i]);
        World.Defaults();
    }

    [Fact]
    public void AFigureThatFailsItsBoundsCheckLeavesNothingBehind()
    {
        World.Level();
        var body = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 55f)).GetComponentInChildren<MeshFilter>();
        // Nothing to play but a figure.
        Plugin.PhantomSounds.Value = Plugin.LightFlicker.Value = false;
        World.Frames(1f);
        var shape = body.sharedMesh.bounds;
        body.sharedMesh.bounds = new Bounds(shape.center, new Vector3(10f, shape.size.y, shape.size.z));
        int mark = World.Mark();
        Assert.False(Phantoms.Now("test"));
        Assert.Contains(World.Since(mark), l => l.Contains("phantom: nothing could be done this time (test)"));
        Assert.Null(Figure());
        // At its own size the same monster stands there.
        body.sharedMesh.bounds = shape;
        Assert.True(Phantoms.Now("test"));
        Assert.NotNull(Figure());
        World.Defaults();
    }

    [Fact]
    public void LampsSputterWithin6MetresOfAMonsterInSight()
    {
        World.Level();
        int mark = World.Mark();
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 9f));
        // The lamps at z 5 and 13 are 4.4 m from its centre, the next ones 10 m or more.
        Assert.Equal(new[] { 5f, 13f }, Dips(2f).Select(l => l.transform.position.z).OrderBy(z => z));
        Assert.True(World.UntilLogged(mark, "spotted", 3f));
    }

    [Fact]
    public void LampsAreRestoredWhenTheMonsterIsGoneAndLeftToTheirOwnFade()
    {
        World.Level();
        var monster = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 9f));
        World.Frames(1f);
        Assert.NotEqual(1.2f, Lamp(5f).lightComponent.intensity);
        // The game starts fading the lamp at z 13 on its own.
        Lamp(13f).fadeEndTime = Time.time + 2f;
        Lamp(13f).lightComponent.intensity = 0.3f;
        World.Frames(0.5f);
        UnityEngine.Object.Destroy(monster.gameObject);
        World.Frames(0.5f);
        Assert.Equal(1.2f, Lamp(5f).lightComponent.intensity);
        Assert.Equal(0.3f, Lamp(13f).lightComponent.intensity);
        // With Flicker off every lamp is restored at once.
        World.Frames(1.5f);
        EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 9f));
        World.Frames(1f);
        Assert.NotEqual(1.2f, Lamp(13f).lightComponent.intensity);
        Plugin.LightFlicker.Value = false;
        World.Frames(1 / 30f);
        Assert.All(LightManager.instance.propLights, l => Assert.Equal(1.2f, l.lightComponent.intensity));
        World.Defaults();
    }

    // Runs frames until a trick is played, up to a bound: its line and the sounds made with it.
    static bool Next(float seconds, out string line, out AudioSource[] made)
    {
        int mark = World.Mark();
        for (float t = 0f; t < seconds; t += 1 / 30f)
        {
            var before = SilenceTests.Sources();
            World.Frames(1 / 30f);
            line = World.Since(mark).FirstOrDefault(Trick.IsMatch);
            made = SilenceTests.Sources().Except(before).ToArray();
            if (line != null) return true;
        }
        (line, made) = (null, null);
        return false;
    }

    static string Check(string line, AudioSource[] made)
    {
        string kind = Trick.Match(line).Groups[1].Value;
        float Far(AudioSource s) => Vector3.Distance(s.transform.position, Dread.Eye);
        if (kind == "figure") Watch();
        else if (kind == "flicker")
        {
            Assert.Contains(made, s => s.clip.name == "lamp flicker");
            // A run may pass between this level's lamps.
            if (!line.Contains("a run of lamps")) Assert.NotEmpty(Dips(3f));
        }
        else if (kind != "sound")
        {
            var one = Assert.Single(made);
            Assert.Matches(kind == "door" ? "^door (open|close|creak stop)$" : "^(Vase|Clock|Goblet) impact (light|medium)$", one.clip.name);
            Assert.InRange(Far(one), 5f, 14f);
        }
        else
        {
            var before = SilenceTests.Sources();
            World.Frames(3.5f);
            var all = made.Concat(SilenceTests.Sources().Except(before)).OrderBy(s => s.GetInstanceID()).ToArray();
            Assert.All(all, s => Assert.Matches("^Huntsman (step short|footstep|footstep 2|breathe|notice)$", s.clip.name));
            Assert.InRange(Far(all[0]), 5f, 13f);
            if (!all[0].clip.name.Contains("step")) Assert.Single(all);
            // Steps come closer one after another.
            else for (int i = 1; i < all.Length; i++) Assert.True(Far(all[i]) < Far(all[i - 1]));
        }
        return kind;
    }

    // Looks at the figure as the player would, until it goes.
    static void Watch()
    {
        var figure = Figure();
        Assert.NotEmpty(figure.GetComponentsInChildren<MeshRenderer>());
        var way = figure.position - Dread.Eye;
        Assert.InRange(way.magnitude, 9f, 22f);
        var view = GameDirector.instance.MainCamera.WorldToViewportPoint(figure.position + Vector3.up);
        Assert.True(view.z < 0f || view.x < 0f || view.x > 1f);
        int mark = World.Mark();
        PlayerAvatar.instance.transform.rotation = Quaternion.Euler(0f, MathF.Atan2(way.x, way.z) * 180f / MathF.PI, 0f);
        Assert.True(World.UntilLogged(mark, "phantom figure: seen for", 10f));
        Assert.Null(Figure());
        // The lamps near it burst as it goes.
        Assert.Contains(Dips(0.7f), l => Vector3.Distance(l.transform.position, figure.position) < 10f);
        PlayerAvatar.instance.transform.rotation = Quaternion.identity;
    }

    static Transform Figure() => SilenceTests.All<Transform>().FirstOrDefault(t => t.name == "GallaZo Figure");

    static PropLight Lamp(float z) => LightManager.instance.propLights.Single(l => l.transform.position.z == z);

    // The lamps that dip below their own brightness within the given time.
    static HashSet<PropLight> Dips(float seconds)
    {
        var dipped = new HashSet<PropLight>();
        for (float t = 0f; t < seconds; t += 1 / 30f)
        {
            dipped.UnionWith(LightManager.instance.propLights.Where(l => l.lightComponent.intensity < l.originalIntensity * 0.9f));
            World.Frames(1 / 30f);
        }
        return dipped;
    }
}
