/*
 * Two Harmony patches: one drops damage RPCs aimed at observer or phantom pieces, and the other
 * registers the observers' RPCs after Game.Start.
 */
using HarmonyLib;
using MidaVia.Core;

namespace MidaVia.Patches;

// Chunk observers and phantom spawners take no damage.
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
internal static class ObserverTakesNoDamage
{
    private static bool Prefix(WearNTear __instance)
    {
        // Returning false skips vanilla RPC_Damage entirely.
        return __instance.GetComponent<ChunkObserver>() == null &&
               __instance.GetComponent<PhantomSpawner>() == null;
    }
}

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class RegisterRpcs
{
    private static void Postfix()
    {
        Observers.RegisterRpcs();
    }
}
