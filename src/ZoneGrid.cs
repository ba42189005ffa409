/*
 * Show paints the white block at once, records its centre and radius, and sends a routed request
 * that only the server answers. The server replies only to the requester, with the forced zones
 * within four zones of the centre and the centre echoed back. The reply handler checks that the
 * reply came from the server peer and that the grid still shows that centre, then redraws with the
 * loaded zones added. Each Draw walks the pool from slot zero and switches off whatever it didn't
 * use.
 */
using System.Collections.Generic;
using MidaVia.Core;
using UnityEngine;

namespace MidaVia;

// Shows the zone grid on the ground around a zone for two minutes, client side. The server is
// asked which loaded zones lie near; their edges and corners are drawn in yellow beside the
// white grid. The grid hides again when the time is up or there is no local player any more.
//
// Lines are pooled LineRenderers hanging under one root, so hiding them is a single SetActive.
internal sealed class ZoneGrid : MonoBehaviour
{
    private static ZoneGrid _instance;

    private Transform _root;
    private Material _material;
    private readonly List<LineRenderer> _pool = new();

    /// <summary>
    /// Compared against Time.time in Update; each Show pushes it out again, so repeated calls keep
    /// the grid up.
    /// </summary>
    private float _hideAt;
    /// <summary>
    /// Kept so that a late reply can be matched to the grid on show, and so that Draw knows the
    /// block.
    /// </summary>
    private Vector2s _centre;
    private int _radius;

    internal const float ShowSeconds = 120f;
    /// <summary>
    /// The server returns forced zones whose x and z both lie within 4 of the centre, a 9 by 9
    /// block. From centre (10, -3), zone (14, 1) is included and (15, 1) is not.
    /// </summary>
    private const int NearbyReach = 4;

    private const string RequestRpc = "QCL_ZonesNear";
    private const string ReplyRpc = "QCL_ZonesNearReply";

    private const float ZoneSize = 64f;
    private const float WaterLevel = 30f;
    private const float SampleStep = 2f;
    private const float LineWidth = 0.12f;
    private const float PostWidth = 0.15f;
    private const float PostHeight = 20f;
    private static readonly Color White = new(1f, 1f, 1f, 0.85f);
    private static readonly Color Yellow = new(1f, 0.85f, 0.1f, 0.85f);

    internal static void Hook(GameObject host) => _instance = host.AddComponent<ZoneGrid>();

    internal static void Show(Vector2s centre, int radius)
    {
        if (_instance == null) return;
        _instance._centre = centre;
        _instance._radius = radius;
        _instance.Draw(null);
        _instance._hideAt = Time.time + ShowSeconds;
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, (int)centre.x, (int)centre.y);
    }

    internal static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<int, int>(RequestRpc, RPC_Request);
        ZRoutedRpc.instance.Register<ZPackage>(ReplyRpc, RPC_Reply);
    }

    private static void RPC_Request(long sender, int x, int z)
    {
        if (!ZNet.instance.IsServer()) return;
        List<Vector2s> forced = [];
        foreach (var v in Observers.Forced)
            if (Mathf.Abs(v.x - x) <= NearbyReach &&
                Mathf.Abs(v.y - z) <= NearbyReach)
                forced.Add(v);
        // Layout: centre x, centre z, count, then count pairs of x and z; RPC_Reply reads them in
        // the same order.
        var package = new ZPackage();
        package.Write(x);
        package.Write(z);
        package.Write(forced.Count);
        foreach (var v in forced)
        {
            package.Write((int)v.x);
            package.Write((int)v.y);
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, package);
    }

    private static void RPC_Reply(long sender, ZPackage package)
    {
        // A client accepts replies only from the server peer; on the server itself the check is
        // skipped.
        if (!ZNet.instance.IsServer())
        {
            var peer = ZNet.instance.GetServerPeer();
            if (peer == null || sender != peer.m_uid) return;
        }

        var x = package.ReadInt();
        var z = package.ReadInt();
        var count = package.ReadInt();
        HashSet<Vector2s> forced = new();
        for (var i = 0; i < count; i++)
            forced.Add(new((short)package.ReadInt(), (short)package.ReadInt()));
        var grid = _instance;
        if (grid == null || !grid._root.gameObject.activeSelf || grid._centre.x != x ||
            grid._centre.y != z)
            return; // hidden or moved on while the reply was on its way
        grid.Draw(forced);
    }

    private void Awake()
    {
        _root = new GameObject("MidaVia_ZoneGrid").transform;
        UnityEngine.Object.DontDestroyOnLoad(_root.gameObject);
        _root.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        // The root isn't parented to this component's GameObject, so it has to be destroyed here
        // explicitly.
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
    }

    private void Update()
    {
        if (!_root.gameObject.activeSelf) return;
        if (Time.time >= _hideAt || Player.m_localPlayer == null)
            _root.gameObject.SetActive(false); // time is up, or no player left to show it to
    }

    // Zone corners: zone i spans from i * 64 - 32 to i * 64 + 32.
    private static float CornerCoord(int i) => i * ZoneSize - ZoneSize / 2f;

    private void Draw(HashSet<Vector2s> loadedNearby)
    {
        var used = 0;
        // Corner indices run one past the last zone. Centre 5 with radius 1 covers zones 4 to 6
        // and corners 4 to 7, which is x = 224 to 416.
        var iMin = _centre.x - _radius;
        var iMax = _centre.x + _radius + 1;
        var jMin = _centre.y - _radius;
        var jMax = _centre.y + _radius + 1;

        bool InBlock(int i, int j) =>
            i >= iMin && i <= iMax && j >= jMin && j <= jMax;

        // There are 2r + 2 lines each way and (2r + 2) squared posts; radius 1 gives 4, 4 and 16.
        for (var i = iMin; i <= iMax; i++)
            GroundLine(CornerCoord(i), CornerCoord(jMin), CornerCoord(i), CornerCoord(jMax), White, ref used);
        for (var j = jMin; j <= jMax; j++)
            GroundLine(CornerCoord(iMin), CornerCoord(j), CornerCoord(iMax), CornerCoord(j), White, ref used);
        for (var i = iMin; i <= iMax; i++)
        for (var j = jMin; j <= jMax; j++)
            Post(CornerCoord(i), CornerCoord(j), White, ref used);

        if (loadedNearby != null)
        {
            // Neighbouring loaded zones share edges and corners, and the sets make sure each one
            // is drawn once.
            HashSet<long> edges = new(), posts = new();

            void TryEdge(int ai, int aj, int bi, int bj)
            {
                if (InBlock(ai, aj) && InBlock(bi, bj)) return;
                // Kind 1 marks an edge along j and 0 an edge along i, so the two edges leaving one
                // corner get distinct keys.
                var kind = ai == bi ? 1 : 0;
                if (edges.Add(Key(ai, aj) * 2 + kind))
                    GroundLine(CornerCoord(ai), CornerCoord(aj), CornerCoord(bi),
                        CornerCoord(bj), Yellow, ref used);
            }

            void TryPost(int ci, int cj)
            {
                if (!InBlock(ci, cj) && posts.Add(Key(ci, cj)))
                    Post(CornerCoord(ci), CornerCoord(cj), Yellow, ref used);
            }

            foreach (var v in loadedNearby)
            {
                int i = v.x, j = v.y;
                // The upper bounds are exclusive here because iMax and jMax are corner indices one
                // past the last zone.
                if (i >= iMin && i < iMax && j >= jMin && j < jMax)
                    continue; // inside the painted grid: its lines are already there
                // These are the four edges of zone (i, j): two running along i and two along j,
                // each passed with its lower corner first.
                TryEdge(i, j, i + 1, j);
                TryEdge(i, j + 1, i + 1, j + 1);
                TryEdge(i, j, i, j + 1);
                TryEdge(i + 1, j, i + 1, j + 1);
                TryPost(i, j);
                TryPost(i + 1, j);
                TryPost(i, j + 1);
                TryPost(i + 1, j + 1);
            }
        }

        // Slots that a larger earlier draw used but this one did not are switched off.
        for (var p = used; p < _pool.Count; p++)
            _pool[p].gameObject.SetActive(false);
        _root.gameObject.SetActive(true);
    }

    /// <summary>
    /// i fills the high 32 bits and j's bit pattern the low 32; the uint cast stops a negative j
    /// from sign-extending over i. For example, (1, 2) gives 4294967298.
    /// </summary>
    private static long Key(int i, int j) => ((long)i << 32) ^ (uint)j;

    // Thin line just above the ground, sampled every 2 m so the grid follows the slope instead
    // of floating over it.
    private void GroundLine(
        float ax, float az, float bx, float bz, Color colour, ref int used)
    {
        var a = new Vector3(ax, 0, az);
        var b = new Vector3(bx, 0, bz);
        // A 64 m zone edge gives ceil(64 / 2) + 1 = 33 points, and a zero-length line still gets
        // 2.
        var n = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(a, b) / SampleStep) + 1);
        var line = Next(ref used, LineWidth, colour);
        line.positionCount = n;
        for (var i = 0; i < n; i++)
        {
            var p = Vector3.Lerp(a, b, i / (float)(n - 1));
            p.y = Ground(p) + 0.3f;
            line.SetPosition(i, p);
        }
    }

    // An upright post at a zone corner.
    private void Post(float x, float z, Color colour, ref int used)
    {
        var g = Ground(new Vector3(x, 0, z));
        var line = Next(ref used, PostWidth, colour);
        line.positionCount = 2;
        line.SetPosition(0, new Vector3(x, g, z));
        line.SetPosition(1, new Vector3(x, g + PostHeight, z));
    }

    /// <summary>
    /// The heightmap height is floored at WaterLevel, and WaterLevel itself is used where the
    /// heightmap gives no answer.
    /// </summary>
    private static float Ground(Vector3 at) =>
        Mathf.Max(
            Heightmap.GetHeight(at, out var height) ? height: WaterLevel, WaterLevel);

    private LineRenderer Next(ref int used, float width, Color colour)
    {
        // The pool grows only when every existing line is already in use in this draw.
        if (used == _pool.Count)
        {
            var o = new GameObject("line");
            o.transform.SetParent(_root, false);
            var line = o.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.material = Material();
            _pool.Add(line);
        }

        var next = _pool[used++];
        next.gameObject.SetActive(true);
        next.startWidth = next.endWidth = width; // both ends, constant along
        next.startColor = next.endColor = colour;
        return next;
    }

    // "Sprites/Default" takes the line colours as they are; the other two are fallbacks in case
    // it is missing.
    private Material Material()
    {
        if (_material != null) return _material;
        var shader = Shader.Find("Sprites/Default") ??
                     Shader.Find("Hidden/Internal-Colored") ??
                     Shader.Find("UI/Default");
        _material = new(shader);
        return _material;
    }
}
