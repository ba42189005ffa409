using System.Collections.Generic;
using MidaVia.Core;
using UnityEngine;

namespace MidaVia;

/// <summary>
/// The Chunk Observer's component, the Phantom Spawner's sibling: takes the active, blocked and admin flags
/// from the server, remembers who placed it, shows its state on hover, asks the server to switch it and shows
/// the zone grid around it.
/// </summary>
internal sealed class ChunkObserver : MonoBehaviour, Hoverable, Interactable
{
    // Every loaded observer, registered in Awake / removed in OnDestroy.
    private static readonly List<ChunkObserver> Loaded = new();

    private ZNetView? _nview;
    private Piece? _piece;

    /// <summary>Whether a loaded observer that is on, and not blocked, keeps the zone loaded.</summary>
    internal static bool AnyOnCovering(Vector2s zone)
    {
        foreach (ChunkObserver observer in Loaded)
        {
            if (observer == null || observer._nview == null || !observer._nview.IsValid())
            {
                continue;
            }

            ZDO zdo = observer._nview.GetZDO();
            if (!zdo.GetBool(Observers.ActiveKey) || zdo.GetBool(Observers.BlockedKey))
            {
                continue;
            }

            Vector2s centre = ZoneSystem.GetZone(observer.transform.position);
            int radius = ObserverPiece.RadiusOf(zdo.GetPrefab());
            if (Mathf.Abs(zone.x - centre.x) <= radius && Mathf.Abs(zone.y - centre.y) <= radius)
            {
                return true;
            }
        }
        return false;
    }

    private void OnDestroy() => Loaded.Remove(this);

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        if (_nview == null || _nview.GetZDO() == null)
        {
            return;
        }

        _nview.Register<string, bool>("QCL_SetBool", RPC_SetBool);
        Loaded.Add(this);
    }

    /// <summary>Remembers the player who placed it (first owner only) and reports it to the server.</summary>
    private void Start()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || Player.m_localPlayer == null)
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        if (zdo.GetString("QCL_builder", "") == "" && _piece!.GetCreator() == Player.m_localPlayer.GetPlayerID())
        {
            zdo.Set("QCL_builder", Player.m_localPlayer.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC("QCL_Placed", zdo.m_uid);
        }
    }

    // The owner takes the three flags from the server only.
    private void RPC_SetBool(long sender, string key, bool value)
    {
        if (!_nview!.IsOwner() || key != Observers.ActiveKey && key != Observers.BlockedKey && key != Observers.AdminKey)
        {
            return;
        }

        ZNetPeer? serverPeer = ZNet.instance.GetServerPeer();
        if (ZNet.instance.IsServer() ? sender != ZDOMan.GetSessionID() : serverPeer == null || sender != serverPeer.m_uid)
        {
            return;
        }

        _nview.GetZDO().Set(key, value);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || _nview == null || !_nview.IsValid() || Player.m_localPlayer == null)
        {
            return false;
        }

        ZDO zdo = _nview.GetZDO();
        if (alt)
        {
            ZoneGrid.Show(ZoneSystem.GetZone(transform.position), ObserverPiece.RadiusOf(zdo.GetPrefab()));
        }
        else
        {
            // The server decides; its answer comes back as a message.
            ZRoutedRpc.instance.InvokeRoutedRPC("QCL_Switch", zdo.m_uid, Player.m_localPlayer.GetPlayerID());
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => _piece == null ? "" : Localization.instance.Localize(_piece.m_name);

    public string GetHoverText()
    {
        if (_nview == null || !_nview.IsValid())
        {
            return "";
        }

        ZDO zdo = _nview.GetZDO();
        string size = ObserverPiece.SizeLabel(zdo.GetPrefab());
        int zones = ObserverPiece.ZonesOf(zdo.GetPrefab());
        // Blocked is checked first, so a blocked observer shows as off even when its active flag is set.
        string status = zdo.GetBool(Observers.BlockedKey) ? "<color=#ff8080>Off</color>: built while only admins could build these"
            : zdo.GetBool(Observers.ActiveKey) ? $"<color=#80ff80>On</color> ({size}): keeps {zones} zone(s) loaded"
            : $"<color=#a0a0a0>Off</color> ({size})";
        string builder = zdo.GetString("QCL_builder", "");
        return Localization.instance.Localize(GetHoverName() + "\n" + status + (string.IsNullOrEmpty(builder) ? "" : "\nBuilt by " + builder)
            + "\n[<color=yellow><b>$KEY_Use</b></color>] Switch on/off\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Show the zone grid");
    }
}
