/*
 * Checks the level's place sounds as the player moves: wind on stepping under the open sky, a
 * repeat while still outside, silence again indoors, settling sounds when standing still indoors,
 * and no wind beneath a roof collider. Place.For is checked directly for reading material,
 * dampness and keynote from a level name. Walk moves the player along the middle line, and Playing
 * finds the one source playing a named clip.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class PlaceTests
{
    [Fact]
    public void SteppingOutUnderTheSkyBringsAWindThatFadesIndoors()
    {
        int mark = World.Mark();
        World.Level("Level - Manor", seed: 3);
        Assert.Contains(World.Since(mark), l => l.EndsWith("place: Manor: wood, keynote 46 Hz"));
        float start = Time.time - 3f;

        // A first look out into the yard and back to the extraction room, all in the first 20 s.
        Walk(45f);
        World.Frames(3f, 1f);
        Walk(38f);
        // The early trip out and back must finish inside the first 20 s; waiting on until 22 s
        // then shows that this trip logged no place sound.
        Assert.True(Time.time - start < 20f);
        World.Frames(22f - (Time.time - start), 2f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("place sound"));

        Walk(48f);
        Assert.True(World.UntilLogged(mark, "place sound (stepped outside): wind (", 10f));
        float first = Time.time;
        World.Frames(3.5f, 1f);
        var wind = Playing("sytevel wind");
        Assert.Same(AudioManager.instance.SoundMasterGroup, wind.outputAudioMixerGroup);
        // Level 0.6 to 1, times Place Volume and the score's gain of 0.7, once faded in.
        Assert.InRange(wind.volume, 0.6f * 0.5f * 0.7f - 0.01f, 0.5f * 0.7f + 0.01f);

        Assert.True(World.UntilLogged(mark, "place sound (still outside): wind (", 150f));
        // The repeat must come at least 35 s and at most 150 s after the first wind.
        Assert.InRange(Time.time - first, 35f, 150f);
        wind = Playing("sytevel wind");

        Walk(38f);
        World.Frames(4f);
        Assert.False(wind.isPlaying);

        // Standing still indoors, half the time the house settles: deep or ticks in wood.
        for (int i = 0; i < 8 && !World.Logged(mark, "place sound (stood still)"); i++)
        {
            Walk(i % 2 == 0 ? 37f : 38f);
            World.Frames(9f, 1f);
        }
        var settle = World.Since(mark).Last(l => l.Contains("place sound (stood still)"));
        Assert.Matches(@": (deep|ticks) \(", settle);
    }

    [Fact]
    public void ForReadsMaterialDampAndKeynoteFromTheName()
    {
        (string, string, bool, double)[] cases =
        {
            ("Level - Manor", "wood", false, 46.25),
            ("Level - Minecraft", "wood", false, 41.2),
            ("Level - Swamp", "earth", true, 49.0),
            ("Level - Arctic Station", "metal", false, 49.0),
            ("Level - Museum", "stone", false, 49.0),
            ("Level - Sewer", "plain", true, 43.65),
        };
        foreach (var (name, material, damp, root) in cases)
        {
            // Seed 7 is passed for every case; the roots are exact keynotes, and Manor's 46.25 is
            // logged rounded as 46 Hz.
            var place = Place.For(name, 7);
            Assert.Equal((material, damp, root), (place.material, place.damp, place.root));
        }
    }

    [Fact]
    public void NoWindUnderARoof()
    {
        World.Level();
        int mark = World.Mark();
        var roof = new GameObject("Roof");
        roof.transform.SetParent(LevelGenerator.Instance.transform);
        roof.transform.position = new Vector3(0f, 6f, 52f);
        // The box is 20 by 0.2 by 20, centred 6 m up at z 52, so it covers z 42 to 62 and the walk
        // to 48 ends under it.
        roof.AddComponent<BoxCollider>().size = new Vector3(20f, 0.2f, 20f);
        World.Frames(20f, 2f);
        Walk(48f);
        World.Frames(15f, 3f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("open sky") || l.Contains("wind"));

        Object.Destroy(roof);
        // With the player still standing at 48, removing the roof must bring the open-sky line
        // within 5 s.
        Assert.True(World.UntilLogged(mark, "place: under the open sky", 5f));
    }

    // Walks the player along the level's middle line at 4 m/s.
    static void Walk(float z)
    {
        var player = PlayerAvatar.instance.transform;
        while (Mathf.Abs(player.position.z - z) > 0.01f)
        {
            // MoveTowards steps 0.4 m per 0.1 s, hence 4 m/s, and lands exactly on the target so
            // the loop ends; x and y are pulled to 0 as well.
            player.position = Vector3.MoveTowards(player.position, new Vector3(0f, 0f, z), 0.4f);
            World.Frames(0.1f, 0.01f);
        }
    }

    /// <summary>
    /// Single throws unless exactly one source is playing that clip.
    /// </summary>
    static AudioSource Playing(string clip) =>
        Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.isPlaying && s.clip != null && s.clip.name == clip);
}
