using System.Collections.Generic;
using UnityEngine;

namespace GallaZo;

/// <summary>
/// A low drone under the music for the shadows that hunt you or that you can see: louder and a
/// little higher as the closest comes near, sagging while it is stunned or leaving. While one hunts
/// you, the close lamps dip in time, faster when it is near and in sight.
/// </summary>
internal static class Loom
{
    static AudioSource drone, fall;
    static AudioClip droneClip, fallClip;
    static float pitchWant = 1;
    static readonly Dictionary<int, EnemyShadow> found = new();
    static readonly Dictionary<int, EnemyShadow.State> lastState = new();
    static int placeId;
    internal static float Level;
    static bool asked;
    static float noteAt = -100, nextLook, want, flashes, fallingUntil;
    internal static bool Hunting;
    const float Gain = 0.7f;      // the drone's share of the tension volume
    const float Far = 24f;        // how far a shadow in sight is heard
    const float HuntFar = 30f;    // how far a hunting one is heard

    internal static void Tick()
    {
        // The sources are built on first use and kept across loads.
        if (drone == null) Build();
        Route();
        float volume = Plugin.TensionOn.Value ? Plugin.TensionVolume.Value : 0;
        if (!Dread.Active)
        {
            want = 0; Hunting = false;
            Apply(volume);
            return;
        }
        if (Score.Here.id != placeId)
        {
            placeId = Score.Here.id;
            Forget();
        }
        if (Time.time >= nextLook)
        {
            nextLook = Time.time + 0.2f;
            Look();
        }
        // Keep the close lamps dipping while something hunts you.
        if (Hunting && flashes > 0) Lights.Chase(flashes);
        Apply(volume);
    }

    /// <summary>Watch every shadow's state: which are hunting you or in sight, how close the
    /// closest is, and when one is stunned or leaves.</summary>
    static void Look()
    {
        var director = EnemyDirector.instance;
        if (director == null || director.enemiesSpawned == null) return;
        EnemyShadow closest = null;
        float closestWant = 0, closestDist = 0, mostFlashes = 0;
        bool any = false, hunt = false, inSight = false, closestSeen = false;
        foreach (var spawned in director.enemiesSpawned)
        {
            if (spawned == null) continue;
            var shadow = Find(spawned);
            if (shadow == null) continue;
            any = true;
            int id = spawned.GetInstanceID();
            var state = shadow.currentState;
            // A shadow seen for the first time has no earlier state, so this does not count as a
            // change.
            bool changed = lastState.TryGetValue(id, out var was) && was != state;
            lastState[id] = state;
            // The state is recorded before this skip, so changes while unspawned are still
            // tracked.
            if (!spawned.Spawned || spawned.Enemy == null || spawned.Enemy.CenterTransform == null) continue;
            var at = spawned.Enemy.CenterTransform.position;
            float dist = Vector3.Distance(Dread.Eye, at);

            bool sees = dist < Far && Phantoms.OnScreen(at, -0.03f) && Phantoms.ClearLine(at, spawned.transform);
            // It may be after you in any state; it hunts you only in the hunting ones.
            bool afterMe = shadow.playerTarget == PlayerAvatar.instance;
            bool mine = afterMe && HuntState(state);

            if (changed && state == EnemyShadow.State.Leaving && (sees || afterMe)) Leaves();
            if (changed && state == EnemyShadow.State.Stunned && (sees || afterMe))
                Plugin.Note("loom: stunned, its drone sags");

            // Louder the closer it is; a hunt is heard from farther off.
            float w = 1 - Mathf.InverseLerp(3f, mine ? HuntFar : Far, dist);
            // One only in sight, not hunting you, is heard at half the level.
            float wanted = mine ? Mathf.Lerp(0.3f, 1f, w) : sees ? Mathf.Lerp(0.3f, 1f, w) * 0.5f : 0;
            // A stunned hunter keeps only a low drone.
            if (afterMe && state == EnemyShadow.State.Stunned)
                wanted = 0.3f;
            if (state == EnemyShadow.State.Leaving || state == EnemyShadow.State.Despawning)
                wanted = 0; // leaving or gone: no drone, whoever it was after

            // The lamps dip only for one hunting you, faster when it is close and seen.
            if (mine) { hunt = true; inSight |= sees; mostFlashes = Mathf.Max(mostFlashes, Flashes(dist, sees)); }

            // "Closest" is the loudest wanted one. On a tie, the first keeps it.
            if (wanted > closestWant) { closestWant = wanted; closestDist = dist; closest = shadow; closestSeen = sees; }
        }

        // The clips are requested once per level, only after some shadow exists.
        if (any && !asked)
        {
            asked = true;
            Synth.Want("loom");
            Synth.Want("loom-end");
        }
        // The drone arrives once the synth has made it.
        if (asked && droneClip == null)
        {
            var v = Synth.Take("loom");
            if (v != null) { droneClip = Synth.Clip("sytevel loom", v.data); drone.clip = droneClip; }
        }

        flashes = mostFlashes;
        if (hunt && !Hunting)
            Plugin.Note($"loom: hunting you from {closestDist:0} m{(inSight ? ", in sight" : "")}, " +
                        $"the drone begins{(Plugin.LightFlicker.Value ? $", lamps dip every {1/flashes:0.0} s" : "")}");
        Hunting = hunt;

        // Nothing to hear: the drone fades, sagging while one leaves.
        if (closest == null || droneClip == null) { want = 0; pitchWant = Time.time < fallingUntil ? 0.8f : 1; }
        else
        {
            want = closestWant;
            // Rises a little as it comes closer.
            pitchWant = 1 + 0.05f * (1 - Mathf.InverseLerp(3f, HuntFar, closestDist));
            if (closest.currentState == EnemyShadow.State.Stunned) pitchWant = 0.86f; // sagging during a stun
            if (!hunt && closestSeen && Time.time - noteAt > 10)
                Plugin.Note($"loom: in sight at {closestDist:0} m, after someone else");
            // This is refreshed on every look that has a target, so the in-sight note needs ten
            // seconds with nothing to hear first.
            noteAt = Time.time;
        }
    }

    static bool HuntState(EnemyShadow.State state)
        => state == EnemyShadow.State.Regular || state == EnemyShadow.State.DuringStart
        || state == EnemyShadow.State.DuringStop || state == EnemyShadow.State.DuringLoop;

    static float Flashes(float metres, bool seen)
    {
        // When unseen the rate is 0.25–0.5 with near squared, so it quickens only close in. When
        // seen it is 0.7–1.2. For example, at 17 m near is 0.5, giving 0.31 a second unseen and
        // 0.95 seen.
        float near = 1 - Mathf.InverseLerp(4f, HuntFar, metres);
        if (!seen) return Mathf.Lerp(0.25f, 0.5f, near * near);
        return Mathf.Lerp(0.7f, Lights.MostFlashes, near);
    }

    /// <summary>A shadow leaving: the drone sags, and its fall plays if one is ready.</summary>
    static void Leaves()
    {
        fallingUntil = Time.time + 3f;
        Plugin.Note("loom: leaves, its drone falls away");
        // A fall already playing is never cut off.
        if (!Plugin.TensionOn.Value || fall.isPlaying) return;
        Gesture g = Synth.Take("loom-end");
        if (g == null) return;
        // The source lets go of the clip before the old clip is destroyed.
        fall.clip = null;
        if (fallClip != null) UnityEngine.Object.Destroy(fallClip);
        fallClip = Synth.Clip("sytevel " + g.kind, g.data);
        fall.clip = fallClip;
        fall.volume = 0.55f * Plugin.TensionVolume.Value * Gain;
        fall.panStereo = UnityEngine.Random.Range(-0.2f, 0.2f);
        fall.Play();
        Synth.Want("loom-end"); // ready the next fall
    }

    static void Apply(float volume)
    {
        // A full rise takes 1.5 s and a full fall takes 2.5 s.
        Level = Mathf.MoveTowards(Level, want, Time.deltaTime / (want > Level ? 1.5f : 2.5f));
        // The pitch slides slowly, and a little faster toward the sagging pitches below 0.9.
        drone.pitch = Mathf.MoveTowards(drone.pitch, pitchWant, Time.deltaTime * (pitchWant < 0.9f ? 0.08f : 0.05f));
        drone.volume = Level * volume * Gain * 0.8f;
        if (Level > 0.001f && !drone.isPlaying && drone.clip != null)
        {
            // Starting at a random point within the first 90% keeps each start from sounding the
            // same.
            drone.time = UnityEngine.Random.Range(0f, drone.clip.length * 0.9f);
            drone.Play();
        }
        else if (Level <= 0.001f && drone.isPlaying)
        {
            drone.Stop();
            // Pitch goes back to 1 so the next start is not sagged.
            drone.pitch = 1;
        }
    }

    /// <summary>Each enemy's shadow component, looked up once.</summary>
    static EnemyShadow Find(EnemyParent parent)
    {
        int id = parent.GetInstanceID();
        if (!found.TryGetValue(id, out var shadow))
            found[id] = shadow = parent.GetComponentInChildren<EnemyShadow>(true);
        return shadow;
    }

    /// <summary>A new level's shadows are new objects, and all of them should be heard again.</summary>
    static void Forget()
    {
        drone.Stop();
        fall.Stop();
        // Both sources drop their clips before the clips are destroyed.
        drone.clip = fall.clip = null;
        if (droneClip != null) UnityEngine.Object.Destroy(droneClip);
        if (fallClip != null) UnityEngine.Object.Destroy(fallClip);
        droneClip = fallClip = null;
        found.Clear();
        lastState.Clear();
        // This lets the new level request fresh clips.
        asked = false;
        fallingUntil = flashes = Level = want = 0;
        pitchWant = drone.pitch = 1;
        Hunting = false;
    }

    static void Build()
    {
        var host = new GameObject("GallaZo Loom") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(host);
        drone = Score.Source(host);
        drone.loop = true;
        fall = Score.Source(host);
    }

    static void Route()
    {
        if (AudioManager.instance == null) return;
        var group = AudioManager.instance.MusicMasterGroup;
        // The group is assigned only when it differs, so this is cheap every frame.
        if (group == null || drone.outputAudioMixerGroup == group) return;
        drone.outputAudioMixerGroup = group;
        fall.outputAudioMixerGroup = group;
    }
}
