using UnityEngine;

namespace MidaVia.Core
{
    // Keeps the world clock running on a dedicated server for a while after the last player leaves.
    //
    // When the last player disconnects while forced zones are loaded, the server opens a window of
    // EmptyServerMinutes in which its net time keeps advancing. The window closes when it runs out,
    // as soon as a player is on again, or when no forced zone is left.
    internal static class EmptyServer
    {
        private static int _lastPlayers;
        private static bool _open;
        private static float _openedAt;
        private static double _added;

        // Clears whatever an earlier session left behind.
        internal static void Reset()
        {
            _lastPlayers = 0;
            _open = false;
            _added = 0;
        }

        /// <summary>
        /// Runs every frame on every instance, but only a dedicated server opens a window; a host's
        /// clock is driven by its own player.
        /// </summary>
        internal static void Update(float dt)
        {
            if (!ZNet.instance.IsDedicated())
            {
                return;
            }

            // Any player online closes the window at once and records the count, so the next drop
            // to zero opens a fresh window.
            int players = ZNet.instance.GetNrOfPlayers();
            if (players > 0)
            {
                if (_open)
                {
                    Close($"a player joined after {Minutes(Time.realtimeSinceStartup - _openedAt)}");
                }
                _lastPlayers = players;
                return;
            }

            // Only the transition from some players to none opens a window; staying empty does not
            // reopen one after it closed.
            if (_lastPlayers > 0)
            {
                _lastPlayers = 0;
                int minutes = Settings.EmptyServerMinutes.Value;
                // A window needs both a positive minute setting and at least one forced zone; with
                // zero minutes the clock simply stops as usual.
                if (minutes > 0 && Observers.Forced.Count > 0)
                {
                    _open = true;
                    _openedAt = Time.realtimeSinceStartup;
                    // The total restarts per window, so the closing log reports only this window's
                    // advance.
                    _added = 0;
                    Log.Info($"Last player left: the world clock keeps running for up to {minutes} min while " +
                        $"{Observers.Forced.Count} zone(s) are loaded.");
                }
            }

            if (!_open)
            {
                return;
            }
            // The limit is read live, so lowering the setting mid-window can close it early; 30
            // minutes gives 1800 real seconds.
            if (Time.realtimeSinceStartup - _openedAt >= Settings.EmptyServerMinutes.Value * 60f)
            {
                Close("the window ended");
                return;
            }
            if (Observers.Forced.Count == 0)
            {
                Close("no observer is on any more");
                return;
            }
            // The server's own net time, which the world's time of day follows.
            GameAccess.NetTime.Invoke(ZNet.instance) += dt;
            _added += dt;
        }

        private static void Close(string why)
        {
            _open = false;
            Log.Info($"Empty-server clock stopped ({why}); world time advanced {Minutes((float)_added)} with nobody online.");
        }

        private static string Minutes(float seconds)
        {
            return $"{seconds / 60f:0.0} min";
        }
    }
}
