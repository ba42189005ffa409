/*
 * Exercises chunk observers: who may switch one on or off, the zone limits per player and in
 * total, expiry after a set number of hours, admin map pins and the zone grid shown on alternate
 * use. Server tests start with TestGame.Server and connect peers through Host. They build pieces
 * with TestGame.Built, switch them with TestGame.Switch and advance time with Host.Run, then ask
 * ZoneSystem which zones are loaded. Replies to a peer are read with TestGame.LastTold, and log
 * lines by taking TestGame.Mark first and passing it to TestGame.Since. Client tests make a local
 * player with TestGame.Local and call the observer's Interact and GetHoverText directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using StandIn;
using UnityEngine;
using Xunit;

namespace MidaVia.Tests;

public class ObserverTests
{
    /// <summary>Where the peers stand: far from every site, so only observers keep a site's zones loaded.</summary>
    private static readonly Vector3 Far = new(-3200f, 31f, -3200f);

    /// <summary>
    /// Gives the centre of zone (x, z), with zones 64 m apart; Zone(10, 10) is (640, 31, 640), the
    /// spot the log lines below report as (640, 640).
    /// </summary>
    private static Vector3 Zone(int x, int z) => new(x * 64f, 31f, z * 64f);

    /// <summary>
    /// The indices are narrowed to short to build the Vector2s key that ZoneSystem looks zones up
    /// by.
    /// </summary>
    private static bool Loaded(int x, int z) => ZoneSystem.instance.IsZoneLoaded(new Vector2s((short)x, (short)z));

    /// <summary>
    /// Connects a peer far from every site and puts its name with "-host" on the server's admin
    /// list, which is what lets Sigrid below switch pieces she didn't build and pass the limits.
    /// </summary>
    private static ZNetPeer Admin(string name)
    {
        ZNetPeer peer = Host.Connect(name, Far);
        ZNet.instance.m_adminList.Add(name + "-host");
        return peer;
    }

    /// <summary>
    /// Finds the ChunkObserver component on the live object of a built piece's ZDO, for tests that
    /// call Interact or GetHoverText on it.
    /// </summary>
    private static ChunkObserver Observer(ZDO zdo) => Host.InstanceOf(zdo).GetComponent<ChunkObserver>();

    /// <summary>
    /// Ulf, neither builder nor admin, is refused with a message and a log line. Bjorn's single
    /// observer then loads only zone 10,10, and his cluster loads the 3x3 block from 19 to 21 on
    /// both axes, so zone 22,20 just outside stays unloaded. When the admin Sigrid switches the
    /// single off, its zone unloads while the cluster's zone stays.
    /// </summary>
    [Fact]
    public void OnlyTheBuilderOrAnAdminSwitchesItAndItsZonesJoinAndLeaveTheLoadedSet()
    {
        TestGame.Server();
        ZNetPeer bjorn = Host.Connect("Bjorn", Far), ulf = Host.Connect("Ulf", Far), sigrid = Admin("Sigrid");
        ZDO single = TestGame.Built(bjorn, 7, ObserverPiece.SingleName, Zone(10, 10));
        ZDO cluster = TestGame.Built(bjorn, 7, ObserverPiece.ClusterName, Zone(20, 20));

        int mark = TestGame.Mark;
        TestGame.Switch(ulf, 8, single);
        Assert.Equal("Only Bjorn or an admin can switch it.", TestGame.LastTold(ulf));
        Assert.Contains(TestGame.Since(mark), l => l.EndsWith("Refused Ulf switching the 1x1 observer at (640, 640) built by Bjorn: Only Bjorn or an admin can switch it."));

        // Both switches are by the builder, so the rule lets them through; only the cluster's
        // reply is checked, and a cluster reports 9 zones.
        TestGame.Switch(bjorn, 7, single);
        TestGame.Switch(bjorn, 7, cluster);
        Assert.Equal("Observer on: it keeps 9 zone(s) loaded.", TestGame.LastTold(bjorn));
        // The flag goes to the owner, Bjorn's client.
        Assert.Contains(Host.SentTo(bjorn), c => c.Method == "QCL_SetBool" && c.TargetZDO == single.m_uid && (string)c.Args[0] == "QCL_active" && (bool)c.Args[1]);
        // Three seconds of ticks at 0.1 s give the loaded set time to follow the switches before
        // any zone is checked.
        Host.Run(3f, 0.1f);
        Assert.True(Loaded(10, 10));
        for (int x = 19; x <= 21; x++)
            for (int z = 19; z <= 21; z++)
                Assert.True(Loaded(x, z), $"zone {x},{z}");
        Assert.False(Loaded(22, 20));

        TestGame.Switch(sigrid, 9, single);
        Assert.Equal("Observer off.", TestGame.LastTold(sigrid));
        Host.Run(6f, 0.1f);
        Assert.False(Loaded(10, 10));
        Assert.True(Loaded(20, 20));

        // With the rule off, anyone may switch it.
        Settings.BuilderOrAdminSwitches.Value = false;
        // The same call that was refused at the top now succeeds with BuilderOrAdminSwitches off
        // and reports the single's one zone.
        TestGame.Switch(ulf, 8, single);
        Assert.Equal("Observer on: it keeps 1 zone(s) loaded.", TestGame.LastTold(ulf));
    }

    [Fact]
    public void LimitsPerPlayerAndInTotalHoldExceptForAdminsAndBlockedPiecesStayOff()
    {
        TestGame.Server();
        // With 9 per player and 10 in all: Bjorn's cluster brings his count to 9, so his single
        // would make 10 and fails the per-player rule. Ulf's first single brings the total to 10,
        // so his second would make 11 and fails the total rule.
        Settings.ZonesPerPlayer.Value = 9;
        Settings.ZonesInTotal.Value = 10;
        ZNetPeer bjorn = Host.Connect("Bjorn", Far), ulf = Host.Connect("Ulf", Far), sigrid = Admin("Sigrid");
        ZDO sigridsCluster = TestGame.Built(sigrid, 3, ObserverPiece.ClusterName, Zone(30, 10));
        ZDO cluster = TestGame.Built(bjorn, 7, ObserverPiece.ClusterName, Zone(10, 10));
        ZDO bjorns = TestGame.Built(bjorn, 7, ObserverPiece.SingleName, Zone(14, 10));
        ZDO[] ulfs = Enumerable.Range(0, 3).Select(i => TestGame.Built(ulf, 8, ObserverPiece.SingleName, Zone(16 + i, 10))).ToArray();

        // An admin's own observer doesn't count, so Bjorn's cluster still fits the total of 10.
        TestGame.Switch(sigrid, 3, sigridsCluster);
        TestGame.Switch(bjorn, 7, cluster);
        Assert.Equal("Observer on: it keeps 9 zone(s) loaded.", TestGame.LastTold(bjorn));
        TestGame.Switch(bjorn, 7, bjorns);
        Assert.Equal("Its builder's observers may load 9 zone(s) at most; this one would take them past that.", TestGame.LastTold(bjorn));
        TestGame.Switch(ulf, 8, ulfs[0]);
        TestGame.Switch(ulf, 8, ulfs[1]);
        Assert.Equal("All observers together may load 10 zone(s) at most; this one would take them past that.", TestGame.LastTold(ulf));

        // Admins ignore the limits...
        TestGame.Switch(sigrid, 3, ulfs[1]);
        Assert.Equal("Observer on: it keeps 1 zone(s) loaded.", TestGame.LastTold(sigrid));
        // ...until that's off, when their own observers count again as well.
        Settings.AdminsIgnoreLimits.Value = false;
        // With AdminsIgnoreLimits off, Sigrid's own cluster counts as well, so the counted total
        // is already past 10 and ulfs[2] is refused even for an admin.
        TestGame.Switch(sigrid, 3, ulfs[2]);
        Assert.Equal("All observers together may load 10 zone(s) at most; this one would take them past that.", TestGame.LastTold(sigrid));
        // Switching off is always allowed.
        TestGame.Switch(bjorn, 7, cluster);
        Assert.Equal("Observer off.", TestGame.LastTold(bjorn));

        // A piece built while AdminOnlyBuilding is on gets QCL_blocked, sent to its builder's
        // client as owner, and even an admin can't switch it on. So zone 24,10 stays unloaded
        // while zone 17,10, held by the ulfs[1] that Sigrid switched on, is loaded.
        Settings.AdminOnlyBuilding.Value = true;
        ZDO blocked = TestGame.Built(ulf, 8, ObserverPiece.SingleName, Zone(24, 10));
        Assert.Contains(Host.SentTo(ulf), c => c.Method == "QCL_SetBool" && c.TargetZDO == blocked.m_uid && (string)c.Args[0] == "QCL_blocked" && (bool)c.Args[1]);
        TestGame.Switch(sigrid, 3, blocked);
        Assert.Equal("It was built while only admins could build these, so it stays off.", TestGame.LastTold(sigrid));
        Host.Run(2f, 0.1f);
        Assert.False(Loaded(24, 10));
        Assert.True(Loaded(17, 10));
    }

    /// <summary>
    /// A local non-admin player builds a cluster and uses it twice. Each Interact returns true,
    /// posts the server's answer to MessageHud and flips the hover text between Off and On with the
    /// zone count. The check for "$" makes sure no localization token is left unreplaced in the
    /// hover text.
    /// </summary>
    [Fact]
    public void UsingItAsksTheServerShowsTheAnswerAndTheHoverTextShowsTheState()
    {
        Player astrid = TestGame.Local(false, TestGame.Site);
        ZDO zdo = Host.Build(ObserverPiece.ClusterName, TestGame.Site + new Vector3(4f, 0f, 0f));
        // The short run lets the built piece get its live object before Observer looks up the
        // component.
        Host.Run(0.2f);
        ChunkObserver observer = Observer(zdo);
        Assert.Contains("Off</color> (3x3)", observer.GetHoverText());
        Assert.Contains("Built by Astrid", observer.GetHoverText());

        Assert.True(observer.Interact(astrid, false, false));
        Assert.Equal("Observer on: it keeps 9 zone(s) loaded.", MessageHud.instance.m_messages.Last());
        Assert.Contains("On</color> (3x3): keeps 9 zone(s) loaded", observer.GetHoverText());
        Assert.DoesNotContain("$", observer.GetHoverText());

        Assert.True(observer.Interact(astrid, false, false));
        Assert.Equal("Observer off.", MessageHud.instance.m_messages.Last());
        Assert.Contains("Off</color> (3x3)", observer.GetHoverText());
    }

    [Fact]
    public void ExpiresAfterTheHoursSinceSwitchedOnAndChangingTheSettingRestartsTheCount()
    {
        TestGame.Server();
        ZNetPeer bjorn = Host.Connect("Bjorn", Far);
        ZDO first = TestGame.Built(bjorn, 7, ObserverPiece.SingleName, Zone(10, 10));
        ZDO second = TestGame.Built(bjorn, 7, ObserverPiece.SingleName, Zone(12, 10));
        // Switched on while the option is 0, it holds no count; set to 1 as in a .cfg read at the start
        // (no SettingChanged), its count starts at the next tick.
        TestGame.Switch(bjorn, 7, first);
        // A piece switched on while expiry is 0 gets no start time, so first only gets one from
        // the tick after the option becomes 1.
        Assert.Equal(0L, first.GetLong("QCL_onSince"));
        // Load is non-public, so it is reached by reflection and given the new value as its only
        // argument.
        typeof(ConfigEntry<int>).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Settings.ExpireAfterHours, [1]);
        TestGame.Switch(bjorn, 7, second);
        // Bjorn leaves; nobody owns the observers now, so the server sets their flags itself.
        Host.Disconnect(bjorn);
        Host.Run(1.5f, 0.1f);
        Assert.True(first.GetBool("QCL_active"));

        // Backdating first's start by 1.5 hours puts it past the one-hour limit, so the next ticks
        // switch it off and log why. second, counted from a tick after the option changed, is
        // still inside its hour, so zone 12,10 stays loaded while 10,10 drops.
        first.Set("QCL_onSince", DateTime.UtcNow.AddHours(-1.5).Ticks);
        int mark = TestGame.Mark;
        Host.Run(1.5f, 0.1f);
        Assert.False(first.GetBool("QCL_active"));
        Assert.True(second.GetBool("QCL_active"));
        Assert.Contains(TestGame.Since(mark), l => l.EndsWith("1x1 observer at (640, 640) built by Bjorn switched off: on for 1 hour(s) without a refresh."));
        Host.Run(5f, 0.1f);
        Assert.False(Loaded(10, 10));
        Assert.True(Loaded(12, 10));

        // second is backdated 2.5 hours, past the new limit of 2, yet stays on, because setting
        // Value raises SettingChanged and that restarts the count.
        second.Set("QCL_onSince", DateTime.UtcNow.AddHours(-2.5).Ticks);
        Settings.ExpireAfterHours.Value = 2;
        Host.Run(1.5f, 0.1f);
        Assert.True(second.GetBool("QCL_active"));
    }

    /// <summary>
    /// With ShowOnMap on, an admin's map has one pin per observer at its position, with the
    /// disabled icon until Interact switches it on, and a new cluster adds a second pin. Ulf, not
    /// an admin, is refused the map and logged, and a later switch sends him no QCL_MapList while
    /// Astrid's pin goes back to disabled.
    /// </summary>
    [Fact]
    public void AnAdminSeesAPinPerObserverKeptCurrentAndANonAdminIsRefusedTheMap()
    {
        Player astrid = TestGame.Local(true, TestGame.Site);
        ZDO first = Host.Build(ObserverPiece.SingleName, TestGame.Site + new Vector3(4f, 0f, 0f));
        Host.Run(0.2f);
        Settings.ShowOnMap.Value = true;
        Host.Run(0.2f);
        Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
        Assert.Equal(first.GetPosition(), pin.m_pos);
        Assert.Same(ObserverPiece.IconDisabled, pin.m_icon);

        Observer(first).Interact(astrid, false, false);
        Assert.Same(ObserverPiece.IconActive, Assert.Single(Minimap.instance.m_pins).m_icon);
        ZDO second = Host.Build(ObserverPiece.ClusterName, TestGame.Site - new Vector3(6f, 0f, 0f));
        Host.Run(0.2f);
        Assert.Equal(2, Minimap.instance.m_pins.Count);
        Assert.Same(ObserverPiece.IconDisabled, Minimap.instance.m_pins.Single(p => p.m_pos == second.GetPosition()).m_icon);

        ZNetPeer ulf = Host.Connect("Ulf", TestGame.Site);
        int mark = TestGame.Mark;
        Host.Deliver(ulf, "QCL_MapRequest");
        Assert.Contains(TestGame.Since(mark), l => l.EndsWith("Refused Ulf the observer map: not an admin."));
        Observer(first).Interact(astrid, false, false);
        Assert.Same(ObserverPiece.IconDisabled, Minimap.instance.m_pins.Single(p => p.m_pos == first.GetPosition()).m_icon);
        Assert.DoesNotContain(Host.SentTo(ulf), c => c.Method == "QCL_MapList");
    }

    /// <summary>
    /// Alternate use draws a grid for the observer's own zone 10,10 under a MidaVia_ZoneGrid parent
    /// and, from the server's reply, draws zone 12,10 in yellow because the east observer loads it.
    /// The grid lasts two minutes: it is still there after 119 s and gone after 120.5 s.
    /// </summary>
    [Fact]
    public void TheZoneGridShowsForTwoMinutesWithNearbyLoadedZonesInYellow()
    {
        Player astrid = TestGame.Local(false, TestGame.Site);
        ZDO here = Host.Build(ObserverPiece.SingleName, TestGame.Site);
        ZDO east = Host.Build(ObserverPiece.SingleName, Zone(12, 10));
        Host.Run(0.2f);
        Observer(east).Interact(astrid, false, false);

        Assert.True(Observer(here).Interact(astrid, false, alt: true));
        List<LineRenderer> lines = GridLines();
        // Zone 10,10: its four edges and four corner posts.
        Assert.Equal(8, lines.Count(l => l.startColor.g > 0.99f));
        // Zone 12,10, loaded by the other observer, from the server's reply.
        List<LineRenderer> yellow = lines.Where(l => Mathf.Abs(l.startColor.g - 0.85f) < 0.01f && Mathf.Abs(l.startColor.b - 0.1f) < 0.01f).ToList();
        Assert.NotEmpty(yellow);
        // Every yellow point must lie within zone 12's span on x, 768 ± 32, that is 736 to 800.
        Assert.All(yellow.SelectMany(l => l.m_positions), p => Assert.InRange(p.x, 12 * 64 - 32, 12 * 64 + 32));

        Host.Run(119f, 0.5f);
        Assert.NotEmpty(GridLines());
        Host.Run(1.5f, 0.5f);
        Assert.Empty(GridLines());
    }

    /// <summary>
    /// Only line renderers whose parent is named MidaVia_ZoneGrid count, so lines drawn by anything
    /// else are left out.
    /// </summary>
    private static List<LineRenderer> GridLines() =>
        Host.Live<LineRenderer>().Where(l => l.transform.parent != null && l.transform.parent.gameObject.name == "MidaVia_ZoneGrid").ToList();
}
