// Stand-in for the "Wesley's Enemies" mod's plug-in: it is only here to be found by its GUID.
using BepInEx;

namespace WesleysEnemies;

[BepInPlugin("WesleysEnemies", "Wesley's Enemies", "1.0.0")]
public class WesleysEnemiesPlugin : BaseUnityPlugin
{
    private void Awake() => Logger.LogInfo("Wesley's Enemies 1.0.0 loaded.");
}
