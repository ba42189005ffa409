using MidaVia.Core;
using HarmonyLib;

namespace MidaVia.Patches {
	// A pick sent to a server that owns the pickable is handed to the picking
	// player: ownership moves to the sender and the pick is sent to them again.
	[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
	internal static class PickOnServerOwned {
		static bool Prefix(Pickable __instance, long sender, int bonus) {
			// Runs the original pick on clients, for the server's own picks, and when handing over
			// is not possible.
			if (Player.m_localPlayer != null || sender == ZDOMan.GetSessionID()) return true;

			var nview = __instance.GetComponent<ZNetView>();
			if (nview == null || !nview.IsValid() || !nview.IsOwner() || __instance.GetPicked())
				return true;

			ZDO zdo = nview.GetZDO();
			// Ownership moves first so the resent pick is processed by the picker, who now owns
			// the object.
			zdo.SetOwner(sender);
			Log.Debug($"Pick on server-owned {Utils.GetPrefabName(__instance.gameObject)} {zdo.m_uid}: handed to {Observers.PlayerName(sender)}.");

			// Resend once the new owner has had time to take over the object.
			MidaViaPlugin.Instance.StartCoroutine(ResendPick(zdo.m_uid, sender, bonus));
			return false;
		}

		static System.Collections.IEnumerator ResendPick(ZDOID id, long picker, int bonus) {
			yield return new UnityEngine.WaitForSeconds(0.5f);
			ZDO live = ZDOMan.instance?.GetZDO(id);
			// Skipped if the object is gone or ownership moved again during the wait, so the pick
			// is never sent to a non-owner.
			if (live != null && live.GetOwner() == picker)
				ZRoutedRpc.instance.InvokeRoutedRPC(picker, id, "RPC_Pick", bonus);
		}
	}

	// With no local player, the server never counts as a controlling player
	// when sizing the sail.
	[HarmonyPatch(typeof(Ship), "UpdateSailSize")]
	internal static class SailOnServer {
		static void Prefix(ref bool haveControllingPlayer) {
			if (Player.m_localPlayer == null) haveControllingPlayer = false;
		}
	}
}
