using System.Collections.Generic;
using Jotunn.Managers;

namespace MidaVia;

/// <summary>
/// The admin-only build lock: while Only admins can build observers and phantoms is on and the local player
/// isn't an admin, the mod's pieces are left out of the hammer (the game skips a disabled Piece in the build
/// menu). Pieces a non-admin still builds are blocked by the server (Observers, on QCL_Placed).
/// </summary>
internal static class BuildPermission
{
    private static readonly List<Piece> Pieces = new();

    internal static void Track(Piece piece)
    {
        Pieces.Add(piece);
        Apply();
    }

    /// <summary>The setting changes locally or when the server's value arrives; admin status comes from Jotunn.</summary>
    internal static void Hook()
    {
        Settings.AdminOnlyBuilding.SettingChanged += (_, _) => Apply();
        SynchronizationManager.OnAdminStatusChanged += Apply;
    }

    private static void Apply()
    {
        bool buildable = !Settings.AdminOnlyBuilding.Value || SynchronizationManager.Instance.PlayerIsAdmin;
        foreach (Piece piece in Pieces)
            if (piece != null)
                piece.m_enabled = buildable;
    }
}
