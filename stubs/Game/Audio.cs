// Stand-in for the game's audio classes: sounds, the audio manager, ambience, music and scares.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, Footstep, Ambience, Music, Global, Cutscene, Persistent }

    public static AudioManager instance;
    public AudioMixerGroup MusicMasterGroup;
    public AudioMixerGroup SoundMasterGroup;

    void Awake()
    {
        instance = this;
        MusicMasterGroup = new AudioMixerGroup { name = "Music" };
        SoundMasterGroup = new AudioMixerGroup { name = "Sound" };
    }
}

// A sound as the game keeps it: a few clips to pick from and how to play them.
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float Pitch = 1f;
    public float PitchRandom = 0.05f;
    public float SpatialBlend = 1f;
    public float Doppler = 1f;
    public float ReverbMix = 1f;
    public float FalloffMultiplier = 1f;
    public float OffscreenVolume = 1f;
    public float OffscreenFalloff = 1f;

    // A one-second clip of silence; its name tells a test which sound a source plays.
    internal static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

    internal static Sound Of(params string[] clipNames)
    {
        var clips = new AudioClip[clipNames.Length];
        for (int i = 0; i < clips.Length; i++) clips[i] = Clip(clipNames[i]);
        return new Sound { Sounds = clips };
    }

    // Nothing is drawn here, so every point counts as on screen and the offscreen values go unused.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0 || AudioManager.instance == null) return null;
        var clip = Sounds[Random.Range(0, Sounds.Length)];
        if (clip == null) return null;
        var go = new GameObject("Sound " + clip.name);
        // Kept under the level, so it goes when the level does.
        if (LevelGenerator.Instance != null) go.transform.SetParent(LevelGenerator.Instance.transform);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.dopplerLevel = Doppler;
        source.reverbZoneMix = ReverbMix;
        source.maxDistance = 20f * FalloffMultiplier * falloffMultiplier;
        source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        source.Play();
        return source;
    }
}

// The level's steady background sound, held at its own level every frame.
public class AmbienceLoop : MonoBehaviour
{
    public static AmbienceLoop instance;
    public AudioSource source;
    public float volume = 0.5f;

    void Awake()
    {
        instance = this;
        source = Looping(gameObject, "ambience loop");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => source.volume = volume;

    internal static AudioSource Looping(GameObject on, string clipName)
    {
        var source = on.AddComponent<AudioSource>();
        source.clip = Sound.Clip(clipName);
        source.loop = true;
        source.Play();
        return source;
    }
}

// The ambience of the room the player is in, laid over the level's own.
public class AmbienceLoopOverride : MonoBehaviour
{
    public static AmbienceLoopOverride instance;
    public AudioSource source;
    public float volume = 0.3f;

    void Awake()
    {
        instance = this;
        source = AmbienceLoop.Looping(gameObject, "ambience override");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => source.volume = volume;
}

// The odd hum or knock of the building, sent to every player at once.
public class AmbienceBreakers : MonoBehaviour
{
    public static AmbienceBreakers instance;
    public Sound sounds = Sound.Of("ambience breaker");
    public int plays;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySoundRPC(Vector3 position)
    {
        sounds.Play(position);
        plays++;
    }
}

public class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;
    public AudioSource source;
    public float volume = 0.4f;
    public float interruptEnd;

    public bool Interrupted => Time.time < interruptEnd;

    void Awake()
    {
        instance = this;
        source = AmbienceLoop.Looping(gameObject, "level music");
    }

    // The music goes quiet for that long, as it does when something else takes the stage.
    public void Interrupt(float time) => interruptEnd = Mathf.Max(interruptEnd, Time.time + time);

    void Update() => source.volume = Interrupted ? 0f : volume;
}

// The music that rises when a monster is near; zero while none is.
public class MusicEnemyNear : MonoBehaviour
{
    public static MusicEnemyNear instance;
    public float Volume;

    void Awake() => instance = this;
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    public AudioSource source;
    public AudioClip soft;

    void Awake()
    {
        instance = this;
        source = gameObject.AddComponent<AudioSource>();
        soft = Sound.Clip("soft scare");
    }

    public void PlaySoft()
    {
        source.PlayOneShot(soft, 1f);
    }
}
