// Stand-in for the game's run state: the directors of the game and the round, and SemiFunc's questions.
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new();

    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    void Awake() => instance = this;
}

// How this run is played: alone or together, and whether this machine is the host.
public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool multiplayer;
    public bool isHost = true;

    void Awake() => instance = this;
}

public static class SemiFunc
{
    // The lobby, the shop and the menu are levels too, but no run is played in them.
    public static bool RunIsLevel()
    {
        var generator = LevelGenerator.Instance;
        if (generator == null || generator.Level == null) return false;
        string name = generator.Level.name.ToLowerInvariant();
        return !name.Contains("lobby") && !name.Contains("shop") && !name.Contains("menu");
    }

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.multiplayer;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || GameManager.instance.isHost;

    // Walls and things lying about block sight; players do not.
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject");
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public ExtractionPoint extractionPointCurrent;
    public bool allExtractionPointsCompleted;
    public int extractionPointsCompleted;
    public int extractionPoints = 3;

    void Awake() => instance = this;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, ExtractionStart, ExtractionUnder, ExtractionActive, Success, Complete }

    public bool isShop;
    public State currentState = State.Idle;
}
