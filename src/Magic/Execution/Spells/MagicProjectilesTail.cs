/*
 * SpellEffect takes a caster, spell definition and cast context and returns a SpellOutcome, whose
 * default value 0 is Failed.
 */
namespace PRIRONOR.Magic.Execution.Spells
{
    internal delegate SpellOutcome SpellEffect(
        Player caster, PRIRONOR.Magic.Definitions.MagicSpellDefinition spell,
        PRIRONOR.Magic.Execution.Vfx.MagicCastContext ctx);

    internal enum SpellOutcome { Failed, Fired, Useful }
}

namespace PRIRONOR.Magic.Definitions
{
    public enum FireballStage { Orange, Blue, Purple }
}
