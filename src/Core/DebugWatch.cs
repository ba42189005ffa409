/*
 * Collects debug-only diagnostics about players, object owner changes, ship buoyancy and water
 * lookups, and picked plants that stay picked, and writes them as log lines. Update is the
 * per-frame entry point: it runs a one-time startup report and then polls players, ships and
 * plants on their own timers. OwnerChanged buffers changes until EndOwnershipPass summarises them,
 * and Heartbeat reports counters that PollPlants accumulates. Each check runs through Guard, and
 * Reset clears every per-session dictionary and timer so that the next debug session starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MidaVia.Core
{
    // Observability while debug logging is on: players, owner changes, ship
    // buoyancy and water lookups, and picked plants that stay picked past their
    // respawn time. Nothing here changes game state - it reads live instances and
    // ZDOs and writes log lines - and each check switches itself off for the
    // session after it has thrown too often.
    internal static class DebugWatch
    {
        // ---- owner changes (all categories, from ServerLoader's ownership pass) ----

        private static readonly Dictionary<string, List<Change>> OwnerChanges = new Dictionary<string, List<Change>>();

        /// <summary>
        /// One buffered owner change, holding only what EndOwnershipPass prints.
        /// </summary>
        private sealed class Change
        {
            internal string Category;
            internal string Name;
            internal Vector3 Position;
        }

        /// <summary>
        /// Buffers the change under its direction, so that all objects moving between the same two
        /// players share one summary line. It does nothing while debug logging is off, so no buffer
        /// builds up.
        /// </summary>
        internal static void OwnerChanged(ZDO zdo, string category, long from, long to)
        {
            if (!Log.DebugOn) return;
            string direction = Observers.PlayerName(from) + " -> " + Observers.PlayerName(to);
            // Creates the per-direction list the first time a given "from -> to" pair is seen.
            if (!OwnerChanges.TryGetValue(direction, out List<Change> list)) OwnerChanges[direction] = list = new List<Change>();
            // The prefab is looked up by the hash stored in the ZDO, and the name falls back to
            // "?" when no prefab matches.
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            list.Add(new Change { Category = category, Name = prefab != null ? prefab.name : "?", Position = zdo.GetPosition() });
        }

        // Every change collected since the last pass, by direction: ships are listed
        // in full, tames not at all, everything else up to MaxDetailLines.
        internal static void EndOwnershipPass()
        {
            // With nothing buffered, no lines are written for this pass.
            if (OwnerChanges.Count == 0) return;
            foreach (var direction in OwnerChanges)
            {
                // Category counts are listed largest first; for example 40 pieces, 3 ships and 2
                // tames give "45 object(s) (40 pieces, 3 ships, 2 tames)".
                var byCategory = direction.Value.GroupBy(c => c.Category).OrderByDescending(g => g.Count())
                    .Select(g => $"{g.Count()} {g.Key}");
                Log.Debug($"Owner change {direction.Key}: {direction.Value.Count} object(s) ({string.Join(", ", byCategory)}); {WorldTime}.");
                // Detail lines list every ship, then at most MaxDetailLines of the remaining
                // categories, and never tames; in the example above that is 3 ship lines plus 15
                // of the 40 pieces.
                foreach (Change c in direction.Value.Where(c => c.Category == "ships")
                    .Concat(direction.Value.Where(c => c.Category != "ships" && c.Category != "tames").Take(MaxDetailLines)))
                    Log.Debug($"  {c.Category} {c.Name} at {Where(c.Position)}");
            }
            // Clearing here limits each summary to the changes made since the previous pass.
            OwnerChanges.Clear();
        }

        /// <summary>
        /// Runs once per debug session, on the first Update with logging on, and records the
        /// environment that later log lines should be read against.
        /// </summary>
        private static void StartupReport()
        {
            Log.Debug($"Debug checks on: Valheim {Version.GetVersionString(false)}, {Chainloader.PluginInfos.Count} BepInEx plugins.");
            // For remote analysis: which other mods are loaded. Two mods hooking the
            // same game method in a conflicting way has to be pinned down by name, not
            // inferred from behaviour.
            foreach (BepInEx.PluginInfo p in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name))
                Log.Debug($"  Plugin: {p.Metadata.Name} {p.Metadata.Version} ({p.Metadata.GUID})");

            // WaterMask is null when the reflected field is missing or does not hold an int, which
            // prints as "unreadable".
            string mask = WaterMask?.ToString() ?? "unreadable";
            Log.Debug($"Water lookup mask at start: {mask} (set up correctly it's {ExpectedWaterMask}, "
                + $"or 0 until the game's first lookup).");

            // What each smelting station can make, with its fuel and timing.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(p => p != null))
            {
                // Only prefabs that carry a Smelter component are reported, and every other prefab
                // is skipped.
                Smelter smelter = prefab.GetComponent<Smelter>();
                if (smelter == null) continue;
                // Conversion entries with a missing input or output item are left out of the list
                // rather than printed as blanks.
                string conversions = string.Join(", ", smelter.m_conversion.Where(c => c?.m_from != null && c.m_to != null)
                    .Select(c => $"{c.m_from.name}->{c.m_to.name}"));
                // A station whose maximum fuel is zero or less is reported as needing no fuel.
                string fuel = smelter.m_maxFuel > 0
                    ? $"max fuel {smelter.m_maxFuel} ({(smelter.m_fuelItem != null ? smelter.m_fuelItem.name : "?")} x{smelter.m_fuelPerProduct} per product)"
                    : "no fuel";
                Log.Debug($"  Station {prefab.name}: max input {smelter.m_maxOre}, {fuel}, {smelter.m_secPerProduct} s per product, "
                    + $"stacks output {smelter.m_spawnStack}, needs roof {smelter.m_requiresRoof}; [{conversions}]");
            }
            Log.Debug("Spawners: see the reference list next to the config (galraren.MidaVia.spawners.txt).");
        }

        /// <summary>
        /// Both fields are looked up once by name, and either is null when the field does not
        /// exist; the readers below test for that with ?. rather than throwing.
        /// </summary>
        private static readonly FieldInfo WaterMaskField
            = AccessTools.Field(typeof(Floating), "s_waterVolumeMask");
        private static readonly FieldInfo ItemDropsField
            = AccessTools.Field(typeof(ItemDrop), "s_instances");

        // Polling intervals, in seconds.
        private const float PlayerInterval = 2f;
        private const float ShipInterval = 5f;
        private const float PlantInterval = 30f;
        /// <summary>
        /// The number of exceptions a check may throw before Guard stops running it.
        /// </summary>
        private const int MaxErrorsPerCheck = 5;
        private const int MaxDetailLines = 15;

        /// <summary>
        /// Failure counts, keyed by the check name passed to Guard.
        /// </summary>
        private static readonly Dictionary<string, int> Errors = new Dictionary<string, int>();
        private static bool _started;
        private static float _playerTimer, _shipTimer, _plantTimer;

        /// <summary>
        /// Returns to the state of a fresh session. The respawn-time cache is kept, because it
        /// holds prefab data rather than session state.
        /// </summary>
        internal static void Reset()
        {
            Errors.Clear();
            _started = false;
            _playerTimer = _shipTimer = 0f;
            // Starting the plant timer at its full interval makes the plant check run on the first
            // Update after a reset, while players and ships wait 2 s and 5 s.
            _plantTimer = PlantInterval;
            Peers.Clear();
            Ships.Clear();
            Picked.Clear();
            OwnerChanges.Clear();
            _lastWaterMask = null;
            _regrew = _regrewOverdue = 0;
            RegrewBy.Clear();
        }

        internal static void Update(float dt)
        {
            // Switching debug logging off starts the next session from a clean slate.
            if (!Log.DebugOn)
            {
                // Reset runs only on the transition from on to off, not on every frame that debug
                // logging is off.
                if (_started) Reset();
                return;
            }
            // _started is set before the report runs, so a report that throws is not retried on
            // every frame.
            if (!_started)
            {
                _started = true;
                Guard("startup report", StartupReport);
            }
            // Each timer adds the frame time and restarts from zero when it fires, so any
            // overshoot is dropped and the effective interval can be slightly longer than the
            // constant.
            if ((_playerTimer += dt) >= PlayerInterval)
            {
                _playerTimer = 0f;
                Guard("players", PollPlayers);
            }
            if ((_shipTimer += dt) >= ShipInterval)
            {
                _shipTimer = 0f;
                Guard("ships and water", PollShips);
            }
            if ((_plantTimer += dt) >= PlantInterval)
            {
                _plantTimer = 0f;
                Guard("plants", PollPlants);
            }
        }

        /// <summary>
        /// Runs a check and counts its exceptions per name. At MaxErrorsPerCheck failures the check
        /// is skipped on every later call until Reset clears Errors.
        /// </summary>
        private static void Guard(string check, Action action)
        {
            Errors.TryGetValue(check, out int failures);
            // TryGetValue leaves failures at 0 for a check that has never failed.
            if (failures >= MaxErrorsPerCheck) return;
            try { action(); }
            catch (Exception e)
            {
                // On the fifth failure the warning also notes that the check is now switched off;
                // for example, the last warning reads "(5/5). Switched off ...".
                Errors[check] = ++failures;
                string note = failures >= MaxErrorsPerCheck ? " Switched off until the next restart." : "";
                Log.Warning($"Debug check \"{check}\" failed ({failures}/{MaxErrorsPerCheck}).{note} {e}");
            }
        }

        // ---- players ----

        private static readonly Dictionary<long, string> Peers = new Dictionary<long, string>();

        /// <summary>
        /// Formats a position to whole metres horizontally and tenths vertically, followed by the
        /// zone that contains it.
        /// </summary>
        private static string Where(Vector3 p) =>
            $"({p.x:0}, {p.y:0.0}, {p.z:0}) zone {ZoneSystem.GetZone(p).x},{ZoneSystem.GetZone(p).y}";

        private static string WorldTime => $"world time {ZNet.instance.GetTimeSeconds():0} s, {ZNet.instance.GetNrOfPlayers()} player(s)";

        /// <summary>
        /// "Loaded" here means a zone in the Observers forced set, not whatever ZoneSystem
        /// currently has loaded.
        /// </summary>
        private static bool InLoadedZone(Vector3 p) => Observers.IsForced(ZoneSystem.GetZone(p));

        /// <summary>
        /// Falls back to the peer id when the peer has not yet reported a player name.
        /// </summary>
        private static string Name(ZNetPeer peer)
            => string.IsNullOrEmpty(peer.m_playerName) ? $"player {peer.m_uid}" : peer.m_playerName;

        private static void PollPlayers()
        {
            // Peers with uid 0 are filtered out in every player and peer loop in this class.
            var current = ZNet.instance.GetPeers().Where(p => p.m_uid != 0).ToList();
            // Joins are logged before Peers is updated, so each new peer is reported exactly once.
            foreach (ZNetPeer peer in current.Where(p => !Peers.ContainsKey(p.m_uid)))
                Log.Debug($"Player connected: {Name(peer)} ({peer.m_uid}) at {Where(peer.GetRefPos())}; {WorldTime}.");
            // ToList: the loop body writes to Peers.
            foreach (long uid in Peers.Keys.Where(uid => current.All(p => p.m_uid != uid)).ToList())
            {
                Log.Debug($"Player left: {Peers[uid]} ({uid}); {WorldTime}.");
                Peers.Remove(uid);
            }
            // Refreshes stored names, so a name that arrives after the connect is the one used
            // later in the "left" message.
            foreach (ZNetPeer peer in current)
                Peers[peer.m_uid] = Name(peer);
        }

        // ---- plants ----

        // Picked plants that stay picked more than OverdueGraceMinutes past their
        // respawn time are logged when they become overdue, and again when they regrow.

        private const double OverdueGraceMinutes = 2;
        private static int _regrew, _regrewOverdue;
        /// <summary>
        /// Plants last seen picked, keyed by ZDO id; an entry leaves when the plant regrows or
        /// drops out of the candidate set.
        /// </summary>
        private static readonly Dictionary<ZDOID, PlantState> Picked = new Dictionary<ZDOID, PlantState>();
        /// <summary>
        /// Respawn minutes per prefab hash, with 0 cached for non-pickables so each prefab is
        /// resolved only once.
        /// </summary>
        private static readonly Dictionary<int, float> RespawnMinutesByPrefab = new Dictionary<int, float>();
        /// <summary>
        /// Regrowth counts per previous owner name, cleared by Heartbeat after each report.
        /// </summary>
        private static readonly Dictionary<string, int> RegrewBy = new Dictionary<string, int>();

        /// <summary>
        /// A shared buffer for sector searches, cleared before each search so that AddNew sees only
        /// that search's results.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();

        // Every object in the forced sectors plus each peer's sectors at the near
        // simulation distance, without duplicates.
        private static List<ZDO> PlantCandidates()
        {
            // The HashSet drops objects found twice, such as those in a forced zone that is also
            // near a player.
            var result = new List<ZDO>();
            var ids = new HashSet<ZDOID>();
            void AddNew(List<ZDO> found)
            {
                foreach (ZDO zdo in found)
                    if (zdo != null && zdo.IsValid() && ids.Add(zdo.m_uid)) result.Add(zdo);
            }
            foreach (Vector2s zone in Observers.Forced)
            {
                Scratch.Clear();
                // A zero simulation distance limits the search to the forced zone itself.
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), Scratch, null);
                AddNew(Scratch);
            }
            // Around players the search uses the server's synced near distance, with the far
            // distance set to 0.
            SimulationDistance cfg = ZNet.instance.GetSyncedSimulationDistance();
            var radius = new SimulationDistance(cfg.NearSimulationDistance, 0, cfg.IsClassic);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.m_uid != 0))
            {
                Scratch.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.GetRefPos()), radius, Scratch, null);
                AddNew(Scratch);
            }
            return result;
        }

        // Cached per prefab; 0 for anything that isn't a pickable.
        private static float RespawnMinutes(int prefabHash)
        {
            // Returns the cached value, including 0, without touching the scene again.
            if (RespawnMinutesByPrefab.TryGetValue(prefabHash, out float cached)) return cached;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            Pickable plant = prefab != null ? prefab.GetComponent<Pickable>() : null;
            // Prefabs that are missing or have no Pickable component store 0, which PollPlants
            // treats as "not a plant".
            float minutes = plant != null ? plant.m_respawnTimeMinutes : 0f;
            RespawnMinutesByPrefab[prefabHash] = minutes;
            return minutes;
        }

        // The game's cached layer mask for water lookups, read by reflection.
        private static int? WaterMask => WaterMaskField?.GetValue(null) as int?;
        /// <summary>
        /// The mask bit for the layer named "WaterVolume", used as the reference value for the
        /// game's cached mask.
        /// </summary>
        private static int ExpectedWaterMask => LayerMask.GetMask("WaterVolume");

        private static int? _lastWaterMask;

        // A height change above ShipMoveThreshold counts as movement. BoatNoWater is
        // the no-water return value of a lookup, not a height.
        private const float ShipMoveThreshold = 0.25f;
        /// <summary>
        /// Anything at or below -9999 is read as "no water" throughout this class, which matches
        /// this sentinel.
        /// </summary>
        private const float BoatNoWater = -10000f;

        /// <summary>
        /// The last logged snapshot of a ship; PollShips compares each new reading with it to
        /// decide whether to log.
        /// </summary>
        private sealed class ShipState
        {
            internal long Owner;
            internal float Height;
            internal bool GameSeesWater;
            internal bool InLoadedZone;
            internal bool Floats, FloatsWithFix;
        }

        private static readonly Dictionary<ZDOID, ShipState> Ships = new Dictionary<ZDOID, ShipState>();
        /// <summary>
        /// A fixed buffer for overlap queries, so at most 32 colliders are inspected per lookup.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[32];

        private static float GameWaterLevel(Vector3 p)
        {
            // The water volume that is passed by reference is discarded, and only the returned
            // level is used.
            WaterVolume devNull = null;
            return Floating.GetWaterLevel(p, ref devNull);
        }

        // The same lookup done with the expected water mask instead of the game's
        // cached one.
        private static float TrueWaterLevel(Vector3 p)
        {
            // Stays at the no-water sentinel when no water volume overlaps the point.
            float level = BoatNoWater;
            // A zero-radius sphere finds only colliders that contain the point itself, and the
            // highest surface among them wins.
            int n = Physics.OverlapSphereNonAlloc(p, 0f, Overlap, ExpectedWaterMask);
            for (int i = 0; i < n; i++)
                if (Overlap[i] != null && Overlap[i].GetComponent<WaterVolume>() is WaterVolume wv) level = Mathf.Max(level, wv.GetWaterSurface(p, 1f));
            return level;
        }

        /// <summary>
        /// Prints the no-water sentinel as "none" rather than as -10000.00.
        /// </summary>
        private static string FormatLevel(float level) => level <= -9999f ? "none" : level.ToString("0.00");

        /// <summary>
        /// The result of ProbeBuoyancy: both verdicts plus a ready-made log line.
        /// </summary>
        private sealed class Probe
        {
            internal bool Floats, FloatsWithFix;
            internal string Summary;
        }

        // Rebuilds the ship's buoyancy decision from its public fields, once as the
        // game takes it and once with unloaded samples taking the centre's reading.
        // Logging only.
        private static Probe ProbeBuoyancy(Ship ship, Rigidbody body)
        {
            BoxCollider box = ship.m_floatCollider;
            if (box == null) return new Probe { Summary = "no float collider" };
            Transform t = box.transform;
            Vector3 size = box.size;
            // The centre sample uses the rigidbody's centre of mass, while the four edge samples
            // come from the float collider's transform and size.
            Vector3 centre = body.worldCenterOfMass;
            string[] names = { "centre", "bow", "stern", "left", "right" };
            // Bow and stern lie half the box length along forward, and left and right lie half the
            // box width along right; order matters because index 0 must be the centre.
            Vector3[] points =
            {
                centre,
                t.position + t.forward * size.z / 2f,
                t.position - t.forward * size.z / 2f,
                t.position - t.right * size.x / 2f,
                t.position + t.right * size.x / 2f,
            };
            float sum = 0f, fixedSum = 0f, centreLevel = 0f;
            var samples = new List<string>();
            for (int i = 0; i < points.Length; i++)
            {
                float level = GameWaterLevel(points[i]);
                var zone = ZoneSystem.GetZone(points[i]);
                bool loaded = ZoneSystem.instance.IsZoneLoaded(zone);
                // The centre is sampled first, so its level is known before any edge sample needs
                // to borrow it.
                if (i == 0) centreLevel = level;
                // An unloaded sample without water inherits the centre's reading.
                float adjusted = i > 0 && level <= -9999f && centreLevel > -9999f && !loaded ? centreLevel : level;
                // A worked example: centre y 30 with four samples at 30 and one unloaded sample at
                // -10000 averages -1976 raw but 30 adjusted, so the raw depth term is about 2006
                // (buoyancy OFF) while the adjusted one is near 0 minus the offset.
                sum += level;
                fixedSum += adjusted;
                samples.Add($"{names[i]} ({points[i].x:0},{points[i].z:0}) zone {zone.x},{zone.y} {(loaded ? "loaded" : "NOT LOADED")} water {FormatLevel(level)}");
            }
            // Depth is the centre height minus the mean water level and the ship's water level
            // offset, computed once from raw and once from adjusted samples.
            float depth = centre.y - sum / points.Length - ship.m_waterLevelOffset;
            float depthFixed = centre.y - fixedSum / points.Length - ship.m_waterLevelOffset;
            // Written as "not greater than" so that a NaN depth still counts as floating.
            bool floats = !(depth > ship.m_disableLevel);
            bool floatsFixed = !(depthFixed > ship.m_disableLevel);
            return new Probe
            {
                Floats = floats,
                FloatsWithFix = floatsFixed,
                Summary = $"buoyancy {(floats ? "ON" : "OFF")} by the game alone, {(floatsFixed ? "ON" : "OFF")} with the boat fix "
                    + $"(depth term {depth:0.00} / {depthFixed:0.00} vs disable level {ship.m_disableLevel:0.00}), heading "
                    + $"{ship.transform.eulerAngles.y:0}°, float box {size.x:0.0}x{size.z:0.0} m; samples: {string.Join("; ", samples)}",
            };
        }

        /// <summary>
        /// Tracking data for one picked plant. OverdueMinutes is refreshed on each poll, while
        /// Overdue records the state as of the previous poll.
        /// </summary>
        private sealed class PlantState
        {
            internal string Name;
            internal Vector3 Position;
            internal long Owner;
            internal bool Overdue;
            internal double OverdueMinutes;
        }

        private static void PollPlants()
        {
            // Game time in ticks, the same unit as the stored pick time.
            long gameNow = ZNet.instance.GetTime().Ticks;
            var seen = new HashSet<ZDOID>();
            var newlyOverdue = new List<ZDO>();
            var recovered = new List<PlantState>();

            foreach (ZDO zdo in PlantCandidates())
            {
                float respawn = RespawnMinutes(zdo.GetPrefab());
                // Non-plants are never added to seen, so they can never be in Picked.
                if (respawn <= 0f) continue; // not a pickable plant
                seen.Add(zdo.m_uid);

                // known is null for a plant that was not picked on the previous poll.
                Picked.TryGetValue(zdo.m_uid, out PlantState known);
                // A tracked plant that is no longer picked counts as regrown and stops being
                // tracked.
                if (!zdo.GetBool(ZDOVars.s_picked, false))
                {
                    if (known != null) { recovered.Add(known); Picked.Remove(zdo.m_uid); }
                    continue;
                }
                long pickedAt = zdo.GetLong(ZDOVars.s_pickedTime, 0);
                // A pick time of 0 or 1 is treated as missing, and elapsed becomes the maximum, so
                // the plant is overdue immediately. For example, respawn 300 min and picked 303
                // min ago gives 3 min overdue, which exceeds the 2-minute grace.
                double elapsed = pickedAt > 1 ? TimeSpan.FromTicks(gameNow - pickedAt).TotalMinutes : double.MaxValue;
                double overdue = elapsed - respawn;
                bool isOverdue = overdue > OverdueGraceMinutes;

                if (known == null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    known = new PlantState { Name = prefab != null ? prefab.name : "?", Owner = zdo.GetOwner() };
                    Picked[zdo.m_uid] = known;
                }
                else if (known.Owner != zdo.GetOwner() && known.Overdue)
                {
                    // Owner changes are logged only for plants that were already overdue, and the
                    // owner is then updated for every tracked plant.
                    Log.Debug($"Overdue {known.Name} at {Where(zdo.GetPosition())} changed owner {Observers.PlayerName(known.Owner)} -> {Observers.PlayerName(zdo.GetOwner())}; {WorldTime}.");
                }
                known.Owner = zdo.GetOwner();
                known.Position = zdo.GetPosition();
                known.OverdueMinutes = overdue;
                // Only the move from not overdue to overdue is collected, so each overdue spell is
                // announced once.
                if (isOverdue && !known.Overdue) newlyOverdue.Add(zdo);
                known.Overdue = isOverdue;
            }

            // Plants outside the candidate set are dropped without being counted as regrown.
            foreach (ZDOID id in Picked.Keys.Where(id => !seen.Contains(id)).ToList()) Picked.Remove(id);

            if (newlyOverdue.Count > 0)
            {
                Log.Debug($"{newlyOverdue.Count} picked plant(s) now overdue to regrow (more than {OverdueGraceMinutes:0} min past their time); {WorldTime}:");
                // Picked is read after the loop, so each line shows this poll's values.
                foreach (ZDO zdo in newlyOverdue.Take(MaxDetailLines))
                {
                    PlantState state = Picked[zdo.m_uid];
                    Log.Debug($"  {state.Name} at {Where(state.Position)}, {FormatOverdue(state.OverdueMinutes)} overdue, owner {Observers.PlayerName(state.Owner)} ({OwnerRunsIt(zdo, state.Owner)})");
                }
            }
            if (recovered.Count > 0)
            {
                // These counters add up over every poll until Heartbeat reports and zeroes them.
                _regrew += recovered.Count;
                foreach (var byOwner in recovered.GroupBy(s => Observers.PlayerName(s.Owner)))
                {
                    RegrewBy.TryGetValue(byOwner.Key, out int prev);
                    RegrewBy[byOwner.Key] = prev + byOwner.Count();
                }
                // Overdue here is the flag from the last poll before the plant regrew.
                var wasOverdue = recovered.Where(s => s.Overdue).ToList();
                _regrewOverdue += wasOverdue.Count;
                if (wasOverdue.Count > 0)
                    Log.Debug($"{wasOverdue.Count} overdue plant(s) regrew; owner before: "
                        + string.Join(", ", wasOverdue.GroupBy(s => Observers.PlayerName(s.Owner)).Select(g => $"{g.Key} x{g.Count()}"))
                        + $"; longest overdue {FormatOverdue(wasOverdue.Max(s => s.OverdueMinutes))}; {WorldTime}.");
            }
        }

        // Whether the owner of an overdue plant is in a position to regrow it:
        // no owner, the server itself (with or without an instance of the plant),
        // an offline peer, or a peer near or far from it.
        private static string OwnerRunsIt(ZDO zdo, long owner)
        {
            // Checked in this order: no owner, the server's own session id, an unknown peer, and
            // finally distance from the peer's reference position.
            if (owner == 0) return "no owner";
            // The server is told apart from peers by comparing the owner with its own session id.
            if (owner == ZDOMan.GetSessionID())
                return ZNetScene.instance.FindInstance(zdo) != null ? "server has it loaded" : "server does NOT have it loaded";
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            if (peer == null) return "owner offline";
            // Uses the game's active-area test, and the distance is printed only for this branch.
            if (!ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos()))
                return $"owner far away ({Vector3.Distance(zdo.GetPosition(), peer.GetRefPos()):0} m)";
            return "near owner";
        }

        // ---- ships and water ----

        private static void PollShips()
        {
            int? mask = WaterMask;
            // On the first poll of a session _lastWaterMask is null, so the starting mask is
            // logged as a change from "unknown".
            if (mask != _lastWaterMask)
            {
                Log.Debug($"Water lookup mask {_lastWaterMask?.ToString() ?? "unknown"} -> {mask?.ToString() ?? "unreadable"} "
                    + $"(correct value {ExpectedWaterMask}); {WorldTime}.");
                _lastWaterMask = mask;
            }

            var seen = new HashSet<ZDOID>();
            foreach (Ship ship in Ship.Instances.OfType<Ship>())
            {
                var netView = ship.GetComponent<ZNetView>();
                // Ships without a valid network view or a rigidbody are skipped and not marked
                // seen.
                ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
                var body = ship.GetComponent<Rigidbody>();
                if (zdo == null || body == null) continue;
                seen.Add(zdo.m_uid);

                Vector3 centre = body.worldCenterOfMass;
                Probe probe = ProbeBuoyancy(ship, body);
                var current = new ShipState
                {
                    Owner = zdo.GetOwner(),
                    Height = centre.y,
                    GameSeesWater = GameWaterLevel(centre) > -9999f,
                    InLoadedZone = InLoadedZone(centre),
                    Floats = probe.Floats,
                    FloatsWithFix = probe.FloatsWithFix,
                };
                // known is null for a ship first met in this session or after its earlier entry
                // was removed.
                Ships.TryGetValue(zdo.m_uid, out ShipState known);
                // Only the first matching reason is reported, in this priority; for example, a
                // ship whose owner and height both changed is logged as "owner changed".
                string reason = known == null ? "first seen"
                    : known.Owner != current.Owner ? "owner changed"
                    : known.GameSeesWater != current.GameSeesWater ? "water under it changed"
                    : known.InLoadedZone != current.InLoadedZone ? "loaded-zone status changed"
                    : known.Floats != current.Floats || known.FloatsWithFix != current.FloatsWithFix ? "buoyancy changed"
                    : Mathf.Abs(known.Height - current.Height) > ShipMoveThreshold ? "height changed"
                    : null;
                if (reason != null)
                {
                    Log.Debug($"Ship {Utils.GetPrefabName(ship.gameObject)} {zdo.m_uid} ({reason}): owner {Observers.PlayerName(current.Owner)}, "
                        + $"centre of mass y {centre.y:0.00}, game water {FormatLevel(GameWaterLevel(centre))}, "
                        + $"true water {FormatLevel(TrueWaterLevel(centre))}, vertical speed {body.linearVelocity.y:0.00}, "
                        + $"kinematic {body.isKinematic}, in a loaded zone {current.InLoadedZone}, at {Where(centre)}; {WorldTime}.");
                    Log.Debug("  " + probe.Summary);
                    // The snapshot is stored only when a line is logged, so a slow height drift
                    // adds up against the last logged height until it passes 0.25 m.
                    Ships[zdo.m_uid] = current;
                }
            }
            // Ships no longer found among the live instances are reported once and forgotten.
            foreach (ZDOID id in Ships.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                Log.Debug($"Ship {id} no longer instantiated on the server.");
                Ships.Remove(id);
            }
        }

        // ---- heartbeat ----

        // Cheap (counts over instance lists, no physics).
        internal static void Heartbeat()
        {
            if (!Log.DebugOn) return;
            Guard("heartbeat", () =>
            {
                // Prints -1 when the item list cannot be read through reflection.
                int items = ItemDropsField?.GetValue(null) is List<ItemDrop> drops
                    ? drops.Count(d => d != null && InLoadedZone(d.transform.position)) : -1;
                int surtlings = Character.GetAllCharacters().Count(c => c != null
                    && InLoadedZone(c.transform.position) && Utils.GetPrefabName(c.gameObject).StartsWith("Surtling"));
                int waterVolumes = WaterVolume.Instances.Count(w => w != null && InLoadedZone(w.transform.position));
                string overdueByOwner
                    = string.Join(", ", Picked.Values.Where(p => p.Overdue)
                        .GroupBy(p => Observers.PlayerName(p.Owner))
                        .Select(g => $"{g.Key} x{g.Count()}"));
                string regrewBy = string.Join(", ", RegrewBy.Select(kv => $"{kv.Key} x{kv.Value}"));
                Log.Debug($"Heartbeat: {WorldTime}; water lookup mask {WaterMask?.ToString() ?? "?"}; water volumes in loaded zones {waterVolumes}; "
                    + $"wind {(EnvMan.instance != null ? EnvMan.instance.GetWindIntensity().ToString("0.00") : "?")}; items on the ground in loaded zones {items}; surtlings in loaded zones {surtlings}; "
                    + $"ships on the server {Ships.Count}; picked plants in view {Picked.Count}, overdue {Picked.Count(p => p.Value.Overdue)} "
                    + $"[{overdueByOwner}]; regrew since the last heartbeat {_regrew} ({_regrewOverdue} overdue) [{regrewBy}].");
                // Zeroing after the report makes each regrowth count cover one heartbeat interval.
                _regrew = _regrewOverdue = 0;
                RegrewBy.Clear();
            });
        }
        /// <summary>
        /// Values above 1e9 can come only from a missing pick time; for example, 45 prints "45 min"
        /// and 90 prints "1.5 h".
        /// </summary>
        private static string FormatOverdue(double minutes) =>
            minutes > 1e9 ? "no pick time recorded" : minutes < 60 ? $"{minutes:0} min" : $"{minutes / 60:0.0} h";
    }
}
