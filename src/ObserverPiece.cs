using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace MidaVia;

/// <summary>
/// The chunk observer pieces: a single column that keeps its own zone loaded and a cluster that keeps the
/// 3x3 zones around it loaded, both built from the model in the embedded asset bundle and dedicated, as a
/// tribute, to the maker of an earlier chunk loader.
/// </summary>
internal static class ObserverPiece
{
    /// <summary>
    /// These must stay equal to the stable hashes of SingleName and ClusterName, because IsObserver
    /// and RadiusOf compare them against a placed piece's prefab hash.
    /// </summary>
    internal static readonly int SingleHash = SingleName.GetStableHashCode();
    internal static readonly int ClusterHash = ClusterName.GetStableHashCode();

    internal const string SingleName = "Landebex_ChunkObserver";
    internal const string ClusterName = "Landebex_ChunkObserverCluster";
    internal const int SingleCost = 10;
    internal const int ClusterCost = 30;

    private const string BundleResource = "chunkloader";
    private const string ModelPrefab = "ChunkLoader_stone";
    private const string EffectsFrom = "stone_wall_1x1";
    private const float ModelScale = 0.5f;

    internal const string ModelChild = "new";
    internal const string ColumnChild = "new/SM_cloumn";
    internal const string EffectChild = "WayEffect";

    private const string Dedication =
        "\n\n<i>Dedicated to Hollowmere, who first brought chunk loading to Valheim. This is his original chunk loader model, used as a tribute.</i>";
    private const string ClusterDedication =
        "\n\n<i>Dedicated to Hollowmere, who first brought chunk loading to Valheim. Our own adaptation of his original chunk loader model, in its style, as a tribute.</i>";

    private const string SingleDescription =
        "Keeps its own zone loaded while switched on, so your base keeps working while you're elsewhere. Nearby players still own everything as usual." + Dedication;
    private const string ClusterDescription =
        "Keeps the 3x3 zones around it loaded while switched on, so a large base keeps working while you're elsewhere. Nearby players still own everything as usual." + ClusterDedication;

    /// <summary>The pole's material, so the plinth the Phantom Spawner gets out of a ward also looks like the stone the observers are made of.</summary>
    internal static Material ColumnMaterial { get; private set; } = null!;

    internal static Sprite IconActive { get; private set; } = null!;
    internal static Sprite IconDisabled { get; private set; } = null!;

    /// <summary>Whether the prefab hash is one of the observer pieces.</summary>
    internal static bool IsObserver(int prefabHash) => prefabHash == SingleHash || prefabHash == ClusterHash;

    /// <summary>How many zone cells around the observer's own are loaded: 0 for the single, 1 for the 3x3 cluster.</summary>
    internal static int RadiusOf(int prefabHash) => prefabHash == ClusterHash ? 1 : 0;

    /// <summary>How many zones an observer of this prefab loads: 1x1 for the single, 3x3 for the cluster.</summary>
    internal static int ZonesOf(int prefabHash)
    {
        // For the cluster the radius is 1, so the side is 3 and it loads 9 zones. For the single
        // the radius is 0, so it loads 1 zone.
        int side = (2 * RadiusOf(prefabHash)) + 1;
        return side * side;
    }

    /// <summary>
    /// Any hash other than ClusterHash is labelled 1x1, including hashes that aren't observers at
    /// all.
    /// </summary>
    internal static string SizeLabel(int prefabHash) => prefabHash == ClusterHash ? "3x3" : "1x1";

    public static void Register()
    {
        AssetBundle? bundle = AssetUtils.LoadAssetBundleFromResources(BundleResource, Assembly.GetExecutingAssembly());
        if (bundle == null)
        {
            Log.Error("The observer model's asset bundle 'chunkloader' wasn't found; Chunk Observers not added.");
            return;
        }

        GameObject? model = bundle.LoadAsset<GameObject>(ModelPrefab);
        IconActive = bundle.LoadAsset<Sprite>("icon_active");
        IconDisabled = bundle.LoadAsset<Sprite>("icon_disabled");
        if (model == null)
        {
            Log.Error($"'{ModelPrefab}' isn't in the asset bundle; Chunk Observers not added.");
            return;
        }

        // Both pieces are cloned from the same bundle model. Each clone is scaled and patched
        // separately by Setup.
        GameObject single = PrefabManager.Instance.CreateClonedPrefab(SingleName, model);
        Setup(single);
        Add(single, "Landebex's Chunk Observer", SingleDescription, SingleCost, IconActive);

        // Setup runs before ClusterModel.Build, so the cluster's model is built on a clone that is
        // already scaled and has its shaders replaced.
        GameObject cluster = PrefabManager.Instance.CreateClonedPrefab(ClusterName, model);
        Setup(cluster);
        // If Build throws, only the cluster is missing. The single was already added above and
        // stays.
        try
        {
            ClusterModel.Build(cluster);
        }
        catch (Exception e)
        {
            Log.Error($"Couldn't build the Chunk Observer Cluster's model; it isn't added: {e}");
            return;
        }

        // The cluster's icon is rendered from its model, falling back to the single's.
        Add(cluster, "Landebex's Chunk Observer Cluster", ClusterDescription, ClusterCost,
            RenderIcon(cluster) ?? IconActive);
    }

    private static void Add(GameObject prefab, string name, string description, int stone, Sprite icon)
    {
        PieceConfig config = new()
        {
            Name = name,
            Description = description,
            PieceTable = PieceTables.Hammer,
            Category = MidaViaPlugin.HammerCategory,
            Requirements = new[] { new RequirementConfig("Stone", stone, 0, true) },
        };

        if (icon != null)
        {
            config.Icon = icon;
        }

        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));

        // So the admin-only build lock tells them apart.
        BuildPermission.Track(prefab.GetComponent<Piece>());
    }

    /// <summary>Renders an emblem for a piece (see https://valheim-modding.github.io/Jotunn/guides/icon-generation.html); null where rendering isn't possible.</summary>
    internal static Sprite? RenderIcon(GameObject prefab)
    {
        // The batch-mode server is on the Null graphics backend; rendering there is pointless and may
        // not work at all, so that case keeps the icon from the asset bundle.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return null;
        }

        try
        {
            return RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
        }
        catch (Exception e)
        {
            Log.Warning($"Couldn't render an icon for {prefab.name}; using the single column's: {e.Message}");
            return null;
        }
    }

    private static void Setup(GameObject prefab)
    {
        ZNetView nview = prefab.GetComponent<ZNetView>();
        // Persistent, so the observer's ZDO is saved with the world and outlives the zone
        // unloading.
        nview.m_persistent = true;

        foreach (string child in new[] { ModelChild, EffectChild })
        {
            Transform? part = prefab.transform.Find(child);
            if (part != null)
            {
                // Both the model and the effect child are halved. The light range and the particle
                // scaling below follow suit.
                part.localScale *= ModelScale;
            }
            else
            {
                Log.Warning($"Observer model: child '{child}' not found.");
            }
        }

        // Halved along with everything else; without this the particles would keep their full size.
        foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            // Hierarchy scaling makes the particles inherit the halved transform scale.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        Light? light = prefab.GetComponentInChildren<Light>(true);
        if (light != null)
        {
            light.range *= ModelScale;
        }

        FixShaders(prefab);

        Transform? column = prefab.transform.Find(ColumnChild);
        // Only the first prefab with a column sets this, and both observers share it.
        // PhantomPiece.AddPlinth reads it, so this Register has to run before the Phantom
        // Spawner's, or the spawner gets no plinth.
        if (column != null && ColumnMaterial == null)
        {
            ColumnMaterial = column.GetComponent<Renderer>().sharedMaterial!;
        }

        Piece piece = prefab.GetComponent<Piece>();
        // These flags keep creatures from choosing the observer as a target to attack.
        piece.m_primaryTarget = false;
        piece.m_randomTarget = false;
        piece.m_targetNonPlayerBuilt = false;

        WearNTear wear = prefab.GetComponent<WearNTear>();
        wear.m_noRoofWear = false;
        wear.m_noSupportWear = false;
        wear.m_materialType = WearNTear.MaterialType.Stone; // what stone_wall_1x1 uses
        wear.m_burnable = false;
        // With this false, damage to the observer doesn't set off a nearby ward.
        wear.m_triggerPrivateArea = false;

        CopyEffects(piece, wear);

        prefab.AddComponent<ChunkObserver>();
    }

    /// <summary>Vanilla place, hit and destroy effects on our own pieces.</summary>
    internal static void CopyEffects(Piece piece, WearNTear wear)
    {
        GameObject? source = PrefabManager.Instance.GetPrefab(EffectsFrom);
        if (source == null)
        {
            Log.Warning($"'{EffectsFrom}' not found; {piece.name} has no place or destroy effects.");
            return;
        }

        Piece stone = source.GetComponent<Piece>();
        WearNTear vanilla = source.GetComponent<WearNTear>();
        // The vanilla piece's effect lists are assigned directly, not rebuilt.
        piece.m_placeEffect = stone.m_placeEffect;
        wear.m_hitEffect = vanilla.m_hitEffect;
        wear.m_destroyedEffect = vanilla.m_destroyedEffect;
    }

    /// <summary>Replaces each material's shader with the in-game copy of the same name, when there is one (otherwise the bundle's copy stays).</summary>
    private static void FixShaders(GameObject prefab)
    {
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null || material.shader == null)
                {
                    continue;
                }

                string name = material.shader.name;
                // Shader.Find only returns shaders the game has loaded. Bundle shaders with no
                // game copy are kept as they are.
                Shader game = Shader.Find(name);
                if (game != null)
                {
                    material.shader = game;
                }

                Log.Debug($"Observer model: material '{material.name}' uses shader '{name}'{(game != null ? " (game copy)." : " (bundle copy; no game copy found).")}");
            }
        }
    }
}

/// <summary>
/// The Phantom Spawner's component: takes the active, blocked and admin flags from the server, remembers
/// who placed it, and tells whether an active phantom is near a point.
/// </summary>
internal sealed class PhantomSpawner : MonoBehaviour, Hoverable
{
    // Every loaded phantom, registered in Awake / removed in OnDestroy.
    private static readonly List<PhantomSpawner> Loaded = new();

    private ZNetView? _nview;
    private Piece? _piece;

    /// <summary>True when an active phantom is within <paramref name="range"/> of <paramref name="point"/>.</summary>
    internal static bool AnyActiveWithin(Vector3 point, float range)
    {
        foreach (PhantomSpawner phantom in Loaded)
        {
            // A destroyed Unity object compares equal to null, so a phantom destroyed but not yet
            // removed from the list is skipped.
            if (phantom != null && phantom._nview != null && phantom._nview.IsValid() &&
                phantom._nview.GetZDO().GetBool("QCL_active") &&
                Vector3.Distance(phantom.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removing an instance that was never added is harmless, which covers phantoms that left Awake
    /// early.
    /// </summary>
    private void OnDestroy() => Loaded.Remove(this);

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();

        // Without a ZDO the phantom registers no RPC and never joins Loaded, so AnyActiveWithin
        // never sees it.
        if (_nview == null || _nview.GetZDO() == null)
        {
            return;
        }

        _nview.Register<string, bool>("QCL_SetBool", RPC_SetBool);
        Loaded.Add(this);
    }

    /// <summary>Remembers the player who placed it (first owner only).</summary>
    private void Start()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || Player.m_localPlayer == null)
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        // The name is written only while it is still empty and only by the client whose player
        // created the piece, so the first builder is kept.
        if (zdo.GetString("QCL_builder", "") == "" && _piece!.GetCreator() == Player.m_localPlayer.GetPlayerID())
        {
            zdo.Set("QCL_builder", Player.m_localPlayer.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC("QCL_Placed", zdo.m_uid);
        }
    }

    private void RPC_SetBool(long sender, string key, bool value)
    {
        // The && checks bind tighter than ||. Non-owners drop every request, and owners drop any
        // key other than these three.
        if (!_nview!.IsOwner() || key != "QCL_active" && key != "QCL_blocked" && key != "QCL_admin")
        {
            return;
        }

        // Only the server may set these keys; a request from any other client is dropped.
        ZNetPeer? serverPeer = ZNet.instance.GetServerPeer();

        // On the server itself the sender must be the server's own session.
        if (ZNet.instance.IsServer() ? sender != ZDOMan.GetSessionID() : serverPeer == null || sender != serverPeer.m_uid)
        {
            return;
        }

        _nview.GetZDO().Set(key, value);
    }

    public string GetHoverName() => _piece == null ? "" : Localization.instance.Localize(_piece.m_name);

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        if (_nview == null || !_nview.IsValid())
        {
            return "";
        }

        ZDO zdo = _nview.GetZDO();

        // Blocked is checked before active, so a blocked phantom shows as dormant even when its
        // active flag is set.
        string status = zdo.GetBool("QCL_blocked") ? "<color=#ff8080>Dormant</color>: built while only admins could build these"
            : zdo.GetBool("QCL_active") ? "<color=#ff9070>Active</color>: nearby spawners act as if a player were here"
            : "<color=#a0a0a0>Dormant</color>: no active chunk observer";

        string builder = zdo.GetString("QCL_builder", "");
        // An empty builder name leaves the "Built by" line out.
        return GetHoverName() + "\n" + status + (string.IsNullOrEmpty(builder) ? "" : "\nBuilt by " + builder);
    }
}
