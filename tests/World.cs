// Loads GallaZo once, as the loader does, and drives the game stand-in for the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using GallaZo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallaZo.Tests;

internal static class World
{
    const float Frame = 1 / 30f;
    static readonly Lines log = new(Console.Out);

    static World()
    {
        Console.SetOut(log);
        Chainloader.Start(typeof(WesleysEnemies.WesleysEnemiesPlugin).Assembly, typeof(Plugin).Assembly);
    }

    // The log lines written since the given mark.
    internal static int Mark() => log.Count;
    internal static string[] Since(int mark) => log.From(mark);
    internal static string[] All => log.From(0);
    internal static bool Logged(int mark, string text) => Since(mark).Any(l => l.Contains(text));

    // A new level with every setting at its default and a fixed seed; waits until the plug-in has
    // set its place and made the level's first sounds.
    internal static LevelGenerator Level(string name = "Level - Manor", int teammates = 0, int seed = 1)
    {
        Defaults();
        UnityEngine.Random.InitState(seed);
        var level = LevelGenerator.Generate(name, teammates);
        int mark = Mark();
        Until(() => Logged(mark, "place: "), 20f);
        Frames(3f, 2f);
        return level;
    }

    // Every setting back at its default, as a test may have changed one.
    internal static void Defaults()
    {
        Plugin.Intensity.Value = Plugin.Intensity.DefaultValue;
        Plugin.TensionVolume.Value = Plugin.TensionVolume.DefaultValue;
        Plugin.PlaceVolume.Value = Plugin.PlaceVolume.DefaultValue;
        Plugin.SilentFor.Value = Plugin.SilentFor.DefaultValue;
        foreach (var on in new[] { Plugin.TensionOn, Plugin.PlaceOn, Plugin.PhantomSounds, Plugin.PhantomFigures,
                                   Plugin.LightFlicker, Plugin.ScreenPulse, Plugin.PassiveDroid, Plugin.LogEvents })
            on.Value = on.DefaultValue;
    }

    // Runs game time as fast as it goes.
    internal static void Frames(float seconds) => Frames(seconds, 0f);

    // Runs game time, sleeping between frames so the sound worker keeps up: realTime seconds of
    // sleep in all.
    internal static void Frames(float seconds, float realTime)
    {
        int n = Mathf.Max(1, Mathf.RoundToInt(seconds / Frame));
        for (int i = 0; i < n; i++)
        {
            EngineLoop.Step(Frame);
            if (realTime > 0f) Thread.Sleep((int)(realTime * 1000 / n));
        }
    }

    // Runs frames until the condition holds, at no more than real time, up to a bound of game time.
    internal static bool Until(Func<bool> done, float maxSeconds)
    {
        for (float t = 0; t < maxSeconds; t += Frame)
        {
            if (done()) return true;
            EngineLoop.Step(Frame);
            Thread.Sleep(2);
        }
        return done();
    }

    internal static bool UntilLogged(int mark, string text, float maxSeconds) => Until(() => Logged(mark, text), maxSeconds);

    // Keeps every line written, from any thread, and passes it on.
    sealed class Lines : TextWriter
    {
        readonly TextWriter next;
        readonly List<string> lines = new();
        readonly StringBuilder open = new();

        internal Lines(TextWriter next) => this.next = next;
        public override Encoding Encoding => Encoding.UTF8;

        internal int Count { get { lock (lines) return lines.Count; } }
        internal string[] From(int mark) { lock (lines) return lines.Skip(mark).ToArray(); }

        public override void Write(char value)
        {
            lock (lines)
            {
                if (value == '\n') { lines.Add(open.ToString().TrimEnd('\r')); open.Clear(); }
                else open.Append(value);
            }
            next.Write(value);
        }
    }
}
