using System.Collections.Generic;
using UnityEngine;

namespace GallaZo;

/// <summary>
/// Eyes over light: lamps near where something was, or close around you during a chase, sputter
/// while the dread is up. Only the bulb's intensity is changed, and its original is put back as
/// soon as a lamp is let go.
/// </summary>
internal static class Lights
{
    class Lamp
    {
        internal PropLight light;
        internal float strength, timer, target = 1;
        internal bool keep, chase;
    }

    static readonly Dictionary<int, Lamp> lamps = new();
    static readonly List<int> gone = new();
    const float PlayerRange = 24f, MonsterRange = 6f, ChaseRange = 14f;
    // Above this the flashes would run together into a strobe.
    internal const float MostFlashes = 1.2f;
    static float nextScan;
    static float chaseUntil, chaseRate, chasePhase, flashUntil;
    struct Pulse { internal Vector3 at; internal float range, from, until, strength; }
    static readonly List<Pulse> pulses = new();

    // A run of flickers down the hall from one point to the other, one step after another.
    internal static void Walk(Vector3 from, Vector3 to, float secondsPerStep)
    {
        if (!Plugin.LightFlicker.Value) return;
        // One point every 3 m, between 2 and 7 of them. The minimum of 2 keeps points - 1 from
        // being zero. For example, 12 m gives 4 points, at 0, 1/3, 2/3 and the end.
        int points = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(from, to) / 3f), 2, 7);
        for (int i = 0; i < points; i++)
            Add(Vector3.Lerp(from, to, i / (float)(points - 1)), 3.5f, i * secondsPerStep,
                secondsPerStep + 0.5f, 0.9f);
        Buzz(from, 0.6f);
    }

    // Close lamps dip and come back `perSecond` times a second: something passing under them.
    // Kept for half a second unless called again.
    internal static void Chase(float perSecond)
    {
        if (!Plugin.LightFlicker.Value) return;
        // A fresh chase starts its phase at 0.9, so the first dip comes after a tenth of a beat.
        // nextScan = 0 picks up the close lamps at once.
        if (Time.time >= chaseUntil) { chasePhase = 0.9f; nextScan = 0; }
        chaseRate = Mathf.Clamp(perSecond, 0.1f, MostFlashes);
        chaseUntil = Time.time + 0.5f;
    }

    // A single flash, close, for something that spoke from behind a wall.
    internal static void Burst(Vector3 at, float range, float seconds)
    {
        if (!Plugin.LightFlicker.Value) return;
        Add(at, range, 0, seconds, 1);
        Buzz(at, 1);
    }

    /// <summary>One flash and the sputter of its bulb, somewhere in view: for a sound with no seen
    /// cause, so you are still told something is here.</summary>
    internal static bool Single(float seconds)
    {
        if (!Plugin.LightFlicker.Value || LightManager.instance == null) return false;
        var here = new List<Vector3>();
        foreach (var light in LightManager.instance.propLights)
        {
            if (!Usable(light)) continue;
            var at = light.transform.position;
            var d = Vector3.Distance(at, Dread.Eye);
            // Only lamps 7 to 20 m away are used: far enough to read as elsewhere, near enough to
            // be seen.
            if (d < 7 || d > 20) continue;
            if (!Phantoms.OnScreen(at, 0.1f) || !Phantoms.ClearLine(at, 0.6f)) continue;
            here.Add(at);
        }
        if (here.Count == 0) return false;
        var lamp = here[Random.Range(0, here.Count)];
        Add(lamp, 1.5f, 0, seconds, 0.85f);
        Buzz(lamp, 0.6f);
        return true;
    }

    static void Add(Vector3 at, float range, float delay, float seconds, float strength)
    {
        pulses.Add(new Pulse { at = at, range = range, from = Time.time + delay,
                               until = Time.time + delay + seconds, strength = strength });
        // A rescan is forced so the new pulse is applied on the next tick rather than up to 0.25 s
        // later.
        nextScan = 0;
    }

    internal static void Tick()
    {
        if (!Dread.Active || !Plugin.LightFlicker.Value || LightManager.instance == null)
        {
            if (lamps.Count > 0) RestoreAll();
            pulses.Clear();
            return;
        }
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + (pulses.Count > 0 ? 0.1f : 0.25f);
            Scan();
        }
        // During a chase the close lamps dip together once per beat, for a short flash.
        float factor = 1f;
        if (Time.time < chaseUntil)
        {
            chasePhase += Time.deltaTime * chaseRate;
            // With the rate capped at MostFlashes, 0.3 / rate is never under 0.25. At 1.2 a second
            // both give 0.25 s.
            if (chasePhase >= 1f) { chasePhase -= 1f; flashUntil = Time.time + Mathf.Min(0.25f, 0.3f / chaseRate); }
            if (Time.time < flashUntil) factor = 0.15f;
        }
        foreach (var lamp in lamps.Values)
        {
            if (lamp.light == null || lamp.light.lightComponent == null)
                continue;
            // Lamps still animating a fade are left to it.
            if (Time.time < lamp.light.fadeEndTime) continue; // a light fading on its own
            lamp.timer -= Time.deltaTime;
            if (lamp.timer <= 0)
            {
                lamp.timer = Random.Range(0.04f, 0.16f);
                // About 35% of steps go to full. The rest fall somewhere between a floor and full,
                // where the floor is 1 minus 0.9 times strength. For example, strength 1 gives
                // 0.1–1, and strength 0.5 gives 0.55–1.
                lamp.target = Random.value < 0.35f ? 1f : Random.Range(Mathf.Lerp(1f, 0.1f, lamp.strength), 1f);
            }
            var c = lamp.light.lightComponent;
            float want = lamp.light.originalIntensity * lamp.target * (lamp.chase ? factor : 1f);
            // Dimming runs three times faster than recovery, so dips are sharp and returns are
            // soft.
            c.intensity = Mathf.Lerp(c.intensity, want, Time.deltaTime * (want < c.intensity ? 30f : 10f));
        }
    }

    static bool Usable(PropLight light)
    {
        if (light == null || light.turnedOff || light.lightComponent == null) return false;
        if (!light.lightComponent.enabled || !light.gameObject.activeInHierarchy) return false;
        // Still switching on or off under its own animation: leave it alone.
        return Time.time >= light.fadeEndTime;
    }

    static void Scan()
    {
        // Every flag is cleared first. Lamps that no pulse, shadow or chase marks again below are
        // restored and dropped.
        foreach (var lamp in lamps.Values) lamp.keep = lamp.chase = false;
        bool chasing = Time.time < chaseUntil;
        // This walks backwards so that RemoveAt does not skip the next pulse.
        for (int i = pulses.Count - 1; i >= 0; i--)
            if (Time.time >= pulses[i].until) pulses.RemoveAt(i);

        foreach (var light in LightManager.instance.propLights)
        {
            if (!Usable(light)) continue;
            var at = light.transform.position;
            if ((at - Dread.Eye).sqrMagnitude > PlayerRange * PlayerRange) continue;
            float strength = 0;
            foreach (var p in pulses)
            {
                // This is a pulse of Walk whose delay has not yet run out.
                if (Time.time < p.from) continue;
                if ((at - p.at).sqrMagnitude < p.range * p.range)
                    strength = Mathf.Max(strength, p.strength);
            }
            foreach (var seen in Dread.Seen)
            {
                float d = Vector3.Distance(at, seen);
                // A shadow gives 0.6 when on top of the lamp, 0.35 at 3 m, and falls toward 0.1 at
                // the 6 m edge.
                if (d < MonsterRange) strength = Mathf.Max(strength, 0.5f * (1 - d / MonsterRange) + 0.1f);
            }
            // Close lamps sputter all through a chase, lit or not.
            bool chase = chasing && (at - Dread.Eye).sqrMagnitude < ChaseRange * ChaseRange;
            if (strength <= 0 && !chase) continue;
            if (!lamps.TryGetValue(light.GetInstanceID(), out var lamp))
                lamps[light.GetInstanceID()] = lamp = new Lamp { light = light };
            // For example, a strength of 0.6 with Dread.Strength of 2 is capped at 1.5, giving
            // 0.9.
            lamp.strength = Mathf.Clamp01(strength * Mathf.Min(Dread.Strength, 1.5f));
            lamp.keep = true;
            lamp.chase = chase;
        }
        // Keys are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        gone.Clear();
        foreach (var item in lamps)
        {
            if (item.Value.keep) continue;
            Restore(item.Value);
            gone.Add(item.Key);
        }
        foreach (var key in gone) lamps.Remove(key);
    }

    static void Restore(Lamp lamp)
    {
        var light = lamp.light;
        // Intensity is never written to a lamp that is off, inactive or fading, so its own
        // animation wins.
        if (light == null || light.lightComponent == null || light.turnedOff) return;
        if (!light.gameObject.activeInHierarchy || Time.time < light.fadeEndTime) return;
        light.lightComponent.intensity = light.originalIntensity;
    }

    static void RestoreAll()
    {
        foreach (var lamp in lamps.Values) Restore(lamp);
        lamps.Clear();
    }

    // The game's lamp flicker sound, played at the lamp.
    static void Buzz(Vector3 at, float volume)
    {
        Phantoms.PlayCopy(LightManager.instance != null ? LightManager.instance.lampFlickerSound : null, at, volume);
    }
}
