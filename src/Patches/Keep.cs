/*
 * Three patches share one keep rule, Keeps. Before the scene's removal pass, the instances that
 * Keeps accepts are earmarked for this frame. When another plugin's zone unloader is present, its
 * Removed list is filtered by the same rule after its Collect runs. Near objects with unknown
 * prefabs are stripped before they are created.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MidaVia.Core;
using UnityEngine;

namespace MidaVia.Patches;

// Earmarks the instances in loaded zones so this pass of RemoveObjects keeps them.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
internal static class KeepForcedInstances
{
    private static void Prefix(ZNetScene __instance)
    {
        // With nothing forced, the walk over every instance is skipped.
        if (!ServerLoader.Running || Observers.Forced.Count == 0) return;
        // The frame count is masked to a byte, so frame 1000 gives 232.
        var mark = (byte)(Time.frameCount & 255);
        foreach (var zdo in GameAccess.Instances(__instance).Keys)
            if (Keeps(zdo))
                zdo.TempRemoveEarmark = mark;
    }

    /// <summary>
    /// A ZDO is kept only in a forced zone, and there only if its kind is one the server loads or
    /// it is a non-persistent object this machine owns.
    /// </summary>
    internal static bool Keeps(ZDO zdo) =>
        ServerLoader.Running && Observers.IsForced(zdo.GetSector()) &&
        (ObjectKinds.ServerLoads(zdo) || !zdo.Persistent && zdo.IsOwner());
}

// SteadyFrame's zone unloading, when installed, is kept from unloading what loaded zones keep.
[HarmonyPatch]
internal static class SteadyFrameZoneUnload
{
    /// <summary>
    /// Returning false makes Harmony skip this class, so without the other plugin nothing is
    /// patched and nothing is logged.
    /// </summary>
    private static bool Prepare()
    {
        var script =
            AccessTools.TypeByName("SteadyFrame.SceneStreaming.ZoneUnload");
        if (script == null) return false;
        _removed = AccessTools.Field(script, "Removed")
            ?.GetValue(null) as List<ZDO>;
        var collect = AccessTools.Method(script, "Collect");
        if (_removed == null || collect == null)
        {
            Log.Warning("SteadyFrame is installed but its zone unloading has changed " +
                        "shape; if its \"Unload by zone\" is on, turn it off on the server " +
                        "or loaded zones won't stay loaded.");
            return false;
        }

        if (!_announced)
        {
            // Harmony can call Prepare more than once, so the flag keeps the notice to one line.
            _announced = true;
            Log.Info(
                "SteadyFrame found: its \"Unload by zone\" is kept away from loaded zones.");
        }

        return true;
    }

    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(AccessTools.TypeByName(
                                      "SteadyFrame.SceneStreaming.ZoneUnload"),
            "Collect");
    }

    private static List<ZDO> _removed;
    private static bool _announced;

    private static void Postfix()
    {
        if (_removed is { Count: > 0 } && ServerLoader.Running &&
            Observers.Forced.Count > 0)
            _removed.RemoveAll(KeepForcedInstances.Keeps);
    }
}

// Objects whose prefab the game doesn't know are left out before the near objects are created.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
internal static class UnknownPrefabGuardNear
{
    /// <summary>
    /// The parameter name must match the original's parameter name for Harmony to inject it.
    /// </summary>
    private static void Prefix(List<ZDO> currentNearObjects)
    {
        UnknownPrefabGuard.Strip(currentNearObjects);
    }
}
