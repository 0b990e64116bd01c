using UnityEngine;

namespace GallaZo;

/// <summary>
/// A quiet change of the picture while Dread is up, put in through the game's own post-processing
/// overrides. Each run of tension picks one of a few effects, and every override lapses on its own
/// shortly after it stops being renewed.
/// </summary>
internal static class ScreenFx
{
    static GameObject owner;
    static readonly string[] Names = {
        "colour drains", "picture breathes", "grain", "colour drains, pulse on the heartbeat"
    };
    static bool fresh = true;
    static int kind;

    static float Shake() => GameplayManager.instance != null ? GameplayManager.instance.cameraNoise : 1f;

    internal static void Tick()
    {
        // Nothing is renewed while inactive, so every override lapses on its own release.
        if (!Dread.Active || !Plugin.ScreenPulse.Value || PostProcessing.Instance == null) return;
        if (owner == null)
        {
            // The object is hidden and survives scene loads. It serves only as the owner key of
            // the overrides.
            owner = new GameObject("GallaZo Screen") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(owner);
        }
        // This is zero until tension reaches 0.5. For example, tension 0.75 at strength 1 gives
        // 0.5, and the cap on strength lets it reach 1.5.
        float amount = Mathf.InverseLerp(0.5f, 1f, Dread.Tension) * Mathf.Min(Dread.Strength, 1.5f);
        // The next rise in tension will pick a new effect.
        if (amount <= 0) { fresh = true; return; }
        if (fresh)
        {
            fresh = false;
            // Adding 1 to Length-1 (the upper bound is exclusive) modulo Length always lands on an
            // effect other than the last one.
            kind = (kind + UnityEngine.Random.Range(1, Names.Length)) % Names.Length;
            Plugin.Note("screen: " + Names[kind]);
        }
        // Each effect is renewed every frame it should last, with a short release, so it fades
        // by itself once it is no longer asked for.
        var pp = PostProcessing.Instance;
        switch (kind)
        {
            case 0: // colour falls out
                pp.SaturationOverride(-22f * amount, 1.5f, 0.7f, 0.2f, owner, 1000);
                break;
            case 1: // a slow swell of the lens curve, like breathing
                // This runs at 0.3 Hz, about one swell every 3.3 s.
                float swell = Mathf.Sin(Time.time * 2 * Mathf.PI * 0.3f);
                pp.LensDistortionOverride(pp.lensDistortionIntensity + 9f * amount * swell, 4f, 2f, 0.2f, owner);
                break;
            case 2: // the game's own grain and shake, lifted
                pp.GrainIntensityOverride(pp.grainIntensityDefault * (1f + 1.2f * amount), 2f, 1f, 0.2f, owner);
                if (CameraNoise.Instance != null)
                    CameraNoise.Instance.Override(CameraNoise.Instance.StrengthDefault * Shake() * (1f + 1.2f * amount), 0.2f);
                break;
            default: // colour falls away and the picture gives a little with each knock of the heart
                pp.SaturationOverride(-16f * amount, 1.5f, 0.7f, 0.2f, owner, 1000);
                if (Dread.BeatNow) pp.LensDistortionOverride(pp.lensDistortionIntensity + 10f * amount, 14f, 5f, 0.07f, owner);
                break;
        }
    }
}
