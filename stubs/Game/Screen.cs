// Stand-in for the game's screen classes: post-processing overrides, camera noise and settings.
using UnityEngine;

// A value asked for by someone, held while it is renewed and lapsed once its time has run out.
// The real fade in and out is left out: the value is simply there or not.
internal class HeldValue
{
    float value, until = float.NegativeInfinity;

    public void Hold(float asked, float time)
    {
        value = asked;
        until = Time.time + time;
    }

    public float Or(float otherwise) => Time.time < until ? value : otherwise;
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public float saturationDefault;
    public float lensDistortionIntensity;
    public float grainIntensityDefault = 0.3f;
    readonly HeldValue saturation = new(), lens = new(), grain = new();

    // The value in force now: the override's while it holds, else the default.
    public float Saturation => saturation.Or(saturationDefault);
    public float LensDistortion => lens.Or(lensDistortionIntensity);
    public float GrainIntensity => grain.Or(grainIntensityDefault);

    void Awake() => Instance = this;

    // There is one asker here, so the owner and priority are taken and not compared.
    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject owner, int priority) =>
        saturation.Hold(amount, time);

    public void LensDistortionOverride(float amount, float speedIn, float speedOut, float time, GameObject owner) =>
        lens.Hold(amount, time);

    public void GrainIntensityOverride(float amount, float speedIn, float speedOut, float time, GameObject owner) =>
        grain.Hold(amount, time);
}

public class CameraNoise : MonoBehaviour
{
    public static CameraNoise Instance;
    public float StrengthDefault = 0.2f;
    readonly HeldValue strength = new();

    public float Strength => strength.Or(StrengthDefault);

    void Awake() => Instance = this;

    public void Override(float strength, float time) => this.strength.Hold(strength, time);
}

// The player's settings; cameraNoise is the camera shake slider.
public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    public float cameraNoise = 1f;

    void Awake() => instance = this;
}
