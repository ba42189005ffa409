using System;
using System.Collections.Generic;
using MidaVia.Core;
using HarmonyLib;

namespace MidaVia.Patches {
	[HarmonyPatch(typeof(ZNetScene), "CreateDistantObjects")]
	internal static class UnknownPrefabGuardDistant {
		static void Prefix(List<ZDO> objects) => UnknownPrefabGuard.Strip(objects);
	}

	// Drops not-yet-created objects of unknown prefabs in forced zones before
	// the scene tries to instantiate them.
	internal static class UnknownPrefabGuard {
		internal static void Strip(List<ZDO> list) {
			// With no forced zones, objects are never removed.
			if (ServerLoader.Running && Observers.Forced.Count > 0)
				list.RemoveAll(Unknown);
		}

		/// <summary>
		/// Objects already created are kept; only pending ones in forced sectors whose prefab is
		/// unknown are dropped.
		/// </summary>
		static readonly Predicate<ZDO> Unknown = zdo =>
			!zdo.Created
			&& Observers.IsForced(zdo.GetSector())
			&& ObjectKinds.Of(zdo) == Kind.UnknownPrefab;
	}
}
