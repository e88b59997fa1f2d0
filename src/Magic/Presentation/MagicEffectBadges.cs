/*
 * Registers the Magic actor effects with the Foundation ActorEffectRegistry under the "magic"
 * group. Each definition ties an effect id to an icon name, an integer and the status keys that
 * match it. Enable replaces any earlier registration and keeps the IDisposable it gets back, and
 * Disable disposes it. Gravity is matched by the GravitySignal string rather than by status keys.
 */
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Magic.Presentation;

/// <summary>Foundation composition adapters for every existing Magic actor effect.</summary>
internal static class MagicEffectBadges
{
    /// <summary>
    /// Holds the handle returned by ActorEffectRegistry.Register, and is null while nothing is
    /// registered.
    /// </summary>
    private static System.IDisposable _lease;
    /// <summary>
    /// Signal string given to the gravity definition, which has no status keys of its own.
    /// </summary>
    internal const string GravitySignal = "MT.Magic.v2.GravityBadge";

    /// <summary>
    /// Calls Disable first, so a repeated Enable drops the previous registration instead of holding
    /// two at once. The whole table is then registered in a single call.
    /// </summary>
    internal static void Enable()
    {
        Disable();
        // Several effects share an icon: effect_frost, effect_levitate, effect_resist and
        // effect_lighten are each used twice. Some entries cover many keys. Slow matches every
        // IceLance tier plus the chill and prison statuses, landing matches three statuses, and
        // oils matches the four Aceite statuses.
        _lease = ActorEffectRegistry.Register("magic", new[]
        {
            new ActorEffectDefinition("ice_stasis", "effect_frost", 110, new[] { "MT_Magic_IceStasis_v1" }),
            new ActorEffectDefinition("frozen", "effect_frost", 100, new[] { "MT_Magic_Frozen_v1" }),
            new ActorEffectDefinition("paralysis", "effect_paralysis", 99, new[] { "MT_Magic_WorldParalysis" }),
            new ActorEffectDefinition("seal", "effect_seal", 98, new[] { "MT_Magic_ParitySeal" }),
            new ActorEffectDefinition("blind", "effect_overwhelmed", 85, new[] { "MT_Magic_ParityBlind" }),
            new ActorEffectDefinition("slow", "effect_slow", 80, new[] { "MT_Magic_Slow", "MT_Magic_ParitySlow",
                "MT_Magic_IceChill_v1", "MT_Magic_IceLance_Beginner", "MT_Magic_IceLance_Intermediate",
                "MT_Magic_IceLance_Advanced", "MT_Magic_IceLance_Saint", "MT_Magic_IceLance_King",
                "MT_Magic_IceLance_Emperor", "MT_Magic_IceLance_God", "MT_Magic_IcePrisonDisable" }),
            new ActorEffectDefinition("corrosion", "effect_corrosion", 75, new[] { "MT_Magic_ParityCorrosion" }),
            new ActorEffectDefinition("gravity", "effect_levitate", 90, null, GravitySignal), // no status icon for gravity
            new ActorEffectDefinition("shield", "effect_shield", 60, new[] { "MT_Magic_MinorShield", "MT_Magic_ParityShield" }),
            new ActorEffectDefinition("arrows", "effect_arrow_barrier", 60, new[] { "MT_Magic_ArrowBarrier", "MT_Magic_ParityArrows" }),
            new ActorEffectDefinition("stone", "effect_stone_armor", 60, new[] { "MT_Magic_StoneSkin" }),
            new ActorEffectDefinition("resistance", "effect_resist", 50, new[] { "MT_Magic_Resistance", "MT_Magic_ParityResistance" }),
            new ActorEffectDefinition("immune", "effect_immune", 60, new[] { "MT_Magic_ParityImmunity" }),
            new ActorEffectDefinition("warm", "effect_warm", 45, new[] { "MT_Magic_ParityWarmBlood" }),
            new ActorEffectDefinition("regeneration", "effect_regeneration", 55, new[] { "MT_Magic_Regeneration", "MT_Magic_ParityRegeneration" }),
            new ActorEffectDefinition("vigor", "effect_vigor", 45, new[] { "MT_Magic_ParityVigor" }),
            new ActorEffectDefinition("rebirth", "effect_rebirth", 60, new[] { "MT_Magic_ParityRebirth" }),
            new ActorEffectDefinition("sacred", "effect_sacred_barrier", 60, new[] { "MT_Magic_ParitySacredBarrier" }),
            new ActorEffectDefinition("reflection", "effect_reflect", 60, new[] { "MT_Magic_ParityReflection" }),
            new ActorEffectDefinition("fortress", "effect_fortress", 60, new[] { "MT_Magic_ParityFortress" }),
            new ActorEffectDefinition("disruption", "effect_resist", 50, new[] { "MT_Magic_ParityDisruption" }),
            new ActorEffectDefinition("lighten", "effect_lighten", 45, new[] { "MT_Magic_WorldLight" }),
            new ActorEffectDefinition("flight", "effect_levitate", 45, new[] { "MT_Magic_Levitating" }),
            new ActorEffectDefinition("landing", "effect_lighten", 40, new[] { "MT_Magic_FlightLanding", "MT_Magic_WorldLanding",
                "MT_Magic_WorldEarthFall" }),
            new ActorEffectDefinition("speed", "effect_speed", 45, new[] { "MT_Magic_WorldSteps", "MT_Magic_WorldSprint", "MT_Celeridad" }),
            new ActorEffectDefinition("oils", "effect_empower", 45, new[] { "MT_AceiteFuego", "MT_AceiteHielo",
                "MT_AceiteVeneno", "MT_AceiteEspiritu" })
        });
    }

    /// <summary>
    /// Does nothing when no registration is held. Clearing the field turns a second Disable into a
    /// no-op.
    /// </summary>
    internal static void Disable()
    {
        _lease?.Dispose();
        _lease = null;
    }
}
