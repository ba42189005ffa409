using System;
using System.Collections.Generic;
using MidaVia.Core;
using HarmonyLib;
using UnityEngine;

namespace MidaVia.Patches {
	// ---------------------------------------------------------------------
	// Marks the callers that may treat forced zones as active: wear and
	// collapse of pieces, static physics and spawn areas.
	// ---------------------------------------------------------------------
	[HarmonyPatch]
	internal static class EdgeRuleContext {
		// Per-thread: the edge pass must never see contexts of other threads.
		[ThreadStatic]
		internal static int Depth;

		static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
			yield return AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateWear));
			yield return AccessTools.Method(typeof(StaticPhysics), nameof(StaticPhysics.SUpdate));
			yield return AccessTools.Method(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn));
		}

		/// <summary>
		/// Counts rather than flags, so nested or re-entrant calls keep the context until the
		/// outermost call ends.
		/// </summary>
		static void Prefix() => Depth++;
		/// <summary>
		/// A finalizer runs even when the original throws, so the depth never stays raised after an
		/// exception; returning the exception rethrows it unchanged.
		/// </summary>
		static Exception Finalizer(Exception __exception) { Depth--; return __exception; }
	}

	// Postfix, not lowering the threshold: only callers inside an
	// EdgeRuleContext get true, so no other caller is affected.
	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.PointInsideActiveArea))]
	internal static class EdgeRule {
		private static void Postfix(Vector3 point, ref bool __result) {
			// Only an inactive result can be changed: a point already active, any caller outside a
			// context, or no forced zones leaves the original answer.
			if (EdgeRuleContext.Depth == 0 || __result || !ServerLoader.Running ||
			    Observers.Forced.Count == 0) return;
			// Becomes active only inside a forced interior zone or where a phantom spawn area is
			// active.
			if (!Observers.IsInterior(ZoneSystem.GetZone(point)) &&
			    !PhantomContext.SpawnAreaActiveAt(point)) return;
			__result = true;
		}
	}

	// ---------------------------------------------------------------------
	// Keeps dropped items from timing out near stations or phantoms inside
	// forced zones.
	// ---------------------------------------------------------------------
	[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
	internal static class DespawnProtection {
		const float NearStation = 8f;        // smelter/fermenter/beehive/cooking/sap
		const float NearPhantom = 40f;

		static bool Prefix(ItemDrop __instance) =>
			!Protected(__instance.transform.position);

		static bool Protected(Vector3 pos) {
			if (!Settings.DespawnProtection.Value) return false;

			// While the server loader runs, stations come from its list and phantoms from
			// Phantoms; otherwise the scene is searched with physics.
			if (ServerLoader.Running) {
				if (!Observers.IsForced(ZoneSystem.GetZone(pos))) return false;
				foreach (Vector3 p in ServerLoader.Stations)
					if (Vector3.Distance(p, pos) < NearStation) return true;

				return Phantoms.AnyWithin(pos, NearPhantom);
			}

			if (!ChunkObserver.AnyOnCovering(ZoneSystem.GetZone(pos))) return false;
			if (PhantomSpawner.AnyActiveWithin(pos, NearPhantom)) return true;

			return StationNear(pos);
		}

		static bool StationNear(Vector3 pos) {
			// The mask is built on first use; zero means not yet built, since these layer names
			// never give an empty mask here.
			if (_stationMask == 0) _stationMask = LayerMask.GetMask(
				"piece", "piece_nonsolid", "Default", "static_solid");

			// The shared buffer holds at most 64 hits; colliders beyond that are not seen, so a
			// station can be missed in a crowded area.
			int n = Physics.OverlapSphereNonAlloc(pos, NearStation, Hits, _stationMask);
			for (int i = 0; i < n; i++) {
				Collider h = Hits[i];
				if (h == null) continue;
				if (h.GetComponentInParent<Smelter>() != null
				    || h.GetComponentInParent<Fermenter>() != null
				    || h.GetComponentInParent<Beehive>() != null
				    || h.GetComponentInParent<CookingStation>() != null
				    || h.GetComponentInParent<SapCollector>() != null) return true;
			}
			return false;
		}

		/// <summary>
		/// Shared, non-allocating buffer; only safe because item despawn checks run on the main
		/// thread.
		/// </summary>
		static readonly Collider[] Hits = new Collider[64];
		static int _stationMask;
	}

	// ---------------------------------------------------------------------
	// Boats in forced zones: water samples from unloaded zones fall back to
	// the level sampled at the centre of the same update.
	// ---------------------------------------------------------------------

	// Update-scoped, reset for every ship update.
	[HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
	internal static class BoatContextScope {
		static void Prefix(Ship __instance) {
			BoatContext.Active = ServerLoader.Running
				&& Observers.Forced.Count > 0
				&& Observers.IsForced(ZoneSystem.GetZone(__instance.transform.position));
			// The first water sample of each update becomes the centre level, so the count must
			// start at zero.
			BoatContext.Samples = 0;
			// Below the -9999 cut-off, so it reads as "no centre yet" until the first sample
			// arrives.
			BoatContext.Centre = BoatContext.NoWater;
		}

		static Exception Finalizer(Exception __exception) {
			// Cleared even on exceptions, so water queries outside a ship update are never
			// altered.
			BoatContext.Active = false;
			return __exception;
		}
	}

	// Postfix rather than skipping the original: every real returned level is
	// kept; only the "no water" result from an unloaded zone is replaced.
	[HarmonyPatch(typeof(Floating), nameof(Floating.GetWaterLevel),
		new[] { typeof(Vector3), typeof(WaterVolume) },
		new[] { ArgumentType.Normal, ArgumentType.Ref })]
	internal static class BoatIgnoresUnloadedWater {
		static void Postfix(Vector3 p, ref float __result) {
			if (!BoatContext.Active) return;

			if (BoatContext.Samples++ == 0) {
				BoatContext.Centre = __result;
				return;
			}
			// A result at or below -9999 means no water was found; it is replaced only when the
			// centre had real water and the sample's zone is unloaded.
			if (__result <= -9999f && BoatContext.Centre > -9999f
			    && !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(p))) {
				__result = BoatContext.Centre;
			}
		}
	}
}
