using System.Collections.Generic;
using UnityEngine;

namespace MidaVia.Core
{
    /// <summary>
    /// Sorts prefabs into kinds and decides which objects the server loads and takes over.
    /// </summary>
    internal static class ObjectKinds
    {
        private static readonly Dictionary<int, Kind> Cache = new Dictionary<int, Kind>();
        private static readonly Dictionary<int, bool> StaysPutCache = new Dictionary<int, bool>();

        internal static Kind Of(ZDO zdo)
        {
            return Of(zdo.GetPrefab());
        }

        // The kind is fixed per prefab, so the prefab lookup is paid once per kind rather than once
        // per object.
        internal static Kind Of(int prefabHash)
        {
            if (Cache.TryGetValue(prefabHash, out Kind cached))
            {
                return cached;
            }
            // Without a scene or a known prefab the object counts as UnknownPrefab.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            cached = go == null ? Kind.UnknownPrefab : Classify(go);
            // Results found while no scene exists are not cached, so a later call can classify the
            // prefab properly.
            if (ZNetScene.instance != null)
            {
                Cache[prefabHash] = cached;
            }
            return cached;
        }

        /// <summary>
        /// Order matters: a Player also has a Character, and a prefab with several components takes
        /// the first kind that matches.
        /// </summary>
        private static Kind Classify(GameObject prefab)
        {
            if (prefab.GetComponent<Player>() != null)
            {
                return Kind.Player;
            }
            if (prefab.GetComponent<Character>() != null)
            {
                return Kind.Creature;
            }
            if (prefab.GetComponent<Ship>() != null)
            {
                return Kind.Ship;
            }
            if (prefab.GetComponent<Container>() != null)
            {
                return Kind.Container;
            }
            if (prefab.GetComponent<Smelter>() != null || prefab.GetComponent<Fermenter>() != null ||
                prefab.GetComponent<Beehive>() != null || prefab.GetComponent<CookingStation>() != null ||
                prefab.GetComponent<SapCollector>() != null)
            {
                return Kind.Station;
            }
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                return Kind.Item;
            }
            if (prefab.GetComponent<Pickable>() != null || prefab.GetComponent<Plant>() != null)
            {
                return Kind.Plant;
            }
            if (prefab.GetComponent<Piece>() != null)
            {
                return Kind.Piece;
            }
            return Kind.Other;
        }

        // A persistent object whose prefab has no ZSyncTransform, so it does not move on its own.
        internal static bool StaysPut(ZDO zdo)
        {
            // Non-persistent objects are rejected before any lookup and never cached.
            if (!zdo.Persistent)
            {
                return false;
            }
            int prefabHash = zdo.GetPrefab();
            if (StaysPutCache.TryGetValue(prefabHash, out bool cached))
            {
                return cached;
            }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            // An unknown prefab returns false without caching, so it is looked up again once the
            // prefab is known.
            if (go == null)
            {
                return false;
            }
            cached = go.GetComponent<ZSyncTransform>() == null;
            StaysPutCache[prefabHash] = cached;
            return cached;
        }

        internal static bool IsTame(ZDO zdo)
        {
            return zdo.GetBool(ZDOVars.s_tamed, false);
        }

        // The category an object is counted under; creatures are split into tames and the rest.
        internal static string Category(ZDO zdo)
        {
            Kind kind = Of(zdo);
            // Tameness is stored per object, not per prefab, so it is read here rather than being
            // a cached kind.
            if (kind == Kind.Creature)
            {
                return IsTame(zdo) ? "tames" : "creatures";
            }
            switch (kind)
            {
                case Kind.UnknownPrefab: return "unknown";
                case Kind.Player:        return "players";
                case Kind.Ship:          return "ships";
                case Kind.Container:     return "containers";
                case Kind.Station:       return "stations";
                case Kind.Item:          return "items";
                case Kind.Plant:         return "plants";
                case Kind.Piece:         return "pieces";
                default:                 return "other";
            }
        }

        // Tames are loaded only when SimulateTames is on; other creatures only when a forced wake
        // spawned them.
        internal static bool ServerLoads(ZDO zdo)
        {
            switch (Of(zdo))
            {
                // Objects with no known prefab are never loaded, since they cannot be created.
                case Kind.UnknownPrefab: return false;
                // Other kinds, including players and pieces, are loaded; the creature flags are
                // read fresh on every call.
                case Kind.Creature:      return IsTame(zdo) ? Settings.SimulateTames.Value : zdo.GetBool(PhantomSpawnedKey, false);
                default:                 return true;
            }
        }

        // A persistent, non-player object the server loads and that nobody is using.
        internal static bool ServerClaims(ZDO zdo)
        {
            // An object flagged as in use, such as an open container, stays with whoever is using
            // it.
            return zdo.Persistent && Of(zdo) != Kind.Player && ServerLoads(zdo) && zdo.GetInt(ZDOVars.s_inUse, 0) == 0;
        }

        // Marks an object a forced wake spawned. The flag travels in the ZDO.
        internal const string PhantomSpawnedKey = "QCL_phantom";
    }
}
