// Stand-in for the game's physics objects: things a player can grab, doors and valuables.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public PlayerAvatar lastPlayerGrabbing;
    public List<PhysGrabber> playerGrabbing = new();
    public bool isValuable;
    public Vector3 centerPoint;

    void Awake() => centerPoint = transform.position;

    void Update() => centerPoint = transform.position;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;

    // What the game does when the player's beam takes hold of something, or lets go.
    public void Grab(PhysGrabObject target)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
        target.lastPlayerGrabbing = playerAvatar;
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

// Break levels run from 0, the lightest, upwards.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool isCart;
    public bool inCart;
    public int breakLevelLight;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactHeavyRPC(Vector3 contactPoint) => Knock(contactPoint);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 contactPoint, int breakLevel) => Knock(contactPoint);

    void Knock(Vector3 at)
    {
        var valuable = GetComponent<ValuableObject>();
        if (valuable != null && valuable.audioPreset != null) valuable.audioPreset.impactMedium.Play(at);
    }
}

public class HingeAudio
{
    public Sound Open, Close, moveLoopEnd;
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool dead;
    public bool broken;
    public HingeAudio hingeAudio;
}

// The sounds a valuable makes when it is knocked.
public class PhysAudio
{
    public Sound impactLight, impactMedium;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();

    void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    public PhysAudio audioPreset;

    void Awake() => ValuableDirector.instance.valuableList.Add(this);
}
