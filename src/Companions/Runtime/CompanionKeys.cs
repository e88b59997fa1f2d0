/*
 * Gives each companion value a fixed integer key for reading and writing it on the companion's
 * ZDO. Each key is the stable hash of a string, so the same string yields the same key in every
 * session. Values saved in a world are therefore found again only while the string stays exactly
 * as written. Other classes hash their own companion keys the same way, such as the fury end time
 * and the roam epoch, so a new string must not repeat any of them.
 */
namespace PRIRONOR.Companions.Runtime;

/// <summary>ZDO keys of a companion.</summary>
internal static class CompanionKeys
{
    /// <summary>
    /// The hash depends on the whole string. Editing, trimming or re-casing any string here gives a
    /// different key, and values already stored under the old key are no longer read.
    /// </summary>
    internal static readonly int Id = StringExtensionMethods.GetStableHashCode("mt_npc_id");
    internal static readonly int Leader = StringExtensionMethods.GetStableHashCode("mt_npc_lider");
    internal static readonly int Following = StringExtensionMethods.GetStableHashCode("mt_npc_sigue");
    internal static readonly int Strength = StringExtensionMethods.GetStableHashCode("mt_npc_fuerza");
    /// <summary>
    /// Anchored is a separate entry from the anchor point below. One can be set without the other,
    /// so code should read both.
    /// </summary>
    internal static readonly int Anchored = StringExtensionMethods.GetStableHashCode("mt_npc_anclado");
    /// <summary>
    /// The roaming logic writes a Vector3 camp position under this key when a band moves camp.
    /// </summary>
    internal static readonly int Anchor = StringExtensionMethods.GetStableHashCode("mt_npc_ancla");
    /// <summary>
    /// This string and the one under Retired differ by a single letter. They are separate keys, and
    /// swapping them would mix up the two values.
    /// </summary>
    internal static readonly int Resting = StringExtensionMethods.GetStableHashCode("mt_npc_descansa");
    internal static readonly int Name = StringExtensionMethods.GetStableHashCode("mt_npc_nombre");
    /// <summary>
    /// The suffix is part of the hashed string. Dropping it would point at a different key.
    /// </summary>
    internal static readonly int Title = StringExtensionMethods.GetStableHashCode("mt_npc_title_v2");
    /// <summary>
    /// Unlike most strings here, this one and the next have no "mt_npc" prefix. They still must
    /// stay as written.
    /// </summary>
    internal static readonly int Seed = StringExtensionMethods.GetStableHashCode("mt_semilla");
    internal static readonly int Role = StringExtensionMethods.GetStableHashCode("mt_rol");
    /// <summary>
    /// The suffix is part of the hashed string here too. The rank is read under this exact key
    /// only.
    /// </summary>
    internal static readonly int Rank = StringExtensionMethods.GetStableHashCode("mt_aventurero_rango_v2");
    internal static readonly int Experience = StringExtensionMethods.GetStableHashCode("mt_aventurero_exp");
    internal static readonly int Merit = StringExtensionMethods.GetStableHashCode("mt_aventurero_merito");
    internal static readonly int ACurve = StringExtensionMethods.GetStableHashCode("mt_aventurero_curva_a");
    internal static readonly int Hostile = StringExtensionMethods.GetStableHashCode("mt_aventurero_hostil");
    internal static readonly int Retired = StringExtensionMethods.GetStableHashCode("mt_npc_descanso");
    internal static readonly int Waking = StringExtensionMethods.GetStableHashCode("mt_npc_despierta");
    /// <summary>
    /// The Guide keys, through GuideSignalSeq, share one "mt_guide" prefix. Each one is still an
    /// independent key.
    /// </summary>
    internal static readonly int GuideContract = StringExtensionMethods.GetStableHashCode("mt_guide_contract");
    internal static readonly int GuideGeneration = StringExtensionMethods.GetStableHashCode("mt_guide_generation");
    internal static readonly int GuideTarget = StringExtensionMethods.GetStableHashCode("mt_guide_target");
    internal static readonly int GuideHome = StringExtensionMethods.GetStableHashCode("mt_guide_home");
    internal static readonly int GuideExact = StringExtensionMethods.GetStableHashCode("mt_guide_exact");
    internal static readonly int GuideParticipants = StringExtensionMethods.GetStableHashCode("mt_guide_party");
    internal static readonly int GuideOrder = StringExtensionMethods.GetStableHashCode("mt_guide_order");
    internal static readonly int GuideActivity = StringExtensionMethods.GetStableHashCode("mt_guide_activity");
    internal static readonly int GuideRally = StringExtensionMethods.GetStableHashCode("mt_guide_rally");
    internal static readonly int GuideSignal = StringExtensionMethods.GetStableHashCode("mt_guide_signal");
    internal static readonly int GuideSignalSeq = StringExtensionMethods.GetStableHashCode("mt_guide_signal_seq");
    internal static readonly int Hunger = StringExtensionMethods.GetStableHashCode("mt_hambre");
    internal static readonly int Meat = StringExtensionMethods.GetStableHashCode("mt_carne");
    internal static readonly int Bag = StringExtensionMethods.GetStableHashCode("mt_mochila");
    internal static readonly int Gifted = StringExtensionMethods.GetStableHashCode("mt_equipo_dado");
    internal static readonly int EquippedStage = StringExtensionMethods.GetStableHashCode("mt_equipo_tier");
    internal static readonly int StageUpgrades = StringExtensionMethods.GetStableHashCode("mt_equipo_mejora");
    internal static readonly int LastUpgrade = StringExtensionMethods.GetStableHashCode("mt_mejora_ult");
    /// <summary>
    /// The keys ending in At are named as moments. Their stored type is set by the code that writes
    /// them, so a reader must use the same type.
    /// </summary>
    internal static readonly int UpgradeAt = StringExtensionMethods.GetStableHashCode("mt_mejora_t");
    internal static readonly int Gold = StringExtensionMethods.GetStableHashCode("mt_oro");
    internal static readonly int PaidAt = StringExtensionMethods.GetStableHashCode("mt_pago_t");
    internal static readonly int HiredAt = StringExtensionMethods.GetStableHashCode("mt_alta_t");
    internal static readonly int JoinedAt = StringExtensionMethods.GetStableHashCode("mt_union_t");
    internal static readonly int BagStarted = StringExtensionMethods.GetStableHashCode("mt_mochila_ini");
    internal static readonly int ContractWage = StringExtensionMethods.GetStableHashCode("mt_contrato_sueldo");
    internal static readonly int DroppedOnDeath = StringExtensionMethods.GetStableHashCode("mt_drop_muerte");
}
