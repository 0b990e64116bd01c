// Stand-in for the game's level classes: the generator that builds a level, its rooms, path points and lamps.
//
// Generate lays every level out the same way, along +Z, floors at y 0 and ceilings at y 3. Rooms are
// 10 m wide (x -5..5) unless noted. Every wall across the axis has a doorway at x -1..1 up to y 2.4,
// so the view along x = 0 is clear from the truck to the yard:
//   truck       z -20..-10   RoomVolume.Truck; its back wall at z -20 has no doorway
//   start room  z -10..0     Module.StartRoom
//   parlour     z   0..10    ordinary; the player starts at (0, 0, 3) facing +Z, eye at (0, 1.6, 3)
//   hall        z  10..22    ordinary, a corridor 4 m wide (x -2..2)
//   library     z  22..32    ordinary
//   extraction  z  32..42    RoomVolume.Extraction; the extraction point is at (0, 0, 37)
//   yard        z  42..62    x -10..10, a floor under the open sky (a room volume, no walls)
// Lamps hang at y 2.7 on x = 0 at z -15, -5, 5, 13, 19, 27 and 37, and on posts at (-4, 2.5, 48) and
// (4, 2.5, 56). The door is in the truck's doorway at (1, 0, -10). Valuables: a vase at (-3.5, 0.3, -6),
// a clock at (3.5, 0.3, 8) and a goblet at (-1.5, 0.3, 16). Path points lie on the floors 2.5 m apart.
// Teammates stand behind the player: (-1.5, 0, 2), (1.5, 0, 2), (-1.5, 0, 1), (1.5, 0, 1)...
// A monster at (0, 0, z) for z from 5 to 21 stands in sight; (0, 0, 23), 20 m ahead, is just past
// the 18 m at which GallaZo counts one as seen.
using System.Collections.Generic;
using UnityEngine;

// What the level is; its name reads like "Level - Manor".
public class Level : Object
{
}

public class LevelPoint : MonoBehaviour
{
}

// Marks a module; the start room is the one the players walk out of the truck into.
public class Module : MonoBehaviour
{
    public bool StartRoom;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public Module Module;
    public Bounds area;

    public bool Holds(Vector3 point)
    {
        Vector3 low = area.min, high = area.max;
        return point.x >= low.x && point.x <= high.x && point.y >= low.y && point.y <= high.y
            && point.z >= low.z && point.z <= high.z;
    }
}

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public List<PropLight> propLights = new();
    public Sound lampFlickerSound = Sound.Of("lamp flicker");

    void Awake() => instance = this;
}

// A lamp: it takes the light beside it and remembers how bright it was made.
public class PropLight : MonoBehaviour
{
    public bool turnedOff;
    public Light lightComponent;
    public float originalIntensity;
    public float fadeEndTime;

    void Awake()
    {
        lightComponent = GetComponent<Light>();
        originalIntensity = lightComponent.intensity;
        LightManager.instance.propLights.Add(this);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;
    public List<LevelPoint> LevelPathPoints = new();

    // The managers that outlive every level, made with the first one.
    static GameObject lasting;

    void Awake() => Instance = this;

    // The game builds a level over some frames; this one is done from the frame after it was asked for.
    void Update() => Generated = true;

    // Not the game's call: builds a level as the game would, in place of the one before.
    public static LevelGenerator Generate(string levelName, int teammates = 0)
    {
        if (Instance != null) Destroy(Instance.gameObject);
        if (lasting == null) Lasting();
        var level = new GameObject(levelName).AddComponent<LevelGenerator>();
        level.Level = new Level { name = levelName };
        foreach (var manager in new[] { typeof(LightManager), typeof(ValuableDirector), typeof(EnemyDirector),
                     typeof(RoundDirector), typeof(LevelMusic), typeof(MusicEnemyNear), typeof(AudioScare),
                     typeof(AmbienceLoop), typeof(AmbienceLoopOverride), typeof(AmbienceBreakers) })
            level.Child(manager.Name, Vector3.zero).AddComponent(manager);
        level.Rooms();
        level.Things();
        level.Players(teammates);
        GameManager.instance.multiplayer = teammates > 0;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        return level;
    }

    static void Lasting()
    {
        lasting = new GameObject("Game");
        DontDestroyOnLoad(lasting);
        lasting.AddComponent<RunManager>();
        lasting.AddComponent<GameDirector>();
        lasting.AddComponent<AudioManager>();
        lasting.AddComponent<GameplayManager>();
        lasting.AddComponent<PostProcessing>();
        lasting.AddComponent<CameraNoise>();
        lasting.AddComponent<GameManager>();
    }

    void Rooms()
    {
        Room("Truck", -20f, -10f, 5f, true).Truck = true;
        Room("Start Room", -10f, 0f, 5f, true).Module.StartRoom = true;
        Room("Parlour", 0f, 10f, 5f, true);
        Room("Hall", 10f, 22f, 2f, true);
        Room("Library", 22f, 32f, 5f, true);
        Room("Extraction", 32f, 42f, 5f, true).Extraction = true;
        Room("Yard", 42f, 62f, 10f, false);
        Box(new Vector3(0f, 1.5f, -20f), new Vector3(10f, 3f, 0.2f));
        foreach (float z in new[] { -10f, 0f, 10f, 22f, 32f, 42f })
        {
            Box(new Vector3(-3f, 1.5f, z), new Vector3(4f, 3f, 0.2f));
            Box(new Vector3(3f, 1.5f, z), new Vector3(4f, 3f, 0.2f));
            Box(new Vector3(0f, 2.7f, z), new Vector3(2f, 0.6f, 0.2f));
        }
        foreach (float z in new[] { -15f, -5f, 5f, 13f, 19f, 27f, 37f }) Lamp(new Vector3(0f, 2.7f, z));
        Lamp(new Vector3(-4f, 2.5f, 48f));
        Lamp(new Vector3(4f, 2.5f, 56f));
    }

    // A floor, and unless it is open to the sky, a ceiling and side walls; path points across it.
    RoomVolume Room(string name, float from, float to, float half, bool roofed)
    {
        float middle = (from + to) * 0.5f, length = to - from;
        Box(new Vector3(0f, -0.1f, middle), new Vector3(2f * half, 0.2f, length));
        if (roofed)
        {
            Box(new Vector3(0f, 3.1f, middle), new Vector3(2f * half, 0.2f, length));
            Box(new Vector3(-half - 0.1f, 1.5f, middle), new Vector3(0.2f, 3f, length));
            Box(new Vector3(half + 0.1f, 1.5f, middle), new Vector3(0.2f, 3f, length));
        }
        var room = Child(name, new Vector3(0f, 0f, middle));
        var volume = room.AddComponent<RoomVolume>();
        volume.area = new Bounds(new Vector3(0f, 2f, middle), new Vector3(2f * half, 4f, length));
        volume.Module = room.AddComponent<Module>();
        foreach (float x in Spread(-half, half))
            foreach (float z in Spread(from, to))
                LevelPathPoints.Add(Child("Path Point", new Vector3(x, 0f, z)).AddComponent<LevelPoint>());
        return volume;
    }

    // Points 2.5 m apart, centred between the two ends.
    static IEnumerable<float> Spread(float from, float to)
    {
        int count = Mathf.Max(1, (int)((to - from) / 2.5f));
        float first = (from + to) * 0.5f - (count - 1) * 1.25f;
        for (int i = 0; i < count; i++) yield return first + i * 2.5f;
    }

    void Things()
    {
        var door = Child("Door", new Vector3(1f, 0f, -10f)).AddComponent<PhysGrabHinge>();
        door.hingeAudio = new HingeAudio { Open = Sound.Of("door open"), Close = Sound.Of("door close"),
                                           moveLoopEnd = Sound.Of("door creak stop") };
        Valuable("Vase", new Vector3(-3.5f, 0.3f, -6f));
        Valuable("Clock", new Vector3(3.5f, 0.3f, 8f));
        Valuable("Goblet", new Vector3(-1.5f, 0.3f, 16f));
        var point = Child("Extraction Point", new Vector3(0f, 0f, 37f)).AddComponent<ExtractionPoint>();
        RoundDirector.instance.extractionPointCurrent = point;
    }

    void Valuable(string name, Vector3 at)
    {
        var thing = Child(name, at);
        thing.layer = LayerMask.NameToLayer("PhysGrabObject");
        thing.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        thing.AddComponent<PhysGrabObject>().isValuable = true;
        thing.AddComponent<PhysGrabObjectImpactDetector>();
        thing.AddComponent<ValuableObject>().audioPreset = new PhysAudio
            { impactLight = Sound.Of(name + " impact light"), impactMedium = Sound.Of(name + " impact medium") };
    }

    // This machine's player in the parlour, with the camera at its eyes, and the teammates behind.
    void Players(int teammates)
    {
        var list = GameDirector.instance.PlayerList;
        list.Clear();
        var player = Avatar("Player", new Vector3(0f, 0f, 3f));
        player.gameObject.AddComponent<PlayerController>();
        var eyes = new GameObject("Main Camera");
        eyes.transform.SetParent(player.transform, false);
        eyes.transform.position = player.transform.position + Vector3.up * 1.6f;
        GameDirector.instance.MainCamera = eyes.AddComponent<Camera>();
        list.Add(player);
        for (int i = 0; i < teammates; i++)
            list.Add(Avatar("Teammate " + (i + 1), new Vector3(i % 2 == 0 ? -1.5f : 1.5f, 0f, 2f - i / 2)));
    }

    PlayerAvatar Avatar(string name, Vector3 at)
    {
        var body = Child(name, at);
        body.layer = LayerMask.NameToLayer("Player");
        body.tag = "Player";
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.6f, 1.8f, 0.6f);
        body.AddComponent<PlayerTumble>();
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.playerHealth = body.AddComponent<PlayerHealth>();
        avatar.physGrabber = body.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.RoomVolumeCheck = body.AddComponent<RoomVolumeCheck>();
        var head = new GameObject("Death Head");
        head.transform.SetParent(body.transform, false);
        avatar.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        avatar.playerDeathHead.physGrabObject = head.AddComponent<PhysGrabObject>();
        head.SetActive(false);
        return avatar;
    }

    void Lamp(Vector3 at)
    {
        var lamp = Child("Lamp", at);
        lamp.AddComponent<Light>().intensity = 1.2f;
        lamp.AddComponent<PropLight>();
    }

    void Box(Vector3 at, Vector3 size) => Child("Wall", at).AddComponent<BoxCollider>().size = size;

    GameObject Child(string name, Vector3 at)
    {
        var child = new GameObject(name);
        child.transform.SetParent(transform);
        child.transform.position = at;
        return child;
    }
}
