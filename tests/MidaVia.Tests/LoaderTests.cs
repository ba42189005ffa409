/*
 * Tests a server-side loader that keeps the zones around a switched-on observer piece loaded after
 * the building player disconnects. Each test starts a fresh server with TestGame.Server, leaves an
 * observer running through LeftOn, places world objects with Place, and advances simulated time
 * with Host.Run or Host.Frame. Assertions then check zone loading, object instances and owners,
 * log lines, the world clock, and RPC traffic. Settings values are changed mid-test, after the
 * server has been started.
 */
using System.Linq;
using MidaVia.Core;
using StandIn;
using SteadyFrame.SceneStreaming;
using UnityEngine;
using Xunit;

namespace MidaVia.Tests;

public class LoaderTests
{
    /// <summary>
    /// Builder id passed to both TestGame.Built and TestGame.Switch, so the same builder places the
    /// observer and later toggles it.
    /// </summary>
    private const long Builder = 7001;
    private static readonly Vector3 Far = new(0f, 31f, 0f), Away = new(1920f, 31f, 1920f);

    /// <summary>Ragnhild builds an observer, switches it on and leaves; the zones only she kept are gone 5 s later.</summary>
    private static ZDO LeftOn(string prefab, Vector3 at)
    {
        // The peer connects at the observer's own position, so the zone is loaded while the
        // observer is built and switched.
        ZNetPeer peer = Host.Connect("Ragnhild", at);
        ZDO observer = TestGame.Built(peer, Builder, prefab, at);
        TestGame.Switch(peer, Builder, observer);
        // One simulated second runs between the switch and the disconnect.
        Host.Run(1f, 0.1f);
        Host.Disconnect(peer);
        Host.Run(5f, 0.1f);
        // The ZDO is returned so a test can switch the same observer again later, as the first
        // test does to turn it off.
        return observer;
    }

    /// <summary>
    /// An owner of 0 leaves the object unowned; the tests assert 0L for objects the server has
    /// released.
    /// </summary>
    private static ZDO Place(string prefab, Vector3 at, long owner = 0) => Host.Place(prefab, at, owner);

    [Fact]
    public void KeepsAnObserversZoneLoadedRunsItsObjectsSumsThemUpAndLetsGoWhenOff()
    {
        TestGame.Server();
        ZDO observer = LeftOn(ObserverPiece.SingleName, TestGame.Site);
        ZDO wall = Place("stone_wall_1x1", TestGame.Site + new Vector3(5f, 0f, 5f));
        int mark = TestGame.Mark;
        Vector2s zone = ZoneSystem.GetZone(TestGame.Site);
        // Fifty 0.1 s frames cover 5 s of simulated time, and the zone is checked after every
        // frame.
        for (int i = 0; i < 50; i++, Host.Frame(0.1f)) Assert.True(ZoneSystem.instance.IsZoneLoaded(zone)); // past the 4 s TTL, never dropped
        GameObject instance = Host.InstanceOf(wall);
        Assert.NotNull(instance);
        Assert.True(wall.IsOwner());
        Host.Run(25f, 0.5f);
        Assert.Same(instance, Host.InstanceOf(wall)); // RemoveObjects ran every frame with nobody near
        // The summary line must appear exactly once between the mark and the end of the 25 s run.
        Assert.Single(TestGame.Since(mark), l => l.Contains("Summary: 1 zone(s) loaded by 1 observer(s); 2 objects, owners: 2 the server; 2 running on the server;"));

        // Switching the same observer a second time, from a newly connected peer, turns it off;
        // the zone and the wall instance must be gone 5 s later.
        TestGame.Switch(Host.Connect("Ragnhild", Far), Builder, observer);
        Host.Run(5f, 0.1f);
        Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
        Assert.Null(Host.InstanceOf(wall));
    }

    [Fact]
    public void ReportsTakeBacksMoveOutsAndUnknownPrefabsWhichItNeverCreates()
    {
        TestGame.Server();
        Settings.Detail.Value = LogDetail.Debug;
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        ZNetPeer far = Host.Connect("Bjorn", Far);
        // The chest starts owned by the distant peer; after 3 s the server must own it, which
        // produces the take-over log line.
        ZDO held = Place("piece_chest_wood", TestGame.Site + new Vector3(3f, 0f, 0f), far.m_uid);
        ZDO wood = Place("Wood", TestGame.Site + new Vector3(-3f, 0f, 0f));
        ZDO unknown = Place("NoSuchThing", TestGame.Site + new Vector3(0f, 0f, 6f));
        int mark = TestGame.Mark;
        Host.Run(3f, 0.1f);
        Assert.True(held.IsOwner());
        // Moving the wood 64 units out of the observer's zone produces the left-the-loaded-zones
        // line at the next pass.
        wood.SetPosition(TestGame.Site + new Vector3(0f, 0f, 64f));
        ZNetPeer near = Host.Connect("Sigrid", TestGame.Site);
        ZDO hers = Place("piece_chest_wood", TestGame.Site + new Vector3(-3f, 0f, 3f), near.m_uid);
        Host.Run(4f, 0.1f);
        // A chest owned by a peer standing on the site keeps that owner, so only objects whose
        // owner moved away are taken over.
        Assert.Equal(near.m_uid, hers.GetOwner());

        var lines = TestGame.Since(mark);
        Assert.Contains(lines, l => l.Contains("Took over 1 object(s) players moved away from (1 Bjorn)."));
        Assert.Contains(lines, l => l.Contains("1 object(s) left the loaded zones (1 items)."));
        Assert.Single(lines, l => l.Contains($"Unknown prefab (hash {unknown.GetPrefab()})"));
        Assert.DoesNotContain(lines, l => l.Contains("missing prefab"));
        Assert.False(unknown.Created);
        Assert.Equal(0L, unknown.GetOwner());
    }

    [Fact]
    public void RunsTamesOnlyWithSimulateTamesAndReleasesWildCreaturesHeldFromAfar()
    {
        TestGame.Server();
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        ZDO tame = Place("Boar", TestGame.Site + new Vector3(4f, 0f, 4f));
        tame.Set(ZDOVars.s_tamed, true);
        ZDO wild = Place("Boar", TestGame.Site + new Vector3(-4f, 0f, -4f), Host.Connect("Bjorn", Far).m_uid);
        Host.Run(3f, 0.1f);
        // While SimulateTames is off, the tamed boar is neither instantiated nor owned.
        Assert.Null(Host.InstanceOf(tame));
        Assert.Equal(0L, tame.GetOwner());
        // The wild boar held by the distant peer is released to owner 0 rather than taken over.
        Assert.Equal(0L, wild.GetOwner());

        Settings.SimulateTames.Value = true;
        Host.Run(3f, 0.1f);
        Assert.NotNull(Host.InstanceOf(tame));
        Assert.True(tame.IsOwner());
        Assert.Null(Host.InstanceOf(wild));
        Assert.Equal(0L, wild.GetOwner());
    }

    [Fact]
    public void KeepsTheWorldClockRunningForTheEmptyServerWindowOnly()
    {
        TestGame.Server();
        Settings.EmptyServerMinutes.Value = 1;
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        // After Run(25) the clock should be 30 s past the disconnect (5 + 25). After a further
        // Run(60) it would be 90 s if it kept running, but the one-minute window caps it at 60 s.
        double left = ZNet.instance.GetTimeSeconds() - 5.0; // LeftOn ran 5 s after she left
        Host.Run(25f, 0.5f);
        Assert.InRange(ZNet.instance.GetTimeSeconds() - left, 29.5, 30.5);
        Host.Run(60f, 0.5f);
        Assert.InRange(ZNet.instance.GetTimeSeconds() - left, 59.5, 60.5);
        Assert.Contains(Host.Lines, l => l.Contains("Empty-server clock stopped (the window ended)"));

        // A second server start in the same test resets state; with a window of 0 minutes, the
        // clock stops as soon as the player leaves.
        TestGame.Server();
        Settings.EmptyServerMinutes.Value = 0;
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        double stopped = ZNet.instance.GetTimeSeconds();
        Host.Run(10f, 0.5f);
        Assert.Equal(stopped, ZNet.instance.GetTimeSeconds());
    }

    [Fact]
    public void WearAndStaticPhysicsRunOnlyInInteriorLoadedZones()
    {
        TestGame.Server();
        Vector3 lone = new(1280f, 31f, 1280f), interior = TestGame.Site + new Vector3(5f, 0f, 5f);
        LeftOn(ObserverPiece.ClusterName, TestGame.Site);
        LeftOn(ObserverPiece.SingleName, lone);
        Host.Connect("Sigrid", Away);
        long server = ZDOMan.GetSessionID();
        var sites = new[] { interior, TestGame.Site + new Vector3(64f, 0f, 0f), lone, Away + new Vector3(5f, 0f, 5f) };
        // Each site gets a wall and a stump, both owned by the server session, so only zone
        // position can explain any difference between them.
        var pieces = sites.Select(at => (Place("woodwall", at, server), Place("stubbe", at + Vector3.right, server))).ToList();
        Host.Run(5f, 0.1f);

        for (int i = 0; i < sites.Length; i++)
        {
            (ZDO wall, ZDO stump) = pieces[i];
            bool inside = i == 0;
            int checks = Host.InstanceOf(stump).GetComponent<StaticPhysics>().m_checks;
            float health = wall.GetFloat(ZDOVars.s_health, 100f);
            // Precedence makes this (inside == checks > 0) && (inside == health < 100f). Only site
            // 0 may show static-physics checks and lost wall health; every other site must show
            // zero checks and the default health of 100.
            Assert.True(inside == checks > 0 && inside == health < 100f, $"{sites[i]}: {checks} checks, health {health}");
        }
        // The interior point lies outside the active area, so the wear seen there comes from the
        // loaded-zone handling, not from player proximity.
        Assert.False(ZNetScene.instance.PointInsideActiveArea(interior));
    }

    [Fact]
    public void KeepsLoadedZonesObjectsOutOfSteadyFramesZoneUnload()
    {
        TestGame.Server();
        Assert.Contains(Host.Lines, l => l.Contains("SteadyFrame found"));
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        ZDO kept = Place("stone_wall_1x1", TestGame.Site + new Vector3(5f, 0f, 5f));
        Host.Connect("Sigrid", Away);
        ZDO outside = Place("stone_wall_1x1", Away + new Vector3(128f, 0f, 0f));
        Host.Run(2f, 0.1f);
        Assert.NotNull(Host.InstanceOf(kept));
        Assert.NotNull(Host.InstanceOf(outside));

        // The collect pass must remove the object near the connected player's position but skip
        // the one in the observer's loaded zone.
        ZoneUnload.Collect();
        Assert.Contains(outside, ZoneUnload.Removed);
        Assert.DoesNotContain(kept, ZoneUnload.Removed);
        // Removed is static, so it is cleared to leave it empty for other tests.
        ZoneUnload.Removed.Clear();
    }

    [Fact]
    public void BoatsAtAZoneEdgeFloatAndTheServerNeverHoldsTheSail()
    {
        TestGame.Server();
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        ZDO karve = Place("Karve", new Vector3(640f, 29.5f, 669f));
        karve.Set(ZDOVars.s_user, 4242L);
        Host.Run(3f, 0.1f);
        // The karve sits at z = 669, and the position at z = 673 is in an unloaded zone, so the
        // boat straddles a loaded-zone edge.
        Assert.False(ZoneSystem.instance.IsZoneLoaded(new Vector3(640f, 0f, 673f)));
        Ship ship = Host.InstanceOf(karve).GetComponent<Ship>();
        ship.m_speed = Ship.Speed.Full;
        Host.Run(1f, 0.1f);
        Assert.True(karve.IsOwner());
        Assert.True(ship.GetComponent<Rigidbody>().linearVelocity.y >= 0f);
        // Full speed set on the instance is back to Stop once the server owns the ship.
        Assert.Equal(Ship.Speed.Stop, ship.m_speed);
    }

    [Fact]
    public void APickOnAServerOwnedPickableIsHandedToThePicker()
    {
        TestGame.Server();
        LeftOn(ObserverPiece.SingleName, TestGame.Site);
        ZNetPeer sigrid = Host.Connect("Sigrid", TestGame.Site);
        ZDO mushroom = Place("Pickable_Mushroom", TestGame.Site + new Vector3(2f, 0f, 2f), ZDOMan.GetSessionID());
        Host.Run(1f, 0.1f);
        Host.Deliver(sigrid, mushroom.m_uid, "RPC_Pick", 0);
        // Ownership passes to the picker at once, but the picked flag is not set at delivery.
        Assert.Equal(sigrid.m_uid, mushroom.GetOwner());
        Assert.False(mushroom.GetBool(ZDOVars.s_picked));
        Host.Run(0.3f, 0.1f);
        Assert.DoesNotContain(Host.SentTo(sigrid), c => c.Method == "RPC_Pick");
        Host.Run(0.4f, 0.1f);
        // No pick is forwarded within 0.3 s, and exactly one is forwarded by 0.7 s, targeted at
        // the picker and the mushroom's ZDO.
        var pick = Assert.Single(Host.SentTo(sigrid), c => c.Method == "RPC_Pick");
        Assert.Equal((sigrid.m_uid, mushroom.m_uid), (pick.Target, pick.TargetZDO));
    }
}
