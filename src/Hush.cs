using System;
using HarmonyLib;
using UnityEngine;

namespace GallaZo;

/// <summary>
/// Quiets the world rather than the music: the level's ambience and the breakers' humming lose most of
/// their level while you're hidden, so the dark is a dark and the quiet a quiet, and both come back
/// when you're not.
/// </summary>
internal static class Hush
{
    const float Low = 0.12f;
    static float want = 1, perSecond = 1, backAt, backSeconds;
    internal static float Level = 1;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            var loopUpdate = AccessTools.Method(typeof(AmbienceLoop), "Update");
            var overUpdate = AccessTools.Method(typeof(AmbienceLoopOverride), "Update");
            var breaker = AccessTools.Method(typeof(AmbienceBreakers), nameof(AmbienceBreakers.PlaySoundRPC));
            // If any one of the three methods is missing, none are patched, so the ambience is
            // never left half hooked.
            if (loopUpdate == null || overUpdate == null || breaker == null)
            {
                Plugin.Log.LogWarning("Level ambience not found; hiding will not quiet it.");
                return;
            }
            harmony.Patch(loopUpdate,
                prefix: new HarmonyMethod(typeof(Hush), nameof(LoopBefore)),
                postfix: new HarmonyMethod(typeof(Hush), nameof(LoopAfter)));
            harmony.Patch(overUpdate,
                prefix: new HarmonyMethod(typeof(Hush), nameof(OverBefore)),
                postfix: new HarmonyMethod(typeof(Hush), nameof(OverAfter)));
            harmony.Patch(breaker, prefix: new HarmonyMethod(typeof(Hush), nameof(HoldBreaker)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Level ambience could not be hooked: " + e.Message);
        }
    }

    internal static void Down(float seconds)
    {
        want = Low;
        // The 0.05 s floor avoids dividing by zero and caps the speed at 20 a second. For example,
        // 2 s gives 0.5 a second, so the fall from 1 to 0.12 takes about 1.76 s.
        perSecond = 1 / Mathf.Max(0.05f, seconds);
        // Any return that Cut scheduled is cancelled.
        backAt = 0;
        if (LevelMusic.instance != null)
            LevelMusic.instance.Interrupt(Mathf.Max(0.5f, 1 / Mathf.Max(0.05f, seconds)));
    }

    internal static void Back(float seconds)
    {
        want = 1;
        perSecond = 1 / Mathf.Max(0.05f, seconds);
        backAt = 0;
    }

    internal static void Cut(float hold, float back)
    {
        // Down clears backAt, so the scheduled return has to be set after this call.
        Down(0.05f);
        backAt = Time.time + hold;
        backSeconds = back;
    }

    internal static void Tick()
    {
        if (!Dread.Active)
        {
            // Without dread, any schedule is dropped and the level drifts back to full at 0.5 a
            // second.
            want = 1; perSecond = 0.5f; backAt = 0;
        }
        if (backAt > 0 && Time.time >= backAt)
            Back(backSeconds);
        // This moves at most perSecond times the frame time, so the level never jumps.
        Level = Mathf.MoveTowards(Level, want, Time.deltaTime * perSecond);
    }

    // Two sweeps per frame, so the mix is set after both have played and restored theirs.
    // Each restores exactly what it scaled, so we never feed back into ourselves.
    static void LoopBefore(AmbienceLoop __instance) { try { Restore(__instance.source); } catch { } }
    static void LoopAfter(AmbienceLoop __instance) { try { Lower(__instance.source); } catch { } }
    static void OverBefore(AmbienceLoopOverride __instance) { try { Restore(__instance.source); } catch { } }
    static void OverAfter(AmbienceLoopOverride __instance) { try { Lower(__instance.source); } catch { } }

    // A breaker plays only while the hush is mostly lifted.
    static bool HoldBreaker() => Level > 0.6f;

    static readonly System.Collections.Generic.Dictionary<AudioSource, float> own = new();

    static void Restore(AudioSource source)
    {
        if (source != null && own.TryGetValue(source, out var v))
            source.volume = v;
    }

    static void Lower(AudioSource source)
    {
        if (source == null) return;
        // At full level the saved volume is dropped, so Restore leaves the game's own volume
        // alone.
        if (Level >= 0.999f) { own.Remove(source); return; }
        // This bounds the table, since sources from earlier levels would otherwise pile up as
        // keys.
        if (own.Count > 64) own.Clear();
        // The volume is saved before scaling, so Restore puts back exactly the unscaled value.
        own[source] = source.volume;
        source.volume *= Level;
    }
}
