// A stand-in of SteadyFrame's ZoneUnload (another mod) for the tests: its Collect lists the ZDOs of the scene's
// instances outside every player's active area, which SteadyFrame would then unload. MidaVia finds this type by
// name at load and patches Collect, as it does with the real one.
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace SteadyFrame.SceneStreaming;

public static class ZoneUnload
{
    public static readonly List<ZDO> Removed = new();

    public static void Collect()
    {
        Removed.Clear();
        var players = ZNet.instance.GetPeers().Where(p => !p.m_server && p.IsReady()).Select(p => p.GetRefPos()).ToList();
        if (Player.m_localPlayer != null) players.Add(ZNet.instance.GetReferencePosition());
        foreach (ZNetView view in Host.Live<ZNetView>())
        {
            ZDO zdo = view.GetZDO();
            if (zdo != null && zdo.IsValid() && !players.Any(p => ZNetScene.InActiveArea(zdo.GetPosition(), p))) Removed.Add(zdo);
        }
    }
}
