using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GallaZo.Tests;

public class LoadingTests
{
    [Fact]
    public void LoadsSettingsPatchesAndDirector()
    {
        World.Level();
        var log = World.All;
        Assert.Contains("[Info   :GallaZo] GallaZo 1.2.0 loaded.", log);

        var path = Path.Combine("BepInEx", "config", "cam.gallazo.cfg");
        var file = File.ReadAllText(path);
        foreach (var section in new[] { "General", "Tension", "Place", "Phantoms", "Lights", "Screen", "Lost Droid", "Debug" })
            Assert.Contains("[" + section + "]", file);
        Assert.Contains("How often and how strongly everything in this mod happens.", file);
        Assert.Equal(12, file.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));

        // A hand edit is read at the next load, and one out of range is clamped.
        var config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        try
        {
            File.WriteAllText(path, file.Replace("Intensity = 1", "Intensity = 5").Replace("SilentFor = Mimic,Whispral", "SilentFor = Mimic"));
            config.Reload();
            Assert.Equal(2f, Plugin.Intensity.Value);
            Assert.Equal("Mimic", Plugin.SilentFor.Value);
        }
        finally
        {
            File.WriteAllText(path, file);
            config.Reload();
        }

        // The three patch sets are in place under the plug-in's own ID.
        foreach (var method in new[] { AccessTools.Method(typeof(AmbienceLoop), "Update"), AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "BreakRPC") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "UpdateState");

        // The hidden object with its Director runs every frame: the place note came from it.
        Assert.Contains(log, l => l.Contains("place: Manor: wood"));
        var host = UnityEngine.Object.FindObjectsByType<Director>(FindObjectsSortMode.None).Single();
        Assert.Equal(HideFlags.HideAndDontSave, host.gameObject.hideFlags);

        // With LogEvents off the notes are silent.
        Plugin.LogEvents.Value = false;
        int mark = World.Mark();
        LevelGenerator.Generate("Level - Arctic Station");
        World.Frames(2f, 1f);
        Assert.DoesNotContain(World.Since(mark), l => l.Contains("place: "));
        World.Defaults();
    }

    [Fact]
    public void APartThatThrowsIsReportedOnceAndTheRestRun()
    {
        World.Level();
        LightManager.instance.propLights = null;
        int mark = World.Mark();
        var monster = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 8f));
        World.Frames(8f, 2f);
        var log = World.Since(mark);
        Assert.Single(log, l => l.Contains("lights failed: "));
        // Screen runs after lights each frame, and still does its part.
        Assert.Contains(log, l => l.Contains("screen: "));
        World.Frames(3f);
        Assert.Equal(2, World.Since(mark).Count(l => l.Contains("lights failed: ")));
    }
}
