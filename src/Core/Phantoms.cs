using System.Collections.Generic;
using UnityEngine;

namespace MidaVia.Core
{
    // The server's view of the Phantom Spawners, found in the world's objects as the observers are: a
    // phantom is active while a switched-on observer loads its zone and it wasn't built blocked. Its
    // QCL_active flag is kept in step through its owner, so its hover text and clients follow.
    internal static class Phantoms
    {
        private static readonly List<Vector3> Active = new List<Vector3>();

        internal static bool AnyActive => Active.Count > 0;

        internal static bool AnyWithin(Vector3 point, float range)
        {
            foreach (Vector3 phantom in Active)
                if (Vector3.Distance(phantom, point) < range)
                    return true;
            return false;
        }

        // Called each second and whenever the loaded zones change.
        internal static void Refresh()
        {
            Active.Clear();
            if (ZDOMan.instance == null) return;
            foreach (ZDO zdo in GameAccess.ObjectsById(ZDOMan.instance).Values)
            {
                if (zdo.GetPrefab() != PhantomPiece.PrefabHash) continue;
                bool active = Observers.IsForced(zdo.GetSector()) && !Observers.Flag(zdo, Observers.BlockedKey);
                if (active) Active.Add(zdo.GetPosition());
                if (Observers.Flag(zdo, Observers.ActiveKey) != active)
                {
                    Observers.SetFlag(zdo, Observers.ActiveKey, active);
                    Log.Info($"Phantom Spawner at ({zdo.GetPosition().x:0}, {zdo.GetPosition().z:0}) {(active ? "active" : "dormant")}.");
                }
            }
        }

        internal static void Clear() => Active.Clear();
    }
}
