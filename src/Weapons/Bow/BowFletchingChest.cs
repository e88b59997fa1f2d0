/*
 * Lets a player convert wood held in a chest over the network. On Awake, a component is added to
 * each container with a valid net view, and it registers two RPCs. The request runs on the chest's
 * owner, which checks the sender, distance, rank, cooldown and access before converting wood in
 * the chest's inventory. The owner then answers the sender with the arrow count, or zero, and the
 * sender's result handler shows either the receipt or a failure message.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;
// Mirrors the native receiving peer's permission and authoritative mutation.
internal sealed class BowFletchingChest : MonoBehaviour
{
    internal const string RpcName = "MT_Sword_Fletching_v2";
    private Container _container;
    private ZNetView _view;
    // Applies only to this non-persistent, per-container remote request gate.
    private float _availableAt;

    internal void Initialize(Container container, ZNetView view)
    {
        _container = container;
        _view = view;
        view.Register<ZDOID, int>(RpcName, Convert);
        view.Register<int>("MT_Sword_Fletching_v2Result", Result);
    }

    private void Result(long sender, int count)
    {
        // Results are accepted only from the current owner of the chest's ZDO, and only when a
        // local player exists to show them.
        if (sender != _view.GetZDO().GetOwner() || Player.m_localPlayer == null)
        {
            return;
        }
        // Zero means refusal. Any other count must lie between the arrow counts of ranks 1 and 10,
        // and a value outside that range is dropped without a message.
        if (count != 0 && (count < BowFletchingRules.ArrowCount(1) || count > BowFletchingRules.ArrowCount(10)))
        {
            return;
        }

        bool done = count > 0;
        if (done)
        {
            BowFletchingVisual.Show(transform.position + Vector3.up * 0.5f, count);
        }
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, string.Format(PRIRONOR.Weapons.Localization.Tr.Get(done ? "bow_fletching_chest_done" : "bow_fletching_unavailable"), count));
    }

    private void Convert(long sender, ZDOID actorId, int rank)
    {
        // Only the owner of the chest converts, so its inventory is changed in one place.
        if (!_view.IsOwner())
        {
            return;
        }
        GameObject actor = ZNetScene.instance?.FindInstance(actorId);
        Player player = actor?.GetComponent<Player>();
        ZNetView actorView = actor?.GetComponent<ZNetView>();
        // The actor must be a living player whose ZDO is owned by the RPC sender, within 10 units
        // of the chest (100 is the squared distance).
        if (player == null || actorView == null || actorView.GetZDO().GetOwner() != sender || player.IsDead() || (player.transform.position - transform.position).sqrMagnitude > 100f)
        {
            return;
        }

        // The conditions short-circuit, so the inventory is touched only after the cooldown, rank
        // range and access checks all pass.
        bool done = Time.time >= _availableAt && rank >= 1 && rank <= 10 && BowFletchingAccess.Allowed(_container, player.GetPlayerID()) && BowFletchingInventory.TryConvert(_container.GetInventory(), rank);
        if (done)
        {
            // This cooldown belongs to the chest, not the requester, so it delays every player's
            // next request here. It is armed only on success.
            _availableAt = Time.time + (float)BowMasteryRules.Cooldown(0d, rank, 0d);
        }
        // The reply goes only to the sender: the rank's arrow count on success, zero otherwise.
        _view.InvokeRPC(sender, "MT_Sword_Fletching_v2Result", done ? BowFletchingRules.ArrowCount(rank) : 0);
    }
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class BowFletchingChestRegistration
{
    private static void Postfix(Container __instance)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        // The component check keeps one fletching component per net view object.
        if (view != null && view.IsValid() && view.GetComponent<BowFletchingChest>() == null)
        {
            view.gameObject.AddComponent<BowFletchingChest>().Initialize(__instance, view);
        }
    }
}
