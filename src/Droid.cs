using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GallaZo;

// Keeps the Lost Droid from another mod passive: it is stopped from transforming
// until the last extraction point of the level is opened, or until it is hurt.
//
// Read by name: that mod is built by other people and is not referenced here.

internal static class Droid
{
    private static Type droidType;
    private static MethodInfo updateState;
    private static FieldInfo terminator, transformed, current, count, countMax;

    private static object transformState, wanderState;
    /// <summary>
    /// Armed states make a droid count as a threat. Busy states are ones a forced transform must
    /// not interrupt.
    /// </summary>
    private static readonly HashSet<object> armed = new();
    private static readonly HashSet<object> busy = new();

    // The round in which the last extraction point was opened. Until then droids are
    // calmed down, after that they are allowed to transform.
    private static RoundDirector wokeIn;
    private static readonly Dictionary<int, Watch> watched = new();
    private static readonly Dictionary<int, Component> bodies = new();
    private static readonly HashSet<int> turned = new();
    private static RoundDirector level;

    private class Watch { public EnemyHealth health; public int last; public bool hurt; }

    internal static void Apply(Harmony harmony)
    {
        try
        {
            // The setting is read here only to decide whether to patch. Quiet in Dread reads it
            // again each time.
            if (!Plugin.PassiveDroid.Value) return;
            // Without that plugin loaded, nothing is patched and Armed always returns false.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("WesleysEnemies", out var info))
                return;

            Type type = info.Instance.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == "LostDroid");
            Type stateType = type?.GetNestedType("State", BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo update = type?.GetMethod("Update", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            updateState = type?.GetMethod("UpdateState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            terminator = type?.GetField("Terminator", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            transformed = type?.GetField("Transformed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            current = type?.GetField("CurrentState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            count = type?.GetField("_transformCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            countMax = type?.GetField("_transformCountMax", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // Every member has to resolve before anything is patched, so the droid is never
            // half-handled.
            if (stateType == null || update == null || updateState == null || terminator == null || transformed == null
                || current == null || count == null || countMax == null)
            {
                Plugin.Log.LogWarning("Lost Droid not found as expected; it is NOT passive.");
                return;
            }

            // Enum.Parse throws on a missing name. That happens before any patch, and the catch
            // below then leaves the droid untouched.
            transformState = Enum.Parse(stateType, "Transform");
            wanderState = Enum.Parse(stateType, "Wander");
            foreach (string mode in new[] { "Transform", "RAttack", "RShortAttack", "RWander", "RSwing" })
                armed.Add(Enum.Parse(stateType, mode));
            foreach (string mode in new[] { "Spawn", "Stun", "Despawn" })
                busy.Add(Enum.Parse(stateType, mode));

            harmony.Patch(updateState, prefix: new HarmonyMethod(typeof(Droid), "RefuseTransform"));
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(Droid), "CheckHurt"));

            // Set only after both patches, so Armed stays false unless patching finished.
            droidType = type;
            Plugin.Log.LogInfo("Lost Droid passive ready: harmless until the last extraction point is opened, or until hurt.");
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Lost Droid could not be made passive: {error.Message}");
        }
    }

    private static bool RefuseTransform(object __instance, object __0)
    {
        try
        {
            // Returning true lets the original UpdateState run. Only a switch to Transform is
            // intercepted.
            if (!Equals(__0, transformState)) return true;
            if ((bool)terminator.GetValue(__instance)) return true;
            // Clients pass through; only the host holds the droid back.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            // Let it transform only once the last exit is open, or once it has been hurt.
            if (LastExtractionOpened() || Hurt((Component)__instance)) return true;

            // The transform counter is set to half its maximum, for example 5 if the maximum is
            // 10.
            count.SetValue(__instance, (float)countMax.GetValue(__instance) * 0.5f);
            // Re-entering UpdateState with Wander passes straight through this prefix, since it is
            // not Transform.
            updateState.Invoke(__instance, new[] { wanderState });
            Plugin.Note("lost droid: calmed down instead of transforming");
            return false;
        }
        catch { return true; }
    }

    // Watch for it being hurt by comparing its health from one update to the next.
    // Only the host decides.
    private static void CheckHurt(object __instance)
    {
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            Component droid = (Component)__instance;
            if (droid == null) return;

            NewLevelCheck();
            // Called for its side effect: the open state is latched every update, whether or not
            // the droid tries to transform.
            LastExtractionOpened();
            int key = droid.GetInstanceID();
            if (!watched.TryGetValue(key, out Watch record))
            {
                var enemy = droid.GetComponent<Enemy>();
                if (enemy == null || enemy.Health == null) return;
                // Health is first recorded when first watched, so damage before that is not
                // counted.
                watched[key] = record = new Watch { health = enemy.Health, last = enemy.Health.healthCurrent };
            }

            int now = record.health.healthCurrent;
            // Healing clears the hurt mark.
            if (now > record.last) record.hurt = false;
            else if (now < record.last && now > 0 && !record.hurt
                     && !(bool)terminator.GetValue(__instance) && !(bool)transformed.GetValue(__instance))
            {
                record.hurt = true;
                Plugin.Note("lost droid: hurt, turning");
            }
            record.last = now;

            // Forces the transform unless the droid is already armed or busy. The prefix lets it
            // through because hurt is now set.
            if (!record.hurt || now <= 0 || (bool)transformed.GetValue(__instance)) return;
            object state = current.GetValue(__instance);
            if (armed.Contains(state) || busy.Contains(state)) return;
            updateState.Invoke(__instance, new[] { transformState });
        }
        catch { }
    }

    // Whether this one is actually going to be able to do something about you. Asked on
    // screen, so it has to be cheap; one body per parent is all there is, and it is cached.

    internal static bool Armed(EnemyParent parent)
    {
        try
        {
            if (droidType == null || parent == null) return false;
            NewLevelCheck();

            int key = parent.GetInstanceID();
            // Once seen armed, a droid stays armed for the round even if its state changes back.
            if (turned.Contains(key)) return true;

            // The search includes inactive children. A null result is cached too, so it is not
            // searched again.
            if (!bodies.TryGetValue(key, out Component body)) bodies[key] = body = parent.GetComponentInChildren(droidType, true);
            if (body == null) return false;

            if (!(bool)transformed.GetValue(body) && !armed.Contains(current.GetValue(body))) return false;
            turned.Add(key);
            return true;
        }
        catch { return false; }
    }

    // Whether the last extraction point has been opened: all of them completed, or the
    // current one is the last and is past the states checked here. Once reached it is
    // remembered for the rest of the round.

    private static bool LastExtractionOpened()
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null) return false;
        // Latched per round: once true, it stays true until the RoundDirector instance changes.
        if (wokeIn != null && wokeIn == round) return true;

        ExtractionPoint point = round.extractionPointCurrent;
        // With three points, two completed and a current non-shop point outside the three listed
        // states, this counts as opened.
        if (!(round.allExtractionPointsCompleted
              || (point != null && !point.isShop
                  && round.extractionPointsCompleted == round.extractionPoints - 1
                  && point.currentState != ExtractionPoint.State.ExtractionStart
                  && point.currentState != ExtractionPoint.State.ExtractionUnder
                  && point.currentState != ExtractionPoint.State.ExtractionActive)))
            return false;

        wokeIn = round;
        Plugin.Note("lost droid: last extraction point opened; droids may turn now");
        return true;
    }

    // A new occasion: the cached bodies belong to the old one.
    private static void NewLevelCheck()
    {
        RoundDirector round = RoundDirector.instance;
        // Compared by reference. Hurt marks and armed droids are forgotten with the old round.
        if (round == level) return;
        level = round;
        watched.Clear();
        bodies.Clear();
        turned.Clear();
    }

    // Whether this droid has been hurt.
    private static bool Hurt(Component droid) =>
        droid != null && watched.TryGetValue(droid.GetInstanceID(), out Watch record) && record.hurt;
}
