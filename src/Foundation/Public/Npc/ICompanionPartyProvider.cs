/*
 * Party provider contract: count near a point within a radius, look up a character's leader id,
 * check following, report mission completion with rank data, and handle the hire check, hire price
 * and hire attempt, which gives an out message.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    public interface ICompanionPartyProvider
    {
        int CountNear(Vector3 point, float radius);

        bool TryGetLeaderId(Character character, out long playerId);

        bool IsFollowing(Character character);
        void ReportMissionCompleted(Player leader, Vector3 point,
            int missionRank, int rankPoints, bool highRiskMerit);

        bool CanHire(Character character);
        int GetHirePrice(Character character);
        bool TryHire(Player player, Character character, out string message);
    }
}
