/*
 * Checks how the hammer pieces are set up (category, stone cost, models, icons, no damage) and the
 * spawner reference list written to the config folder. It also checks the log: the LogDetail
 * filter, the dated daily file and its cleanup, the periodic debug checks and their switch-off
 * after repeated failures, and leaving unreadable meshes out of navmesh builds. Most tests start a
 * server, change Settings values and run the clock with Host.Run. They then look at prefabs, at
 * files under TestGame.Root or at the lines logged since TestGame.Mark.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;

namespace MidaVia.Tests;

public class PiecesAndLogTests
{
    /// <summary>
    /// Harmony's AccessTools gives a reference to ZNet's private m_netTime, so a test can assign
    /// the network time with NetTime() = value.
    /// </summary>
    private static ref double NetTime() => ref AccessTools.FieldRefAccess<ZNet, double>("m_netTime")(ZNet.instance);

    /// <summary>
    /// Single makes a piece missing from the hammer's table, or listed there twice, fail the test.
    /// </summary>
    private static Piece Hammer(string name) =>
        PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Single(p => p.name == name).GetComponent<Piece>();

    /// <summary>
    /// The line is matched by the name followed by " |", so a name that is the start of another
    /// name can't match its line.
    /// </summary>
    private static string SpawnerLine(string name) =>
        File.ReadAllLines(Path.Combine(TestGame.Root, "config", "galraren.MidaVia.spawners.txt")).Single(l => l.StartsWith(name + " |"));

    /// <summary>
    /// Each piece is in LandebexPieces and costs only Stone: 10 for a single observer or a phantom,
    /// 30 for a cluster. The phantom's plinth shares its render mesh with its collider and uses the
    /// observers' column material. Every other child sits 0.11 up, and the box collider's centre is
    /// 0.25 plus that 0.11.
    /// </summary>
    [Fact]
    public void HammerHoldsThePiecesWithTheirCostCategoryAndModels()
    {
        TestGame.Server();
        foreach ((string name, int stone) in new[] { (ObserverPiece.SingleName, 10), (ObserverPiece.ClusterName, 30), (PhantomPiece.PrefabName, 10) })
        {
            Piece piece = Hammer(name);
            Assert.Equal(PieceManager.Instance.GetPieceCategory("LandebexPieces"), piece.m_category);
            Assert.Equal(("Stone", stone), (piece.m_resources.Single().m_resItem.name, piece.m_resources.Single().m_amount));
        }
        GameObject cluster = Hammer(ObserverPiece.ClusterName).gameObject;
        foreach (string part in new[] { "cluster_base", "cluster_post_0", "cluster_post_1", "cluster_post_2", "cluster_post_3" })
            Assert.NotNull(cluster.transform.Find(part).GetComponent<MeshFilter>().sharedMesh);
        GameObject phantom = Hammer(PhantomPiece.PrefabName).gameObject;
        Transform plinth = phantom.transform.Find("plinth");
        Assert.Same(ObserverPiece.ColumnMaterial, plinth.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Same(plinth.GetComponent<MeshFilter>().sharedMesh, plinth.GetComponent<MeshCollider>().sharedMesh);
        Assert.NotNull(plinth.GetComponent<MeshFilter>().sharedMesh);
        foreach (Transform child in phantom.transform)
            if (child != plinth) Assert.Equal(0.11f, child.localPosition.y, 3);
        Assert.Equal(0.25f + 0.11f, phantom.GetComponent<BoxCollider>().center.y, 3);
    }

    /// <summary>
    /// Health is read a frame after building and a frame after the hits of 50, so the values are
    /// settled; the three observer and phantom pieces keep their health while the stone wall loses
    /// exactly 50.
    /// </summary>
    [Fact]
    public void ObserversAndPhantomsTakeNoDamageWhileAStoneWallDoes()
    {
        TestGame.Local(false, TestGame.Site);
        string[] prefabs = { ObserverPiece.SingleName, ObserverPiece.ClusterName, PhantomPiece.PrefabName, "stone_wall_1x1" };
        WearNTear[] pieces = prefabs.Select((p, i) => Host.InstanceOf(Host.Build(p, TestGame.Site + new Vector3(4f * i, 0f, 4f))).GetComponent<WearNTear>()).ToArray();
        Host.Frame();
        float[] before = pieces.Select(w => w.GetHealth()).ToArray();
        foreach (WearNTear wear in pieces) wear.Damage(new HitData { m_damage = 50f });
        Host.Frame();
        Assert.Equal(before.Take(3), pieces.Take(3).Select(w => w.GetHealth()));
        Assert.Equal(before[3] - 50f, pieces[3].GetHealth());
    }

    /// <summary>
    /// On the server the cluster's icon is the shared IconActive, the phantom has none, and the
    /// ward model's material is renamed yet keeps its texture. RenderIcon returns null without
    /// logging a failure, and once a local game runs it renders an icon.
    /// </summary>
    [Fact]
    public void IconsAndStoneTexturesAreMadeOnlyWithAGraphicsDevice()
    {
        // The plug-in was loaded before any game, on the Null device: nothing was rendered or copied.
        TestGame.Server();
        Assert.Same(ObserverPiece.IconActive, Hammer(ObserverPiece.ClusterName).m_icon);
        Assert.Null(Hammer(PhantomPiece.PrefabName).m_icon);
        Material ward = Hammer(PhantomPiece.PrefabName).transform.Find("new").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(("guard_stone_mat_phantom", "guard_stone_d"), (ward.name, ward.GetTexture(Shader.PropertyToID("_MainTex")).name));
        Assert.Null(ObserverPiece.RenderIcon(Host.Prefab(ObserverPiece.ClusterName)));
        Assert.DoesNotContain(Host.Lines, l => l.Contains("Couldn't render an icon"));
        TestGame.Local(false, TestGame.Site);
        Assert.NotNull(ObserverPiece.RenderIcon(Host.Prefab(ObserverPiece.ClusterName)));
    }

    /// <summary>
    /// By default the imp spawner is marked in use. A setting with spaces and empty entries names
    /// only the skeleton spawner, so the marks move to it. Two restarts with the same setting write
    /// the file only once.
    /// </summary>
    [Fact]
    public void SpawnerListMarksThoseInUseAndIsRewrittenOnlyWhenItChanges()
    {
        TestGame.Server();
        Assert.EndsWith("| Surtling | 20 | 40  [in use]", SpawnerLine("Spawner_imp_respawn"));
        Assert.DoesNotContain("[in use]", SpawnerLine("Spawner_Skeleton_respawn_30"));
        Host.StopGame();
        Settings.PhantomCreatureSpawners.Value = " Spawner_Skeleton_respawn_30 , ,";
        int mark = TestGame.Mark;
        Host.StartDedicatedServer();
        Host.StopGame();
        Host.StartDedicatedServer();
        Assert.Single(TestGame.Since(mark), l => l.Contains("Wrote the spawner reference list"));
        Assert.EndsWith("[in use]", SpawnerLine("Spawner_Skeleton_respawn_30"));
        Assert.DoesNotContain("[in use]", SpawnerLine("Spawner_imp_respawn"));
    }

    /// <summary>
    /// Each pass first returns to Info and runs a frame, so the change to Debug or Trace is a new
    /// one that logs "Debug checks on:"; the ownership pass line appears only at Trace.
    /// </summary>
    [Fact]
    public void LogDetailLetsThroughOnlyLinesAtOrBelowIt()
    {
        TestGame.Server();
        ZNetPeer peer = Host.Connect("Bjorn", TestGame.Site);
        ZDO observer = TestGame.Built(peer, 7, ObserverPiece.SingleName, TestGame.Site);
        int mark = TestGame.Mark;
        TestGame.Switch(peer, 7, observer);
        Host.Run(3f, 0.1f);
        var lines = TestGame.Since(mark);
        Assert.Contains(lines, l => l.StartsWith("[Info   :   MidaVia] Bjorn switched the") && l.EndsWith(" on."));
        Assert.DoesNotContain(lines, l => l.Contains("[Debug]") || l.Contains("[Trace]"));
        foreach ((LogDetail detail, bool trace) in new[] { (LogDetail.Debug, false), (LogDetail.Trace, true) })
        {
            Settings.Detail.Value = LogDetail.Info;
            Host.Frame();
            Settings.Detail.Value = detail;
            mark = TestGame.Mark;
            Host.Run(3f, 0.1f);
            lines = TestGame.Since(mark);
            Assert.Contains(lines, l => l.Contains("[Debug] Debug checks on:"));
            Assert.Equal(trace, lines.Any(l => l.Contains("[Trace] Ownership pass:")));
        }
    }

    [Fact]
    public void DailyFileKeepsTheLinesAndDeletesFilesOlderThanDaysToKeep()
    {
        TestGame.Server();
        string folder = Path.Combine(TestGame.Root, "MidaViaLogs");
        // Names the file for the day back days before today, in the yyyy-MM-dd.log form the daily
        // file uses.
        string Day(int back) => Path.Combine(folder, DateTime.Now.AddDays(-back).ToString("yyyy-MM-dd") + ".log");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Settings.Detail.Value = LogDetail.Debug;
        Host.Run(1.5f, 0.1f);
        // Debug detail alone, with DailyFile off, creates no log folder.
        Assert.False(Directory.Exists(folder));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Day(4), "old");
        File.WriteAllText(Day(3), "kept");
        // With DaysToKeep at 3, the file from four days back is deleted and the one from three
        // days back is kept. Changing SuppressUnreadableNavMesh writes a Debug line that shows up
        // in today's file.
        Settings.DaysToKeep.Value = 3;
        Settings.DailyFile.Value = true;
        Settings.SuppressUnreadableNavMesh.Value = true;
        Host.Run(1.5f, 0.1f);
        Assert.Contains(" Debug Unreadable navmesh sources are now left out.", File.ReadAllText(Day(0)));
        Assert.False(File.Exists(Day(4)));
        Assert.True(File.Exists(Day(3)));
        // The folder is removed so later tests start without it.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void DebugChecksReportPlayersOwnersShipsPlantsStationsHeartbeatAndTames()
    {
        TestGame.Server();
        NetTime() = 20000;
        Vector3 at = TestGame.Site;
        ZNetPeer peer = Host.Connect("Bjorn", at);
        TestGame.Switch(peer, 7, TestGame.Built(peer, 7, ObserverPiece.SingleName, at));
        Host.Place("stone_wall_1x1", at + new Vector3(5f, 0f, 0f), peer.m_uid);
        Host.Place("Karve", at + new Vector3(-10f, 0f, 10f), 0);
        ZDO plant = Host.Place("Pickable_Mushroom", at + new Vector3(8f, 0f, -8f), peer.m_uid);
        plant.Set(ZDOVars.s_picked, true);
        // The pick time is stored as ticks of 1000 s, far behind the net time of 20000 s set
        // above, so the plant is reported overdue.
        plant.Set(ZDOVars.s_pickedTime, TimeSpan.FromSeconds(1000).Ticks);
        Host.Place("Boar", at + new Vector3(0f, 0f, 12f), 0).Set(ZDOVars.s_tamed, true);
        Settings.Detail.Value = LogDetail.Debug;
        int mark = TestGame.Mark;
        Host.Run(5f, 0.25f);
        Host.Disconnect(peer);
        Host.Run(30f, 0.25f);
        var lines = TestGame.Since(mark).Where(l => l.Contains("[Debug] ")).ToList();
        foreach (string text in new[] { "Player connected: Bjorn", "Player left: Bjorn", $"Owner change player {peer.m_uid} (gone) -> the server",
                     "Water lookup mask unknown -> ", "Ship Karve", "1 picked plant(s) now overdue", "Pickable_Mushroom at (648", "Station smelter:",
                     "Heartbeat:", "Tame watch: 1 tame(s) followed" })
            Assert.Contains(lines, l => l.Contains(text));
    }

    /// <summary>
    /// Over 200 s the plants check fails on every run. Exactly five failure lines are logged, and
    /// only the fifth says the check is switched off.
    /// </summary>
    [Fact]
    public void ADebugCheckThatKeepsFailingIsSwitchedOffAfterFive()
    {
        TestGame.Server();
        NetTime() = 5e11; // past DateTime's range, so ZNet.GetTime() throws in the plants check
        Settings.Detail.Value = LogDetail.Debug;
        int mark = TestGame.Mark;
        Host.Run(200f, 0.5f);
        var failures = TestGame.Since(mark).Where(l => l.Contains("Debug check \"plants\" failed")).ToList();
        Assert.Equal(5, failures.Count);
        Assert.Contains("failed (5/5). Switched off until the next restart.", failures[4]);
        Assert.DoesNotContain("Switched off", failures[3]);
    }

    [Fact]
    public void UnreadableHullIsLeftOutOfTheNavMeshOnlyWhenSuppressed()
    {
        const string warning = "RuntimeNavMeshBuilder: Source mesh default is skipped because it does not allow read access";
        TestGame.Local(false, TestGame.Site);
        Host.Build("Karve", TestGame.Site + new Vector3(6f, 0f, 0f));
        Host.Build("stone_wall_1x1", TestGame.Site + new Vector3(-6f, 0f, 0f));
        int mark = TestGame.Mark;
        Host.Run(5.5f, 0.1f);
        Assert.Contains(TestGame.Since(mark), l => l.Contains(warning));
        Settings.SuppressUnreadableNavMesh.Value = true;
        // Zeroing m_builtSources lets the later check show that sources were built again after the
        // change.
        Pathfinding.instance.m_navMesh.m_builtSources = 0;
        mark = TestGame.Mark;
        Host.Run(5.5f, 0.1f);
        Assert.DoesNotContain(TestGame.Since(mark), l => l.Contains(warning));
        Assert.True(Pathfinding.instance.m_navMesh.m_builtSources > 0);
    }
}
