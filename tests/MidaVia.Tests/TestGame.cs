using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using StandIn;
using UnityEngine;
using Xunit;

// The host loads the plug-in once per run and the tests share its state, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaVia.Tests;

/// <summary>The plug-in of this test run, loaded as BepInEx does, and a fresh game with default settings per test.</summary>
internal static class TestGame
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "MidaVia-tests-" + Environment.ProcessId, "BepInEx");

    /// <summary>Zone 10,10, far from the world's centre where a dedicated server's reference position is.</summary>
    internal static readonly Vector3 Site = new(640f, 31f, 640f);

    private static bool _loaded;

    internal static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        Host.BepInExRoot = Root;
        Host.LoadPlugin(typeof(MidaViaPlugin));
        Host.VanillaPrefabsAvailable();
    }

    internal static void Server()
    {
        Load();
        Host.StopGame();
        Defaults();
        Host.StartDedicatedServer();
    }

    internal static Player Local(bool admin, Vector3 at)
    {
        Load();
        Host.StopGame();
        Defaults();
        return Host.StartLocalGame("Astrid", at, admin);
    }

    private static void Defaults()
    {
        foreach (ConfigEntryBase entry in MidaViaPlugin.Instance.Config.Entries) entry.BoxedValue = entry.DefaultValue;
    }

    internal static int Mark => Host.Lines.Count;
    internal static List<string> Since(int mark) => Host.Lines.Skip(mark).ToList();

    /// <summary>What a peer's client does on building one of the mod's pieces: it names the builder and reports it.</summary>
    internal static ZDO Built(ZNetPeer peer, long playerId, string prefab, Vector3 at)
    {
        ZDO zdo = Host.Build(prefab, at, peer, playerId);
        zdo.Set("QCL_builder", peer.m_playerName);
        Host.Deliver(peer, "QCL_Placed", zdo.m_uid);
        return zdo;
    }

    /// <summary>The call a player's client sends when the player uses an observer.</summary>
    internal static void Switch(ZNetPeer peer, long playerId, ZDO observer) => Host.Deliver(peer, "QCL_Switch", observer.m_uid, playerId);

    internal static string LastTold(ZNetPeer peer) => (string)Host.SentTo(peer).Last(c => c.Method == "QCL_Told").Args[0];
}
