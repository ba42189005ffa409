using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MidaVia.Core;
using UnityEngine;

namespace MidaVia.Patches;

// State for a spawner ticking on a phantom's behalf: set around the tick, read by the
// IsPlayerInRange and Character.Awake patches below.
internal static class PhantomContext
{
    /// <summary>
    /// ThreadStatic, so a tick on another thread never sees this thread's state.
    /// </summary>
    [ThreadStatic] internal static bool Allowed;
    [ThreadStatic] internal static bool Triggered;
    [ThreadStatic] internal static float SpawnAreaRange;

    private static string _listText;
    private static readonly char[] Comma = [','];
    private static HashSet<string> _list = [];

    // True when a phantom may stand in for a player during this tick.
    internal static bool Enter(bool kindAllowed)
    {
        // Allowed only when the spawner kind is enabled, the loader runs and some phantom is
        // active.
        Allowed = kindAllowed && ServerLoader.Running &&
                  Phantoms.AnyActive;
        Triggered = false;
        return Allowed;
    }

    internal static void Exit()
    {
        Allowed = false;
        Triggered = false;
        SpawnAreaRange = 0;
    }

    // A spawn area ticking now may act at this point: it lies in a loaded zone, within a
    // phantom's reach.
    internal static bool SpawnAreaActiveAt(Vector3 point) =>
        Allowed && SpawnAreaRange > 0 &&
        Observers.IsForced(ZoneSystem.GetZone(point)) &&
        Phantoms.AnyWithin(point, SpawnAreaRange);

    // Loaded zones only: true unless a phantom runs the spawner, or this is a player's own game
    // with the spawner in its active area.
    internal static bool ServerSkips(Vector3 position, float range)
    {
        // Outside loaded zones, or with the loader off, the game's own check decides.
        if (!ServerLoader.Running || Observers.Forced.Count == 0 ||
            !Observers.IsForced(ZoneSystem.GetZone(position)))
            return false;
        if (Allowed && Phantoms.AnyWithin(position, range)) return false;
        // A dedicated server has no player near it, so it always skips; a host only skips spawners
        // outside its own active area.
        return ZNet.instance.IsDedicated() ||
               !ZNetScene.InActiveArea(position, ZNet.instance.GetReferencePosition());
    }

    internal static bool CreatureSpawnerAllowed(CreatureSpawner spawner)
    {
        var config = Settings.PhantomCreatureSpawners.Value ?? "";
        // The list is parsed again only when the setting text changes; names are trimmed, and
        // empty parts left by double commas are dropped.
        if (config != _listText)
        {
            _listText = config;
            _list = new();
            foreach (var name in config.Split(Comma, System.StringSplitOptions.RemoveEmptyEntries))
                _list.Add(name.Trim());
        }

        return _list.Contains(Utils.GetPrefabName(spawner.gameObject));
    }
}

// Sets the phantom context around the tick; the finalizer clears it even when the tick throws.
[HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
internal static class PhantomCreatureSpawnerContext
{
    private static bool Prefix(CreatureSpawner __instance)
    {
        // Enter is called before ServerSkips because ServerSkips reads Allowed.
        PhantomContext.Enter(PhantomContext.CreatureSpawnerAllowed(__instance));
        // Returning false skips the vanilla tick; the finalizer still runs and clears the context.
        return !PhantomContext.ServerSkips(__instance.transform.position,
            __instance.m_triggerDistance);
    }

    private static Exception Finalizer(Exception __exception)
    {
        PhantomContext.Exit();
        return __exception;
    }
}

[HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn))]
internal static class PhantomSpawnAreaContext
{
    private static bool Prefix(SpawnArea __instance)
    {
        // The range is set only when allowed, so SpawnAreaActiveAt stays false otherwise.
        if (PhantomContext.Enter(Settings.PhantomSpawnAreas.Value))
            PhantomContext.SpawnAreaRange = __instance.m_triggerDistance;
        return !PhantomContext.ServerSkips(__instance.transform.position,
            __instance.m_triggerDistance);
    }

    private static Exception Finalizer(Exception __exception)
    {
        PhantomContext.Exit();
        return __exception;
    }
}

// During a phantom-run tick, a phantom within range counts as a player.
[HarmonyPatch]
internal static class PhantomCountsAsPlayer
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Player), nameof(Player.IsPlayerInRange),
            [typeof(Vector3), typeof(float)]);
        yield return AccessTools.Method(typeof(Player), nameof(Player.IsPlayerInRange),
            [typeof(Vector3), typeof(float), typeof(float)]);
    }

    private static void Postfix(Vector3 point, float range, ref bool __result)
    {
        // A real player in range is left as is; only a miss is turned into a hit, and that hit is
        // what marks the spawns.
        if (!__result && PhantomContext.Allowed &&
            Phantoms.AnyWithin(point, range))
        {
            __result = true;
            PhantomContext.Triggered = true;
        }
    }
}

// Marks the creatures a phantom-run spawner made.
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class MarkPhantomSpawned
{
    private static void Postfix(Character __instance)
    {
        // Triggered is true only between a phantom-made hit and Exit, so only creatures made
        // during that tick are marked.
        if (!PhantomContext.Triggered) return;
        var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        zdo.Set(ObjectKinds.PhantomSpawnedKey, true);
        Log.Debug(
            $"Phantom-run spawner made {Utils.GetPrefabName(__instance.gameObject)} " +
            $"{zdo.m_uid}.");
    }
}
