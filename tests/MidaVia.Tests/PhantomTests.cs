/*
 * Exercises phantom pieces, which run listed creature spawners in zones that an observer keeps
 * loaded with nobody near. It also covers the other effects of such sites: items near an active
 * phantom or a station outlasting their hour, pieces built while only admins may build staying
 * blocked, the hammer hiding the pieces from non-admins, and Eitr radiation pausing with no player
 * near. Each test sets up a server or a local client through TestGame and Host, builds or places
 * pieces and advances time with Host.Run. It then checks ZDO flags such as QCL_active and
 * QCL_phantom, live objects and log lines, and changes Settings values to show each behaviour
 * switching off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;

namespace MidaVia.Tests;

public class PhantomTests
{
    /// <summary>Where a player goes to be near nothing of the site.</summary>
    private static readonly Vector3 Far = new(-2000f, 31f, -2000f);

    /// <summary>
    /// The hover text of the PhantomSpawner shows Active or Dormant together with the reason.
    /// </summary>
    private static string PhantomHover(ZDO zdo) => Host.InstanceOf(zdo).GetComponent<PhantomSpawner>().GetHoverText();
    /// <summary>
    /// An item counts as gone once ZDOMan no longer holds a ZDO with its id.
    /// </summary>
    private static bool Gone(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid) == null;
    /// <summary>
    /// Utils.GetPrefabName strips the clone suffix from the object's name, so live creatures are
    /// matched by their prefab name.
    /// </summary>
    private static Character[] Live(string prefab) => Host.Live<Character>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab).ToArray();

    /// <summary>
    /// At first only the spawners' zone observer is on, so the imp spawner is loaded and
    /// server-owned yet idle, because the phantom's own zone isn't loaded. Once the phantom's zone
    /// is on too, the phantom turns active and the imp spawner makes a Surtling marked QCL_phantom
    /// and owned by the server. The skeleton spawner, not on the list, and the greydwarf nest stay
    /// idle.
    /// </summary>
    [Fact]
    public void PhantomRunsListedSpawnersWhileAnObserverLoadsItsZone()
    {
        TestGame.Server();
        ZNetPeer astrid = Host.Connect("Astrid", TestGame.Site);
        // The spawners stand in zone 11,10, the phantom just across the border in zone 10,10; each zone has its own observer.
        ZDO spawnersZone = TestGame.Built(astrid, 7, ObserverPiece.SingleName, new Vector3(700f, 31f, 640f));
        ZDO phantomsZone = TestGame.Built(astrid, 7, ObserverPiece.SingleName, new Vector3(650f, 31f, 640f));
        ZDO phantom = TestGame.Built(astrid, 7, PhantomPiece.PrefabName, new Vector3(665f, 31f, 640f));
        ZDO imps = Host.Place("Spawner_imp_respawn", new Vector3(680f, 31f, 640f), 0);
        ZDO skeletons = Host.Place("Spawner_Skeleton_respawn_30", new Vector3(680f, 31f, 630f), 0);
        Host.Place("Spawner_GreydwarfNest", new Vector3(680f, 31f, 650f), 0);
        TestGame.Switch(astrid, 7, spawnersZone);
        // Moving her reference point far away leaves only the observers keeping zones loaded.
        astrid.m_refPos = Far;
        Host.Run(10f, 0.5f);
        // Dormant while its own zone isn't loaded: the spawner, loaded and the server's, waits.
        Assert.Equal(ZDOMan.GetSessionID(), imps.GetOwner());
        Assert.NotNull(Host.InstanceOf(imps));
        Assert.False(phantom.GetBool("QCL_active"));
        Assert.Empty(Live("Surtling"));

        TestGame.Switch(astrid, 7, phantomsZone);
        Host.Run(10f, 0.5f);
        Assert.True(phantom.GetBool("QCL_active"));
        Assert.Contains("Active</color>", PhantomHover(phantom));
        // The server owns the phantom and the observer and takes their flags from nobody else.
        Host.Deliver(astrid, phantom.m_uid, "QCL_SetBool", "QCL_active", false);
        Host.Deliver(astrid, spawnersZone.m_uid, "QCL_SetBool", "QCL_active", false);
        Assert.True(phantom.GetBool("QCL_active") && spawnersZone.GetBool("QCL_active"));
        // The spawner keeps the id of what it spawned under s_spawnId, which leads to the
        // Surtling's ZDO.
        ZDO surtling = ZDOMan.instance.GetZDO(imps.GetZDOID(ZDOVars.s_spawnId));
        Assert.NotNull(surtling);
        Assert.True(surtling.GetBool("QCL_phantom"));
        Assert.Equal(ZDOMan.GetSessionID(), surtling.GetOwner());
        Assert.NotNull(Host.InstanceOf(surtling));
        // A spawner not on the list, and spawner areas while they're off, stay idle.
        Assert.True(skeletons.GetZDOID(ZDOVars.s_spawnId).IsNone());
        Assert.Empty(Live("Skeleton"));
        Assert.Empty(Live("Greydwarf"));

        // With PhantomSpawnAreas on, the nest spawns one Greydwarf, also marked QCL_phantom. After
        // the phantom's zone is switched off the phantom goes dormant, and thirty more seconds add
        // no second one.
        Settings.PhantomSpawnAreas.Value = true;
        Host.Run(12f, 0.5f);
        Character greydwarf = Assert.Single(Live("Greydwarf"));
        Assert.True(greydwarf.GetComponent<ZNetView>().GetZDO().GetBool("QCL_phantom"));

        TestGame.Switch(astrid, 7, phantomsZone);
        Assert.False(phantom.GetBool("QCL_active"));
        Assert.Contains("Dormant</color>: no active chunk observer", PhantomHover(phantom));
        Host.Run(30f, 0.5f);
        Assert.Single(Live("Greydwarf"));
    }

    /// <summary>
    /// Three pieces of Wood lie 3 m from the phantom, 3 m from the smelter and 56 m from the
    /// smelter, with no player connected. After 3700 s, just over an hour, only the far one is
    /// gone; with DespawnProtection off the other two go within 65 more seconds.
    /// </summary>
    [Fact]
    public void ItemsNearAnActivePhantomOrAStationOutliveTheirHourOnTheServer()
    {
        TestGame.Server();
        ZNetPeer astrid = Host.Connect("Astrid", TestGame.Site);
        ZDO observer = TestGame.Built(astrid, 7, ObserverPiece.SingleName, TestGame.Site);
        TestGame.Built(astrid, 7, PhantomPiece.PrefabName, new Vector3(612f, 31f, 612f));
        Host.Place("smelter", new Vector3(668f, 31f, 612f), 0);
        TestGame.Switch(astrid, 7, observer);
        Host.Disconnect(astrid);
        ZDO byPhantom = Host.Place("Wood", new Vector3(615f, 31f, 615f), 0);
        ZDO byStation = Host.Place("Wood", new Vector3(665f, 31f, 615f), 0);
        ZDO elsewhere = Host.Place("Wood", new Vector3(668f, 31f, 668f), 0);
        Host.Run(3700f, 2f);
        Assert.False(Gone(byPhantom));
        Assert.False(Gone(byStation));
        Assert.True(Gone(elsewhere));

        Settings.DespawnProtection.Value = false;
        Host.Run(65f, 2f);
        Assert.True(Gone(byPhantom));
        Assert.True(Gone(byStation));
    }

    /// <summary>
    /// The client places the pieces as the server would own and flag them. The smelter at x 590
    /// lies in zone 9, from 544 to 608, which no observer loads, so the wood 3 m from it is removed
    /// like the far wood, while the wood near the phantom or the zone-10 smelter survives.
    /// </summary>
    [Fact]
    public void ItemsNearAnActivePhantomOrAStationOutliveTheirHourOnAClient()
    {
        TestGame.Server();
        Host.StartClient("Astrid", TestGame.Site, false);
        // The server peer's uid and this client's session id serve as owners of the ZDOs placed
        // below.
        long server = ZNet.instance.GetServerPeer().m_uid, mine = ZDOMan.GetSessionID();
        // As the server has them: it runs the loaded zone's pieces and has switched the observer and the phantom on.
        Host.Place(ObserverPiece.SingleName, TestGame.Site, server).Set("QCL_active", true);
        Host.Place(PhantomPiece.PrefabName, new Vector3(612f, 31f, 612f), server).Set("QCL_active", true);
        Host.Place("smelter", new Vector3(668f, 31f, 612f), server);
        Host.Place("smelter", new Vector3(590f, 31f, 612f), server); // in zone 9,10, which no observer loads
        // Items this client dropped, all more than 25 m from its player.
        ZDO byPhantom = Host.Place("Wood", new Vector3(615f, 31f, 615f), mine);
        ZDO byStation = Host.Place("Wood", new Vector3(665f, 31f, 615f), mine);
        ZDO elsewhere = Host.Place("Wood", new Vector3(668f, 31f, 668f), mine);
        ZDO byStationOutside = Host.Place("Wood", new Vector3(593f, 31f, 615f), mine);
        Host.Run(3700f, 2f);
        Assert.False(Gone(byPhantom));
        Assert.False(Gone(byStation));
        Assert.True(Gone(elsewhere));
        Assert.True(Gone(byStationOutside));
    }

    [Fact]
    public void OnlyAdminsFindThePiecesOnTheHammerWhileOnlyAdminsMayBuildThem()
    {
        TestGame.Local(false, TestGame.Site);
        PieceTable hammer = PieceManager.Instance.GetPieceTable("_HammerPieceTable");
        string[] pieces = { ObserverPiece.SingleName, ObserverPiece.ClusterName, PhantomPiece.PrefabName };
        // UpdateAvailable is called before each read so the list follows the current
        // AdminOnlyBuilding value and admin state.
        List<string> Menu()
        {
            hammer.UpdateAvailable();
            return hammer.m_availablePieces.Select(p => p.name).ToList();
        }

        // A non-admin sees the three pieces until AdminOnlyBuilding is on; the workbench stays
        // either way. Turning it off brings them back, and an admin sees them even while it is on.
        Assert.Subset(Menu().ToHashSet(), pieces.ToHashSet());
        Settings.AdminOnlyBuilding.Value = true;
        Assert.Empty(Menu().Intersect(pieces));
        Assert.Contains("piece_workbench", Menu());
        Settings.AdminOnlyBuilding.Value = false;
        Assert.Subset(Menu().ToHashSet(), pieces.ToHashSet());
        Settings.AdminOnlyBuilding.Value = true;
        Host.SetAdmin(true);
        Assert.Subset(Menu().ToHashSet(), pieces.ToHashSet());
    }

    /// <summary>
    /// Odin is an admin through the list entry. Astrid's observer and phantom built before
    /// AdminOnlyBuilding work normally, and those built after it stay off or dormant with the
    /// reason in their hover text. Odin's phantom, built under the setting, is active like the
    /// earlier one.
    /// </summary>
    [Fact]
    public void WhatANonAdminBuildsWhileOnlyAdminsMayStaysBlocked()
    {
        TestGame.Server();
        ZNet.instance.m_adminList.Add("Odin-host");
        ZNetPeer astrid = Host.Connect("Astrid", TestGame.Site), odin = Host.Connect("Odin", TestGame.Site);
        ZDO earlierObserver = TestGame.Built(astrid, 7, ObserverPiece.SingleName, TestGame.Site);
        ZDO earlierPhantom = TestGame.Built(astrid, 7, PhantomPiece.PrefabName, TestGame.Site + new Vector3(10f, 0f, 0f));
        Settings.AdminOnlyBuilding.Value = true;
        ZDO observer = TestGame.Built(astrid, 7, ObserverPiece.SingleName, TestGame.Site + new Vector3(-10f, 0f, 0f));
        ZDO phantom = TestGame.Built(astrid, 7, PhantomPiece.PrefabName, TestGame.Site + new Vector3(0f, 0f, 10f));
        ZDO odinsPhantom = TestGame.Built(odin, 8, PhantomPiece.PrefabName, TestGame.Site + new Vector3(0f, 0f, -10f));

        TestGame.Switch(astrid, 7, observer);
        Assert.Equal("It was built while only admins could build these, so it stays off.", TestGame.LastTold(astrid));
        TestGame.Switch(astrid, 7, earlierObserver);
        Assert.StartsWith("Observer on", TestGame.LastTold(astrid));
        astrid.m_refPos = odin.m_refPos = Far;
        Host.Run(6f, 0.5f);

        Assert.False(observer.GetBool("QCL_active"));
        Assert.Contains("Off</color>: built while only admins could build these", Host.InstanceOf(observer).GetComponent<ChunkObserver>().GetHoverText());
        Assert.False(phantom.GetBool("QCL_active"));
        Assert.Contains("Dormant</color>: built while only admins could build these", PhantomHover(phantom));
        Assert.True(earlierPhantom.GetBool("QCL_active"));
        Assert.True(odinsPhantom.GetBool("QCL_active"));
    }

    /// <summary>
    /// Nobody is connected, the refinery has fuel and a queue, and Eitr lies nearby, yet after 45 s
    /// there are no projectiles and the summary reports a positive held-back count. Bjorn
    /// connecting brings bolts back, his leaving stops them again, and with PauseRadiation off they
    /// fly with nobody near.
    /// </summary>
    [Fact]
    public void EitrRadiationPausesInALoadedZoneWithNobodyNear()
    {
        TestGame.Server();
        ZNetPeer astrid = Host.Connect("Astrid", TestGame.Site);
        ZDO observer = TestGame.Built(astrid, 7, ObserverPiece.SingleName, TestGame.Site);
        TestGame.Switch(astrid, 7, observer);
        Host.Disconnect(astrid);
        ZDO refinery = Host.Place("eitrrefinery", TestGame.Site + new Vector3(5f, 0f, 0f), 0);
        refinery.Set(ZDOVars.s_fuel, 5f);
        refinery.Set(ZDOVars.s_queued, 3);
        Host.Place("Eitr", TestGame.Site + new Vector3(-5f, 0f, 0f), 0);
        int mark = TestGame.Mark;
        Host.Run(45f, 0.5f);
        Assert.Empty(Host.Live<Projectile>());
        string summary = TestGame.Since(mark).Single(l => l.Contains("Summary: "));
        // The count is taken from the end of the summary line, and the summary is passed as the
        // message so a failure shows it.
        Match held = Regex.Match(summary, @"; (\d+) Eitr radiation bolt\(s\) held back\.$");
        Assert.True(held.Success, summary);
        Assert.True(int.Parse(held.Groups[1].Value) > 0, summary);

        ZNetPeer bjorn = Host.Connect("Bjorn", TestGame.Site);
        Host.Run(10f, 0.5f);
        Assert.NotEmpty(Host.Live<Projectile>());
        Host.Disconnect(bjorn);
        Host.Run(65f, 0.5f);
        Assert.Empty(Host.Live<Projectile>());

        Settings.PauseRadiation.Value = false;
        Host.Run(10f, 0.5f);
        Assert.NotEmpty(Host.Live<Projectile>());
    }
}
