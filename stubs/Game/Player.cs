// Stand-in for the game's player classes: the avatar, its controller, health, rooms and death head.
using System.Collections.Generic;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    // The player on this machine; teammates are avatars too, but not this one.
    public static PlayerAvatar instance;
    public bool isDisabled;
    public bool deadSet;
    public bool isTumbling;
    public bool isCrouching;
    public bool isCrawling;
    public PhysGrabber physGrabber;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;

    // A level makes this machine's avatar first, so a teammate made after it leaves it in place.
    void Awake()
    {
        if (instance == null) instance = this;
    }

    // Down: the body is gone and the head lies where they stood, for the others to carry.
    public void Down()
    {
        deadSet = true;
        if (playerDeathHead == null) return;
        playerDeathHead.transform.position = transform.position + Vector3.up * 0.3f;
        playerDeathHead.gameObject.SetActive(true);
        playerDeathHead.physGrabObject.centerPoint = playerDeathHead.transform.position;
    }

    public void Revive()
    {
        deadSet = false;
        if (playerDeathHead != null) playerDeathHead.gameObject.SetActive(false);
    }
}

// The input side of this machine's player: what the keys and the stamina bar say.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public bool sprinting;
    public float EnergyCurrent = 40f;
    public float EnergyStart = 40f;
    public bool Crouching;
    public bool Crawling;

    void Awake() => instance = this;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
}

// On the player's colliders, so a ray can tell a player from a wall.
public class PlayerTumble : MonoBehaviour
{
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

// Which rooms the avatar stands in, from where it is now.
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    public List<RoomVolume> CurrentRooms = new();

    void Update()
    {
        var at = transform.position + Vector3.up * 0.5f;
        CurrentRooms.Clear();
        foreach (var room in FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            if (room.Holds(at)) CurrentRooms.Add(room);
        inTruck = CurrentRooms.Exists(room => room.Truck);
    }
}
