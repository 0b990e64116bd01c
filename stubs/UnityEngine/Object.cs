// Stand-in for the Unity engine's object model: objects, game objects, components and transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    static int lastId;
    readonly int id = ++lastId;
    internal bool destroyed;
    string ownName = "";

    public virtual string name { get => ownName; set => ownName = value; }
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => id;

    // A destroyed object compares equal to null, as in Unity.
    static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
    public override int GetHashCode() => id;

    // Destroyed at once rather than at the end of the frame; the frame step skips what is gone.
    public static void Destroy(Object o)
    {
        if (Dead(o)) return;
        switch (o)
        {
            case GameObject go: go.DestroyTree(); break;
            case Component c: c.gameObject.components.Remove(c); c.destroyed = true; break;
            default: o.destroyed = true; break;
        }
    }

    // Destroyed by the first frame step at or after t seconds from now.
    public static void Destroy(Object o, float t) => later.Add((o, Time.time + t));
    static readonly List<(Object o, float at)> later = new();

    internal static void DestroyDue()
    {
        foreach (var due in later.Where(d => d.at <= Time.time).ToArray()) { later.Remove(due); Destroy(due.o); }
    }

    // There are no scene loads here, so nothing is ever unloaded.
    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>
    /// The sort mode is ignored: results follow the order the game objects were made, then each
    /// one's components in the order added, whereas Unity sorts by instance ID when asked.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
}

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    bool active = true;

    public Transform transform { get; }
    public int layer { get; set; }
    /// <summary>
    /// Any tag is accepted here, unlike Unity, which throws when the tag set is not defined in the
    /// project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        all.Add(this);
    }

    /// <summary>
    /// Only the flag changes, whereas Unity also sends OnEnable or OnDisable to the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => active = value;
    public bool CompareTag(string value) => tag == value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // Awake runs at once, private or not, as Unity runs it when the component is added.
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (c is MonoBehaviour b)
        {
            // Only Awake and, on each frame step, Update are ever sent. Unity also sends Start
            // before the first Update, and OnDestroy on destruction.
            EngineLoop.behaviours.Add(b);
            // Awake runs even on an inactive object, unlike Unity, which holds it back until the
            // object first becomes active.
            EngineLoop.Message(b, "Awake");
        }
        return c;
    }

    void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Tree(includeInactive).OfType<T>().ToArray();

    internal void DestroyTree()
    {
        foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
        transform.SetParent(null);
        foreach (var c in components) c.destroyed = true;
        destroyed = true;
        all.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }

    public bool CompareTag(string value) => gameObject.CompareTag(value);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
        transform.Tree(includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    Transform parentTransform;
    internal readonly List<Transform> children = new();
    Vector3 local;
    Quaternion localTurn = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => parentTransform; set => SetParent(value); }

    public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 position
    {
        get => parentTransform == null ? local : parentTransform.TransformPoint(local);
        set => local = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localTurn : parentTransform.rotation * localTurn;
        set => localTurn = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var p = Quaternion.Inverse(rotation) * (point - position);
        var s = lossyScale;
        return new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
    }

    public void SetParent(Transform next, bool worldPositionStays = true)
    {
        Vector3 at = position;
        Quaternion turn = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = next;
        next?.children.Add(this);
        if (!worldPositionStays) return;
        position = at;
        rotation = turn;
    }

    public bool IsChildOf(Transform other)
    {
        for (var t = this; t != null; t = t.parentTransform)
            if (t == other) return true;
        return false;
    }

    // The object's components first, then each child's, depth first, skipping inactive ones
    // unless asked.
    internal IEnumerable<Component> Tree(bool includeInactive)
    {
        if (!includeInactive && !gameObject.activeInHierarchy) yield break;
        foreach (var c in gameObject.components.ToArray()) yield return c;
        foreach (var child in children.ToArray())
            foreach (var c in child.Tree(includeInactive)) yield return c;
    }
}
