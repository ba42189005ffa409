using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace MidaVia;

/// <summary>
/// Optionally leaves the navmesh sources whose mesh can't be read out of the game's navmesh build. The
/// engine skips those sources anyway, but warns about each one on every build; taking them out of the
/// collected list beforehand gives the same navmesh without the warnings. Readable sources are untouched.
/// </summary>
internal static class NavMeshUnreadable
{
    /// <summary>A copy of the setting, kept by Tick, so the postfix does no config lookup per build.</summary>
    private static bool _on;

    private static readonly Predicate<NavMeshBuildSource> Unreadable = source =>
        source.shape == NavMeshBuildSourceShape.Mesh && source.sourceObject is Mesh mesh && !mesh.isReadable;

    /// <summary>
    /// Patched by hand rather than with [HarmonyPatch], so a failure here only costs these warnings and
    /// doesn't count as a failed patch that switches chunk loading off.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        try
        {
            MethodInfo? collect = AccessTools.Method(typeof(NavMeshBuilder), nameof(NavMeshBuilder.CollectSources), new[]
            {
                typeof(Bounds), typeof(int), typeof(NavMeshCollectGeometry), typeof(int),
                typeof(List<NavMeshBuildMarkup>), typeof(List<NavMeshBuildSource>),
            });
            if (collect == null)
            {
                Log.Warning("NavMeshBuilder.CollectSources wasn't found, so the unreadable navmesh lines can't be suppressed.");
                return;
            }

            harmony.Patch(collect, postfix: new HarmonyMethod(typeof(NavMeshUnreadable), nameof(Postfix)));
        }
        catch (Exception e)
        {
            Log.Warning($"Couldn't patch the navmesh build, so the unreadable navmesh lines can't be suppressed: {e.Message}");
        }
    }

    /// <summary>Follows the personal setting every frame and says when it changes.</summary>
    internal static void Tick()
    {
        // Null until Settings.Bind has run.
        if (Settings.SuppressUnreadableNavMesh == null)
        {
            return;
        }

        bool on = Settings.SuppressUnreadableNavMesh.Value;
        if (on == _on)
        {
            return;
        }

        _on = on;
        Log.Debug(on
            ? "Unreadable navmesh sources are now left out."
            : "Unreadable navmesh sources are included again.");
    }

    // Harmony binds the parameter by its name, so it must stay "results".
    private static void Postfix(List<NavMeshBuildSource> results)
    {
        if (_on && results != null)
        {
            results.RemoveAll(Unreadable);
        }
    }
}
