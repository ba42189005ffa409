using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using MidaVia.Core;
using StandIn;
using UnityEngine;
using Xunit;

namespace MidaVia.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsBindsEverySettingPatchesAndRegistersThePieces()
    {
        TestGame.Load();
        Assert.Contains(Host.Lines, l => l.EndsWith("MidaVia 1.2.0 loaded."));
        Assert.DoesNotContain(Host.Lines, l => l.Contains("Couldn't apply") || l.Contains("Not every patch applied") || l.Contains("Couldn't patch"));
        string cfg = File.ReadAllText(Path.Combine(TestGame.Root, "config", "galraren.MidaVia.cfg"));
        foreach (var entry in MidaViaPlugin.Instance.Config.Entries) Assert.Contains($"\n{entry.Key} = ", cfg);
        Assert.Equal(17, MidaViaPlugin.Instance.Config.Entries.Count());
        var hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Select(p => p.name).ToList();
        Assert.Equal(1, hammer.Count(n => n == ObserverPiece.SingleName));
        Assert.Contains(ObserverPiece.ClusterName, hammer);
        Assert.Contains(PhantomPiece.PrefabName, hammer);
    }

    [Fact]
    public void StaysInactiveAndSaysWhyNextToAnOldChunkLoader()
    {
        TestGame.Load();
        int mark = TestGame.Mark;
        Host.AddPluginInfo("com.zeecamelsnake.ChunkLoaderFix", "ChunkLoaderFix", "1.0.0");
        try
        {
            Host.LoadPlugin(typeof(MidaViaPlugin));
        }
        finally
        {
            Host.RemovePluginInfo("com.zeecamelsnake.ChunkLoaderFix");
        }
        var lines = TestGame.Since(mark);
        Assert.Contains(lines, l => l.Contains("An old chunk loader (com.zeecamelsnake.ChunkLoaderFix) is installed"));
        Assert.DoesNotContain(lines, l => l.Contains("loaded."));
        Assert.Single(Object.FindObjectsOfType<ServerLoader>());
    }
}
