/*
 * Keeps ragdolls of humanoid NPCs as lasting, burnable corpses whose state travels in their ZDOs.
 * When a marked NPC's ragdoll is created, its ZDO is flagged, its lifetime becomes ten minutes and
 * an NpcCorpse is attached. A ragdoll that wakes with that flag gets the same treatment. Each
 * NpcCorpse joins a shared static list, thins out older corpses and polls for fire every two
 * seconds. Once fire damage or a fire area ignites it, it plays the burning effect and destroys
 * its ragdoll eight seconds later. NpcRemains is told about created and restored corpses.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    // Every corpse is one of these once it lands. A campfire burns it. Too many lying
    // around at once get cleared away; near ones only go past a hard cap.
    internal sealed class NpcCorpse : MonoBehaviour, IDestructible
    {
        private const float BurnSeconds = 8f;
        private const float FarFromPlayer = 40f;
        private const int HardMax = 24;
        /// <summary>
        /// Corpses are kept in Awake order, oldest first, and TrimFarCorpses scans the list from
        /// the front.
        /// </summary>
        private static readonly List<NpcCorpse> Loaded = new List<NpcCorpse>();

        private Ragdoll _ragdoll;
        private ZNetView _view;
        private bool _burning;

        private const string BurnKey = "mt_npc_corpse_burn";

        private void Awake()
        {
            _ragdoll = GetComponent<Ragdoll>();
            _view = GetComponent<ZNetView>();
            Loaded.Add(this);
            // Each new corpse removes at most one older one.
            TrimFarCorpses();
            // A corpse dropped into a burning pit has no way to hear about it otherwise.
            InvokeRepeating(nameof(CheckFire), 2f, 2f);
        }

        private void OnDestroy() => Loaded.Remove(this);

        private static void TrimFarCorpses()
        {
            if (Loaded.Count <= 12) return;
            Player local = Player.m_localPlayer;
            // Stopping before the last entry spares the corpse that just joined; the first
            // eligible one found, the oldest, vanishes. With 25 loaded, the oldest unburning
            // corpse without a container goes even if it lies near the player.
            for (int i = 0; i < Loaded.Count - 1; i++)
            {
                NpcCorpse corpse = Loaded[i];
                // With no local player, every corpse counts as far.
                bool far = local == null
                        || Vector3.Distance(local.transform.position, corpse.Position()) > FarFromPlayer;
                // Burning corpses and ones holding a container are never trimmed.
                if (!corpse._burning && corpse.GetComponentInChildren<Container>() == null
                    && (far || Loaded.Count > HardMax))
                {
                    corpse.Vanish();
                    return;
                }
            }
        }

        private Vector3 Position() => _ragdoll != null
            ? _ragdoll.GetAverageBodyPosition() : transform.position;

        private void CheckFire()
        {
            if (_burning || _view == null || !_view.IsValid()) return;
            if (_view.GetZDO().GetBool(BurnKey, false)) { Ignite(); return; }
            // One instance decides, and everyone else reads the result.
            if (!_view.IsOwner()) return;
            // The owner ignites when the body's average position lies inside a fire or burning
            // effect area, tested with a 0.5 radius.
            if (EffectArea.IsPointInsideArea(Position(), EffectArea.Type.Fire | EffectArea.Type.Burning, 0.5f) != null)
                Ignite();
        }

        public DestructibleType GetDestructibleType() => DestructibleType.Default;

        public void Damage(HitData hit)
        {
            // Only hits carrying fire damage ignite. A non-owner claims ownership first, since
            // Ignite writes the burn flag only as owner.
            if (_burning || hit == null || hit.m_damage.m_fire <= 0f) return;
            if (_view == null || !_view.IsValid()) return;
            if (!_view.IsOwner()) _view.ClaimOwnership();
            Ignite();
        }

        // The owner records the burn in the ZDO so every other client follows.
        internal void Ignite()
        {
            if (_burning) return;
            _burning = true;
            // Cancelling stops the fire polling; the Vanish call is scheduled after this, so it is
            // not cancelled.
            CancelInvoke();
            if (_view != null && _view.IsValid() && _view.IsOwner())
                _view.GetZDO().Set(BurnKey, true);

            // The effect attaches to a ragdoll rigidbody when one exists, otherwise to the corpse
            // itself.
            Transform emitter = _ragdoll != null && _ragdoll.GetComponentInChildren<Rigidbody>() != null
                ? _ragdoll.GetComponentInChildren<Rigidbody>().transform : transform;
            StatusEffect burning = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning) : null;
            if (burning != null && burning.m_startEffects != null)
                burning.m_startEffects.Create(emitter.position, emitter.rotation, emitter, 1f, -1, default(ZDOID));

            Invoke(nameof(Vanish), BurnSeconds);
        }

        private void Vanish()
        {
            // Leaving the list here keeps a burned or trimmed corpse out of later trims before it
            // is destroyed.
            Loaded.Remove(this);
            CancelInvoke();
            if (_ragdoll != null) _ragdoll.Invoke("DestroyNow", 0f);
        }
    }

    // NPC corpses are marked in their ZDO and kept around for ten minutes.
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    internal static class NpcCorpseRagdollCreatedPatch
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            // Only non-player humanoids carrying NpcHumanTraitsMarker get corpse handling.
            if (__instance == null || ragdoll == null || __instance.IsPlayer()) return;
            if (__instance.GetComponent<NpcHumanTraitsMarker>() == null) return;
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // Only the owner writes the mark that lets the corpse be recognised again after a
            // reload.
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set("mt_npc_corpse", true);
            Extend(ragdoll);
            NpcRemains.RaiseCreated(__instance, ragdoll);
        }

        internal static void Extend(Ragdoll ragdoll)
        {
            // Replaces the ragdoll's own destroy schedule: the first attempt comes at 600 s and
            // then repeats every second.
            ragdoll.CancelInvoke("DestroyNow");
            ragdoll.m_ttl = 600f;
            ragdoll.InvokeRepeating("DestroyNow", 600f, 1f);
            // The component check keeps a second Extend from adding a duplicate NpcCorpse.
            if (ragdoll.GetComponent<NpcCorpse>() == null)
                ragdoll.gameObject.AddComponent<NpcCorpse>();
        }
    }

    // A corpse loaded back from its ZDO gets the same lifetime and behaviour.
    [HarmonyPatch(typeof(Ragdoll), "Awake")]
    internal static class NpcCorpseRagdollAwakePatch
    {
        private static void Postfix(Ragdoll __instance)
        {
            ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            // Only ragdolls whose ZDO carries the corpse mark are extended.
            if (view == null || !view.IsValid() || !view.GetZDO().GetBool("mt_npc_corpse", false)) return;
            NpcCorpseRagdollCreatedPatch.Extend(__instance);
            NpcRemains.RaiseRestored(__instance);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "Start")]
    internal static class NpcCorpseRagdollStartPatch
    {
        // A corpse that was already lying around before a reload produces no
        // OnRagdollCreated at all.
        private static void Postfix(Ragdoll __instance)
        {
            ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.GetZDO().GetBool("mt_npc_corpse", false)) return;
            // Ragdolls the Awake hook already extended carry NpcCorpse and are not announced a
            // second time.
            if (__instance.GetComponent<NpcCorpse>() != null) return;
            NpcRemains.RaiseRestored(__instance);
        }
    }
}
