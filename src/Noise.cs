using System;
using HarmonyLib;
using UnityEngine;

namespace GallaZo;

/// <summary>
/// Loud things you cause while the dread is up: a hard knock or a break of something you hold, or
/// last held, is passed on as a noise heard where it happened.
/// </summary>
internal static class Noise
{
    internal static void Apply(Harmony harmony)
    {
        try
        {
        var impact = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "ImpactHeavyRPC");
        var broke = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "BreakRPC");
        // Both methods must exist before either is patched.
        if (impact == null || broke == null)
        {
            Plugin.Log.LogWarning("Impact sounds not found; loud noises will not be answered.");
            return;
        }
        harmony.Patch(impact, postfix: new HarmonyMethod(typeof(Noise), nameof(HitHard)));
        harmony.Patch(broke, postfix: new HarmonyMethod(typeof(Noise), nameof(Broke)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Impact sounds could not be hooked: " + e.Message);
        }
    }

    static void HitHard(PhysGrabObjectImpactDetector __instance)
    {
        // Errors are swallowed so that a failure here never breaks the game's own RPC.
        try { Mine(__instance, "a hard knock"); } catch { }
    }

    /// <summary>Breaks heavier than the lightest are answered as a noise.</summary>
    static void Broke(PhysGrabObjectImpactDetector __instance, int breakLevel)
    {
        try
        {
            // The lightest break level is ignored. Only heavier breaks count.
            if (breakLevel == __instance.breakLevelLight) return;
            Mine(__instance, "something broke");
        }
        catch { }
    }

    static void Mine(PhysGrabObjectImpactDetector hit, string what)
    {
        var player = PlayerAvatar.instance;
        // Carts, and anything riding in one, are never reported.
        if (player == null || !Dread.Active || hit == null || hit.isCart || hit.inCart) return;
        var obj = hit.physGrabObject;
        if (obj == null) return;
        // The object counts as the player's if it was the last thing they grabbed or they are
        // holding it now.
        bool mine = obj.lastPlayerGrabbing == player;
        foreach (var grabber in obj.playerGrabbing) if (grabber != null && grabber.playerAvatar == player) mine = true;
        if (!mine) return;
        Dread.Heard(what, obj.transform.position);
    }


}
