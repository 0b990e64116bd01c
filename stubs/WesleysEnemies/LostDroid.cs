// Stand-in for the Lost Droid of the "Wesley's Enemies" mod: a monster that transforms into an armed form after a while.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WesleysEnemies;

// It sits on an enemy next to the game's Enemy, which GallaZo reads for its health.
public class LostDroid : MonoBehaviour
{
    // The R states belong to the armed form.
    public enum State
    {
        Spawn, Idle, Wander, Follow, Talk, Transform,
        RIdle, RWander, RAttack, RShortAttack, RSwing, Stun, Despawn,
    }

    public bool Terminator;
    public bool Transformed;
    public State CurrentState = State.Idle;
    private float _transformCount;
    private float _transformCountMax = 10f;

    private void Update()
    {
        if (Transformed || Terminator) return;
        _transformCount += Time.deltaTime;
        if (_transformCount >= _transformCountMax) UpdateState(State.Transform);
    }

    // The mod's own method is large and never inlined; this small one could be, and then a
    // patch on it would be skipped when Update calls it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState(State next)
    {
        CurrentState = next;
        if (next != State.Transform) return;
        Transformed = true;
        _transformCount = 0f;
    }
}
