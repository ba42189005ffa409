using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MidaVia.Core;
using UnityEngine;

namespace MidaVia;

/// <summary>
/// Dropped Refined Eitr and running eitr refineries fire radiation bolts at random. In a loaded zone with no
/// player near, the Radiator is made to see itself as not owned, as if its zone were unloaded, so it fires no
/// bolt; each bolt held back is counted for the summary.
/// </summary>
internal static class RadiationPause
{
    private static int _heldBack;

    /// <summary>
    /// Patched by hand, after the [HarmonyPatch] classes, so a game update that changes the Radiator only
    /// costs this and not chunk loading.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        try
        {
            MethodInfo loop = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Radiator), "UpdateLoop"));
            harmony.Patch(loop, transpiler: new HarmonyMethod(typeof(RadiationPause), nameof(Transpiler)));
        }
        catch (Exception e)
        {
            Log.Warning($"Couldn't patch the Eitr radiation, so it keeps firing in loaded zones with nobody near: {e.Message}");
        }
    }

    /// <summary>Bolts held back since the last call; the count starts again.</summary>
    internal static int TakeHeldBack()
    {
        int count = _heldBack;
        _heldBack = 0;
        return count;
    }

    // The loop fires only where its ZNetView is owned; that one question is asked of Fires instead.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo isOwner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
        bool found = false;
        foreach (CodeInstruction code in instructions)
        {
            if (code.Calls(isOwner))
            {
                code.opcode = OpCodes.Call;
                code.operand = AccessTools.Method(typeof(RadiationPause), nameof(Fires));
                found = true;
            }
            yield return code;
        }

        if (!found)
        {
            throw new InvalidOperationException("Radiator.UpdateLoop no longer checks its owner");
        }
    }

    private static bool Fires(ZNetView nview)
    {
        if (!nview.IsOwner())
        {
            return false;
        }

        Vector3 position = nview.transform.position;
        if (!Settings.PauseRadiation.Value || !ServerLoader.Running || !Observers.IsForced(ZoneSystem.GetZone(position))
            || ServerLoader.PlayerNear(position))
        {
            return true;
        }

        _heldBack++;
        return false;
    }
}
