// Stand-in for the Unity engine's clock, camera and physics queries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    /// <summary>
    /// Always equal to time, as there is no Time.timeScale here. In Unity only unscaledTime ignores
    /// the time scale.
    /// </summary>
    public static float unscaledTime { get; internal set; }
}

// Not a Unity call: what the engine does between two frames, for the example and the tests.
public static class EngineLoop
{
    internal static readonly List<MonoBehaviour> behaviours = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    // Advances the clock, destroys what is due, runs Update on every active, enabled behaviour in
    // the order they were added, and moves playing sounds on.
    public static void Step(float seconds)
    {
        Time.deltaTime = seconds;
        Time.time += seconds;
        Time.unscaledTime += seconds;
        Object.DestroyDue();
        behaviours.RemoveAll(b => b.destroyed);
        foreach (var b in behaviours.ToArray())
            if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Message(b, "Update");
        foreach (var source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            source.Advance(seconds);
    }

    internal static void Message(MonoBehaviour b, string name)
    {
        var type = b.GetType();
        if (!messages.TryGetValue((type, name), out var method))
        {
            for (var t = type; method == null && t != null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            messages[(type, name)] = method;
        }
        try { method?.Invoke(b, null); }
        catch (TargetInvocationException e) { throw e.InnerException ?? e; }
    }
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    /// <summary>
    /// A fixed 16:9, where Unity takes the camera's aspect from the screen or target size unless it
    /// is set.
    /// </summary>
    public float aspect { get; set; } = 16f / 9f;

    // x and y from 0 to 1 across the view, z the depth ahead of the camera.
    public Vector3 WorldToViewportPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
        float half = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
        return new Vector3(0.5f + local.x / (2f * half * aspect), 0.5f + local.y / (2f * half), local.z);
    }
}

public struct LayerMask
{
    // The layers the game's objects are put on.
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
                                       "Player", "PhysGrabObject", "Enemy", "Triggers" };
    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };

    /// <summary>
    /// Only the names in the table above are known. Unity takes them from the project's layer
    /// settings.
    /// </summary>
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    // The distance along a ray at which it enters this box, if it does from outside.
    internal bool Enter(Vector3 origin, Vector3 direction, out float distance)
    {
        distance = 0f;
        var o = transform.InverseTransformPoint(origin) - center;
        var d = transform.InverseTransformPoint(origin + direction) - center - o;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        for (int axis = 0; axis < 3; axis++)
        {
            float from = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
            float step = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
            float half = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) * 0.5f;
            if (MathF.Abs(step) < 1e-9f)
            {
                if (from < -half || from > half) return false;
                continue;
            }
            float a = (-half - from) / step, b = (half - from) / step;
            near = MathF.Max(near, MathF.Min(a, b));
            far = MathF.Min(far, MathF.Max(a, b));
        }
        distance = near;
        return near <= far && near >= 0f;
    }
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public Transform transform => collider != null ? collider.transform : null;
    public float distance { get; internal set; }
    public Vector3 point { get; internal set; }
}

public static class Physics
{
    // Every box on an active object in the mask that the ray enters within its length, nearest
    // first.
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        var dir = direction.normalized;
        var hits = new List<RaycastHit>();
        // Only box colliders can be hit and the trigger setting is ignored, while Unity tests
        // every collider type and honours QueryTriggerInteraction.
        foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
        {
            if (!box.enabled || (layerMask & 1 << box.gameObject.layer) == 0) continue;
            if (box.Enter(origin, dir, out float d) && d <= maxDistance)
                hits.Add(new RaycastHit { collider = box, distance = d, point = origin + dir * d });
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        int n = Math.Min(hits.Count, results.Length);
        // Results come nearest first here, while Unity leaves the order of RaycastNonAlloc results
        // undefined.
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }
}
