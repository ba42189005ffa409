// The host's part, and no more: a stand-in dedicated server loads MidaVia as BepInEx does, the vanilla prefabs
// become available and the game starts; a player joins, builds a Chunk Observer and a Phantom Spawner, switches
// the observer on and leaves; the server runs on for a few simulated minutes. Every line is printed as it comes.
using System;
using System.IO;
using MidaVia;
using StandIn;
using UnityEngine;

Host.Echo = true;
Host.BepInExRoot = Path.Combine(Path.GetTempPath(), "MidaVia-example", "BepInEx");
Host.LoadPlugin(typeof(MidaViaPlugin));
Host.VanillaPrefabsAvailable();
Console.WriteLine("-- Hammer: " + string.Join(", ", Jotunn.Managers.PieceManager.Instance.GetPieceTable("_HammerPieceTable").m_pieces.ConvertAll(p => p.name)) + " --");
Host.StartDedicatedServer();

// Zone 10,10, far from the world's centre.
var site = new Vector3(640f, 31f, 640f);
const long playerId = 7001;
ZNetPeer player = Host.Connect("Ragnhild", site);
Host.Run(2f);

// What the player's client does: it builds the pieces, names their builder and reports them to the server.
ZDO observer = Host.Build("Landebex_ChunkObserver", site, player, playerId);
ZDO phantom = Host.Build("Landebex_PhantomSpawner", site + new Vector3(4f, 0f, 0f), player, playerId);
foreach (ZDO piece in new[] { observer, phantom })
{
    piece.Set("QCL_builder", "Ragnhild");
    Host.Deliver(player, "QCL_Placed", piece.m_uid);
}
Host.Deliver(player, "QCL_Switch", observer.m_uid, playerId);
Host.Run(2f);
Host.Disconnect(player);
Console.WriteLine("-- Ragnhild left; the server runs on for 6 minutes --");
Host.Run(360f, 0.1f);
