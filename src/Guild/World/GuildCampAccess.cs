namespace PRIRONOR.Guild.World
{
    using PRIRONOR.Foundation.Public.World;
    using UnityEngine;

    internal static class GuildCampAccess
    {
        internal static bool Obsolete(GameObject piece, Vector3 local)
        {
            string name = Utils.GetPrefabName(piece);
            // Doors and the camp gate are obsolete in the upgraded site, as are
            // stake walls standing in one of its entrance openings.
            if (piece.GetComponent<Door>() != null || name == "MT_Guild_Camp_Gate_v2") return true;
            if (name == "stake_wall")
            {
                // Matches stakes on the side walls at z = ±8, on the end walls at x = ±10, and on
                // the far wall at z = 16, within 0.3 units, and only inside a 2-unit opening.
                if (Mathf.Abs(Mathf.Abs(local.z) - 8f) < .3f && SiteEntranceRules.AtRectangleOpening(local.x, 2f) ||
                    Mathf.Abs(Mathf.Abs(local.x) - 10f) < .3f && SiteEntranceRules.AtRectangleOpening(local.z, 2f) ||
                    Mathf.Abs(local.z - 16f) < .3f && SiteEntranceRules.AtRectangleOpening(local.x, 2f)) return true;
            }
            return false;
        }
    }
}
