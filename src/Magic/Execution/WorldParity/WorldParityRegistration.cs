/*
 * Binds each spell id to the handler that runs its effect in the shared SpellEffectRegistry. The
 * handlers come from the earth, gravity, movement, sustained and utility handler classes.
 */
using PRIRONOR.Magic.Execution.Spells;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal static class WorldParityRegistration
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("pilar_hielo", EarthWorldSpells.IcePillar);
            SpellEffectRegistry.Register("pantano", EarthWorldSpells.Swamp);
            SpellEffectRegistry.Register("muro_tierra", EarthWorldSpells.Wall);
            SpellEffectRegistry.Register("fortaleza_tierra", EarthWorldSpells.Fortress);
            SpellEffectRegistry.Register("terremoto", EarthWorldSpells.Earthquake);
            SpellEffectRegistry.Register("esculpir", EarthWorldSpells.Sculpt);
            SpellEffectRegistry.Register("pilar_tierra", WorldParitySustained.Pulse);
            // pilar_tierra gets both a per-cast pulse handler and a begin/end pair for its
            // sustained phase.
            SpellEffectRegistry.RegisterSustain("pilar_tierra", WorldParitySustained.BeginPillar, WorldParitySustained.EndPillar);
            SpellEffectRegistry.Register("aligerar", GravityWorldSpells.Lighten);
            SpellEffectRegistry.Register("atraer", GravityWorldSpells.Pull);
            // Levitate works as a toggle: a recast by a player who is already flying ends the
            // flight instead of starting one.
            SpellEffectRegistry.Register("levitar", WorldParityMovement.Levitate);
            SpellEffectRegistry.Register("presion_gravitatoria", GravityWorldSpells.Pressure);
            SpellEffectRegistry.Register("pozo_gravitatorio", GravityWorldSpells.Well);
            SpellEffectRegistry.Register("salto_enjambre", WorldParityMovement.Burrow);
            SpellEffectRegistry.Register("peso_cielo", GravityWorldSpells.SkyWeight);
            SpellEffectRegistry.Register("gravedad_cero", GravityWorldSpells.ZeroGravity);
            SpellEffectRegistry.Register("impulso_viento", WorldParityMovement.Impulse);
            SpellEffectRegistry.Register("barro_profundo", EarthWorldSpells.ToxicSwamp);
            SpellEffectRegistry.Register("encender", WorldUtilitySpells.Ignite);
            SpellEffectRegistry.Register("lavar", WorldUtilitySpells.Wash);
        }
    }
}
