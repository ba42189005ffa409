// The stand-in host's own machinery, written for this project: what Valheim with BepInEx does around a plug-in,
// for the example and the tests to drive. It loads a plug-in, makes the vanilla prefabs available, starts a
// dedicated server, a local game or a client, connects and disconnects peers, builds pieces as a player does,
// delivers calls as if a peer sent them, runs frames on the simulated clock and keeps every printed line.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        private static readonly List<string> _lines = new List<string>();
        private static long _nextUid = 1000;
        private static GameObject _world;

        static Host()
        {
            UnityEngine.Debug.Sink = Print;
            ManualLogSource.Sink = Print;
        }

        /// <summary>Every line the engine, BepInEx and the plug-ins printed, in order.</summary>
        public static IReadOnlyList<string> Lines
        {
            get
            {
                lock (_lines) return _lines.ToList();
            }
        }

        /// <summary>Also write each line to the console as it comes.</summary>
        public static bool Echo { get; set; }

        public static void Print(string line)
        {
            lock (_lines) _lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        /// <summary>BepInEx's folder: the config and the mod's daily logs go under it.</summary>
        public static string BepInExRoot { get => Paths.BepInExRootPath; set => Paths.BepInExRootPath = value; }

        public static BaseUnityPlugin LoadPlugin(Type type) => Chainloader.LoadPlugin(type);

        /// <summary>Another plug-in BepInEx has loaded, as PluginInfos lists it.</summary>
        public static void AddPluginInfo(string guid, string name, string version) =>
            Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo { Metadata = new BepInPlugin(guid, name, version) };

        public static void RemovePluginInfo(string guid) => Chainloader.PluginInfos.Remove(guid);

        /// <summary>The game has loaded its prefabs (Jotunn's OnVanillaPrefabsAvailable).</summary>
        public static void VanillaPrefabsAvailable()
        {
            _ = Catalogue.Prefabs;
            PrefabManager.VanillaPrefabsAvailable();
        }

        public static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);

        public static void StartDedicatedServer() => Start(true, true, null, Vector3.zero, false);
        public static Player StartLocalGame(string playerName, Vector3 position, bool admin) => Start(true, false, playerName, position, admin);

        /// <summary>A client of a dedicated server, which is its peer "server".</summary>
        public static Player StartClient(string playerName, Vector3 position, bool admin) => Start(false, false, playerName, position, admin);

        private static Player Start(bool server, bool dedicated, string playerName, Vector3 position, bool admin)
        {
            StopGame();
            SystemInfo.graphicsDeviceType = dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            long session = NextUid();
            ZDOMan.instance = new ZDOMan(session);
            ZRoutedRpc.instance = new ZRoutedRpc(session);
            _world = new GameObject("_GameMain");
            ZNet net = _world.AddComponent<ZNet>();
            net.m_isServer = server;
            net.m_isDedicated = dedicated;
            _world.AddComponent<ZoneSystem>();
            _world.AddComponent<ZNetScene>();
            _world.AddComponent<EnvMan>();
            Player player = null;
            if (!dedicated)
            {
                _world.AddComponent<Minimap>();
                _world.AddComponent<MessageHud>();
                _world.AddComponent<Pathfinding>();
                if (!server) net.m_peers.Add(new ZNetPeer { m_uid = NextUid(), m_playerName = "server", m_server = true, m_socket = new HostSocket("server") });
                player = Object.Instantiate(Catalogue.Find("Player"), position, Quaternion.identity).GetComponent<Player>();
                player.m_playerID = NextUid();
                player.m_playerName = playerName;
                Player.m_localPlayer = player;
                net.SetReferencePosition(position);
            }
            SynchronizationManager.Instance.SetPlayerIsAdmin(admin);
            _world.AddComponent<Game>();
            Frame();
            return player;
        }

        /// <summary>Ends the session: every object of the world goes, and the plug-ins see one frame without it.</summary>
        public static void StopGame()
        {
            if (_world == null) return;
            foreach (GameObject go in Engine.Objects.Where(o => o.transform.parent == null && o.InScene && !o.m_keep).ToList())
                Object.DestroyImmediate(go);
            _world = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            Player.m_localPlayer = null;
            Frame();
        }

        public static long NextUid() => ++_nextUid;

        public static ZNetPeer Connect(string playerName, Vector3 position, string hostName = null)
        {
            var peer = new ZNetPeer { m_uid = NextUid(), m_playerName = playerName, m_refPos = position, m_socket = new HostSocket(hostName ?? playerName + "-host") };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        public static void Disconnect(ZNetPeer peer)
        {
            ZNet.instance.m_peers.Remove(peer);
            ZDOMan.instance.ReleaseOwned(peer.m_uid);
        }

        public static void SetAdmin(bool admin) => SynchronizationManager.Instance.SetPlayerIsAdmin(admin);

        /// <summary>
        /// A piece built as the game builds it: by the local player, an instance whose creator is that player;
        /// by a peer, the object its client made, owned by that peer.
        /// </summary>
        public static ZDO Build(string prefabName, Vector3 position, ZNetPeer builder = null, long builderPlayerId = 0)
        {
            GameObject prefab = Prefab(prefabName);
            if (builder == null)
            {
                GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
                go.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer.GetPlayerID());
                return go.GetComponent<ZNetView>().GetZDO();
            }
            return Place(prefabName, position, builder.m_uid, builderPlayerId);
        }

        /// <summary>An object of the world as its ZDO: owned by owner (0 for nobody), made by creator.</summary>
        public static ZDO Place(string prefabName, Vector3 position, long owner, long creator = 0)
        {
            ZNetView view = Prefab(prefabName)?.GetComponent<ZNetView>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(NextUid(), 1), position, prefabName.GetStableHashCode(), owner);
            zdo.Persistent = view == null || view.m_persistent;
            zdo.Distant = view != null && view.m_distant;
            zdo.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            if (creator != 0) zdo.Set(ZDOVars.s_creator, creator);
            return zdo;
        }

        /// <summary>A call arriving from the peer, as its client would send it.</summary>
        public static void Deliver(ZNetPeer from, string method, params object[] args) => ZRoutedRpc.instance.Handle(from.m_uid, ZDOID.None, method, ZPackage.Serialize(args));
        public static void Deliver(ZNetPeer from, ZDOID target, string method, params object[] args) => ZRoutedRpc.instance.Handle(from.m_uid, target, method, ZPackage.Serialize(args));

        /// <summary>The calls this session sent to the peer (or to everybody).</summary>
        public static List<ZRoutedRpc.RoutedCall> SentTo(ZNetPeer peer) =>
            ZRoutedRpc.instance.m_sent.Where(c => c.Target == peer.m_uid || c.Target == ZRoutedRpc.Everybody).ToList();

        public static GameObject InstanceOf(ZDO zdo) => ZNetScene.instance.FindInstance(zdo);
        public static T[] Live<T>() where T : Object => Object.FindObjectsOfType<T>();

        public static void Frame(float dt = 0.05f) => Engine.Frame(dt);

        public static void Run(float seconds, float dt = 0.05f)
        {
            for (int i = 0, n = Mathf.RoundToInt(seconds / dt); i < n; i++) Frame(dt);
        }
    }
}
