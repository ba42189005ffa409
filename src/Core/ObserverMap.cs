using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidaVia.Core
{
    // The observers, drawn as pins on the minimap of admin clients, with an icon that shows whether
    // each one is on.
    internal static class ObserverMap
    {
        private const string RequestRpc = "QCL_MapRequest";
        private const string ListRpc = "QCL_MapList";

        /// <summary>
        /// Holds peer ids on the server; entries for disconnected peers are dropped on the next
        /// broadcast.
        /// </summary>
        private static readonly HashSet<long> Subscribers = new HashSet<long>();   // server: who asked to watch
        private static readonly List<Entry> Entries = new List<Entry>();           // client
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static Minimap _pinsOn;   // the map the pins were added to
        /// <summary>
        /// Compared by reference to the ZNet instance, so a new session asks again; setting it to
        /// null forces a new request.
        /// </summary>
        private static ZNet _requestedIn; // the session the list was asked for in

        private struct Entry
        {
            internal Vector3 Position;
            internal bool On;
            internal bool Cluster; // the cluster variant of the observer piece
            internal string Builder;
        }

        internal static void RegisterRpcs()
        {
            Subscribers.Clear();
            Entries.Clear();
            Pins.Clear();
            _requestedIn = null;
            ZRoutedRpc.instance.Register(RequestRpc, RPC_Request);
            ZRoutedRpc.instance.Register<ZPackage>(ListRpc, RPC_List);
        }

        internal static void Hook()
        {
            Observers.Changed += SendToSubscribers;
            // Turning the option on asks for the list again, and turning it off clears the pins
            // through Redraw.
            Settings.ShowOnMap.SettingChanged += (_, __) => { _requestedIn = null; Redraw(); };
            Jotunn.Managers.SynchronizationManager.OnAdminStatusChanged += () => { _requestedIn = null; Redraw(); };
        }

        // An admin client that wants pins asks for the list once a session; after that the server
        // pushes every change to it.
        internal static void ClientUpdate()
        {
            if (!Settings.ShowOnMap.Value || ZNet.instance == null || ZRoutedRpc.instance == null ||
                Player.m_localPlayer == null)
            {
                return;
            }
            // Only one request per session, and only while the local player counts as an admin.
            if (ReferenceEquals(_requestedIn, ZNet.instance) ||
                !Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin)
            {
                return;
            }
            _requestedIn = ZNet.instance;
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc);
        }

        // Sends the list to every subscriber that is still connected and still an admin.
        private static void SendToSubscribers()
        {
            if (Subscribers.Count == 0)
            {
                return;
            }
            // The server's own session id is kept even though it has no peer.
            Subscribers.RemoveWhere(uid => uid != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(uid) == null);
            foreach (long uid in Subscribers)
            {
                // Admin status is checked again on every send, so a demoted admin stops getting
                // lists but stays subscribed.
                if (Observers.IsAdmin(uid))
                {
                    Send(uid);
                }
            }
        }

        /// <summary>
        /// The order of writes here must match the reads in RPC_List: count, then position, state,
        /// cluster flag and builder per entry.
        /// </summary>
        private static void Send(long target)
        {
            ZPackage package = new ZPackage();
            package.Write(Observers.All.Count);
            foreach (Observers.Info info in Observers.All.Values)
            {
                package.Write(info.Position);
                package.Write(info.On);
                package.Write(info.Prefab == ObserverPiece.ClusterHash);
                package.Write(info.BuilderName ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ListRpc, package);
        }

        private static void RPC_Request(long sender)
        {
            // Only the server answers requests; a request reaching a client is ignored.
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            if (!Observers.IsAdmin(sender))
            {
                Log.Info($"Refused {Observers.PlayerName(sender)} the observer map: not an admin.");
                return;
            }
            Subscribers.Add(sender);
            Send(sender);
        }

        private static void RPC_List(long sender, ZPackage package)
        {
            // A client accepts lists only from its server peer; on the server, its own list is
            // taken as sent.
            if (!ZNet.instance.IsServer())
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null || sender != server.m_uid)
                {
                    return;
                }
            }
            // Each list replaces the whole set, so removed observers vanish from the map.
            Entries.Clear();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Entries.Add(new Entry
                {
                    Position = package.ReadVector3(),
                    On = package.ReadBool(),
                    Cluster = package.ReadBool(),
                    Builder = package.ReadString()
                });
            }
            Redraw();
        }

        // Removes the old pins and adds one per entry, with the icon for its state.
        private static void Redraw()
        {
            Minimap map = Minimap.instance;
            // Old pins are removed only from the map they were added to; a new map instance starts
            // without them.
            if (_pinsOn != null && ReferenceEquals(_pinsOn, map))
            {
                foreach (Minimap.PinData pin in Pins)
                {
                    map.RemovePin(pin);
                }
            }
            Pins.Clear();
            _pinsOn = map;
            // Pins are cleared first, so losing admin rights or disabling the option leaves the
            // map empty.
            if (map == null || !Settings.ShowOnMap.Value || !Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin)
            {
                return;
            }
            foreach (Entry entry in Entries)
            {
                // Pins are added unsaved and unchecked, so they are not stored with the player's
                // own pins.
                Minimap.PinData pin = map.AddPin(entry.Position, Minimap.PinType.None, "", false, false, 0L, default(Splatform.PlatformUserID));
                Sprite icon = entry.On ? ObserverPiece.IconActive : ObserverPiece.IconDisabled;
                if (pin != null && icon != null)
                {
                    pin.m_icon = icon;
                }
                // Null pins are kept in the list as well; RemovePin receives each entry later.
                Pins.Add(pin);
            }
        }
    }
}
