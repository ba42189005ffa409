// Stand-in for the game, Valheim (its global-namespace types, and Splatform), written for this project from
// what MidaVia and its host calls: only those members, with plain bodies that do the small real thing each is
// for. ZDOs filed by 64 m zone with owners and typed values; ZDOMan, ZNetScene (instances around each player,
// removed in RemoveObjects unless earmarked), ZoneSystem (zones loaded around players or when poked, unloaded
// when nobody keeps them), ZNet as dedicated server, local game or client with peers and an admin list, routed
// RPCs delivered in-process or recorded for remote peers, and the components the mod patches or reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone < 0 ? name : name.Substring(0, clone)).Trim();
    }
}

public static class Version
{
    /// <summary>
    /// This stub returns a fixed string and ignores includeMercurialHash, while the game builds the
    /// string from its own version numbers.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) => "0.220.5 (stand-in)";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"{x},{y}";
}

public struct SimulationDistance
{
    public int NearSimulationDistance, FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int near, int far, bool isClassic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = isClassic;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnId = "spawn_id".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent, Distant, Created;
    public ObjectType Type;
    public byte TempRemoveEarmark = byte.MaxValue;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<int, long> _ints = new Dictionary<int, long>();
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetPosition(Vector3 position) => ZDOMan.instance.Move(this, position);
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, bool value) => _ints[hash] = value ? 1 : 0;
    public void Set(int hash, int value) => _ints[hash] = value;
    public void Set(int hash, long value) => _ints[hash] = value;
    public void Set(int hash, float value) => _floats[hash] = value;
    public void Set(int hash, string value) => _strings[hash] = value;

    public void Set(int hash, ZDOID id)
    {
        _ints[hash] = id.UserID;
        _ints[hash + 1] = id.ID;
    }

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out long v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out long v) ? (int)v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => _ints.TryGetValue(hash, out long v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(int hash) => new ZDOID(GetLong(hash), (uint)GetLong(hash + 1));
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    internal readonly long m_sessionID;
    private uint m_nextUid = 1;

    internal ZDOMan(long sessionID) => m_sessionID = sessionID;
    public static long GetSessionID() => instance?.m_sessionID ?? 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash, m_sessionID);

    internal ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefabHash, long owner)
    {
        var zdo = new ZDO { m_uid = id, m_prefab = prefabHash, m_owner = owner };
        m_objectsByID[id] = zdo;
        Move(zdo, position, true);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_objectsBySector[zdo.GetSector()].Remove(zdo);
        zdo.m_valid = false;
    }

    internal void Move(ZDO zdo, Vector3 position, bool isNew = false)
    {
        Vector2s from = zdo.GetSector(), to = ZoneSystem.GetZone(position);
        if (!isNew && from != to) m_objectsBySector[from].Remove(zdo);
        zdo.m_position = position;
        if (!isNew && from == to) return;
        if (!m_objectsBySector.TryGetValue(to, out List<ZDO> list)) m_objectsBySector[to] = list = new List<ZDO>();
        list.Add(zdo);
    }

    /// <summary>Every ZDO in the sectors within the near distance; the distant-flagged ones out to the far distance.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = area.NearSimulationDistance, far = Math.Max(near, area.FarSimulationDistance);
        for (int y = sector.y - far; y <= sector.y + far; y++)
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s((short)x, (short)y), out List<ZDO> list)) continue;
                bool inNear = Math.Abs(x - sector.x) <= near && Math.Abs(y - sector.y) <= near;
                if (inNear) sectorObjects.AddRange(list);
                else distantSectorObjects?.AddRange(list.Where(z => z.Distant));
            }
    }

    /// <summary>What the server does when a peer leaves: its objects are left without an owner.</summary>
    internal void ReleaseOwned(long uid)
    {
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.m_owner == uid)) zdo.m_owner = 0;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int position) => m_stream.Position = position;
    public int Size() => (int)m_stream.Length;
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(ZDOID id)
    {
        Write(id.UserID);
        Write((int)id.ID);
    }

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), (uint)ReadInt());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(ReadInt()));

    /// <summary>An RPC's arguments, written one after another as the game's RPCs carry them.</summary>
    internal static ZPackage Serialize(object[] args)
    {
        var package = new ZPackage();
        foreach (object arg in args)
            switch (arg)
            {
                case int i: package.Write(i); break;
                case long l: package.Write(l); break;
                case float f: package.Write(f); break;
                case bool b: package.Write(b); break;
                case string s: package.Write(s); break;
                case Vector3 v: package.Write(v); break;
                case ZDOID id: package.Write(id); break;
                case ZPackage p: package.Write(p); break;
                // Only the single damage float travels here, while the game's HitData is written
                // with all its fields.
                case HitData hit: package.Write(hit.m_damage); break;
                default: throw new ArgumentException($"Can't send a {arg?.GetType().Name ?? "null"} in an RPC");
            }
        package.SetPos(0);
        return package;
    }

    internal object Read(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(HitData)) return new HitData { m_damage = ReadSingle() };
        throw new ArgumentException($"Can't read a {type.Name} from an RPC");
    }
}

/// <summary>A registered RPC handler: its arguments are read from the package by the delegate's own types.</summary>
internal sealed class RpcMethod
{
    private readonly Delegate _handler;
    internal RpcMethod(Delegate handler) => _handler = handler;

    internal void Invoke(long sender, ZPackage package)
    {
        ParameterInfo[] parameters = _handler.Method.GetParameters();
        var args = new object[parameters.Length];
        args[0] = sender;
        for (int i = 1; i < args.Length; i++) args[i] = package.Read(parameters[i].ParameterType);
        try
        {
            _handler.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogError($"RPC {_handler.Method.Name} threw: {e.InnerException}");
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    internal readonly long m_id;

    /// <summary>Calls this session sent to remote peers, in order: the host's view of the wire.</summary>
    public readonly List<RoutedCall> m_sent = new List<RoutedCall>();

    public sealed class RoutedCall
    {
        public long Target;
        public ZDOID TargetZDO;
        public string Method;
        public object[] Args;
    }

    internal ZRoutedRpc(long id) => m_id = id;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance.IsServer() ? m_id : ZNet.instance.GetServerPeer().m_uid, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // Serialized even when the call only goes out, so what can't travel fails here as it would in the game.
        ZPackage package = ZPackage.Serialize(parameters);
        if (targetPeerID != m_id)
            m_sent.Add(new RoutedCall
            {
                Target = targetPeerID, TargetZDO = targetZDO, Method = methodName,
                Args = parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p).ToArray()
            });
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, targetZDO, methodName, package);
    }

    /// <summary>A call arriving here, from this session or (the host's part) as if the peer sender had sent it.</summary>
    internal void Handle(long sender, ZDOID targetZDO, string methodName, ZPackage package)
    {
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance?.FindInstance(targetZDO);
            if (view != null) view.HandleRoutedRPC(sender, methodName, package);
        }
        else if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RpcMethod method))
            method.Invoke(sender, package);
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>The game's connection as far as the host needs it: the other end's host name.</summary>
public sealed class HostSocket : ISocket
{
    private readonly string _host;
    public HostSocket(string host) => _host = host;
    public string GetHostName() => _host;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_server;
    public bool m_ready = true;
    public ISocket m_socket;
    public bool IsReady() => m_ready;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorDisconnected }

    public static ZNet instance;
    internal bool m_isServer = true, m_isDedicated;
    private double m_netTime;
    internal Vector3 m_referencePosition;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// This stub reports Connected whenever a ZNet exists and None otherwise, while the game
    /// reports the real state of its connection.
    /// </summary>
    public static ConnectionStatus GetConnectionStatus() => instance != null ? ConnectionStatus.Connected : ConnectionStatus.None;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public int GetNrOfPlayers() => m_peers.Count(p => !p.m_server && p.IsReady()) + (Player.m_localPlayer != null ? 1 : 0);
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0 * 10000.0));

    public SimulationDistance GetSyncedSimulationDistance() =>
        new SimulationDistance(ZoneSystem.instance.m_activeArea, ZoneSystem.instance.m_activeDistantArea, true);

    /// <summary>A server's clock runs only while someone is on; a client's follows its own.</summary>
    private void Update()
    {
        if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
        if (!m_isServer || GetNrOfPlayers() > 0) m_netTime += Time.deltaTime;
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public bool m_persistent, m_distant;
    public ZDO.ObjectType m_type;
    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Created = true;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    internal void HandleRoutedRPC(long sender, string method, ZPackage package)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out RpcMethod f)) f.Invoke(sender, package);
    }

    /// <summary>Removes the object from the world: its ZDO and its instance.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Raised in Awake, so others (Jotunn) can add their prefabs to the scene's list.</summary>
    internal static event Action<ZNetScene> Awakened;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>(), m_tempDistant = new List<ZDO>();
    public int m_maxCreatedPerFrame = 100;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Catalogue.Prefabs) AddPrefab(prefab);
        Awakened?.Invoke(this);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (m_namedPrefabs.ContainsKey(prefab.name.GetStableHashCode())) return;
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;

    public ZNetView FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView have) && ReferenceEquals(have, view))
        {
            m_instances.Remove(zdo);
            zdo.Created = false;
        }
    }

    /// <summary>Whether the zone is within the active area (the 3x3 zones) around the reference zone.</summary>
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int n = ZoneSystem.instance.m_activeArea - 1;
        return Math.Abs(zone.x - refCenterZone.x) <= n && Math.Abs(zone.y - refCenterZone.y) <= n;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));

    /// <summary>Wear, physics and spawn areas run only here: the active area of this machine's reference position.</summary>
    public bool PointInsideActiveArea(Vector3 point) => InActiveArea(point, ZNet.instance.GetReferencePosition());

    private IEnumerable<Vector3> References()
    {
        if (Player.m_localPlayer != null) yield return ZNet.instance.GetReferencePosition();
        if (!ZNet.instance.IsServer()) yield break;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (!peer.m_server && peer.IsReady()) yield return peer.GetRefPos();
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        var near = new HashSet<ZDO>();
        var distant = new HashSet<ZDO>();
        foreach (Vector3 reference in References())
        {
            m_tempNear.Clear();
            m_tempDistant.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(reference), ZNet.instance.GetSyncedSimulationDistance(), m_tempNear, m_tempDistant);
            near.UnionWith(m_tempNear);
            distant.UnionWith(m_tempDistant);
        }
        m_tempNear.Clear();
        m_tempNear.AddRange(near);
        m_tempDistant.Clear();
        m_tempDistant.AddRange(distant.Except(near));
        int created = 0;
        CreateObjectsSorted(m_tempNear, m_maxCreatedPerFrame, ref created);
        CreateDistantObjects(m_tempDistant, m_maxCreatedPerFrame, ref created);
        RemoveObjects(m_tempNear, m_tempDistant);
    }

    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        Vector3 reference = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in currentNearObjects.OrderBy(z => Vector3.Distance(z.GetPosition(), reference)).ToList())
        {
            if (created >= maxCreatedPerFrame) return;
            if (zdo.Created || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            if (CreateObject(zdo) != null) created++;
        }
    }

    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects.ToList())
        {
            if (created >= maxCreatedPerFrame) return;
            if (!zdo.Created && CreateObject(zdo) != null) created++;
        }
    }

    /// <summary>Destroys every instance whose ZDO wasn't earmarked with this frame's mark.</summary>
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte mark = (byte)(Time.frameCount & 255);
        foreach (ZDO zdo in currentNearObjects) zdo.TempRemoveEarmark = mark;
        foreach (ZDO zdo in currentDistantObjects) zdo.TempRemoveEarmark = mark;
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (pair.Key.TempRemoveEarmark == mark) continue;
            m_instances.Remove(pair.Key);
            pair.Key.Created = false;
            if (pair.Value != null) Object.Destroy(pair.Value.gameObject);
            if (!pair.Key.Persistent && pair.Key.IsOwner()) ZDOMan.instance.DestroyZDO(pair.Key);
        }
    }

    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            Debug.LogWarning($"ZNetScene: missing prefab {zdo.GetPrefab()} for object {zdo.m_uid}");
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            RemoveInstance(zdo, view);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public int m_activeArea = 2, m_activeDistantArea = 4;
    public float m_zoneTTL = 4f;
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();

    private sealed class ZoneData
    {
        internal GameObject m_root;
        internal float m_ttl;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((short)Mathf.FloorToInt((point.x + 32f) / 64f), (short)Mathf.FloorToInt((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * 64f, 0f, zone.y * 64f);
    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) => IsZoneLoaded(zone);

    /// <summary>Keeps a loaded zone alive, or loads it: its ground and its water.</summary>
    private bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData data))
        {
            data.m_ttl = 0f;
            return true;
        }
        // Each loaded zone here is just an empty Heightmap with a fixed height and a 64 by 60 by
        // 64 water box, while the game generates terrain, vegetation and locations for the zone.
        var root = new GameObject($"Zone {zoneID}");
        root.transform.position = GetZonePos(zoneID);
        root.AddComponent<Heightmap>();
        var water = new GameObject("WaterVolume") { layer = LayerMask.NameToLayer("WaterVolume") };
        water.transform.SetParent(root.transform, false);
        water.AddComponent<BoxCollider>().size = new Vector3(64f, 60f, 64f);
        water.AddComponent<WaterVolume>();
        m_zones[zoneID] = new ZoneData { m_root = root };
        return true;
    }

    private void Update()
    {
        if (ZNet.instance == null) return;
        var kept = new List<Vector3>();
        if (Player.m_localPlayer != null) kept.Add(ZNet.instance.GetReferencePosition());
        if (ZNet.instance.IsServer()) kept.AddRange(ZNet.instance.GetPeers().Where(p => !p.m_server && p.IsReady()).Select(p => p.GetRefPos()));
        foreach (Vector3 reference in kept)
        {
            Vector2s centre = GetZone(reference);
            for (int y = -m_activeArea; y <= m_activeArea; y++)
                for (int x = -m_activeArea; x <= m_activeArea; x++)
                    PokeLocalZone(new Vector2s((short)(centre.x + x), (short)(centre.y + y)));
        }
        foreach (KeyValuePair<Vector2s, ZoneData> zone in m_zones.ToList())
        {
            zone.Value.m_ttl += Time.deltaTime;
            if (zone.Value.m_ttl <= m_zoneTTL) continue;
            Object.Destroy(zone.Value.m_root);
            m_zones.Remove(zone.Key);
        }
    }
}

public class Heightmap : MonoBehaviour
{
    public float m_height = 31f;

    /// <summary>The ground height under a point of a loaded zone; false where no zone is loaded.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(worldPos)) return false;
        Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(worldPos));
        Heightmap map = Object.FindObjectsOfType<Heightmap>().FirstOrDefault(h => h.transform.position == centre);
        if (map == null) return false;
        height = map.m_height;
        return true;
    }
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public float m_surfaceHeight = 30f;
    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
    /// <summary>
    /// The point and waveFactor are ignored and the flat m_surfaceHeight comes back, while the
    /// game's water surface follows its waves at the point.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => m_surfaceHeight;
}

public class Floating : MonoBehaviour
{
    private static int s_waterVolumeMask;
    private static readonly Collider[] s_tempColliderArray = new Collider[16];

    /// <summary>The highest water surface among the water volumes at the point; -10000 where there is none.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (s_waterVolumeMask == 0) s_waterVolumeMask = LayerMask.GetMask("WaterVolume");
        float level = -10000f;
        int n = Physics.OverlapSphereNonAlloc(p, 0f, s_tempColliderArray, s_waterVolumeMask);
        for (int i = 0; i < n; i++)
        {
            WaterVolume volume = s_tempColliderArray[i].GetComponent<WaterVolume>();
            if (volume == null) continue;
            level = Mathf.Max(level, volume.GetWaterSurface(p));
            previousAndOut = volume;
        }
        return level;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_windIntensity = 0.5f;
    private void Awake() => instance = this;
    /// <summary>
    /// This stub returns a settable fixed field, while the game derives wind intensity from the
    /// current environment.
    /// </summary>
    public float GetWindIntensity() => m_windIntensity;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>Texts with no translation come back as they are, their $ tokens left out.</summary>
    public string Localize(string text) => text?.Replace("$", "");
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The world session begins.</summary>
    public void Start() => Debug.Log($"Game started ({(ZNet.instance.IsDedicated() ? "dedicated server" : ZNet.instance.IsServer() ? "local game" : "client")}).");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    private void Awake() => instance = this;
    /// <summary>
    /// This stub only records the text; type, amount and icon are ignored and nothing is drawn,
    /// while the game shows the message on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add(text);
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The pin is only added to m_pins, while the game also creates the pin's icon on the map.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class HitData
{
    /// <summary>
    /// A single float here, while the game's HitData carries a set of damage types along with other
    /// hit details.
    /// </summary>
    public float m_damage;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    [NonSerialized] public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_playerName = "";

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => p != null && Vector3.Distance(p.transform.position, point) < range);
    /// <summary>
    /// minNoise is ignored and this gives the same result as the range-only check, while the game
    /// also requires the player's noise to reach minNoise.
    /// </summary>
    public static bool IsPlayerInRange(Vector3 point, float range, float minNoise) => IsPlayerInRange(point, range);
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg, amount, icon);
}

public class ZSyncTransform : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A game-side piece table: the pieces a tool can build.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    [NonSerialized] public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>The build menu: every piece of the table that is enabled.</summary>
    public void UpdateAvailable() =>
        m_availablePieces = m_pieces.Select(p => p != null ? p.GetComponent<Piece>() : null).Where(p => p != null && p.m_enabled).ToList();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_primaryTarget, m_randomTarget = true, m_targetNonPlayerBuilt = true;
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public bool m_isUpgrade;
    public float m_spaceRequirement;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public bool m_noRoofWear = true, m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_burnable = true, m_triggerPrivateArea = true;
    public float m_health = 100f;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    private void Update() => UpdateWear(Time.time);
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    /// <summary>Wood left in the rain rots: its health drops a point a second, in the active area only.</summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsOwner() || !ZNetScene.instance.PointInsideActiveArea(transform.position)) return;
        if (!m_noRoofWear && m_materialType == MaterialType.Wood) m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - Time.deltaTime);
    }

    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = GetHealth() - hit.m_damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public class StaticPhysics : MonoBehaviour
{
    /// <summary>How many times it checked whether it still stands (the stand-in's trace of the check).</summary>
    [NonSerialized] public int m_checks;
    [NonSerialized] private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Update() => SUpdate();

    public void SUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || !ZNetScene.instance.PointInsideActiveArea(transform.position)) return;
        // Only a counter goes up here, while the game checks whether the piece is still supported
        // and can remove it when it isn't.
        m_checks++;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
}

public class EffectArea : MonoBehaviour
{
    public enum Type { None, Heat, Fire, PlayerBase }
    public Type m_type = Type.PlayerBase;
}

public class Container : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class SapCollector : MonoBehaviour { }
public class Plant : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoDestroy = true;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
    }

    private void Start()
    {
        if (m_autoDestroy) InvokeRepeating(nameof(TimedDestruction), 60f, 60f);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>An item left an hour on the ground with no player near vanishes.</summary>
    public void TimedDestruction()
    {
        if (m_nview == null || !m_nview.IsOwner() || Time.time - m_spawnTime < 3600f) return;
        if (Player.IsPlayerInRange(transform.position, 25f)) return;
        m_nview.Destroy();
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public float m_respawnTimeMinutes = 240f;
    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool GetPicked() => m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    /// <summary>The owner drops the item and marks the plant picked.</summary>
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        if (m_itemPrefab != null) Object.Instantiate(m_itemPrefab, transform.position + Vector3.up, Quaternion.identity);
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_maxOre = 10, m_maxFuel = 10, m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack, m_requiresRoof;
    public ItemDrop m_fuelItem;

    /// <summary>Shown while the station runs: it has fuel and something queued.</summary>
    public GameObject m_enabledObject;

    [NonSerialized] private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_enabledObject == null || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_enabledObject.SetActive(zdo.GetFloat(ZDOVars.s_fuel) > 0f && zdo.GetInt(ZDOVars.s_queued) > 0);
    }
}

public class Projectile : MonoBehaviour
{
    public float m_ttl = 60f;
    [NonSerialized] public Vector3 m_vel;

    /// <summary>
    /// Only the velocity is kept; the owner, hit noise, hit data, item and ammo are ignored, while
    /// the game sets up damage and ownership from them.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
        m_vel = velocity;

    private void Update()
    {
        transform.position += m_vel * Time.deltaTime;
        if ((m_ttl -= Time.deltaTime) <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Dropped Refined Eitr and a running eitr refinery fire radiation bolts at random.</summary>
public class Radiator : MonoBehaviour
{
    public GameObject m_projectile;
    public Transform m_emitFrom;
    public float m_rateMin = 2f, m_rateMax = 5f, m_velocity = 10f, m_offset = 0.1f;
    [NonSerialized] private ZNetView m_nview;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();
    private void OnEnable() => StartCoroutine(UpdateLoop());

    private IEnumerator UpdateLoop()
    {
        while (true)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(m_rateMin, m_rateMax));
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                if (dir.y < 0f) dir.y = -dir.y;
                Vector3 from = (m_emitFrom != null ? m_emitFrom.position : transform.position) + dir * m_offset;
                GameObject bolt = Object.Instantiate(m_projectile, from, Quaternion.LookRotation(dir));
                bolt.GetComponent<Projectile>().Setup(null, dir * m_velocity, -1f, null, null, null);
            }
        }
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f, m_triggerDistance = 60f;
    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawner), 2f, 2f);
    }

    /// <summary>The owner spawns the creature when a player is in range and the last one is dead long enough.</summary>
    public void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        ZDOID spawned = zdo.GetZDOID(ZDOVars.s_spawnId);
        if (!spawned.IsNone() && ZDOMan.instance.GetZDO(spawned) != null)
        {
            zdo.Set(ZDOVars.s_aliveTime, now);
            return;
        }
        if (!spawned.IsNone() && (m_respawnTimeMinuts <= 0f || TimeSpan.FromTicks(now - zdo.GetLong(ZDOVars.s_aliveTime)).TotalMinutes < m_respawnTimeMinuts)) return;
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        GameObject creature = Object.Instantiate(m_creaturePrefab, transform.position + transform.forward * 2f, transform.rotation);
        zdo.Set(ZDOVars.s_spawnId, creature.GetComponent<ZNetView>().GetZDO().m_uid);
        zdo.Set(ZDOVars.s_aliveTime, now);
    }
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_triggerDistance = 20f, m_spawnRadius = 2f, m_spawnIntervalSec = 10f;
    public int m_maxNear = 3;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private float m_spawnTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawn), 2f, 2f);
    }

    /// <summary>In the active area, with a player in range, it tops its creatures up to m_maxNear.</summary>
    public void UpdateSpawn()
    {
        if (m_nview == null || !m_nview.IsOwner() || !ZNetScene.instance.PointInsideActiveArea(transform.position)) return;
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        if ((m_spawnTimer += 2f) < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        var names = new HashSet<string>(m_prefabs.Select(p => p.m_prefab.name));
        int near = Character.GetAllCharacters().Count(c => c != null && names.Contains(Utils.GetPrefabName(c.gameObject))
            && Vector3.Distance(c.transform.position, transform.position) < m_triggerDistance);
        if (near >= m_maxNear || m_prefabs.Count == 0) return;
        GameObject prefab = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)].m_prefab;
        Vector3 offset = UnityEngine.Random.onUnitSphere * m_spawnRadius;
        Object.Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.z), Quaternion.identity);
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static List<Ship> Instances { get; } = new List<Ship>();
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset = 0.5f, m_disableLevel = -0.5f, m_force = 1f;
    public Speed m_speed;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);
    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>The owner floats the ship on the mean of five water samples, or lets it fall where the mean is too low.</summary>
    private void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        UpdateSailSize(HaveControllingPlayer(), fixedDeltaTime);
        Transform t = m_floatCollider.transform;
        Vector3 size = m_floatCollider.size;
        Vector3 centre = m_body.worldCenterOfMass;
        Vector3[] points =
        {
            centre, t.position + t.forward * size.z / 2f, t.position - t.forward * size.z / 2f,
            t.position - t.right * size.x / 2f, t.position + t.right * size.x / 2f
        };
        float sum = 0f;
        WaterVolume volume = null;
        foreach (Vector3 p in points) sum += Floating.GetWaterLevel(p, ref volume);
        float depth = centre.y - sum / points.Length - m_waterLevelOffset;
        Vector3 v = m_body.linearVelocity;
        // This stub sets the vertical velocity directly, while the game pushes the ship with
        // buoyancy and sail forces applied at its sample points.
        m_body.linearVelocity = depth > m_disableLevel
            ? new Vector3(v.x, v.y - 9.81f * fixedDeltaTime, v.z)
            : new Vector3(v.x, Mathf.Clamp(-depth * m_force, -1f, 1f), v.z);
    }

    /// <summary>Whether someone stands at the helm, as the ZDO remembers it.</summary>
    private bool HaveControllingPlayer() => m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0;

    /// <summary>With nobody at the helm the sail is taken in.</summary>
    private void UpdateSailSize(bool haveControllingPlayer, float dt)
    {
        if (!haveControllingPlayer) m_speed = Speed.Stop;
    }
}

/// <summary>Builds the navmesh around the local player every few seconds from the colliders there.</summary>
public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;
    public float m_updateInterval = 5f;
    [NonSerialized] public NavMeshData m_navMesh = new NavMeshData();
    [NonSerialized] private float m_timer;
    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer == null || (m_timer += Time.deltaTime) < m_updateInterval) return;
        m_timer = 0f;
        var bounds = new Bounds(Player.m_localPlayer.transform.position, new Vector3(64f, 64f, 64f));
        var sources = new List<NavMeshBuildSource>();
        int layers = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        NavMeshBuilder.CollectSources(bounds, layers, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);
        NavMeshBuilder.UpdateNavMeshDataAsync(m_navMesh, default, sources, bounds);
    }
}
