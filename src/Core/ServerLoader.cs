/*
 * Keeps the objects in the forced zones alive on the server, driven by Unity's per-frame Update.
 * Once the server stack is ready, Update starts a session and then runs three jobs on separate
 * timers: it keeps forced zones loaded, it creates objects for unbuilt ZDOs in the loaded zones,
 * and every two seconds it runs an ownership pass. The ownership pass claims objects that are
 * unowned, or held by players far away, and it releases some creatures. It then compares what it
 * saw with the previous pass, held in two dictionaries that are swapped at the end. The station
 * positions it finds are published in the static Stations list.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace MidaVia.Core
{
    // The server half: keeps the objects in the configured chunks loaded and simulated by the server
    // while nobody is near them. It claims objects in those chunks and keeps the claims fresh.
    internal sealed class ServerLoader : MonoBehaviour
    {
        /// <summary>
        /// All intervals are seconds of unscaled real time. Zone keeping and object creation each
        /// run at most once per 0.1 s, and creation stops after 20 objects per tick, so a zone with
        /// many objects is built over several ticks.
        /// </summary>
        private const float ZoneInterval = 0.1f;
        private const float CreateInterval = 0.1f;
        private const int CreatePerTick = 20;
        /// <summary>
        /// The summary timer only advances in 2 s steps from the ownership pass, so the 300 s
        /// summary comes every 150 passes.
        /// </summary>
        private const float OwnershipInterval = 2f;
        private const float SummaryInterval = 300f;
        /// <summary>
        /// One threshold serves three reports: repeated take-backs, objects leaving the zones in
        /// one pass, and recreations per summary. At 20 or more, each is logged as a warning
        /// instead of info or debug.
        /// </summary>
        private const int LargeChange = 20;

        /// <summary>
        /// The one-second timer runs even when no zones are forced, so the observer tick and the
        /// log flush never stop while the server is ready.
        /// </summary>
        private float _zoneTimer, _createTimer, _ownershipTimer, _summaryTimer, _secondTimer;
        private readonly List<ZDO> _zoneObjects = new List<ZDO>();
        /// <summary>
        /// IDs already warned about as unknown prefabs, so each one warns only once per session.
        /// </summary>
        private readonly HashSet<ZDOID> _unknownLogged = new HashSet<ZDOID>();
        /// <summary>
        /// IDs created at least once since the forced set last changed. A second creation of a
        /// StaysPut object counts as a recreation.
        /// </summary>
        private readonly HashSet<ZDOID> _createdOnce = new HashSet<ZDOID>();
        private int _createdForcedVersion = -1;
        /// <summary>
        /// The recreation count and the per-prefab counts cover one summary period and are reset at
        /// every summary.
        /// </summary>
        private int _recreated;
        private readonly Dictionary<string, int> _recreatedNames = new Dictionary<string, int>();
        // When each object was last taken back from a far player, for the 60-second window.
        private const float RepeatWindow = 60f;
        /// <summary>
        /// Entries older than the window are removed at each summary, so only recent take-backs
        /// stay.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _takenBack = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Owner and category of each persistent non-player object seen, for the previous pass and
        /// the current one. After the swap, _thisPass holds the older pass until the next pass
        /// clears it.
        /// </summary>
        private Dictionary<ZDOID, Seen> _lastPass = new Dictionary<ZDOID, Seen>();
        private Dictionary<ZDOID, Seen> _thisPass = new Dictionary<ZDOID, Seen>();
        /// <summary>
        /// The ForcedVersion that _lastPass was built under. ReportMovedOut compares it so that it
        /// stays quiet after the zone set changes.
        /// </summary>
        private int _lastPassForcedVersion = -1;
        private readonly List<PlayerArea> _players = new List<PlayerArea>();

        // Positions of the stations the server owned in the last ownership pass. Rebuilt each pass.
        internal static readonly List<Vector3> Stations = new List<Vector3>();
        /// <summary>
        /// This list is filled during a pass and copied into Stations only at the end, so Stations
        /// keeps the previous complete list while a pass is running.
        /// </summary>
        private readonly List<Vector3> _stationsThisPass = new List<Vector3>();

        /// <summary>
        /// Set by StartSession and cleared by Stop or OnDestroy, so the start-up reset runs once per
        /// server session.
        /// </summary>
        internal static bool Running { get; private set; }

        // Require the whole stack before acting.
        private static bool ServerReady
        {
            get
            {
                // If any singleton is missing, or the connection isn't Connected, Update treats
                // the server as gone.
                return ZNet.instance != null
                    && ZNet.instance.IsServer()
                    && ZDOMan.instance != null
                    && ZNetScene.instance != null
                    && ZoneSystem.instance != null
                    && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected;
            }
        }

        private void Update()
        {
            if (!ServerReady)
            {
                if (Running)
                {
                    // The server went away: drop per-session state so the next StartSession begins
                    // empty.
                    Stop();
                }
                return;
            }
            // The session starts on the first ready frame, either after startup or after Stop.
            if (!Running)
            {
                StartSession();
            }

            // Unscaled time keeps every timer at real-time pace whatever the time scale.
            float dt = Time.unscaledDeltaTime;
            EmptyServer.Update(dt);
            DebugWatch.Update(dt);
            _secondTimer += dt;
            // The timer resets to zero rather than subtracting one second, so overshoot is
            // dropped. With 0.3 s frames, it fires on the fourth frame, after 1.2 s.
            if (_secondTimer >= 1f)
            {
                _secondTimer = 0f;
                Observers.ServerTick();
                Log.Flush();
            }

            // Nothing configured and nothing left over: nothing to do.
            if (Observers.Forced.Count == 0 && _lastPass.Count == 0)
            {
                return;
            }

            // After the last zone is unforced, _lastPass is still filled, so one more ownership
            // pass runs. That pass sees no zones, the swap leaves _lastPass empty, and from then
            // on the early return above applies.
            _zoneTimer += dt;
            if (_zoneTimer >= ZoneInterval)
            {
                _zoneTimer = 0f;
                KeepZonesLoaded();
            }
            _createTimer += dt;
            if (_createTimer >= CreateInterval)
            {
                _createTimer = 0f;
                CreateObjects();
            }
            if ((_ownershipTimer += dt) >= OwnershipInterval)
            {
                _ownershipTimer = 0f;
                // The summary decision is made here so that a single pass both counts the objects
                // and reports them.
                _summaryTimer += OwnershipInterval;
                bool summary = _summaryTimer >= SummaryInterval;
                if (summary)
                {
                    _summaryTimer = 0f;
                }
                OwnershipPass(summary);
            }
        }

        private void StartSession()
        {
            Running = true;
            _lastPass.Clear();
            Stations.Clear();
            EmptyServer.Reset();
            _unknownLogged.Clear();
            _createdOnce.Clear();
            _recreated = 0;
            _takenBack.Clear();
            TameWatch.Reset();
            DebugWatch.Reset();
            _recreatedNames.Clear();
            // 300 − 30 = 270, so the first summary comes after 15 passes, about 30 s in.
            _summaryTimer = SummaryInterval - 30f; // first summary a wee while in, not five minutes
            Observers.ServerStart();
        }

        /// <summary>
        /// Only _lastPass and Stations are cleared here. The other session sets wait for the next
        /// StartSession.
        /// </summary>
        private void Stop()
        {
            Running = false;
            _lastPass.Clear();
            Stations.Clear();
            Observers.ServerStop();
        }

        private void OnDestroy()
        {
            Running = false;
        }

        // Keeps every forced zone loaded on the server.
        private static void KeepZonesLoaded()
        {
            // For a zone that is already loaded, PokeLocalZone is called every tick to keep it
            // loaded, and its result is ignored. For an unloaded zone, only the first successful
            // poke per tick counts, so ten unloaded zones come up over about one second.
            bool didPoke = false;
            foreach (Vector2s zone in Observers.Forced)
            {
                if (ZoneSystem.instance.IsZoneLoaded(zone))
                {
                    GameAccess.PokeLocalZone(zone);
                    continue;
                }
                // Only one new zone is loaded per update.
                if (!didPoke && GameAccess.PokeLocalZone(zone))
                {
                    didPoke = true;
                    Log.Debug($"Zone {zone.x},{zone.y} loaded.");
                }
            }
        }

        // Every ZDO filed in this forced chunk, whether or not loaded.
        private void FindZoneObjects(Vector2s zone)
        {
            // _zoneObjects is one shared scratch list. Each caller must finish iterating it before
            // calling this again.
            _zoneObjects.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false),
                _zoneObjects, null);
        }

        private void CreateObjects()
        {
            int createdThisTick = 0;
            // A different set of chunks makes previously-created objects not recreations.
            if (_createdForcedVersion != Observers.ForcedVersion)
            {
                _createdForcedVersion = Observers.ForcedVersion;
                _createdOnce.Clear();
            }
            foreach (Vector2s zone in Observers.Forced)
            {
                // Only a loaded zone's objects are created.
                if (!ZoneSystem.instance.IsZoneLoaded(zone))
                {
                    continue;
                }
                FindZoneObjects(zone);
                foreach (ZDO zdo in _zoneObjects)
                {
                    // An object that already has an instance needs nothing.
                    if (zdo.Created)
                    {
                        continue;
                    }
                    if (!ObjectKinds.ServerLoads(zdo))
                    {
                        if (ObjectKinds.Of(zdo) == Kind.UnknownPrefab && _unknownLogged.Add(zdo.m_uid))
                        {
                            Vector3 pos = zdo.GetPosition();
                            Log.Warning($"Unknown prefab (hash {zdo.GetPrefab()}) at ({pos.x:0}, {pos.z:0}) zone {zone.x},{zone.y}: "
                                + "left alone, not loaded. Is a mod missing on the server?");
                        }
                        continue;
                    }
                    // Only once the zone is ready for the object's type.
                    if (!ZoneSystem.instance.IsZoneReadyForType(zone, zdo.Type))
                    {
                        continue;
                    }
                    // If creation fails, the loop skips the object without recording it or
                    // counting it toward the cap, so it is tried again next tick.
                    GameObject created = GameAccess.CreateObject(zdo);
                    if (created == null)
                    {
                        continue;
                    }
                    // Add returns false when the id was already created since the last change to
                    // the set. Only then, and only for StaysPut objects, is a recreation counted,
                    // so the first creation of an id never counts.
                    if (!_createdOnce.Add(zdo.m_uid) && ObjectKinds.StaysPut(zdo))
                    {
                        _recreated++;
                        string prefabName = Utils.GetPrefabName(created);
                        // When the name is missing, have stays 0 and the count starts at 1.
                        _recreatedNames.TryGetValue(prefabName, out int have);
                        _recreatedNames[prefabName] = have + 1;
                    }
                    if (Log.TraceOn)
                    {
                        Log.Trace($"Loaded {Utils.GetPrefabName(created)} {zdo.m_uid} in zone {zone.x},{zone.y}.");
                    }
                    // The 20th creation ends the tick. The next tick starts again at the first
                    // zone and skips objects already created.
                    if (++createdThisTick >= CreatePerTick)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot of the reference positions of ready peers for one pass. The host is added under
        /// its own session ID.
        /// </summary>
        private void CollectPlayerAreas()
        {
            _players.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady())
                {
                    _players.Add(new PlayerArea { Uid = peer.m_uid, RefPos = peer.GetRefPos() });
                }
            }
            // A non-dedicated host is a player too.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                _players.Add(new PlayerArea
                {
                    Uid = ZDOMan.GetSessionID(),
                    RefPos = ZNet.instance.GetReferencePosition()
                });
            }
        }

        /// <summary>
        /// Returns true only if the uid belongs to a collected player and the position lies in that
        /// player's active area. An owner who isn't connected or ready gives false.
        /// </summary>
        private bool Covers(long uid, Vector3 pos)
        {
            foreach (PlayerArea a in _players)
            {
                if (a.Uid == uid)
                {
                    return ZNetScene.InActiveArea(pos, a.RefPos);
                }
            }
            return false;
        }

        private bool AnyPlayerCovers(Vector3 pos)
        {
            foreach (PlayerArea a in _players)
            {
                if (ZNetScene.InActiveArea(pos, a.RefPos))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static, and it reads the peers live instead of the pass snapshot, so it can be used
        /// outside an ownership pass.
        /// </summary>
        internal static bool PlayerNear(Vector3 pos)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && ZNetScene.InActiveArea(pos, peer.GetRefPos()))
                {
                    return true;
                }
            }
            return !ZNet.instance.IsDedicated()
                && Player.m_localPlayer != null
                && ZNetScene.InActiveArea(pos, ZNet.instance.GetReferencePosition());
        }

        // Claims, and keeps the claims of, everything the server may own in the forced zones that no
        // player is near; releases paused creatures the server doesn't claim.
        private void OwnershipPass(bool summary)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long mine = ZDOMan.GetSessionID();
            CollectPlayerAreas();

            int claimed = 0;
            Tally tookBackFromFar = new Tally();
            Tally repeated = new Tally();   // objects taken back again within the repeat window
            Tally repeatedKinds = new Tally();
            Tally releasedPaused = new Tally();
            // Owner counts are gathered only on summary passes, and are only used then.
            Tally owners = summary ? new Tally() : null;
            int objects = 0, atServer = 0, tame = 0, wildPaused = 0;
            _thisPass.Clear();
            _stationsThisPass.Clear();
            foreach (Vector2s zone in Observers.Forced)
            {
                FindZoneObjects(zone);
                foreach (ZDO zdo in _zoneObjects)
                {
                    // Non-persistent objects are skipped and never enter _thisPass.
                    if (!zdo.Persistent)
                    {
                        continue;
                    }
                    Kind kind = ObjectKinds.Of(zdo);
                    if (kind == Kind.Player)
                    {
                        continue; // a character belongs to whoever plays it
                    }
                    Vector3 pos = zdo.GetPosition();
                    long owner = zdo.GetOwner();
                    ZDOID id = zdo.m_uid;
                    bool knownBefore = _lastPass.TryGetValue(id, out Seen before);
                    // There are three cases. If the server already owns the object, nothing
                    // changes. If nobody owns it, it may be claimed. If another player owns it, it
                    // may be taken back or released, but only when neither the owner nor anyone
                    // else is near it.
                    if (owner != mine)
                    {
                        if (owner == 0)
                        {
                            // No owner: claimed when no player is near it.
                            if (ObjectKinds.ServerClaims(zdo) && !AnyPlayerCovers(pos))
                            {
                                zdo.SetOwner(mine);
                                // The local owner is updated so that the station list, DebugWatch
                                // and _thisPass below all see the new owner.
                                owner = mine;
                                claimed++;
                                Log.Trace($"Claimed unowned {ObjectKinds.Category(zdo)} {id}.");
                            }
                        }
                        else if (!Covers(owner, pos) && !AnyPlayerCovers(pos))
                        {
                            // Somebody else owns it, and no player is near it.
                            string ownerName = Observers.PlayerName(owner);
                            // A disconnected owner fails Covers, so such an object is handled here
                            // as soon as no other player is near.
                            if (ObjectKinds.ServerClaims(zdo))
                            {
                                string category = ObjectKinds.Category(zdo);
                                float now = Time.time;
                                // A take-back counts as a repeat only if the same id was taken
                                // under 60 s ago and last pass saw a different owner, meaning a
                                // player claimed it again. For example, a take at t=100 followed
                                // by one at t=130 is a repeat; a take at t=170 is not.
                                bool repeat = _takenBack.TryGetValue(id, out float repeatAt)
                                    && now - repeatAt < RepeatWindow;
                                _takenBack[id] = now;
                                if (repeat && knownBefore && before.Owner != owner)
                                {
                                    repeated.Add(ownerName);
                                    repeatedKinds.Add(category);
                                }
                                else
                                {
                                    tookBackFromFar.Add(ownerName);
                                }
                                zdo.SetOwner(mine);
                                owner = mine;
                                Log.Trace($"Took {category} {id} at ({pos.x:0}, {pos.z:0}) from {ownerName}, who isn't near it.");
                            }
                            else if (kind == Kind.Creature && zdo.GetInt(ZDOVars.s_inUse) == 0)
                            {
                                // A creature the server doesn't claim is released.
                                zdo.SetOwner(0);
                                owner = 0;
                                releasedPaused.Add(ownerName);
                                Log.Trace($"Released {ObjectKinds.Category(zdo)} {id} from {ownerName}, who isn't near it.");
                            }
                        }
                    }
                    // Stations are recorded after any claim, so one taken this pass is included.
                    if (kind == Kind.Station && owner == mine)
                    {
                        _stationsThisPass.Add(pos);
                    }
                    if (knownBefore && before.Owner != owner)
                    {
                        DebugWatch.OwnerChanged(zdo, before.Category, before.Owner, owner);
                    }
                    if (kind == Kind.Creature && ObjectKinds.IsTame(zdo))
                    {
                        TameWatch.Note(zdo, owner);
                    }
                    // The category is fixed at first sighting and carried forward, so Category is
                    // looked up only for newly seen objects.
                    _thisPass[id] = new Seen { Owner = owner, Category = knownBefore ? before.Category : ObjectKinds.Category(zdo) };
                    if (summary)
                    {
                        objects++;
                        owners.Add(Observers.PlayerName(owner));
                        // An object with an instance is counted as running on the server. A
                        // creature without one, owned by the server or nobody, counts as a paused
                        // tame or a paused wild creature.
                        if (ZNetScene.instance.FindInstance(zdo) != null)
                        {
                            atServer++;
                        }
                        else if (kind == Kind.Creature && (owner == mine || owner == 0))
                        {
                            if (ObjectKinds.IsTame(zdo))
                            {
                                tame++;
                            }
                            else
                            {
                                wildPaused++;
                            }
                        }
                    }
                }
            }
            Stations.Clear();
            Stations.AddRange(_stationsThisPass);
            // This must run before the swap, because it compares _lastPass with the _thisPass just
            // built.
            ReportMovedOut();
            // Ends the tame watch only after every tame in this pass has been noted.
            TameWatch.EndPass();
            DebugWatch.EndOwnershipPass();

            if (repeated.Total > 0)
            {
                string message = $"Took back {repeated.Total} object(s) claimed by players far from them ({repeated}): "
                    + $"{repeatedKinds}. A client-side mod may be claiming objects at a distance.";
                if (repeated.Total >= LargeChange)
                {
                    Log.Warning(message);
                }
                else
                {
                    Log.Info(message);
                }
            }
            if (tookBackFromFar.Total > 0)
            {
                Log.Debug($"Took over {tookBackFromFar.Total} object(s) players moved away from ({tookBackFromFar}).");
            }
            if (releasedPaused.Total > 0)
            {
                Log.Debug($"Released {releasedPaused.Total} paused creature(s) held by players far away ({releasedPaused}).");
            }
            if (claimed > 0)
            {
                Log.Debug($"Claimed {claimed} unowned object(s) in loaded zones.");
            }

            // Swapping reuses both dictionaries. The old one is cleared at the start of the next
            // pass.
            Dictionary<ZDOID, Seen> swap = _lastPass;
            _lastPass = _thisPass;
            _thisPass = swap;
            _lastPassForcedVersion = Observers.ForcedVersion;
            watch.Stop();
            Log.Trace($"Ownership pass: {_lastPass.Count} objects in {Observers.Forced.Count} zones, {watch.Elapsed.TotalMilliseconds:0.0} ms.");

            // Held-back bolts are taken only on summary passes, even when no zones are forced.
            int heldBack = summary ? RadiationPause.TakeHeldBack() : 0;
            if (summary && Observers.Forced.Count > 0)
            {
                int observerCount = Observers.All.Values.Count(o => o.On);
                string message = $"Summary: {Observers.Forced.Count} zone(s) loaded by {observerCount} observer(s); {objects} objects, "
                    + $"owners: {owners}; {atServer} running on the server; "
                    + $"{tame} tame(s) and {wildPaused} wild creature(s) paused"
                    + (heldBack > 0 ? $"; {heldBack} Eitr radiation bolt(s) held back." : ".");
                Log.Info(message);
                TameWatch.Summary();
                DebugWatch.Heartbeat();
            }
            if (summary)
            {
                if (_recreated >= LargeChange)
                {
                    // Something else is unloading objects the chunks are supposed to keep loaded.
                    Log.Warning($"{_recreated} object(s) in loaded zones had to be created again in the last 5 minutes: "
                        + "something else on the server keeps unloading them, so they aren't really running. "
                        + "Look for another mod that unloads distant objects (SteadyFrame's \"Unload by zone\" did). "
                        + "Most often: " + string.Join(", ", _recreatedNames.OrderByDescending(kv => kv.Value)
                            .Take(8).Select(kv => $"{kv.Key} {kv.Value}")) + ".");
                }
                // The recreation counts reset at every summary, whether or not the warning was
                // logged.
                _recreated = 0;
                _recreatedNames.Clear();
                float stale = Time.time - RepeatWindow;
                // ToList copies the stale keys first, because a Dictionary can't be changed while
                // it is being enumerated.
                foreach (ZDOID id in _takenBack.Where(kv => kv.Value < stale).Select(kv => kv.Key).ToList())
                {
                    _takenBack.Remove(id);
                }
            }
        }

        // Objects seen on the previous pass that are now outside the loaded zones.
        private void ReportMovedOut()
        {
            // Skipping when the versions differ also covers the pass right after a set change,
            // when _lastPass was built for other zones.
            if (_lastPassForcedVersion != Observers.ForcedVersion)
            {
                return; // the set of zones changed, so anything in them is explained by that
            }
            Tally outside = new Tally();
            Tally ownersNow = new Tally();
            foreach (KeyValuePair<ZDOID, Seen> was in _lastPass)
            {
                if (_thisPass.ContainsKey(was.Key))
                {
                    continue;
                }
                // A null ZDO is not reported. Neither is an object still in a forced sector that
                // only dropped out of this pass, for example by becoming non-persistent.
                ZDO zdo = ZDOMan.instance.GetZDO(was.Key);
                if (zdo != null && !Observers.IsForced(zdo.GetSector()))
                {
                    outside.Add(was.Value.Category);
                    ownersNow.Add(Observers.PlayerName(zdo.GetOwner()));
                    if (Log.DebugOn)
                    {
                        Vector3 pos = zdo.GetPosition();
                        Log.Debug($"{was.Value.Category} {was.Key} left the loaded zones, now at ({pos.x:0}, {pos.z:0}), owner {Observers.PlayerName(zdo.GetOwner())}.");
                    }
                }
            }
            if (outside.Total >= LargeChange)
            {
                Log.Warning($"{outside.Total} objects left the loaded zones within one pass ({outside}); "
                    + $"owned now by: {ownersNow}.");
            }
            else if (outside.Total > 0)
            {
                Log.Debug($"{outside.Total} object(s) left the loaded zones ({outside}).");
            }
        }

        /// <summary>
        /// Seen stores the category string so that reports can name objects after they have left
        /// the zones.
        /// </summary>
        private struct PlayerArea { internal long Uid; internal Vector3 RefPos; }
        private struct Seen { internal long Owner; internal string Category; }

        // Counts of labels, listed highest first: "17 Troll, 3 Boar".
        private sealed class Tally
        {
            private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
            internal int Total;

            /// <summary>
            /// Total counts every Add, so it equals the sum of all counts.
            /// </summary>
            internal void Add(string key)
            {
                _counts.TryGetValue(key, out int have);
                _counts[key] = have + 1;
                Total++;
            }

            public override string ToString()
            {
                // For example, Add("Boar") followed by Add("Troll") twice gives "2 Troll, 1 Boar".
                return string.Join(", ", _counts.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value} {kv.Key}"));
            }
        }
    }
}
