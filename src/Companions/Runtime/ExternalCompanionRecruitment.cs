/*
 * Lets other mods recruit, order, release, name and gift items to companions by finding or
 * attaching a CompanionNpc on a Humanoid. Recruitment attaches the component, checks that the
 * leader may command it, joins the party roster under an existing or new id, and only then orders
 * it to follow. Guard gives the guard order and then removes the companion from the roster. The
 * name methods seed from the companion or the character's ZDOID hash.
 */
using System;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime;

/// <summary>Role-neutral recruitment by other PRIRONOR mods under this mod's roster rules.</summary>
internal sealed class ExternalCompanionRecruitment : ICompanionRecruitmentProvider, ICompanionPersonalNames, ICompanionAliasNames, ICompanionFollowOrders, ICompanionRelease
{
    public bool Release(Character character, long leaderId)
    {
        CompanionNpc companion = character != null ? character.GetComponent<CompanionNpc>() : null;
        if (companion == null)
        {
            // A character without a companion component counts as already released.
            return true;
        }

        // Refused when not owned here or not externally driven, or when led by someone else; a
        // leader id of 0 lets any caller release it.
        if (!companion.IsOwner || !companion.ExternalBrain || (companion.LeaderId != 0L && companion.LeaderId != leaderId))
        {
            return false;
        }

        companion.ReleaseExternal();
        return true;
    }

    public bool SetFollowOrder(Character character, long leaderId, bool following)
    {
        CompanionNpc companion = character != null ? character.GetComponent<CompanionNpc>() : null;
        // A leader id of 0 is refused; the release check treats 0 as having no leader.
        if (companion == null || !companion.IsOwner || leaderId == 0L)
        {
            return false;
        }
        companion.ApplyExternalOrder(leaderId, following);
        return true;
    }

    /// <summary>
    /// Seeded by the ZDOID hash, so the same network object gets the same name.
    /// </summary>
    public string PersonalName(Character character) => character == null ? null : AdventurerNames.FullName(character.GetZDOID().GetHashCode(), false, 1);

    public string WithAlias(Character character, string personalName)
    {
        if (character == null || string.IsNullOrEmpty(personalName))
        {
            return personalName;
        }
        CompanionNpc companion = character.GetComponent<CompanionNpc>();
        // The companion's own seed is preferred; otherwise the ZDOID hash is used, with the
        // default role and rank 0.
        int seed = companion != null ? companion.Seed : character.GetZDOID().GetHashCode();
        return AdventurerNames.GenerateTitle(personalName, seed, companion != null ? companion.Role : default, companion != null ? companion.Rank : 0);
    }

    public void Prepare(Character character, int baseStage, float leash)
    {
        // Only living humanoids without a companion component are prepared, so repeat calls do not
        // attach again.
        if (character is Humanoid body && !character.IsDead() && body.GetComponent<CompanionNpc>() == null)
        {
            CompanionNpc.AttachExternal(body, baseStage, leash);
        }
    }

    public bool TryRecruit(Character character, Player leader, int baseStage, float leash, out string reason)
    {
        reason = null;
        if (!(character is Humanoid body) || leader == null || character.IsDead())
        {
            return false;
        }

        // The component stays attached even when the command or roster check below fails.
        CompanionNpc companion = CompanionNpc.AttachExternal(body, baseStage, leash);
        if (!companion.CanBeCommandedBy(leader))
        {
            return false;
        }

        // An existing id is kept; otherwise a new one is derived from the ZDOID hash and the
        // current UTC ticks.
        long id = companion.Id != 0L ? companion.Id : Party.PartyRules.NewId(character.GetZDOID().GetHashCode(), DateTime.UtcNow.Ticks);
        if (!Party.PartyRoster.Instance.Join(leader, id))
        {
            // A failed roster join is reported to the caller as a full party.
            reason = Tr.Get("party_full", 4);
            return false;
        }

        // The follow order is sent only after the roster has accepted the id.
        companion.RequestOrder(leader.GetPlayerID(), CompanionOrder.Follow, id);
        return true;
    }

    public bool Guard(Character character, Player leader)
    {
        CompanionNpc companion = character != null ? character.GetComponent<CompanionNpc>() : null;
        if (companion == null || !companion.CanBeCommandedBy(leader))
        {
            return false;
        }

        // The guard order is given first, then the companion is dropped from the leader's party.
        companion.RequestOrder(leader.GetPlayerID(), CompanionOrder.Guard, companion.Id);
        Party.PartyRoster.Instance.Leave(leader, companion.Id);
        return true;
    }

    public bool ReceiveItem(Character character, Player giver, ItemDrop.ItemData item)
    {
        CompanionNpc companion = character != null ? character.GetComponent<CompanionNpc>() : null;
        // A missing gift window leaves the item in its original inventory.
        return companion != null && UI.GiftWindow.Instance != null && UI.GiftWindow.Instance.Open(companion, giver, item);
    }
}
