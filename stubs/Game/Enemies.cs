// Stand-in for the game's enemy classes: the director that spawns them, their parts and the Shadow.
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();

    void Awake() => instance = this;

    // A monster standing at a point: a parent that the caller moves, and under it the body with
    // its health, meshes, colliders and sounds, all on the Enemy layer.
    public EnemyParent Spawn(string enemyName, Vector3 at)
    {
        var root = new GameObject("Enemy - " + enemyName);
        root.transform.SetParent(transform.parent);
        root.transform.position = at;
        var body = Part("Enable", root.transform, Vector3.zero);
        var center = Part("Center", body.transform, Vector3.up);

        var enemy = body.AddComponent<Enemy>();
        enemy.CenterTransform = center.transform;
        enemy.Health = body.AddComponent<EnemyHealth>();
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.8f, 1.8f, 0.5f);
        var shape = Part("Body", body.transform, Vector3.zero);
        shape.AddComponent<MeshFilter>().sharedMesh = Mesh(0.9f, 0.8f, 1.8f, 0.5f);
        shape.AddComponent<MeshRenderer>();
        Part("Arms", body.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>().sharedMesh = Mesh(1.3f, 1.1f, 0.2f, 0.2f);
        body.AddComponent<EnemySounds>().Name(enemyName);
        if (enemyName == "Loom") body.AddComponent<EnemyShadow>();

        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = enemyName;
        parent.Enemy = enemy;
        parent.EnableObject = body;
        parent.Spawned = true;
        enemiesSpawned.Add(parent);
        return parent;
    }

    static GameObject Part(string name, Transform under, Vector3 local)
    {
        var part = new GameObject(name) { layer = LayerMask.NameToLayer("Enemy") };
        part.transform.SetParent(under, false);
        part.transform.position = under.position + local;
        return part;
    }

    static Mesh Mesh(float middle, float x, float y, float z) =>
        new Mesh { bounds = new Bounds(new Vector3(0f, middle, 0f), new Vector3(x, y, z)) };
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public Enemy Enemy;
    public GameObject EnableObject;
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyHealth Health;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
}

// A monster's own sounds, named as the game names them: its steps, its breath, the call when it
// notices you, and its attack.
public class EnemySounds : MonoBehaviour
{
    public Sound sfxStepShort;
    public Sound soundFootstep;
    public Sound soundBreathe;
    public Sound soundNotice;
    public Sound soundAttack;

    internal void Name(string monster)
    {
        sfxStepShort = Sound.Of(monster + " step short");
        soundFootstep = Sound.Of(monster + " footstep", monster + " footstep 2");
        soundBreathe = Sound.Of(monster + " breathe");
        soundNotice = Sound.Of(monster + " notice");
        soundAttack = Sound.Of(monster + " attack");
    }
}

// The Shadow, called the Loom: it idles and roams, then hunts one player through its During states.
public class EnemyShadow : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Regular, DuringStart, DuringLoop, DuringStop, Stunned, Leaving, Despawning }

    public State currentState = State.Idle;
    public PlayerAvatar playerTarget;
}
