/*
 * Pairs escudo_menor and escudo_grupo with each other; any other id maps to null.
 */
namespace PRIRONOR.Magic.Definitions;

internal static class MagicCooldownLinks
{
    internal static string? Linked(string? spellId) => spellId switch
    {
        "escudo_menor" => "escudo_grupo",
        "escudo_grupo" => "escudo_menor",
        _ => null
    };
}
