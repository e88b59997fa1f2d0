/*
 * Body bar kinds for the HUD: None, Touki and MkIntegrity.
 */
namespace PRIRONOR.Hud.Visual
{
    internal enum BodyBarKind
    {
        None,
        Touki,
        MkIntegrity
    }
}
