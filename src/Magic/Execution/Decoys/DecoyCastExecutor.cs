/*
 * Casting of both decoy spells goes through one entry point registered under two spell ids. Cast
 * checks the caster, derives a rank from the caster's school ranks and finds a placement point. It
 * then removes the caster's earlier decoys, spawns the networked prefab and hands caster and rank
 * to DecoyInstance. The Earth Decoy's ZDOID is stored as text in the caster's custom data under a
 * per-world key. ReplacePrevious uses that record to destroy the body even when it is not loaded,
 * and ClearEarthRecord drops the entry once the body it names closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Decoys {
    /// <summary>
    /// Casts the two decoy spells: the Earth Decoy is placed on open
    /// ground in front of the caster, the Mirage appears where the
    /// caster stands and wears their look.
    ///
    /// The spell validates the ground first and fails when there is
    /// none. The body is a networked instance; the Earth Decoy's id is
    /// kept per world on the caster so that a later cast can replace it.
    /// </summary>
    internal static class DecoyCastExecutor {
        /// <summary>
        /// Shared ground layers: the placement raycasts here and the line-of-sight test of the
        /// Mirage splash both use this mask.
        /// </summary>
        internal static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "terrain");
        /// <summary>
        /// The world UID in the key keeps a record from one world from being read in another; the
        /// getter dereferences ZNet.instance, which Cast and ClearEarthRecord check for null before
        /// this is reached.
        /// </summary>
        private static string EarthRecordKey {
            get { return "PRIRONOR.Magic.Decoy.Earth." + ZNet.instance.GetWorldUID()
                    .ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }
        internal static void Register() {
            // Both ids map to the same Cast, which tells them apart by spell.Id.
            SpellEffectRegistry.Register("earth_decoy", Cast);
            SpellEffectRegistry.Register("water_mirage", Cast);
        }
        internal static SpellOutcome Cast(Player caster, MagicSpellDefinition spell,
                                          MagicCastContext context) {
            if (caster == null || !caster.IsOwner() || caster.IsDead() || caster.IsTeleporting()
                || ZNet.instance == null) return SpellOutcome.Failed;
            // Any id other than water_mirage is handled as the Earth Decoy.
            bool mirage = spell.Id == "water_mirage";
            int rank = mirage
                ? DecoyRules.MirageRank(MagicProgressionRuntime.GetRank(caster, MagicSchool.Water),
                                        MagicProgressionRuntime.GetRank(caster, MagicSchool.Wind))
                : DecoyRules.EarthRank(MagicProgressionRuntime.GetRank(caster, MagicSchool.Earth));
            // The rank is later passed to DecoyRules for hit capacity and duration; ranks 0 and 1
            // cannot cast.
            if (rank < 2) return SpellOutcome.Failed;
            Vector3 point = Vector3.zero;
            // Ground is checked before ReplacePrevious, so a failed placement leaves the caster's
            // current decoy standing.
            if (!mirage && !TryEarthPoint(caster, out point)) {
                caster.Message(MessageHud.MessageType.TopLeft, Tr.Get("decoy_invalid_ground"));
                return SpellOutcome.Failed;
            }
            // Runs before the spawn, so the scan of live instances cannot match the body about to
            // be created.
            ReplacePrevious(caster);
            if (mirage) {
                // The Mirage stands 5 cm above the caster's feet instead of at a probed point.
                point = caster.transform.position + Vector3.up * 0.05f;
            }
            GameObject prefab = MagicFx.Prefab(mirage ? "MT_Magic_WaterMirage" : "MT_Magic_EarthDecoy");
            if (prefab == null) return SpellOutcome.Failed;
            GameObject body = UnityEngine.Object.Instantiate(prefab, point, caster.transform.rotation);
            DecoyInstance instance = body != null ? body.GetComponent<DecoyInstance>() : null;
            // A body without a DecoyInstance or a valid view is destroyed at once, so no untracked
            // body is left behind.
            if (instance == null || instance.View == null || !instance.View.IsValid()) {
                if (body != null) UnityEngine.Object.Destroy(body);
                return SpellOutcome.Failed;
            }
            if (mirage) MirageCopy.Dress(caster, instance.Body as Humanoid);
            instance.Initialize(caster, rank);
            if (!mirage) {
                // Stored as ZDOID.ToString(); TryParse reads it back as uid and index split at the
                // first colon.
                caster.m_customData[EarthRecordKey] = instance.Body.GetZDOID().ToString();
            } else MirageVeil.Begin(caster, instance.Body, spell.Radius);
            return SpellOutcome.Fired;
        }
        /// <summary>
        /// Casts 15 m along the look direction and needs a surface with normal.y of at least 0.5.
        /// It then walks back toward the caster in 0.6 m steps, six probes from 0 to 3 m, drops
        /// each onto the ground from 2 m above, and accepts the first whose capsule (radius 0.3 m,
        /// 0.5 to 1.7 m up) touches neither ground nor characters.
        /// </summary>
        private static bool TryEarthPoint(Player caster, out Vector3 point) {
            point = Vector3.zero;
            Vector3 eye = caster.GetEyePoint();
            if (!Physics.Raycast(eye, caster.GetLookDir(), out RaycastHit hit, 15f, GroundMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < 0.5f) return false;
            int mask = GroundMask | LayerMask.GetMask("character", "character_net");
            Vector3 away = caster.transform.position - hit.point;
            away.y = 0f;
            // When the caster stands within 0.1 m horizontally of the hit, away is zero and all
            // six probes test the same spot.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero;
            for (int step = 0; step < 6; step++) {
                Vector3 probe = hit.point + away * (0.6f * step);
                if (Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 4f,
                        GroundMask, QueryTriggerInteraction.Ignore)) probe = ground.point;
                Vector3 candidate = probe + Vector3.up * 0.05f;
                if (Physics.CheckCapsule(candidate + Vector3.up * 0.5f, candidate + Vector3.up * 1.7f,
                        0.3f, mask, QueryTriggerInteraction.Ignore)) continue;
                point = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Replacing drops every preexisting decoy of this caster: this
        /// session's own table first, then the recorded Earth Decoy of
        /// this world if it is not loaded.
        /// </summary>
        private static void ReplacePrevious(Player caster) {
            // Walks the list backwards so the index stays valid if entries leave it during the
            // walk.
            long casterId = caster.GetPlayerID();
            for (int index = DecoyInstance.Instances.Count - 1; index >= 0; index--) {
                DecoyInstance previous = DecoyInstance.Instances[index];
                if (previous != null && previous.CasterId == casterId) previous.Replace();
            }
            // The record is removed before any later check can bail out, so a stale entry is never
            // retried.
            if (!caster.m_customData.TryGetValue(EarthRecordKey, out string text)) return;
            caster.m_customData.Remove(EarthRecordKey);
            if (ZDOMan.instance == null || !TryParse(text, out ZDOID id)) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            // A loaded body was already closed by the loop above; only an unloaded ZDO is
            // destroyed here, after this session takes ownership of it.
            if (instance != null) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }
        /// <summary>
        /// Example: "12345:67" gives uid 12345 and index 67; null, a missing colon or a colon in
        /// the first position fails.
        /// </summary>
        private static bool TryParse(string text, out ZDOID id) {
            id = ZDOID.None;
            int split = text != null ? text.IndexOf(':') : -1;
            if (split <= 0) return false;
            if (!long.TryParse(text.Substring(0, split), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long uid)
                || !uint.TryParse(text.Substring(split + 1), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out uint index)) return false;
            id = new ZDOID(uid, index);
            return true;
        }
        internal static void ClearEarthRecord(Player caster, ZDOID id) {
            if (caster == null || ZNet.instance == null) return;
            // Removes only when the stored text equals this id, so closing an older body never
            // wipes the record of a newer one.
            if (caster.m_customData.TryGetValue(EarthRecordKey, out string text)
                && text == id.ToString()) caster.m_customData.Remove(EarthRecordKey);
        }
    }
}
