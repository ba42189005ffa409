using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MidaVia.Core
{
    // The server's book of chunk observers: which exist, which are on, and the zones they keep loaded.
    // Players ask the server to switch an observer; the server decides by the rules in the settings and
    // sets the observer's flags through whoever owns it.
    internal static class Observers
    {
        private const string SwitchRpc = "QCL_Switch";
        private const string PlacedRpc = "QCL_Placed";
        private const string ToldRpc = "QCL_Told";
        internal const string ActiveKey = "QCL_active";
        internal const string BlockedKey = "QCL_blocked";
        internal const string AdminKey = "QCL_admin";
        /// <summary>When the observer was last switched on, in real UTC ticks, while expiry counts (0 otherwise); kept in its ZDO so the count survives a restart.</summary>
        private const string OnSinceKey = "QCL_onSince";

        internal sealed class Info
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal bool On, Blocked, Admin;
            internal int Prefab;
            internal long Creator;
            internal string BuilderName;
        }

        internal static readonly Dictionary<ZDOID, Info> All = new Dictionary<ZDOID, Info>();
        /// <summary>Flags the server set that the object's owner doesn't show yet; sent again each tick.</summary>
        private static readonly Dictionary<(ZDOID Id, string Key), bool> Decided = new Dictionary<(ZDOID Id, string Key), bool>();
        internal static HashSet<Vector2s> Forced { get; private set; } = new HashSet<Vector2s>();
        internal static int ForcedVersion { get; private set; }
        internal static event Action Changed;

        internal static bool IsForced(Vector2s zone) => Forced.Contains(zone);

        // The edge rule: only a forced zone whose eight neighbours are forced too counts as inside.
        internal static bool IsInterior(Vector2s zone)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (!Forced.Contains(new Vector2s((short)(zone.x + dx), (short)(zone.y + dy))))
                        return false;
            return true;
        }

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZDOID, long>(SwitchRpc, RPC_Switch);
            ZRoutedRpc.instance.Register<ZDOID>(PlacedRpc, RPC_Placed);
            ZRoutedRpc.instance.Register<string>(ToldRpc, RPC_Told);
            ObserverMap.RegisterRpcs();
            ZoneGrid.RegisterRpcs();
        }

        // The world's observers, as saved with it, are read once the server runs.
        internal static void ServerStart()
        {
            All.Clear();
            // Bolts held back in an earlier session don't belong in this one's summary.
            RadiationPause.TakeHeldBack();
            foreach (ZDO zdo in GameAccess.ObjectsById(ZDOMan.instance).Values)
                if (ObserverPiece.IsObserver(zdo.GetPrefab()))
                    All[zdo.m_uid] = Read(zdo);
            Recompute();
        }

        internal static void ServerStop()
        {
            All.Clear();
            Decided.Clear();
            Phantoms.Clear();
            Recompute();
        }

        // Once a second: gone observers are dropped, expired ones switched off, and every flag the
        // server decided is sent again to an owner that doesn't have it yet.
        internal static void ServerTick()
        {
            bool changed = false;
            int hours = Settings.ExpireAfterHours.Value;
            long now = DateTime.UtcNow.Ticks;
            foreach (Info info in All.Values.ToList())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(info.Id);
                if (zdo == null)
                {
                    All.Remove(info.Id);
                    Log.Info($"Observer {info.Id} is gone.");
                    changed = true;
                    continue;
                }
                Refresh(info, zdo);
                if (info.On && hours > 0 && now - OnSince(zdo) >= hours * TimeSpan.TicksPerHour)
                {
                    SetFlag(zdo, ActiveKey, info.On = false);
                    Log.Info($"{Describe(info)} switched off: on for {hours} hour(s) without a refresh.");
                    changed = true;
                }
            }
            foreach (KeyValuePair<(ZDOID Id, string Key), bool> flag in Decided.ToList())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(flag.Key.Id);
                if (zdo == null || zdo.GetBool(flag.Key.Key) == flag.Value) Decided.Remove(flag.Key);
                else Send(zdo, flag.Key.Key, flag.Value);
            }
            if (changed)
            {
                Recompute();
                Changed?.Invoke();
            }
            Phantoms.Refresh();
        }

        // Every observer's count starts again from now, or is dropped while expiry is off.
        internal static void ExpiryChanged()
        {
            if (ZDOMan.instance == null) return;
            foreach (Info info in All.Values)
                ZDOMan.instance.GetZDO(info.Id)?.Set(OnSinceKey, FreshCount());
        }

        private static long FreshCount() => Settings.ExpireAfterHours.Value > 0 ? DateTime.UtcNow.Ticks : 0L;

        internal static bool IsAdmin(long uid)
        {
            if (uid == ZDOMan.GetSessionID()) return !ZNet.instance.IsDedicated();
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            return peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static string PlayerName(long uid)
        {
            if (uid == 0) return "nobody";
            // A local game's own session is its player's.
            if (uid == ZDOMan.GetSessionID())
                return ZNet.instance.IsDedicated() || Player.m_localPlayer == null ? "the server" : Player.m_localPlayer.GetPlayerName();
            ZNetPeer peer = ZNet.instance?.GetPeer(uid);
            if (peer == null) return $"player {uid} (gone)";
            return string.IsNullOrEmpty(peer.m_playerName) ? $"player {uid}" : peer.m_playerName;
        }

        // The flag as the server decided it, until the object's owner has it too.
        internal static bool Flag(ZDO zdo, string key) => Decided.TryGetValue((zdo.m_uid, key), out bool value) ? value : zdo.GetBool(key);

        internal static void SetFlag(ZDO zdo, string key, bool value)
        {
            Decided[(zdo.m_uid, key)] = value;
            Send(zdo, key, value);
        }

        // A flag goes to whoever owns the object: set here when the server owns it or nobody does,
        // sent to the owning client otherwise.
        private static void Send(ZDO zdo, string key, bool value)
        {
            long owner = zdo.GetOwner();
            if (owner == 0 || owner == ZDOMan.GetSessionID())
                zdo.Set(key, value);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "QCL_SetBool", key, value);
        }

        private static Info Read(ZDO zdo)
        {
            var info = new Info { Id = zdo.m_uid, Prefab = zdo.GetPrefab() };
            Refresh(info, zdo);
            return info;
        }

        private static void Refresh(Info info, ZDO zdo)
        {
            info.Position = zdo.GetPosition();
            info.On = Flag(zdo, ActiveKey);
            info.Blocked = Flag(zdo, BlockedKey);
            info.Admin = Flag(zdo, AdminKey);
            info.Creator = zdo.GetLong(ZDOVars.s_creator);
            info.BuilderName = zdo.GetString("QCL_builder", "");
        }

        private static long OnSince(ZDO zdo)
        {
            long since = zdo.GetLong(OnSinceKey);
            if (since != 0) return since;
            // An observer switched on while expiry was off starts its count now.
            since = DateTime.UtcNow.Ticks;
            zdo.Set(OnSinceKey, since);
            return since;
        }

        private static string Describe(Info info) =>
            $"{ObserverPiece.SizeLabel(info.Prefab)} observer at ({info.Position.x:0}, {info.Position.z:0})"
            + (string.IsNullOrEmpty(info.BuilderName) ? "" : $" built by {info.BuilderName}");

        // Observers an admin built don't count towards the limits while admins ignore them.
        private static bool Counts(Info info) => !(info.Admin && Settings.AdminsIgnoreLimits.Value);

        private static int ZonesOn(Func<Info, bool> which) =>
            All.Values.Where(o => o.On && !o.Blocked && Counts(o) && which(o)).Sum(o => ObserverPiece.ZonesOf(o.Prefab));

        private static void Recompute()
        {
            var forced = new HashSet<Vector2s>();
            foreach (Info info in All.Values.Where(o => o.On && !o.Blocked))
            {
                Vector2s centre = ZoneSystem.GetZone(info.Position);
                int radius = ObserverPiece.RadiusOf(info.Prefab);
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dy = -radius; dy <= radius; dy++)
                        forced.Add(new Vector2s((short)(centre.x + dx), (short)(centre.y + dy)));
            }
            if (forced.SetEquals(Forced)) return;
            Log.Info($"Loaded zones: {forced.Count} (was {Forced.Count}).");
            Forced = forced;
            ForcedVersion++;
            Phantoms.Refresh();
        }

        private static void Tell(long uid, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(uid, ToldRpc, text);

        private static void RPC_Told(long sender, string text)
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (ZNet.instance.IsServer() ? sender != ZDOMan.GetSessionID() : server == null || sender != server.m_uid) return;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        }

        // A piece reports itself once, from its builder's client: the server notes who may switch it.
        private static void RPC_Placed(long sender, ZDOID id)
        {
            if (!ZNet.instance.IsServer()) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !ObserverPiece.IsObserver(zdo.GetPrefab()) && zdo.GetPrefab() != PhantomPiece.PrefabHash) return;
            bool admin = IsAdmin(sender);
            if (admin) SetFlag(zdo, AdminKey, true);
            bool blocked = Settings.AdminOnlyBuilding.Value && !admin;
            if (blocked)
            {
                SetFlag(zdo, BlockedKey, true);
                Log.Info($"{PlayerName(sender)} built a piece while only admins may: it stays off.");
            }
            if (!ObserverPiece.IsObserver(zdo.GetPrefab())) return;
            All[id] = Read(zdo);
            Changed?.Invoke();
        }

        private static void RPC_Switch(long sender, ZDOID id, long playerId)
        {
            if (!ZNet.instance.IsServer()) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !ObserverPiece.IsObserver(zdo.GetPrefab())) return;
            if (!All.TryGetValue(id, out Info info)) All[id] = info = Read(zdo);
            else Refresh(info, zdo);
            string refusal = Refusal(info, sender, playerId);
            if (refusal != null)
            {
                Log.Info($"Refused {PlayerName(sender)} switching the {Describe(info)}: {refusal}");
                Tell(sender, refusal);
                return;
            }
            SetFlag(zdo, ActiveKey, info.On = !info.On);
            if (info.On) zdo.Set(OnSinceKey, FreshCount());
            Log.Info($"{PlayerName(sender)} switched the {Describe(info)} {(info.On ? "on" : "off")}.");
            Tell(sender, info.On ? $"Observer on: it keeps {ObserverPiece.ZonesOf(info.Prefab)} zone(s) loaded." : "Observer off.");
            Recompute();
            Changed?.Invoke();
        }

        // Why the player may not switch the observer now, or null when they may.
        private static string Refusal(Info info, long sender, long playerId)
        {
            if (info.Blocked) return "It was built while only admins could build these, so it stays off.";
            bool admin = IsAdmin(sender);
            if (Settings.BuilderOrAdminSwitches.Value && !admin && playerId != info.Creator)
                return $"Only {(string.IsNullOrEmpty(info.BuilderName) ? "its builder" : info.BuilderName)} or an admin can switch it.";
            if (info.On || (admin && Settings.AdminsIgnoreLimits.Value) || !Counts(info)) return null;
            int zones = ObserverPiece.ZonesOf(info.Prefab);
            int perPlayer = Settings.ZonesPerPlayer.Value;
            if (ZonesOn(o => o.Creator == info.Creator) + zones > perPlayer)
                return $"Its builder's observers may load {perPlayer} zone(s) at most; this one would take them past that.";
            int total = Settings.ZonesInTotal.Value;
            if (ZonesOn(o => true) + zones > total)
                return $"All observers together may load {total} zone(s) at most; this one would take them past that.";
            return null;
        }
    }
}
