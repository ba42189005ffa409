using System.Collections.Generic;
using UnityEngine;

namespace MidaVia.Core
{
    // Debug only: follows tame creatures in forced chunks and logs when they move, jump or change
    // who runs them. Observation only: it reads ownership and position once per ownership pass.
    internal static class TameWatch
    {
        private struct Track { internal Vector3 Logged; internal Vector3 Last; internal long Owner; }
        private static readonly Dictionary<ZDOID, Track> Tracks = new Dictionary<ZDOID, Track>();
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        /// <summary>
        /// Movement is measured from the last logged point, so slow drift is logged each time it
        /// adds up to 10 m.
        /// </summary>
        private const float MoveStep = 10f;   // logged once this far from where it was logged as moving
        /// <summary>
        /// A move of 25 m or more between two passes, 2 seconds apart, is logged as a jump.
        /// </summary>
        private const float JumpDistance = 25f;
        private static int _moves, _jumps, _handovers;
        internal static void Reset()
        {
            Tracks.Clear();
            Seen.Clear();
            _moves = _jumps = _handovers = 0;
        }

        internal static void Note(ZDO zdo, long owner)
        {
            if (!Log.DebugOn)
                return;
            ZDOID id = zdo.m_uid;
            Vector3 pos = zdo.GetPosition();
            // Marks the id as present this pass; EndPass drops tracks not marked.
            Seen.Add(id);
            if (!Tracks.TryGetValue(id, out Track t))
            {
                // The first sighting only records a baseline; nothing is logged.
                Tracks[id] = new Track { Logged = pos, Last = pos, Owner = owner };
                return;
            }
            if (owner != t.Owner)
            {
                _handovers++;
                Log.Debug($"Tame watch: {Describe(zdo)} at {Where(pos)} passed from {Observers.PlayerName(t.Owner)} to {Observers.PlayerName(owner)}.");
                t.Owner = owner;
            }
            float moved = Distance(t.Last, pos);
            // A jump and a move are exclusive; a jump also resets the logged point.
            if (moved >= JumpDistance)
                _jumps++;
            else if (Distance(t.Logged, pos) >= MoveStep)
                _moves++;
            if (moved >= JumpDistance)
            {
                Log.Debug($"Tame watch: {Describe(zdo)} jumped {moved:0} m in one pass, from {Where(t.Last)} to {Where(pos)}; run by {Observers.PlayerName(owner)}.");
                t.Logged = pos;
            }
            else if (Distance(t.Logged, pos) >= MoveStep)
            {
                Log.Debug($"Tame watch: {Describe(zdo)} moved {Distance(t.Logged, pos):0} m, from {Where(t.Logged)} to {Where(pos)}; run by {Observers.PlayerName(owner)}.");
                t.Logged = pos;
            }
            t.Last = pos;
            Tracks[id] = t;
        }

        // Call once per ownership pass, after every object has been noted: tames that no longer
        // show up in the forced zones are forgotten.
        internal static void EndPass()
        {
            if (!Log.DebugOn)
            {
                // So re-enabling debug starts afresh.
                if (Tracks.Count > 0)
                    Reset();
                return;
            }
            // Every seen id is tracked, so equal counts mean no track went missing.
            if (Tracks.Count != Seen.Count)
            {
                List<ZDOID> gone = new List<ZDOID>();
                foreach (ZDOID id in Tracks.Keys)
                    if (!Seen.Contains(id))
                        gone.Add(id);
                foreach (ZDOID id in gone)
                    Tracks.Remove(id);
            }
            Seen.Clear();
        }

        // Every summary, with debug on only: how many tames are being followed and what they did
        // since the last one.
        internal static void Summary()
        {
            if (!Log.DebugOn)
                return;
            Log.Debug($"Tame watch: {Tracks.Count} tame(s) followed; in the last 5 minutes {_moves} move(s) of "
                + $"{MoveStep:0} m or more, {_jumps} jump(s), {_handovers} change(s) of who runs them.");
            _handovers = _jumps = _moves = 0;
        }

        // Prefab name, then the player-given name, the id, and whom it follows.
        private static string Describe(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            string name = prefab != null ? prefab.name : $"tame {zdo.GetPrefab()}";
            string given = zdo.GetString(ZDOVars.s_tamedName);
            if (!string.IsNullOrEmpty(given))
                name += $" \"{given}\"";
            name += $" {zdo.m_uid}";
            string follow = zdo.GetString(ZDOVars.s_follow);
            if (!string.IsNullOrEmpty(follow))
                name += $" (following {follow})";
            return name;
        }

        private static string Where(Vector3 p)
        {
            return $"({p.x:0}, {p.y:0}, {p.z:0})";
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            // Horizontal distance only; height changes alone never count as a move.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }
    }
}
