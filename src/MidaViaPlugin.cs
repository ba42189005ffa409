/*
 * Starts the mod when BepInEx loads the plugin. Settings are bound first; the plugin then stays
 * inactive if either older chunk loader is installed, or if any Harmony patch class fails to
 * apply. Only when both checks pass does it wire the rest: the radiation and navmesh patches,
 * piece registration once vanilla prefabs exist, the expiry-setting listener, the permission, map
 * and zone-grid hooks, and the ServerLoader component on the plugin's own GameObject. Update then
 * drives the per-frame client map work and the navmesh tick.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using MidaVia.Core;

namespace MidaVia;

// MidaVia keeps a few zones in the world permanently loaded, and can run phantom spawners
// that keep monsters coming into loaded zones.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(
    "com.jotunn.jotunn",
    BepInDependency.DependencyFlags.HardDependency)]
[BepInIncompatibility(FroggerGuid)]
[BepInIncompatibility(ZeeCamelSnakeGuid)]
[BepInDependency(
    SteadyFrameGuid,
    BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(
    CompatibilityLevel.EveryoneMustHaveMod,
    VersionStrictness.Minor)]
public class MidaViaPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "galraren.MidaVia";
    public const string PluginName = "MidaVia";
    public const string PluginVersion = "1.2.0";

    private const string FroggerGuid = "com.Frogger.ChunkLoader";
    private const string ZeeCamelSnakeGuid = "com.zeecamelsnake.ChunkLoaderFix";
    private const string SteadyFrameGuid = "ru.ivest.steadyframe";

    internal const string HammerCategory = "LandebexPieces";

    /// <summary>
    /// One Harmony instance, keyed by the plugin GUID, owns both the attribute-scanned patches and
    /// the ones that RadiationPause and NavMeshUnreadable apply.
    /// </summary>
    private static readonly Harmony _harmony = new(PluginGuid);

    internal static MidaViaPlugin Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        Log.Source = Logger;
        // Settings are bound before the compatibility check, so the config entries exist even when
        // the plugin then stays inactive.
        Settings.Bind(Config);

        // An older chunk loader next to this one would fight it over the same zones: stay
        // inactive and say why.
        foreach (var legacy in (string[])[FroggerGuid, ZeeCamelSnakeGuid])
            if (Chainloader.PluginInfos.ContainsKey(legacy))
            {
                Log.Error(
                    "An old chunk loader (" + legacy +
                    ") is installed. Landebex's Chunk Loader stays inactive: remove the old one " +
                    "from the server and every client (see the README, \"Migrating\").");
                // Returning here skips the patches, the hooks and ServerLoader, so the plugin
                // stays idle for the session.
                return;
            }

        // Classes that did patch stay patched; only the wiring below is skipped.
        if (!ApplyPatches())
        {
            Log.Error(
                "Not every patch applied (see above), so chunk loading is off. " +
                "Check for a game update.");
            return;
        }

        RadiationPause.Apply(_harmony);
        NavMeshUnreadable.Apply(_harmony);
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        Settings.ExpireAfterHours.SettingChanged +=
            (_, _) => Observers.ExpiryChanged();

        BuildPermission.Hook();
        ObserverMap.Hook();
        ZoneGrid.Hook(gameObject);
        gameObject.AddComponent<ServerLoader>();
        Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }

    // Patches class by class, so a game update that moves or renames something fails that
    // class loudly without keeping the rest from being tried.
    private static bool ApplyPatches()
    {
        var ok = true;
        var assembly = typeof(MidaViaPlugin).Assembly;
        // Only types that declare HarmonyPatch on themselves, not through inheritance, are patched
        // as classes.
        foreach (var type in assembly.GetTypes())
            if (type.IsDefined(typeof(HarmonyPatch), false))
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (System.Exception e)
                {
                    Log.Error($"Couldn't apply {type.Name}: {e}");
                    ok = false;
                }

        return ok;
    }

    private void AddPieces()
    {
        // Unsubscribing first means registration happens once, even if the event is raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
        try
        {
            ObserverPiece.Register();
        }
        catch (System.Exception e)
        {
            Log.Error($"Couldn't add the Chunk Observers: {e}");
        }

        // A separate try means a failed observer registration still lets the Phantom Spawner be
        // added.
        try
        {
            PhantomPiece.Register();
        }
        catch (System.Exception e)
        {
            Log.Error($"Couldn't add the Phantom Spawner: {e}");
        }
    }

    private void Update()
    {
        ObserverMap.ClientUpdate();
        NavMeshUnreadable.Tick();
    }
}
