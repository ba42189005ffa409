/*
 * Resolves private game methods and fields by name once, in static initializers, into delegates
 * and field references, so callers reach them without reflection on each use. Wrapper methods bind
 * each delegate to the current game singleton at call time.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidaVia.Core
{
    // Private methods and fields of the game, reached through Harmony's reflection helpers.
    internal static class GameAccess
    {
        /// <summary>
        /// The overload is picked by its single ZDO parameter; the delegate takes the ZNetScene
        /// instance as its first argument.
        /// </summary>
        private static readonly Func<ZNetScene, ZDO, GameObject> CreateObjectCall =
            AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(
                AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) }));

        internal static GameObject CreateObject(ZDO zdo)
        {
            // ZNetScene.instance is read on every call, so the scene of the current session is
            // used.
            return CreateObjectCall(ZNetScene.instance, zdo);
        }

        /// <summary>
        /// A FieldRef returns the field by reference, so callers can read the dictionary or assign
        /// a new one.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        internal static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        private static readonly Func<ZoneSystem, Vector2s, bool> PokeLocalZoneCall =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new Type[] { typeof(Vector2s) }));

        internal static bool PokeLocalZone(Vector2s zone)
        {
            // Like CreateObject, this binds to the current ZoneSystem singleton on each call.
            return PokeLocalZoneCall(ZoneSystem.instance, zone);
        }

        // The network time ZNet keeps as the world's time.
        internal static readonly AccessTools.FieldRef<ZNet, double> NetTime =
            AccessTools.FieldRefAccess<ZNet, double>("m_netTime");
    }
}
